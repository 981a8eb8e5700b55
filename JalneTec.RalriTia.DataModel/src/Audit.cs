/*
 * Entity for one audit row. Type and Source hold enum names as text, and Value holds the details.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class Audit
    {
        public int AuditId { get; set; }
        public DateTimeOffset Created { get; set; }
        public string? Type { get; set; }
        public string? Source { get; set; }
        public int? UserId { get; set; }
        public string? ClientIP { get; set; }
        public string? Value { get; set; }
    }
}

/*
 * A zone: a numeric id, a required code and an optional name.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class Zone
    {
        public int ZoneId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
    }
}

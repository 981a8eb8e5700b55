/*
 * Id and optional name of an entity in the audit models.
 */
namespace JalneTec.RalriTia.BusinessObject.AuditModels
{
    public class DataEntity
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}

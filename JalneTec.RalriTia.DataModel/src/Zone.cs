/*
 * A coded, named zone under ICodeRecord with a string value, a required creation time and nullable
 * modified, deleted and creator fields.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class Zone : ICodeRecord
    {
        public int ZoneId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}

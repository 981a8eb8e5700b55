/*
 * A coded record with a name and string value plus three flags, OnlyAdmin, IsAmbient and Favorite,
 * which are false until set; the modified, deleted and creator fields are nullable.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class Preset : ICodeRecord
    {
        public int PresetId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public bool OnlyAdmin { get; set; }
        public bool IsAmbient { get; set; }
        public bool Favorite { get; set; }
        public string? Value { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}

/*
 * A named role whose permissions are kept as one string, with a required creation time and
 * nullable modified, deleted and creator fields.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class Role : IRecord
    {
        public int RoleId { get; set; }
        public string? Name { get; set; }
        public string? Permissions { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}

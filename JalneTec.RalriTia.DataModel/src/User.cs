/*
 * A named user with a pin string, an optional role held as a nullable id and an object, a string
 * value, and a required creation time with nullable modified, deleted and creator fields.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class User : IRecord
    {
        public int UserId { get; set; }
        public string? Name { get; set; }
        public string? Pin { get; set; }
        public int? RoleId { get; set; }
        public Role? Role { get; set; }
        public string? Value { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}

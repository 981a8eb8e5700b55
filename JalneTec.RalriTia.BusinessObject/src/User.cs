/*
 * A user account: names, PIN, role both by id and as an object, optional auto log-off minutes, and
 * an Enabled flag that defaults to false.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class User
    {
        public int UserId { get; set; }
        public string? Name { get; set; }
        public string? FriendlyName { get; set; }
        public string? Pin { get; set; }
        public int? RoleId { get; set; }
        public Role? Role { get; set; }
        public int? AutoLogOffMinutes { get; set; }
        public bool Enabled { get; set; }
    }
}

/*
 * A named role holding its permissions as a set, so each permission appears at most once.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    public class Role
    {
        public int RoleId { get; set; }
        public string? Name { get; set; }
        public HashSet<UserPermissions> Permissions { get; set; } = new();
    }
}

/*
 * Ties a token string to a user by both id and object, with a creation time and a nullable
 * Expires.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class UserToken
    {
        public int UserTokenId { get; set; }
        public int UserId { get; set; }
        public User? User { get; set; }
        public string? Token { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Expires { get; set; }
    }
}

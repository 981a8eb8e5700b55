/*
 * The user fields the web sends when a user is updated.
 */
namespace JalneTec.RalriTia.WebModel;

public class UserUpdatedModel
{
    public int UserId { get; set; }
    public string? Name { get; set; }
    public bool Enabled { get; set; }
    public int? AutoLogOffMinutes { get; set; }
}

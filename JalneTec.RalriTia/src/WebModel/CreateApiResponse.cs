/*
 * Reply to an API account creation: the new account's id and key.
 */
namespace JalneTec.RalriTia.WebModel;

public class CreateApiResponse
{
    public int ApiId { get; set; }
    public string? ApiKey { get; set; }
}

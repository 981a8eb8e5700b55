/*
 * Request body for creating an API account: its name and whether it is a remote-control account.
 */
namespace JalneTec.RalriTia.WebModel;

public class CreateApiRequest
{
    public string? Name { get; set; }
    public bool RemoteControl { get; set; }
}

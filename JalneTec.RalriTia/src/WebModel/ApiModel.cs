namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// An API account as the web shows and updates it; the key is shown only when the account is created
/// </summary>
public class ApiModel
{
    public int ApiId { get; set; }
    public string? Name { get; set; }
    public bool RemoteControl { get; set; }
    public bool? Approved { get; set; }
    public DateTimeOffset? LastConnect { get; set; }
}

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The cloud account of the device; the cloud service is not part of this build, so it is never
/// logged in.
/// </summary>
public class SelrelorCloudService
{
    public bool LoggedIn { get; }
}

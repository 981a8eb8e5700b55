using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Cloud API /v6/release
/// </summary>
public class BalenaReleaseResponse
{
    [JsonProperty("d")]
    public List<BalenaRelease> Releases { get; set; } = new();
}

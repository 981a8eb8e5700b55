using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Cloud API /v6/device
/// </summary>
public class BalenaDeviceResponse
{
    [JsonProperty("d")]
    public List<BalenaDevice> Devices { get; set; } = new();
}

using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Cloud API /v6/device_tag
/// </summary>
public class DeviceTagResponse
{
    [JsonProperty("d")]
    public List<BalenaDeviceTag> DeviceTags { get; set; } = new();
}

using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Cloud API POST and PATCH /v6/device_tag; a PATCH sends only the value
/// </summary>
public class BalenaDeviceTagUpdate
{
    [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)]
    public long? DeviceId { get; set; }

    [JsonProperty("tag_key", NullValueHandling = NullValueHandling.Ignore)]
    public string? Key { get; set; }

    [JsonProperty("value")]
    public string? Value { get; set; }
}

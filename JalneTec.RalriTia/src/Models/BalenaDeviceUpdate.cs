using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Cloud API PATCH /v6/device({id})
/// </summary>
public class BalenaDeviceUpdate
{
    [JsonProperty("should_be_running__release")]
    public long? ShouldBeRunningRelease { get; set; }
}

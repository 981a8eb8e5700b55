/*
 * Maps the supervisor version and OS version from the device info reply; either may be null.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Supervisor /v1/device
/// </summary>
public class BalenaDeviceInfo
{
    [JsonProperty("supervisor_version")]
    public string? SupervisorVersion { get; set; }

    [JsonProperty("os_version")]
    public string? OsVersion { get; set; }
}

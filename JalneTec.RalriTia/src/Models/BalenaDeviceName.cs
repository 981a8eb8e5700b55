/*
 * Maps the device name reply; the name is null when absent.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Supervisor /v2/device/name
/// </summary>
public class BalenaDeviceName
{
    [JsonProperty("deviceName")]
    public string? DeviceName { get; set; }
}

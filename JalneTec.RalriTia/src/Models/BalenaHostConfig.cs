/*
 * Wraps the network section of the host config, which defaults to an empty object.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Supervisor /v1/device/host-config
/// </summary>
public class BalenaHostConfig
{
    [JsonProperty("network")]
    public BalenaHostConfigNetwork Network { get; set; } = new();
}

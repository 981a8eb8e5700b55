/*
 * Deserializes the supervisor's VPN status reply with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Supervisor /v2/device/vpn
/// </summary>
public class BalenaVpnStatus
{
    /// <summary>
    /// Starts as an empty object, so a reply without "vpn" still leaves Vpn set.
    /// </summary>
    [JsonProperty("vpn")]
    public BalenaVpn Vpn { get; set; } = new();
}

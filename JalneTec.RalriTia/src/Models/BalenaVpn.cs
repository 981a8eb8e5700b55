/*
 * Maps whether the VPN is enabled and whether it is connected.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

public class BalenaVpn
{
    [JsonProperty("enabled")]
    public bool Enabled { get; set; }

    [JsonProperty("connected")]
    public bool Connected { get; set; }
}

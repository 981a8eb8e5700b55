/*
 * Maps the hostname inside the host config's network section; it may be null.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

public class BalenaHostConfigNetwork
{
    [JsonProperty("hostname")]
    public string? Hostname { get; set; }
}

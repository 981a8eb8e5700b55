/*
 * Holds one tag value read from JSON; null when absent.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

public class BalenaDeviceTag
{
    [JsonProperty("value")]
    public string? Value { get; set; }
}

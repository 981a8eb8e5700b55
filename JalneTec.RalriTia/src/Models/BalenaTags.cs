/*
 * Wraps the tag list of the device tags reply; defaults to empty.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Supervisor /v2/device/tags
/// </summary>
public class BalenaTags
{
    [JsonProperty("tags")]
    public List<BalenaTag> Tags { get; set; } = new();
}

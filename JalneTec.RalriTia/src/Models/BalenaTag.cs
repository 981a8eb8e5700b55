/*
 * One tag as a name and value pair, each defaulting to an empty string.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

public class BalenaTag
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;
}

using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// A not expanded OData link: {"__id": n}
/// </summary>
public class BalenaReference
{
    [JsonProperty("__id")]
    public long? Id { get; set; }
}

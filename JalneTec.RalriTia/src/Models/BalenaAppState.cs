/*
 * Maps only the commit of the application state reply; other JSON fields are ignored.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Supervisor /v2/applications/{appId}/state
/// </summary>
public class BalenaAppState
{
    [JsonProperty("commit")]
    public string Commit { get; set; } = string.Empty;
}

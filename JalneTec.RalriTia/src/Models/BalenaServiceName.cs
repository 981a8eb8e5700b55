/*
 * Request body naming the service for the supervisor to restart.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Supervisor /v2/applications/{appId}/restart-service
/// </summary>
public class BalenaServiceName
{
    [JsonProperty("serviceName")]
    public string ServiceName { get; set; } = string.Empty;
}

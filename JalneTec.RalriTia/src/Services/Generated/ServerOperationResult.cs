namespace JalneTec.RalriTia.Services.Generated;

/// <summary>
/// The server's reply to a <see cref="Models.ServerOperationEnvelope"/>
/// </summary>
public class ServerOperationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? ErrorType { get; set; }
    public string? StackTrace { get; set; }
    public object? Data { get; set; }
}

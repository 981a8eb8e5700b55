namespace JalneTec.RalriTia.Services.Generated;

/// <summary>
/// A server operation that failed on the remote server, with the server's error type and stack trace
/// </summary>
public class ServerException(string message, string errorType, string? serverStackTrace) : Exception(message)
{
    public string ErrorType { get; } = errorType;
    public string? ServerStackTrace { get; } = serverStackTrace;
}

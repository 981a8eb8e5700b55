namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// The reply body of a web request that failed
/// </summary>
public class ErrorResponse
{
    public ErrorResponse(Exception exception)
    {
        Error = exception.Message;
    }

    public string Error { get; }
}

using Microsoft.Extensions.Hosting;

namespace JalneTec.RalriTia;

/// <summary>
/// The front panel's app: its host is the program's host, set when the program starts the panel.
/// </summary>
public static class App
{
    public static IHost Host { get; set; } = null!;

    /// <summary>
    /// Completed once the panel's navigation is ready.
    /// </summary>
    public static TaskCompletionSource HostNavInitializeTcs { get; } = new();
}

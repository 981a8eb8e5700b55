/*
 * Tracks one recorder client: the disposable instance it holds, its token and connection, the
 * monitored universe, its input trigger, and its age since the last Touch.
 */
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// The web client that holds the recorder
/// </summary>
public class WebRecorderInfo
{
    private DateTime lastTouched = DateTime.UtcNow;

    /// <summary>
    /// Instance and Token start as null behind non-null types, so whoever creates this must set
    /// them.
    /// </summary>
    public IDisposable Instance { get; set; } = null!;
    public string Token { get; set; } = null!;
    public string? ConnectionId { get; set; }
    public int? MonitorUniverseId { get; set; }
    public InputTrigger? InputTrigger { get; set; }
    public TimeSpan Age => DateTime.UtcNow - lastTouched;

    public void Touch() => lastTouched = DateTime.UtcNow;
}

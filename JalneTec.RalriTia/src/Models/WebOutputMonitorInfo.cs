/*
 * Tracks one output-monitor client: its token and connection, the selected cosmos id, and cached
 * slots and outputs. Age gives the time since creation or the last Touch call.
 */
using JalneTec.RalriTia.WebModel;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// The web client that monitors the outputs
/// </summary>
public class WebOutputMonitorInfo
{
    private DateTime lastTouched = DateTime.UtcNow;

    public string Token { get; set; } = null!;
    public string? ConnectionId { get; set; }
    public int? SelectedCosmosId { get; set; }
    /// <summary>
    /// Starts true so a new client gets one full refresh; only MarkOutputRefreshed clears it, and
    /// nothing here sets it back.
    /// </summary>
    public bool NeedsOutputRefresh { get; private set; } = true;
    public List<OutputMonitorCosmosSlot> CachedCosmosSlots { get; set; } = [];
    public Dictionary<int, List<OutputMonitorOutputInfo>> CachedCosmosOutputs { get; set; } = [];
    public TimeSpan Age => DateTime.UtcNow - lastTouched;

    public void Touch() => lastTouched = DateTime.UtcNow;

    public void MarkOutputRefreshed() => NeedsOutputRefresh = false;
}

/*
 * Recorder state for the web: timing, error and sample counters, the monitored universe's details
 * and the raw monitor bytes.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.WebModel;

public class RecorderStatusModel
{
    public string State { get; set; } = null!;
    public double? TimestampMS { get; set; }
    public string? RecorderClockText { get; set; }
    public int SequenceErrors { get; set; }
    public long SamplesReceived { get; set; }
    public int UniverseCount { get; set; }
    public int? MonitorUniverseId { get; set; }
    public string? MonitorTitle { get; set; }
    public string? MonitorSource { get; set; }
    public string? MonitorIP { get; set; }
    public List<int>? UniverseIds { get; set; }
    public byte[]? MonitorData { get; set; }

    /// <summary>
    /// Keeps only the universe ids, sorted ascending; keys {7, 2, 5} give [2, 5, 7], and the
    /// universe data itself is not stored.
    /// </summary>
    public void PopulateUniverseData(IReadOnlyDictionary<int, InputUniverseData> universes) => UniverseIds = universes.Keys.Order().ToList();

    /// <summary>
    /// Stores the given array itself; the bytes are not copied.
    /// </summary>
    public void PopulateMonitorData(byte[] data) => MonitorData = data;
}

/*
 * Keeps the list of playing items behind a lock, newest last. It also holds the latest active
 * preset codes and schedule data, which are replaced wholesale rather than edited.
 * GetOutputDetails reports the last item that is not a fixture. UpdateScheduleData tells callers
 * whether the new schedule list differs from the stored one.
 */
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// What the engine is doing: its status and what is playing, in start order.
/// </summary>
public class OperationStatus(ILogger log)
{
    private readonly List<PlayingData> playing = [];
    /// <summary>
    /// Replaced rather than changed in place, so a caller holding ScheduleData keeps the list it
    /// read.
    /// </summary>
    private List<ScheduleData> scheduleData = [];

    public OperationStatuses Status { get; set; }

    public bool? RecorderIsLocal { get; set; }

    public bool PlayingFixture { get; set; }

    public IReadOnlyList<string> ActiveTempPresetCodes { get; private set; } = [];

    public IReadOnlyList<string> ActiveAmbientPresetCodes { get; private set; } = [];

    public IReadOnlyList<ScheduleData> ScheduleData => scheduleData;

    public void StartPlaying(PlayingDataTypes type, int internalId, string? code, string? name, Milliseconds? durationMS,
        bool hasLight, bool hasSound, bool isFixture, string? playerId)
    {
        log.LogDebug("Start playing {Type} {InternalId} ({Code})", type, internalId, code);
        lock (playing)
        {
            // An item started again moves to the end, so the GetLast lookups return the most
            // recently started.
            playing.RemoveAll(x => x.Type == type && x.InternalId == internalId);
            playing.Add(new PlayingData
            {
                Type = type, InternalId = internalId, Code = code, Name = name, DurationMS = durationMS,
                HasLight = hasLight, HasSound = hasSound, IsFixture = isFixture, PlayerId = playerId,
            });
        }
    }

    public void EndPlaying(PlayingDataTypes type, int internalId)
    {
        lock (playing)
            playing.RemoveAll(x => x.Type == type && x.InternalId == internalId);
    }

    public bool IsPlaying(PlayingDataTypes type, int internalId)
    {
        lock (playing)
            return playing.Any(x => x.Type == type && x.InternalId == internalId);
    }

    public PlayingData? GetLastPlayingData(PlayingDataTypes type)
    {
        // The latest started item of that type, or null when none plays.
        lock (playing)
            return playing.LastOrDefault(x => x.Type == type);
    }

    public PlayingData? GetLastNonFixturePlayingData()
    {
        lock (playing)
            return playing.LastOrDefault(x => !x.IsFixture);
    }

    /// <summary>
    /// The type and code (or name) of the last thing started, or null when nothing plays.
    /// </summary>
    public string? GetOutputDetails(bool displayName, out PlayingData? playingData)
    {
        playingData = GetLastNonFixturePlayingData();
        return playingData == null ? null : $"{playingData.Type}: {(displayName ? playingData.Name : playingData.Code)}";
    }

    public void UpdateActiveTempPresetCodes(IReadOnlyList<string> codes) => ActiveTempPresetCodes = codes;

    public void UpdateActiveAmbientPresetCodes(IReadOnlyList<string> codes) => ActiveAmbientPresetCodes = codes;

    /// <returns>True when a state, time or text differs from before.</returns>
    public bool UpdateScheduleData(IEnumerable<ScheduleData> data)
    {
        var list = data.ToList();
        // Compares pairwise in order, so the same schedules in a new order count as a change;
        // fields other than these five are ignored.
        var changed = list.Count != scheduleData.Count || list.Zip(scheduleData).Any(x =>
            x.First.ScheduleId != x.Second.ScheduleId || x.First.State != x.Second.State || x.First.NextStart != x.Second.NextStart ||
            x.First.NextEnd != x.Second.NextEnd || x.First.StatusText != x.Second.StatusText);
        scheduleData = list;
        return changed;
    }
}

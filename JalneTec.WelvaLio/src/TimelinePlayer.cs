/*
 * Plays timelines against the master clock. Load registers a timeline under a new instance id, and
 * Play starts a long-running task that walks the timeline's events in start order, preloading each
 * one and then waiting on the high-accuracy timer until the clock reaches its trigger time. A
 * run's position is the master clock minus a per-run offset: a start position shifts that offset,
 * pause freezes the position, and resume moves the offset forward by the time spent paused. Status
 * changes are published on PlaybackActive. Stopping cancels the run's token and stops its event
 * instances, and a finished run is removed from the instance table.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// Runs loaded timelines: each event is preloaded, then triggered when the master clock reaches
/// its start; a pass lasts the timeline's duration and repeats for the loop count (0 = until
/// stopped). Cue events take the output from the fixture player until the timeline ends, unless
/// preset events need it running.
/// </summary>
public class TimelinePlayer(ILoggerFactory loggerFactory, IHighAccuracyTimer timer, FixturePlayer fixturePlayer, IMasterClock masterClock) : IDisposable
{
    private readonly ILogger log = loggerFactory.CreateLogger<TimelinePlayer>();
    /// <summary>
    /// Publishes each status a run task sets: Playing at start, then Stopped or Ended. Pause and
    /// resume only change Run.Status and publish nothing here.
    /// </summary>
    private readonly Subject<(int TimelineInstanceId, int? InternalId, PlayerStatuses Status)> playbackActive = new();
    /// <summary>
    /// Keyed by instance id. An entry lives from Load until its run task finishes.
    /// </summary>
    private readonly ConcurrentDictionary<int, Run> runs = new();
    /// <summary>
    /// Only changed through Interlocked.Increment, so the first id is 1 and ids never repeat within
    /// one player. This lets 0 serve as the "exclude nothing" default of StopByTimelineId.
    /// </summary>
    private int lastInstanceId;

    private sealed class Run(Timeline timeline, Milliseconds startPos) : ITimelineInstance
    {
        public readonly Timeline Timeline = timeline;
        public readonly CancellationTokenSource Cts = new();
        /// <summary>
        /// Every instance created during the current pass. It is locked because pause, resume and
        /// stop calls on other threads walk it while the run task adds to it.
        /// </summary>
        public readonly List<ITimelinePreloadInstance> Instances = [];
        /// <summary>
        /// Timeline position the next pass starts from. It is reset to zero after each pass, so
        /// only the first pass honours the position given to Load.
        /// </summary>
        public Milliseconds StartPos = startPos;
        /// <summary>
        /// Milliseconds.Invalid means not paused. Any other value is the master clock reading taken
        /// when the pause began.
        /// </summary>
        public Milliseconds PausedAt = Milliseconds.Invalid;
        /// <summary>
        /// Set when the timeline asks to stop at completion. The run then finishes its current pass
        /// and plays no more loops.
        /// </summary>
        public bool StopAtCompletion;
        public PlayerStatuses Status = PlayerStatuses.Inactive;

        /// <summary>
        /// Master clock minus timeline position. It stays null until the first pass starts, and
        /// GetPositionMSFromInternalId relies on that to report no position.
        /// </summary>
        public Milliseconds? MasterClockOffset { get; set; }

        public void TriggerDataOperation((Milliseconds, TriggerDataOperations, object) value)
        {
        }
    }

    public IObservable<(int TimelineInstanceId, int? InternalId, PlayerStatuses Status)> PlaybackActive => playbackActive.AsObservable();

    private Milliseconds Clock => masterClock.GetClockMS(Milliseconds.One);

    /// <summary>
    /// Only registers the run. Nothing plays until Play is called with the returned id.
    /// </summary>
    public Task<int> Load(Timeline timeline, Milliseconds? startPos)
    {
        var instanceId = Interlocked.Increment(ref lastInstanceId);
        var run = new Run(timeline, startPos ?? Milliseconds.Zero);
        // A stop request either marks the run to end after the current pass or stops it at once.
        timeline.StopRequested += atCompletion =>
        {
            if (atCompletion)
                run.StopAtCompletion = true;
            else
                Stop(run);
        };
        runs[instanceId] = run;
        return Task.FromResult(instanceId);
    }

    public bool Play(int instanceId, int loop)
    {
        if (!runs.TryGetValue(instanceId, out var run))
            return false;

        // The same test is repeated when the run ends, so each pause of the fixture player here is
        // matched by one resume.
        if (PausesFixtures(run.Timeline))
            fixturePlayer.PausePlayback();
        // LongRunning gives the run its own thread, because WaitUntil blocks on the timer instead
        // of awaiting.
        Task.Factory.StartNew(() => RunTimeline(instanceId, run, loop), TaskCreationOptions.LongRunning);
        return true;
    }

    private static bool PausesFixtures(Timeline timeline) =>
        timeline.HasLightEvents && timeline.Events.All(x => x.Event.MainType != TimelineEventMainTypes.Preset);

    private async Task RunTimeline(int instanceId, Run run, int loop)
    {
        SetStatus(instanceId, run, PlayerStatuses.Playing);
        try
        {
            // A loop count of 0 repeats until the token is cancelled or the run is marked to stop
            // at completion.
            for (var pass = 0; (loop == 0 || pass < loop) && !run.Cts.IsCancellationRequested; pass++)
            {
                // Makes the position equal StartPos at this moment. For example, clock 10000 and
                // StartPos 2000 give an offset of 8000, so the position at clock 10500 is 2500.
                run.MasterClockOffset = Clock - run.StartPos;
                foreach (var (startMS, timelineEvent) in run.Timeline.Events.OrderBy(x => x.StartMS))
                {
                    // An event that starts before the start position fires at once with the
                    // skipped part as its offset. For example, startMS 500 and StartPos 2000 give
                    // scrubOffset 1500 and triggerMS 2000.
                    var scrubOffset = startMS < run.StartPos ? run.StartPos - startMS : Milliseconds.Zero;
                    var triggerMS = startMS + scrubOffset;
                    var instance = timelineEvent.CreateInstance();
                    // Each instance gets the offset of the pass that created it.
                    instance.MasterClockOffset = run.MasterClockOffset;
                    lock (run.Instances)
                        run.Instances.Add(instance);
                    // Preloading happens before the wait and is awaited, so the time a slow
                    // preload takes is counted against the time left until the trigger.
                    await timelineEvent.Preload(instance, triggerMS, run, scrubOffset);
                    // This only fails on cancellation. The break skips the remaining events; the
                    // duration wait below then returns at once, and the loop condition ends the
                    // run.
                    if (!WaitUntil(run, triggerMS))
                        break;
                    log.LogDebug("Timeline {Code} triggers {Event} at {TriggerMS:N0} ms", run.Timeline.Code, timelineEvent.Name, triggerMS.InternalValue);
                    await timelineEvent.TriggerAsync(instance, triggerMS, scrubOffset);
                }

                // Holds the pass open until the timeline's full duration even after the last event
                // fires. Only then are that pass's instances stopped.
                WaitUntil(run, run.Timeline.DurationMS);
                StopInstances(run);
                run.StartPos = Milliseconds.Zero;
                if (run.StopAtCompletion)
                    break;
            }
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Timeline {Code} failed: {Message}", run.Timeline.Code, ex.Message);
        }

        StopInstances(run);
        runs.TryRemove(instanceId, out _);
        if (PausesFixtures(run.Timeline))
            fixturePlayer.ResumePlayback();
        SetStatus(instanceId, run, run.Cts.IsCancellationRequested ? PlayerStatuses.Stopped : PlayerStatuses.Ended);
    }

    /// <summary>False when stopped before the timeline position is reached.</summary>
    private bool WaitUntil(Run run, Milliseconds positionMS)
    {
        // While paused, the wait continues whatever the clock says. It ends as soon as the token
        // is cancelled.
        while (!run.Cts.IsCancellationRequested && (run.PausedAt != Milliseconds.Invalid || Clock - run.MasterClockOffset!.Value < positionMS))
            timer.WaitForTrigger();
        return !run.Cts.IsCancellationRequested;
    }

    private void SetStatus(int instanceId, Run run, PlayerStatuses status)
    {
        run.Status = status;
        playbackActive.OnNext((instanceId, run.Timeline.InternalId, status));
    }

    private static void StopInstances(Run run)
    {
        lock (run.Instances)
        {
            foreach (var instance in run.Instances)
            {
                (instance as ITimelineEventBackground)?.Stop();
                (instance as IDisposable)?.Dispose();
            }

            run.Instances.Clear();
        }
    }

    private static void Stop(Run run)
    {
        run.Cts.Cancel();
        StopInstances(run);
    }

    /// <summary>
    /// Matches on the timeline's internal id, so one call can cover several loaded instances of the
    /// same timeline.
    /// </summary>
    private IEnumerable<Run> RunsOf(int internalId) => runs.Values.Where(x => x.Timeline.InternalId == internalId);

    public void StopAll()
    {
        foreach (var run in runs.Values)
            Stop(run);
    }

    public void PauseByTimelineId(int internalId)
    {
        // Runs already paused are skipped, so a second pause does not overwrite the original pause
        // time.
        foreach (var run in RunsOf(internalId).Where(x => x.PausedAt == Milliseconds.Invalid))
        {
            run.PausedAt = Clock;
            lock (run.Instances)
                run.Instances.OfType<ITimelineEventBackground>().ToList().ForEach(x => x.Pause());
            run.Status = PlayerStatuses.Paused;
        }
    }

    public bool ResumeByTimelineId(int internalId)
    {
        var resumed = false;
        foreach (var run in RunsOf(internalId).Where(x => x.PausedAt != Milliseconds.Invalid))
        {
            // Shifts the offset by the paused time so the position continues from where it froze.
            // For example, offset 8000 paused at clock 11000 (position 3000) and resumed at clock
            // 15000 gives offset 12000, and the position is again 3000.
            run.MasterClockOffset += Clock - run.PausedAt;
            run.PausedAt = Milliseconds.Invalid;
            lock (run.Instances)
                run.Instances.OfType<ITimelineEventBackground>().ToList().ForEach(x => x.Resume());
            run.Status = PlayerStatuses.Playing;
            resumed = true;
        }

        return resumed;
    }

    /// <summary>Stops the running instances of a timeline, except the one excluded.</summary>
    public bool StopByTimelineId(int internalId, bool internalStop = false, int excludeInstanceId = 0)
    {
        var stopped = false;
        // The default excludeInstanceId of 0 matches no instance, because ids start at 1.
        foreach (var (instanceId, run) in runs.Where(x => x.Value.Timeline.InternalId == internalId && x.Key != excludeInstanceId))
        {
            log.LogDebug("Stop timeline instance {InstanceId} (internal {InternalStop})", instanceId, internalStop);
            Stop(run);
            stopped = true;
        }

        return stopped;
    }

    public (Milliseconds? PositionMS, int? SeekId, PlayerStatuses Status) GetPositionMSFromInternalId(int internalId)
    {
        // With several runs of the same timeline, only the first one enumerated is reported.
        var run = RunsOf(internalId).FirstOrDefault();
        if (run?.MasterClockOffset == null)
            return (null, null, PlayerStatuses.None);
        // While paused, the position is frozen at the pause time. SeekId is always null here.
        var now = run.PausedAt != Milliseconds.Invalid ? run.PausedAt : Clock;
        return (now - run.MasterClockOffset.Value, null, run.Status);
    }

    public void Dispose()
    {
        StopAll();
        GC.SuppressFinalize(this);
    }
}

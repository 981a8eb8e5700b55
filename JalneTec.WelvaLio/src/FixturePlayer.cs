using System.Buffers;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using JalneTec.WelvaLio.Contract;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// Handles playback for remote fixtures.
/// </summary>
public class FixturePlayer : DimmerController, IPlayer, IDisposable
{
    private readonly ILogger log;
    private Action<long, double> getDataAction;
    private long playPosition;
    private Milliseconds playTimestampMS;
    private readonly IStreamScheduler scheduler;
    private readonly IStreamStager stager;
    private readonly Task runnerTask;
    private readonly CancellationTokenSource cts = new();
    private readonly ManualResetEvent playDataAvailable = new(false);
    private bool hasAnyEnabledFixtures;
    private readonly SubjectWithValue<PlayerStatuses> playbackActive = new(PlayerStatuses.Inactive, true);
    private readonly Lock lockObject = new();
    private readonly MemoryPool<byte> memoryPool = MemoryPool<byte>.Shared;
    private readonly Dictionary<int, byte[]> backgroundData = [];
    private readonly Dictionary<int, bool[]> dmxFadeMasking = [];
    private readonly SyncItemHelper syncItemHelper = new();
    private readonly CompositeDisposable subscriptions = new();

    /// <summary>
    /// Handles playback for remote fixtures.
    /// </summary>
    public FixturePlayer(ILoggerFactory loggerFactory, IStreamScheduler scheduler)
    {
        log = loggerFactory.CreateLogger("PlayerFixture");
        this.scheduler = scheduler;
        stager = scheduler.GetStreamStager(loggerFactory.CreateLogger("StagerFixture"), this, true);

        // Every data operation the stager reports is forwarded to the sync item, so observers see
        // staged output in the same order it is queued.
        subscriptions.Add(stager.DataOperator.Subscribe(dataOp => syncItemHelper.TriggerSyncItem(log, SyncItem, dataOp.Position, dataOp.Operation)));
        // Only non-active statuses are forwarded here; the active state is signalled through the
        // data operations instead.
        subscriptions.Add(playbackActive.Where(x => x != PlayerStatuses.Active).Subscribe(x => syncItemHelper.TriggerSyncItem(log, SyncItem, x)));
        // LongRunning gives the worker its own thread, since it blocks on wait handles for the
        // player's whole lifetime.
        runnerTask = Task.Factory.StartNew(Worker, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Subscribe to get notified when the playback status of the player changes
    /// </summary>
    public IObservableWithValue<PlayerStatuses> PlaybackActive => playbackActive.AsObservableWithValue();


    /// <summary>
    /// Subscribe to get notified when we are about to send data to the universe(es)
    /// </summary>
    public IObservable<(Milliseconds, TriggerDataOperations, object)> DataOperator => stager.DataOperator;

    /// <summary>
    /// Pause the sacn processing thread
    /// </summary>
    public void PausePlayback()
    {
        log.LogTrace("Pause Playback, items in send queue: {SendQueueLength}", stager.SendQueueLength);
        // Resetting the event first makes the worker's inner loop see the pause on its next pass
        // and stop staging.
        playDataAvailable.Reset();
        stager.CancelFaders();
        stager.Paused = true;
        // Released is reported only when leaving Active, so an Inactive player stays Inactive.
        if (playbackActive.Value == PlayerStatuses.Active)
        {
            playbackActive.OnNext(PlayerStatuses.Released);
        }
    }

    /// <summary>
    /// Restart queuing data from the start position, only when any fixture is enabled
    /// </summary>
    /// <param name="localClockOffset">Offset passed to the player clock</param>
    /// <param name="cancelFaders">Cancel running faders</param>
    public void ResumePlayback(Milliseconds localClockOffset = default, bool cancelFaders = false)
    {
        // With no enabled fixture the stager is disabled (see HasAnyEnabledFixtures), so resuming
        // would only queue empty frames.
        if (!hasAnyEnabledFixtures)
        {
            return;
        }

        log.LogTrace("Resume playback");

        using (lockObject.EnterScope())
        {
            playTimestampMS = default; // start at zero
            playPosition = 0;
            if (cancelFaders)
            {
                stager.CancelFaders();
            }
        }

        // The clock is reset after position and timestamp are zeroed, so the first staged frame at
        // timestamp zero lines up with the new clock start.
        stager.ResetPlayerClock(localClockOffset);

        log.LogTrace("Start queuing data");
        // Setting the event releases the worker; it must come after the reset above or the worker
        // could stage a frame with the old position.
        playDataAvailable.Set();
        stager.Paused = false;
    }

    private void Worker()
    {
        using var scope = log.BeginScope(nameof(Worker));

        var result = PlayerStatuses.Inactive;

        // The event waiter wraps the waits below; with the master clock it is a plain WaitAny.
        using var threadSynchronizer = stager.GetEventWaiter(Id);
        while (!cts.IsCancellationRequested)
        {
            // make sure the stager has room
            threadSynchronizer.WaitUntilAnyEvent(cts.Token.WaitHandle, stager.FillBuffer);

            // Wait to be sure we aren't paused, and any pre staged updates are done
            threadSynchronizer.WaitUntilAnyEvent(playDataAvailable);

            // check the fill buffer event again in case we get paused
            while (stager.FillBuffer.WaitOne(0) && !cts.IsCancellationRequested)
            {
                // A pause can arrive between the outer wait and this check; the worker then
                // reports Released and goes back to waiting.
                if (!playDataAvailable.WaitOne(0))
                {
                    playbackActive.OnNext(PlayerStatuses.Released);
                    break;
                }

                using (lockObject.EnterScope())
                {
                    if (getDataAction != null)
                    {
                        // Write the next position's data into the buffer
                        getDataAction(playPosition, GetDimmerValue());

                        // inject any background, fade masking etc.
                        var foundData = false;
                        foreach (var (cosmosId, dataOwner) in buffers)
                        {
                            foundData = true;
                            // Ownership of each rented buffer passes to the stager here, so the
                            // dictionary is only cleared below, never disposed.
                            stager.StageData(playTimestampMS, cosmosId, dataOwner, FrameDataOperations.Normal, null);
                        }

                        buffers.Clear();

                        // Without data the player goes to Released, unless it was already
                        // Inactive, in which case it stays Inactive.
                        result = foundData ? PlayerStatuses.Active : playbackActive.Value == PlayerStatuses.Inactive
                            ? PlayerStatuses.Inactive
                            : PlayerStatuses.Released;

                        if (result != playbackActive.Value)
                        {
                            playbackActive.OnNext(result);
                        }

                        // A callback that writes no universe pauses playback, so an idle source
                        // stops the worker instead of spinning on empty frames.
                        if (!foundData)
                        {
                            PausePlayback();
                            break;
                        }
                    }

                    // Advance to the next position
                    ++playPosition;
                    // Position and timestamp advance together by one scheduler period; with a 25
                    // ms period, position 4 has timestamp 100 ms.
                    playTimestampMS += scheduler.PeriodMS;
                }
            }
        }
    }

    /// <summary>
    /// Dispose resources without rundown
    /// </summary>
    public void Dispose()
    {
        cts?.Cancel();
        // Setting the event wakes a worker blocked on playDataAvailable so it can see the
        // cancellation and exit.
        playDataAvailable.Set();
        // The wait is bounded at 5 seconds so Dispose cannot hang on a stuck worker; a timeout is
        // only logged.
        if (runnerTask?.Wait(5000) == false)
        {
            log.LogWarning("FixturePlayer.runnerTask Wait timed out");
        }
        else
        {
            // Only a finished worker's task and the handles it waits on can be disposed.
            runnerTask?.Dispose();
            playDataAvailable.Dispose();
            cts.Dispose();
        }

        subscriptions.Dispose();
        stager.Dispose();

        GC.SuppressFinalize(this);
    }

    public bool HasAnyEnabledFixtures
    {
        get => hasAnyEnabledFixtures;
        set
        {
            hasAnyEnabledFixtures = value;
            // The stager is disabled whenever no fixture is enabled, keeping the two flags in
            // step.
            stager.Disabled = !value;
        }
    }

    public string Id => "Fixture";

    public ISyncItem SyncItem { get; set; }

    public Milliseconds? DurationMS => null;

    private readonly Dictionary<int, IMemoryOwner<byte>> buffers = [];

    public void StopPlayback()
    {
        log.LogInformation("Stop fixture playback");
        if (playbackActive.Value != PlayerStatuses.Inactive)
        {
            // Transitioning is reported only from a non-inactive state; an already inactive player
            // stays Inactive.
            playbackActive.OnNext(PlayerStatuses.Transitioning);
        }

        playDataAvailable.Reset();
        stager.Paused = true;
    }

    public void PlayRealtime(Action<long, double> getDataAction)
    {
        log.LogInformation("Play realtime");
        // Stopping first pauses the worker before the callback is swapped, so no frame mixes the
        // old and new source.
        StopPlayback();

        // Clear everything in the import streams
        using (lockObject.EnterScope())
        {
            this.getDataAction = getDataAction;
            playTimestampMS = default; // start at zero
            playPosition = 0;
            stager.CancelFaders();
        }

        stager.ResetPlayerClock();

        playDataAvailable.Set();
        stager.Paused = false;
    }

    public void RestartOutput()
    {
        log.LogTrace("Restart output");

        using (lockObject.EnterScope())
        {
            playTimestampMS = default; // start at zero
            playPosition = 0;
            stager.CancelFaders();
        }

        stager.ResetPlayerClock();

        playDataAvailable.Set();
        stager.Paused = false;
    }

    public void SetBackgroundDmx(int cosmosId, byte[] dmxData)
    {
        // Null or empty data is ignored and leaves any earlier background for that universe in
        // place.
        if ((dmxData != null) && (dmxData.Length > 0))
        {
            using (lockObject.EnterScope())
            {
                backgroundData[cosmosId] = dmxData;
            }
        }
    }

    /// <summary>
    /// Called once per update cycle, all cues are in here to process
    /// </summary>
    /// <param name="cueFadeMasks">Per universe per slot fade override</param>
    public void SetCueFadeMask(Dictionary<int, bool[]> cueFadeMasks)
    {
        using (lockObject.EnterScope())
        {
            // The masks replace the previous set completely; a universe missing from this call
            // loses its mask.
            dmxFadeMasking.Clear();

            foreach (var (cosmosId, faderValues) in cueFadeMasks)
            {
                dmxFadeMasking[cosmosId] = faderValues;
            }
        }
    }

    /// <summary>
    /// This will always return a buffer rented from the memory pool and of size 512 bytes. A new buffer
    /// is prefilled with the background data (dimmed unless masked), or cleared when there is no background.
    /// </summary>
    /// <returns>A span size 512 of which you can update the bytes</returns>
    public Span<byte> GetWriteBuffer(int cosmosId)
    {
        // The first call for a universe in a frame rents and prefills the buffer; later calls
        // return the same buffer so writes accumulate.
        if (buffers.TryGetValue(cosmosId, out var value))
        {
            return value.Memory.Span[..512];
        }

        var newOwner = memoryPool.Rent(512);
        buffers.Add(cosmosId, newOwner);

        var targetSpan = newOwner.Memory.Span[..512];

        using (lockObject.EnterScope())
        {
            if (backgroundData.TryGetValue(cosmosId, out var bytes) && (bytes != null))
            {
                dmxFadeMasking.TryGetValue(cosmosId, out var masking);
                // Background shorter than 512 bytes is copied as far as it goes and the rest is
                // zeroed below, so a rented buffer never keeps stale pool contents.
                var len = CopyAndApplyDimmer(bytes, targetSpan, masking);
                if (len < targetSpan.Length)
                {
                    targetSpan[len..].Clear();
                }
            }
            else
            {
                // No background - clear the buffer
                targetSpan.Clear();
            }
        }

        return targetSpan;
    }

    private int CopyAndApplyDimmer(ReadOnlyMemory<byte> source, Span<byte> targetSpan, bool[] fadeMasking)
    {
        var sourceSpan = source.Span;
        // The copy length is capped by both spans; a mask array must be at least this long or
        // indexing throws.
        var len = Math.Min(targetSpan.Length, sourceSpan.Length);

        // Fast path: no masking
        if (fadeMasking == null)
        {
            for (var i = 0; i < len; ++i)
            {
                targetSpan[i] = dimmerLookupTable[sourceSpan[i]];
            }
        }
        else
        {
            // With masking: use conditional
            for (var i = 0; i < len; ++i)
            {
                // A masked slot keeps its raw background value and skips the dimmer; other slots
                // go through the dimmer lookup table.
                targetSpan[i] = fadeMasking[i] ? sourceSpan[i] : dimmerLookupTable[sourceSpan[i]];
            }
        }

        return len;
    }

    public void ClearBuffers()
    {
        using (lockObject.EnterScope())
        {
            foreach (var (_, owner) in buffers)
            {
                owner.Dispose();
            }

            buffers.Clear();
        }
    }

    public IFader AddFader(
        string key,
        Milliseconds? startTimeMS,
        Milliseconds duration,
        Action<double> action,
        double startValue,
        double endValue,
        Action preAction = null,
        Action postAction = null
    ) => stager.AddFader(key, startTimeMS, duration, action, startValue, endValue, preAction, postAction);

    public IFader AddFader(
        string key,
        Milliseconds? startTimeMS,
        Milliseconds duration,
        IList<FaderData> data,
        Action preAction = null,
        Action postAction = null
    ) => stager.AddFader(key, startTimeMS, duration, data, preAction, postAction);

    public ILinkedFader AddLinkedFader(IFader fader, string key, Action<double> action, double startValue, double endValue, Action preAction = null, Action postAction = null) => stager.AddLinkedFader(fader, key, action, startValue, endValue, preAction, postAction);

    public IFader AddFadeInDimmer(
        Milliseconds? startTimeMS,
        Milliseconds duration,
        Action preAction = null,
        Action postAction = null
    ) => stager.AddFader("CUE_INTENSITY", startTimeMS, duration, p => PlayerFadeDimmer = p, 0, 1, preAction, postAction);

    public void CancelFader(string key) => stager.CancelFader(key);


    /// <summary>
    /// This player returns null here; its dimming is applied while the background is copied into
    /// the write buffer.
    /// </summary>
    public IDictionary<int, (IMemoryOwner<byte> memoryOwner, bool[] cueFadeMask)> ApplyDimmer(IDictionary<int, ReadOnlyMemory<byte>> playerData) => null;

    protected override void DimmerChanged(double value)
    {
        SyncItem?.DimmerChanged(value);
    }

    public void StopAtCompletion()
    {
        StopPlayback();
    }

    public void SetLastUsedLoopCount(int loopCount)
    {
    }

    public void AddMarkTrigger(Milliseconds timestamp, int loopCount) => stager.AddMarkTrigger(timestamp, loopCount);
}

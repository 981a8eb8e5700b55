/*
 * A player takes a stager from the scheduler at construction and forwards its position, duration,
 * loop, fader and pause controls to it. The stager's data operations and every status change both
 * go to the sync item helper, so an attached ISyncItem follows the player. Output passes through
 * ApplyDimmer, which maps each byte through the current dimmer table into rented buffers. End is
 * the single exit: it clears the send queue, pauses the stager, sets the completed event and then
 * publishes the final status. Dispose calls End before it disposes the stager.
 */
using System.Buffers;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// What file and static cue players share: the stager, dimming, faders and the play status.
/// A player ends with Ended when its data runs out and with Stopped when it is stopped.
/// </summary>
public abstract class BaseCuePlayer : DimmerController, ICuePlayer, IDisposable
{
    protected readonly ILogger log;
    protected readonly StreamScheduler scheduler;
    protected readonly IStreamStager stager;
    /// <summary>
    /// Starts as Inactive; Pause, Resume and End publish into it.
    /// </summary>
    protected readonly SubjectWithValue<PlayerStatuses> playbackActive = new(PlayerStatuses.Inactive, true);
    /// <summary>
    /// Signalled once, by End. WaitForCompletion blocks on it, and End uses it both as its lock and
    /// as its already-ended flag.
    /// </summary>
    protected readonly ManualResetEvent completed = new(false);
    private readonly SyncItemHelper syncItemHelper = new();
    /// <summary>
    /// Fade masks by cosmos id, which SetCueFadeMask replaces whole; the dictionary is empty until
    /// then.
    /// </summary>
    private IDictionary<int, bool[]> cueFadeMasks = new Dictionary<int, bool[]>();

    protected BaseCuePlayer(ILoggerFactory loggerFactory, StreamScheduler scheduler, int playerId, int? internalCueId, string kind)
    {
        // Id joins kind and player id, so "Static" and 3 give "Static3". It also names the logger,
        // and the stager's logger becomes "StagerStatic3".
        Id = $"{kind}{playerId}";
        InternalCueId = internalCueId;
        log = loggerFactory.CreateLogger(Id);
        this.scheduler = scheduler;
        stager = scheduler.GetStreamStager(loggerFactory.CreateLogger("Stager" + Id), this, false);
        // Both lambdas read SyncItem on every call, so a sync item set later still receives
        // events.
        stager.DataOperator.Subscribe(x => syncItemHelper.TriggerSyncItem(log, SyncItem, x.Position, x.Operation));
        playbackActive.Subscribe(x => syncItemHelper.TriggerSyncItem(log, SyncItem, x));
    }

    public string Id { get; }

    public int? InternalCueId { get; }

    public IObservableWithValue<PlayerStatuses> PlaybackActive => playbackActive.AsObservableWithValue();

    public IObservable<(Milliseconds, TriggerDataOperations, object)> DataOperator => stager.DataOperator;

    public ISyncItem? SyncItem { get; set; }

    public virtual Milliseconds? DurationMS => MaxDurationMS;

    public Milliseconds? MaxDurationMS { get => stager.MaxDurationMS; set => stager.MaxDurationMS = value; }

    public Milliseconds? PositionMS => stager.PositionMS;

    public Milliseconds? NonLoopPositionMS => stager.NonLoopPositionMS;

    public int LoopCount => stager.LoopCount;

    public int Loop { get; protected set; } = 1;

    public int SeekId => stager.SeekId;

    public int ChannelOffset { get; set; }

    public int PlaybackLayer { get; set; }

    public int? ZoneId { get; set; }

    public byte? PriorityOverride { get; set; }

    public void SetCueFadeMask(Dictionary<int, bool[]> cueFadeMasks) => this.cueFadeMasks = cueFadeMasks;

    public IDictionary<int, (IMemoryOwner<byte> memoryOwner, bool[] cueFadeMask)> ApplyDimmer(IDictionary<int, ReadOnlyMemory<byte>> playerData)
    {
        // Takes the table reference once, so a dimmer change during the call cannot mix two levels
        // within one result.
        var table = dimmerLookupTable;
        var result = new Dictionary<int, (IMemoryOwner<byte>, bool[])>();
        foreach (var (cosmosId, data) in playerData)
        {
            // Rent may return more than data.Length bytes, and only the first data.Length are
            // written. The returned owners are not disposed here.
            var owner = MemoryPool<byte>.Shared.Rent(data.Length);
            var source = data.Span;
            var target = owner.Memory.Span;
            for (var i = 0; i < source.Length; i++)
                target[i] = table[source[i]];
            // A cosmos with no mask gets a null mask in its tuple.
            cueFadeMasks.TryGetValue(cosmosId, out var mask);
            result[cosmosId] = (owner, mask!);
        }

        return result;
    }

    /// <summary>
    /// Runs on every level change with the clamped value and passes it to the sync item, if one is
    /// set.
    /// </summary>
    protected override void DimmerChanged(double value) => SyncItem?.DimmerChanged(value);

    public IFader AddFader(string key, Milliseconds? startTimeMS, Milliseconds duration, IList<FaderData> data, Action? preAction = null, Action? postAction = null) =>
        stager.AddFader(key, startTimeMS, duration, data, preAction, postAction);

    public IFader AddFader(string key, Milliseconds? startTimeMS, Milliseconds duration, Action<double> action, double startValue, double endValue, Action? preAction = null, Action? postAction = null) =>
        stager.AddFader(key, startTimeMS, duration, action, startValue, endValue, preAction, postAction);

    public ILinkedFader AddLinkedFader(IFader fader, string key, Action<double> action, double startValue, double endValue, Action? preAction = null, Action? postAction = null) =>
        stager.AddLinkedFader(fader, key, action, startValue, endValue, preAction, postAction);

    /// <summary>
    /// Fades PlayerFadeDimmer from 0 to 1; each step rebuilds the lookup table.
    /// </summary>
    public IFader AddFadeInDimmer(Milliseconds? startTimeMS, Milliseconds duration, Action? preAction = null, Action? postAction = null) =>
        stager.AddFader("CUE_INTENSITY", startTimeMS, duration, p => PlayerFadeDimmer = p, 0, 1, preAction, postAction);

    /// <summary>
    /// Fades the player out over the duration, then stops it.
    /// </summary>
    public void SetFadeOut(Milliseconds duration) =>
        stager.AddFader("CUE_FADEOUT", null, duration, p => ControllerFadeDimmer = p, ControllerFadeDimmer, 0, () => SyncItem?.FadeOut(duration), StopPlayback);

    public void SetMasterClockOffset(Milliseconds? masterClockOffset) => stager.SetMasterClockOffset(masterClockOffset);

    public Milliseconds MasterClock => scheduler.MasterClockMS;

    /// <summary>
    /// Only flags the stager and publishes Paused. The completed event is untouched, so a paused
    /// player can still be ended.
    /// </summary>
    public void Pause()
    {
        stager.PlayerPaused = true;
        playbackActive.OnNext(PlayerStatuses.Paused);
    }

    /// <summary>
    /// Clears the stager's pause flag and publishes Playing without checking the current status.
    /// </summary>
    public void Resume()
    {
        stager.PlayerPaused = false;
        playbackActive.OnNext(PlayerStatuses.Playing);
    }

    public abstract void JumpToPosition(Milliseconds positionMS);

    public virtual void StopAtCompletion()
    {
    }

    public virtual void SetLastUsedLoopCount(int loopCount)
    {
    }

    /// <summary>
    /// Blocks the calling thread, with no timeout, until End runs.
    /// </summary>
    public void WaitForCompletion() => completed.WaitOne();

    /// <summary>
    /// Stopping goes through End, so a player that has already ended keeps its first status.
    /// </summary>
    public virtual void StopPlayback() => End(PlayerStatuses.Stopped);

    /// <summary>
    /// The first end wins; later calls do nothing.
    /// </summary>
    protected virtual void End(PlayerStatuses status)
    {
        // The lock makes the check and the set a single step, so two threads ending at once cannot
        // both get through. The status is published outside the lock.
        lock (completed)
        {
            // WaitOne(0) polls without blocking; true means the player has already ended.
            if (completed.WaitOne(0))
                return;
            // Queued output is dropped and the stager paused before completion is signalled, so
            // waiters wake to a player that sends nothing more.
            stager.ClearSendQueue(null);
            stager.Paused = true;
            completed.Set();
        }

        log.LogDebug("Player {PlayerId} {Status}", Id, status);
        playbackActive.OnNext(status);
    }

    public virtual void Dispose()
    {
        // End runs first, so waiters are released and the status published before the stager is
        // disposed.
        End(PlayerStatuses.Stopped);
        stager.Dispose();
        GC.SuppressFinalize(this);
    }
}

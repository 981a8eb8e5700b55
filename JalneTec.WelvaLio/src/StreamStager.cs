/*
 * Buffers per-universe DMX frames from a producer and hands them out, paced by a clock, to a
 * scheduler thread. StageData collects universes that share one source timestamp. QueueStagedData
 * turns that set into one queued frame. GetSendData dequeues each frame whose mapped play time
 * falls inside the current tick and keeps a copy of each universe in lastData. The source-to-play
 * mapping is masterClockOffset plus localClockOffset; it is fixed on the first frame and re-based
 * on loops, pauses and resets. FillBuffer gives back-pressure through low and high queue marks,
 * while ProcessFaders advances faders and mark triggers once per tick.
 */
using System.Buffers;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using System.Diagnostics;
using static JalneTec.WelvaLio.StreamScheduler;

namespace JalneTec.WelvaLio;

public class StreamStager : IStreamStager
{

    /// <summary>
    /// Shared lock for the staged frame, the send queue, faders and mark triggers. C# locks are
    /// re-entrant, so nested takes such as AddFader calling InternalCancelFader are allowed.
    /// </summary>
    private readonly object lockObject = new object();
    /// <summary>
    /// One pending frame keyed by universe id. Each owner is either moved into the queue by
    /// QueueStagedData or disposed when StageData replaces it.
    /// </summary>
    private readonly Dictionary<int, IMemoryOwner<byte>> stageData = new Dictionary<int, IMemoryOwner<byte>>();
    private readonly Dictionary<int, DmxDebugData> stageDebugData = new Dictionary<int, DmxDebugData>();
    /// <summary>
    /// Merge priority is kept per universe, while stagePriority and stageZoneId below hold one
    /// value for the whole frame, set by the last universe staged.
    /// </summary>
    private readonly Dictionary<int, byte?> stageMergePriority = new Dictionary<int, byte?>();
    /// <summary>
    /// Invalid means nothing is staged; the first StageData call of a frame sets it and later calls
    /// keep it.
    /// </summary>
    private Milliseconds stageTimestampMS = Milliseconds.Invalid;
    private byte? stagePriority;
    private int? stageZoneId;
    /// <summary>
    /// True until the first frame is queued, so only that frame (or an End marker if none was
    /// queued) carries the first-frame flag.
    /// </summary>
    private bool stageFirstFrame = true;
    private int stageLoopCount;

    /// <summary>
    /// Signalled while the producer should stage more data; it starts set so filling begins at
    /// once.
    /// </summary>
    private readonly ManualResetEvent fillEvent = new(true);
    private readonly ILogger log;
    private FrameDataOperations stageOperation = FrameDataOperations.Normal;
    /// <summary>
    /// Frames waiting for their play time, oldest first; every SendData in it is dereferenced when
    /// the queue is cleared.
    /// </summary>
    private readonly Queue<InternalQueueData> sendQueue = new();
    /// <summary>
    /// Set when an End frame is played or a clear finishes; ResetPlayerClock resets it.
    /// </summary>
    private readonly ManualResetEvent endOfDataEvent = new ManualResetEvent(true);
    private bool dataIsFed;
    private bool anyDataProvided;
    private readonly StreamScheduler scheduler;
    /// <summary>
    /// Source-to-play offset. It is null until the first frame is played, after an unpause, or when
    /// it is set to null from outside.
    /// </summary>
    private Milliseconds? masterClockOffset;
    /// <summary>
    /// Extra offset added on top of the master offset, supplied through ResetPlayerClock.
    /// </summary>
    private Milliseconds localClockOffset = new Milliseconds();
    /// <summary>
    /// Set by ClearSendQueue and cleared only by ResetPlayerClock; while it is set, GetSendData
    /// keeps fillEvent reset.
    /// </summary>
    private bool stopPending;
    private Milliseconds sourcePeriodMS;

    /// <summary>
    /// Play time of the last computed next tick, used to pace ticks when the queue runs dry.
    /// </summary>
    private Milliseconds lastTargetTimestampMS = Milliseconds.Zero;
    /// <summary>
    /// Play time that the non-loop position counts from; NonLoopPositionMS is the last master clock
    /// reading minus this.
    /// </summary>
    private Milliseconds? nonLoopOffsetTimestamp;
    private Milliseconds? nonLoopTimestampMS;
    /// <summary>
    /// Quantized source time of the last Play frame. A later loop maps the non-loop position
    /// relative to this base.
    /// </summary>
    private Milliseconds? lastLoopOffsetTimestamp;
    private Milliseconds lastPlayedTimestamp = new Milliseconds(0);
    /// <summary>
    /// Incremented on each Loop frame played.
    /// </summary>
    private int seekId = 0;
    
    private readonly MemoryPool<byte> memoryPool = MemoryPool<byte>.Shared;

    /// <summary>
    /// Keyed by FadeId. Keys stay unique among these faders because same-key faders are cancelled
    /// before a new one is added.
    /// </summary>
    private readonly Dictionary<int, Fader> faders = new();
    /// <summary>
    /// Linked faders are attached to a parent fader. This map lets ProcessFaders drop completed
    /// ones and lets AnyFaders count them.
    /// </summary>
    private readonly Dictionary<int, ILinkedFader> linkedFaders = new();

    /// <summary>
    /// Emits FadeStart, FadeComplete and MarkTrigger events, plus anything passed to
    /// TriggerDataOperator. Rx subjects call subscribers synchronously on the raising thread, which
    /// for fader events is inside the lock.
    /// </summary>
    private readonly System.Reactive.Subjects.Subject<(Milliseconds Position, TriggerDataOperations Operation, object? Extra)>
        dataOperatorSubject = new();

    

    private readonly IPlayer player;
    public WaitHandle FillBuffer => fillEvent;
    public WaitHandle EndOfData => endOfDataEvent;
    public int SeekId => seekId;

    public bool Paused { get; set; }

    /// <summary>
    /// Master clock reading taken at the end of each GetSendData. PositionMS and the non-loop
    /// position are computed from it, not from a live clock read.
    /// </summary>
    private Milliseconds? lastUsedMasterClockMS;

    public bool PlayerPaused
    {
        get => playerPaused;
        set
        {
            playerPaused = value;
            // Unpausing drops the offset, so the next queued frame re-derives it from the tick it
            // plays on instead of keeping the paused mapping.
            if (!value) masterClockOffset = null;
        }
    }
    public IThreadSynchronizer GetEventWaiter(string name)
    {
        return scheduler.GetEventWaiter(name);
    }

    /// <summary>
    /// With a debug master clock the queue marks are halved, to 1 and 2 instead of 2 and 4.
    /// </summary>
    private readonly bool isDebugMasterClock;
    private int queuedFrames;
    /// <summary>
    /// Each trigger fires once, when LoopCount equals its loop and the non-loop position reaches
    /// its position.
    /// </summary>
    private readonly IList<(Milliseconds Position, int Loop)> markTriggers = new List<(Milliseconds, int)>();
    /// <summary>
    /// Starts disabled; while disabled, queuing a frame does not wake the scheduler.
    /// </summary>
    private bool disabled = true;
    private bool playerPaused;

    public bool Disabled
    {
        get => disabled;
        set
        {
            disabled = value;
            // Frames queued while disabled did not signal the scheduler, so re-enabling signals it
            // now.
            if (!value && sendQueue.Any()) scheduler.StagersHaveData.Set();
        }
    }

    public bool RunFadersWhenDisabled { get; private set; }
    
    public int LoopCount { get; private set; }

    public StreamStager(ILogger log, StreamScheduler scheduler, IPlayer player, bool runFadersWhenDisabled)
    {
        this.log = log;
        this.player = player;
        this.scheduler = scheduler;
        sourcePeriodMS = scheduler.PeriodMS;
        
        RunFadersWhenDisabled = runFadersWhenDisabled;
        isDebugMasterClock = scheduler.MasterClock is DebugMasterClock;
    }

    public void SetFillEvent()
    {
        fillEvent.Set();
    }

    public void TriggerDataOperator(Milliseconds position, TriggerDataOperations operation, object? extra = null)
    {
        dataOperatorSubject.OnNext((position, operation, extra));
    }

    public IObservable<(Milliseconds Position, TriggerDataOperations Operation, object? Extra)> DataOperator =>
        dataOperatorSubject.AsObservable();

    public IFader AddFader(string key, Milliseconds? startTimestampMS, Milliseconds duration, Action<double> action, double startValue, double endValue, Action? preAction = null, Action? postAction = null)
    {
        lock (lockObject) {
            // Replaces any fader with the same key, without running that fader's post action.
            InternalCancelFader(key);
            // The offset is null until the first frame plays. In that case the last master clock
            // reading is used; before the first reading the start is logged as null.
            var startLog = startTimestampMS.HasValue ? (startTimestampMS.Value + (masterClockOffset ?? lastUsedMasterClockMS) + localClockOffset)?.ToString("N0") : "ASAP";
            var fader = new Fader(key, duration, startTimestampMS, action, startValue, endValue, preAction, postAction);
            faders.Add(fader.FadeId, fader);
            log.LogDebug("Adding fade {FadeId} with key {FadeKey}, start at {StartTimestampMS} (cur {TimestampMS}), duration {FadeDuration} ({StartValue:P0} - {EndValue:P0})", fader.FadeId, fader.FadeKey, startLog, lastUsedMasterClockMS, duration, startValue, endValue);
            return fader;
        }
    }
    
    public void AddMarkTrigger(Milliseconds position, int loopCount)
    {
        lock (lockObject) {
            markTriggers.Add((position, loopCount));
        }
    }

    public IFader AddFader(string key, Milliseconds? startTimestampMS, Milliseconds duration, IList<FaderData> data, Action? preAction = null, Action? postAction = null)
    {
        lock (lockObject) {
            InternalCancelFader(key);
            // Same start logging as the single-action overload, including the null start before
            // the first clock reading.
            var startLog = startTimestampMS.HasValue ? (startTimestampMS.Value + (masterClockOffset ?? lastUsedMasterClockMS) + localClockOffset)?.ToString("N0") : "ASAP";

            var fader = new Fader(key, duration, startTimestampMS, data, preAction, postAction);
            faders.Add(fader.FadeId, fader);
            log.LogDebug("Adding fade {FadeId} with key {FadeKey}, start at {StartTimestampMS} (cur {TimestampMS}), duration {FadeDuration}", fader.FadeId, fader.FadeKey, startLog, lastUsedMasterClockMS, duration);
            return fader;
        }
    }
    
    public ILinkedFader AddLinkedFader(IFader parentFader, string key, Action<double> action, double startValue, double endValue, Action? preAction = null, Action? postAction = null)
    {
        lock (lockObject) {
            // Cancels a plain fader with this key; InternalCancelFader only looks in faders, so
            // other linked faders with the same key remain.
            InternalCancelFader(key);
            
            var fader = new LinkedFader(key, [new FaderData(startValue, endValue, action)], preAction, postAction);
            parentFader.AddLinkedFader(fader);
            linkedFaders.Add(fader.FadeId, fader);
            // If the parent has already finished, the linked fader jumps to its end value at once,
            // inside the lock. It is then removed on the next ProcessFaders pass.
            if (parentFader.Completed) {
                fader.PreAction?.Invoke();
                action.Invoke(endValue);
                fader.PostAction?.Invoke();
                fader.Completed = true;
            }
            return fader;
        }
    }

    
    
    public void CancelFader(string key)
    {
        // InternalCancelFader takes the lock itself; post actions are not run on this path.
        InternalCancelFader(key);
    }

    public void CancelFaders()
    {
        lock (lockObject) {
            // Drops every fader and linked fader without running post or end actions.
            faders.Clear();
            linkedFaders.Clear();
        }
    }

    private void InternalCancelFader(string key, bool executePostAction = false)
    {
        lock (lockObject) {
            // ToList copies the matches so entries can be removed while looping.
            foreach (var kvp in faders.Where(x => x.Value.FadeKey == key).ToList()) {
                log.LogDebug("Cancel fade {FadeId} with key {FadeKey}", kvp.Value.FadeId, kvp.Value.FadeKey);
                if (executePostAction) {
                    // Post actions run on the thread pool, outside the lock, and an exception is
                    // only logged.
                    ThreadPool.QueueUserWorkItem(b => {
                        try {
                            kvp.Value.PostAction?.Invoke();
                        } catch (Exception ex) {
                            log.LogError(ex, "Exception during Fade PostAction in Stager: {Message}", ex.Message);
                        }
                    });
                }
                faders.Remove(kvp.Key);
            }
        }
    }

    public Dictionary<int, SendData>? ApplyDimmer(IDictionary<int, SendData> playerData)
    {
        // Returns null, meaning no dimmed data, when there are no faders and the player does not
        // need a dimmer.
        if (!AnyFaders && !player.RequiresDimmer) return null;

        // Universes without DMX data are left out, so they are absent from the result too.
        var dimmedData = player.ApplyDimmer(playerData.Where(x => x.Value.DmxData is not null).ToDictionary(x => x.Key, x => (ReadOnlyMemory<byte>)x.Value.DmxData!.Memory));
        if (dimmedData is null)
            return null;

        var data = new Dictionary<int, SendData>();
        foreach (var kvp in dimmedData) {
            byte? priority = null;
            byte? mergePriority = null;
            int? zoneId = null;
            // Priority, merge priority and zone come from the original entry; a universe the
            // player returns that was not in the input gets nulls.
            if (playerData.TryGetValue(kvp.Key, out var originalData)) {
                priority = originalData.Priority;
                mergePriority = originalData.MergePriority;
                zoneId = originalData.ZoneId;
            }
            data.Add(kvp.Key, new SendData {
                CosmosId = kvp.Key,
                DmxData = kvp.Value.memoryOwner,
                Priority = priority,
                MergePriority = mergePriority,
                FadeMasking = kvp.Value.cueFadeMask,
                ZoneId = zoneId,
            });
        }

        return data;
    }

    /// <summary>
    /// Collects one universe of a frame. With None sync, restaging a universe already in the frame
    /// flushes the frame first. With Loose sync, a timestamp more than a third of the scheduler
    /// period away from the staged one flushes it; with a 30 ms period, 100 and 105 stay in one
    /// frame while 111 starts a new one. Other modes never flush here.
    /// </summary>
    public void StageData(Milliseconds timestampMS, int cosmosId, IMemoryOwner<byte> dmxData, FrameDataOperations operation, DmxDebugData debugData, SyncModes syncMode = SyncModes.Loose, byte? priority = null, int loopCount = 0, int? zoneId = null, byte? mergePriority = null)
    {
        lock (lockObject)
        {
            switch (syncMode)
            {
                case SyncModes.None:
                    if (stageData.ContainsKey(cosmosId))
                        QueueStagedData();
                    break;
                case SyncModes.Loose:
                    if (stageTimestampMS != Milliseconds.Invalid)
                        if ((timestampMS - stageTimestampMS).Abs() > scheduler.PeriodMS / 3)
                            QueueStagedData();
                    break;
            }

            // dataIsFed latches true once the queue reaches the low mark; QueueEndOfData and
            // ClearSendQueue clear it.
            if (IsQueueAboveLowMark && !dataIsFed)
                dataIsFed = true;

            // Restaging a universe in the same frame replaces its buffer and disposes the earlier
            // owner.
            if (stageData.TryGetValue(cosmosId, out var oldStaged))
                oldStaged.Dispose();
            
            stageData[cosmosId] = dmxData;
            // Priority and zone are one value for the whole frame, so the last universe staged
            // sets them for all universes.
            stagePriority = priority;
            stageMergePriority[cosmosId] = mergePriority;
            stageZoneId = zoneId;

            if (stageTimestampMS == Milliseconds.Invalid)
                stageTimestampMS = timestampMS;

            // Loop count and operation are also frame-wide, and the last write wins.
            stageLoopCount = loopCount;
            stageOperation = operation;
            stageDebugData[cosmosId] = debugData;
        }
    }

    /// <summary>
    /// Null while the master offset is null.
    /// </summary>
    internal Milliseconds? MasterClockOffset => masterClockOffset + localClockOffset;

    private readonly Dictionary<int, SendData> lastData = new();
    /// <summary>
    /// Bumps the reference counter of every entry and returns the live dictionary rather than a
    /// copy. It returns null before any frame has been played.
    /// </summary>
    internal Dictionary<int, SendData>? GetLastData()
    {
        if (lastData.Count == 0)
            return null;
        
        foreach (var sendData in lastData)
        {
            sendData.Value.ReferenceCounter++;
        }
        
        return lastData;
    }
    
    /// <summary>
    /// True when the end of the current source period, mapped back to source time, passes
    /// MaxDurationMS. With max 10000, offsets totalling 2000, period 25 and clock 11980, the value
    /// is 11980+24-2000 = 10004, so the stream is stale. False when no maximum is set or no offset
    /// is known yet.
    /// </summary>
    public bool IsStale(Milliseconds clock)
    {
        if (MaxDurationMS is null || masterClockOffset is null)
            return false;

        clock += sourcePeriodMS - Milliseconds.One;
        
        var nonLoopClock = clock - masterClockOffset.Value - localClockOffset;
        return MaxDurationMS is not null && nonLoopClock > MaxDurationMS;

    }

    /// <summary>
    /// Called per scheduler tick. Returns every queued frame whose play time falls before the end
    /// of this tick, merged per universe, or null with nextTimestamp set to when data is next due.
    /// isFinished is true once the End frame is played. The finally block updates back-pressure and
    /// position values on every path.
    /// </summary>
    internal (Dictionary<int, SendData>?, bool IsFinished) GetSendData(Milliseconds playTimestamp, out Milliseconds? nextTimestamp, out Milliseconds? sourceTimestamp, out bool isFirstFrame, out FrameDataOperations operation)
    {
        var sendData = new Dictionary<int, SendData>();
        
        // Last millisecond of the tick; with play 1000 and period 25 it is 1024.
        var endTimestamp = playTimestamp + sourcePeriodMS - Milliseconds.One;
        nextTimestamp = null;
        var isFinished = false;
        sourceTimestamp = null;
        isFirstFrame = false;
        operation = FrameDataOperations.Normal;

        try
        {
            lock (lockObject)
            {

                // While the player is paused nothing is dequeued, and a null entry stops the loop.
                while (!PlayerPaused && sendQueue.TryPeek(out var data))
                {
                    if (data is null)
                        break;

                    // A Loop frame jumps the source time backwards, so the offset is re-based so
                    // that this frame plays at the current tick (the next one when this tick
                    // already holds the frame before it) instead of waiting for its old timeline
                    // position.
                    if (data.Operation == FrameDataOperations.Loop && masterClockOffset is not null)
                    {
                        // Worked example: play 5000 and a loop frame at source 0 give offset 5000
                        // when this tick is still empty, and 5025 when it already holds a frame.
                        masterClockOffset = playTimestamp + (sendData.Count != 0 ? sourcePeriodMS : Milliseconds.Zero) - data.SourceTimestampMS;
                        operation = data.Operation;
                        this.log.LogTrace("Operation {DataOperation}, setting master clock offset: {Offset:N0}, new pos {NewPos:N0} ms", data.Operation, masterClockOffset, PositionMS?.InternalValue);
                    }

                    if (masterClockOffset is null)
                    {
                        // The first frame fixes the mapping: play 2000 and source 0 give offset
                        // 2000. The non-loop fields start from the same point.
                        masterClockOffset = playTimestamp - data.SourceTimestampMS;
                        nonLoopOffsetTimestamp = masterClockOffset;
                        lastLoopOffsetTimestamp = Milliseconds.Zero;
                        this.log.LogTrace("Setting master clock offset: {Offset:N0}", masterClockOffset);
                    }
                    
                    var endTS = data.GetTimestampMS(masterClockOffset.Value + localClockOffset);
                    // A frame due at or after the tick end waits. If earlier frames were taken
                    // this tick they are returned; otherwise null is returned with nextTimestamp
                    // at that frame's time.
                    if (endTS >= endTimestamp)
                    {
                        nextTimestamp = endTS;
                        if (sendData.Count != 0)
                            break;
                        
                        return (null, isFinished);
                    }
                    
                    // The frame was only peeked above; it is dequeued here under the same lock, so
                    // it is the same entry.
                    if (!sendQueue.TryDequeue(out var queueData))
                        break;
                
                    if (queueData is null)
                        break;
                    
                    player.SetLastUsedLoopCount(data.LoopCount);
                    lastPlayedTimestamp = data.SourceTimestampMS;
                    foreach (var item in queueData.Data)
                    {
                        // When two frames in one tick hold the same universe, the earlier buffer
                        // is dereferenced and the later one wins.
                        if (sendData.TryGetValue(item.CosmosId, out var existing))
                            existing.Deref();
                        
                        sendData[item.CosmosId] = item;

                        // lastData keeps its own pool buffer per universe, of at least 512 bytes,
                        // rented once and reused on later frames.
                        if (!lastData.TryGetValue(item.CosmosId, out var lastSendData))
                        {
                            
                            lastSendData = new SendData { CosmosId = item.CosmosId, DmxData = memoryPool.Rent(512) };
                            lastData.Add(item.CosmosId, lastSendData);
                            
                        }

                        if (lastSendData.DmxData is not null)
                        {
                            // TryCopyTo copies nothing when the source is larger than the target
                            // buffer, and the previous content stays.
                            item.DmxData?.Memory.TryCopyTo(lastSendData.DmxData.Memory);

                            lastSendData.Priority = item.Priority;
                            lastSendData.MergePriority = item.MergePriority;
                            lastSendData.ZoneId = item.ZoneId;
                        }
                    }


                    // The End marker carries no source data, so it does not overwrite the
                    // operation, first-frame flag or source time taken from earlier frames in the
                    // same tick.
                    if (data.Operation != FrameDataOperations.End)
                    {
                        operation = data.Operation;
                        isFirstFrame = data.IsFirstFrame;
                        sourceTimestamp = data.SourceTimestampMS;
                    }

                    if (queueData.Operation == FrameDataOperations.End)
                    {
                        isFinished = true;
                        endOfDataEvent.Set();
                    }
                    else
                    {
                        // A Play frame, or any frame while the non-loop origin is null, restarts
                        // the non-loop position here and stores the quantized source time as the
                        // loop base.
                        if (data.Operation == FrameDataOperations.Play || nonLoopOffsetTimestamp is null)
                        {
                            nonLoopOffsetTimestamp = playTimestamp;
                            lastLoopOffsetTimestamp = Quantize(data.SourceTimestampMS);
                        }

                        if (data.Operation == FrameDataOperations.Loop)
                        {
                            // After a loop, the non-loop position becomes source time relative to
                            // the Play base. With base 0, a loop frame at 10000 and play 50000,
                            // the offset is 40000, so the position reads 10000 at that tick.
                            nonLoopOffsetTimestamp = playTimestamp - (data.SourceTimestampMS - lastLoopOffsetTimestamp.GetValueOrDefault());
                            seekId++;
                        }


                        LoopCount = data.LoopCount;

                    }
                }
            }

            if (sendData.Count == 0)
            {

                // While paused, the offset and the non-loop origin slide with the clock, so the
                // positions stay at the last played point. For example, last played 3000 at play
                // 9000 gives offset 6000.
                if (PlayerPaused)
                {
                    masterClockOffset = playTimestamp - lastPlayedTimestamp;
                    nonLoopOffsetTimestamp = lastPlayedTimestamp - lastLoopOffsetTimestamp;
                    nonLoopOffsetTimestamp = playTimestamp - nonLoopOffsetTimestamp;
                    lastTargetTimestampMS = playTimestamp;
                }
                
                // Idle ticks advance one period from the last target, but a tick more than 1 ms
                // late restarts from itself. With last target 1000 and period 25, the next is
                // 1025, yet play 1100 gives 1125.
                nextTimestamp = lastTargetTimestampMS + sourcePeriodMS;
                if (playTimestamp > nextTimestamp + Milliseconds.One) nextTimestamp = playTimestamp + sourcePeriodMS;
                return (null, isFinished);
            }

            // When every due frame was taken and none is waiting, the next tick is one period
            // after the last target.
            nextTimestamp ??= lastTargetTimestampMS + sourcePeriodMS;
            return (sendData, isFinished);
        }
        finally
        {
            // Stored so idle ticks and the next call count from it.
            if (nextTimestamp is not null)
                lastTargetTimestampMS = nextTimestamp.Value;

            // Asks the producer for more only below the low mark and when no clear is pending.
            if (!stopPending && !IsQueueAboveLowMark)
                fillEvent.Set();
            else
                fillEvent.Reset();

            // All position values use this reading, so they change only once per GetSendData.
            lastUsedMasterClockMS = scheduler.MasterClockMS;

            UpdateNonLoopPosition();
        }
    }

    /// <summary>
    /// Floors to a whole scheduler period; with 25 ms, 1037 becomes 1025.
    /// </summary>
    private Milliseconds Quantize(Milliseconds input)
    {
        return ((input / scheduler.PeriodMS).Floor() * scheduler.PeriodMS);
    }

    /// <summary>
    /// Moves the staged frame into the queue, sorted by universe id; the buffers move with it, so
    /// the stage no longer owns them. An empty stage still resets the stage fields and re-checks
    /// the high mark.
    /// </summary>
    public void QueueStagedData()
    {
        var data = new List<SendData>();
        lock (lockObject)
        {
            foreach (var kvp in stageData)
            {
                stageDebugData.TryGetValue(kvp.Key, out var debugData);
                stageMergePriority.TryGetValue(kvp.Key, out var mergePriority);

                data.Add(new SendData {
                    CosmosId = kvp.Key,
                    DmxData = kvp.Value,
                    Priority = stagePriority,
                    MergePriority = mergePriority,
                    ZoneId = stageZoneId
                });
            }

            if (data.Count > 0)
            {
                sendQueue.Enqueue(new InternalQueueData(stageTimestampMS, data.OrderBy(x => x.CosmosId).ToList(), stageFirstFrame, stageLoopCount, stageOperation));
                queuedFrames++;
                stageFirstFrame = false;
                // Records that an End frame may be queued and that clearing must wait for the
                // scheduler.
                anyDataProvided = true;

                if (!Disabled)
                    scheduler.StagersHaveData.Set();
            }

            // At the high mark, or while a clear is pending, the producer is paused until GetSendData
            // drains the queue below the low mark.
            if (stopPending || IsQueueAboveHighMark)
            {
                if (sendQueue.Count != 0)
                    dataIsFed = true;
                fillEvent.Reset();
            }

            // Only the buffer map, merge priorities, timestamp and operation are reset. Priority,
            // zone and loop count keep their values until the next StageData call sets them.
            stageData.Clear();
            stageMergePriority.Clear();
            stageTimestampMS = Milliseconds.Invalid;
            stageOperation = FrameDataOperations.Normal;
        }
    }

    public bool AnyDataProvided => anyDataProvided;

    /// <summary>
    /// Flushes the staged frame, then appends an End marker with no data, but only if anything was
    /// ever queued. GetSendData reports finished when it reaches that marker.
    /// </summary>
    public void QueueEndOfData()
    {
        QueueStagedData();
        dataIsFed = false;

        if (anyDataProvided)
        {
            lock (lockObject) {
                // Later frames no longer claim to be first.
                sendQueue.Enqueue(new InternalQueueData(Milliseconds.Invalid, [], stageFirstFrame, 0, FrameDataOperations.End));
                stageFirstFrame = false;
            }
            log.LogTrace("Queued {QueuedFrames} frames before EndOfData", queuedFrames);
        }
    }

    /// <summary>
    /// Empties the queue and dereferences each buffer; lastData is left as it is.
    /// </summary>
    private void ClearQueue()
    {
        lock (lockObject)
        {
            while (sendQueue.TryDequeue(out var data))
            {
                foreach (var sendData in data.Data)
                {
                    sendData.Deref();
                }
            }
        }
    }

    /// <summary>
    /// Stops the producer and empties the queue. When data was ever queued, it registers a
    /// finish-up event with the scheduler and waits on it before clearing, through the given
    /// synchronizer or for up to 5 seconds, then waits up to 5 seconds more afterwards. stopPending
    /// stays true until ResetPlayerClock.
    /// </summary>
    public void ClearSendQueue(IThreadSynchronizer? threadSynchronizer)
    {
        stopPending = true;
        WaitHandle? finishUpEvent = null;
        if (anyDataProvided)
        {
            finishUpEvent = scheduler.AddFinishUpEvent();
            if (threadSynchronizer is not null)
            {
                threadSynchronizer.WaitUntilAnyEvent(finishUpEvent);
            }
            else
            {
                if (!finishUpEvent.WaitOne(5000))
                    log.LogWarning("scheduler.FinishUpEvent initial Wait timed out");
            }
        }

        fillEvent.Reset();
        // Flushes anything still staged, so ClearQueue releases those buffers too.
        QueueStagedData();

        if (anyDataProvided)
        {
            ClearQueue();
        }
        
        dataIsFed = false;

       log.LogTrace("Waiting for completion");

        if (finishUpEvent is not null && !finishUpEvent.WaitOne(5000))
            log.LogWarning("scheduler.FinishUpEvent Wait timed out");

        // The event is removed even after a timeout.
        if (finishUpEvent is not null)
            scheduler.RemoveFinishUpEvent(finishUpEvent);
            
        log.LogTrace("Queue cleared");

        endOfDataEvent.Set();
    }

    /// <summary>
    /// Clears the queue, then restarts timing from the current master clock with the given local
    /// offset and re-enables filling. The master offset itself is not changed here.
    /// </summary>
    public void ResetPlayerClock(Milliseconds localClockOffset = default)
    {
        log.LogTrace("Reset Worker Clock, offset {LocalClockOffset:N0} ms", localClockOffset.InternalValue);
        
        ClearSendQueue(null);
        // Reset after ClearSendQueue set it, so EndOfData waits for the end of the new stream.
        endOfDataEvent.Reset();
        var time = scheduler.MasterClockMS;
        // Until the next tick, PositionMS and the fader start logs count from 0 or null.
        lastUsedMasterClockMS = null;
        this.localClockOffset = localClockOffset;
        lastTargetTimestampMS = time;
        UpdateNonLoopPosition();
        // Lifts the stop set by ClearSendQueue, then asks the producer for data.
        stopPending = false;
        fillEvent.Set();
    }

    public void SetMasterClockOffset(Milliseconds? masterClockOffset)
    {
        this.masterClockOffset = masterClockOffset;
    }
    
    public void SetSourcePeriodMS(Milliseconds? periodMS)
    {
        // Null reverts to the scheduler period. The log shows 1000 divided by the period as a
        // frequency, e.g. 40 for 25 ms.
        sourcePeriodMS = periodMS ?? scheduler.PeriodMS;
        log.LogDebug("Source Period {SourcePeriodMS:N2} ms ({SourceFreq:N1}) for player {PlayerId}", sourcePeriodMS.InternalValue, 1000/sourcePeriodMS.InternalValue, PlayerId);
    }

    /// <summary>
    /// Unregisters from the scheduler first, then releases staged, queued and last-played buffers.
    /// </summary>
    public void Dispose()
    {
        scheduler.RemoveStager(this);
        QueueStagedData();
        ClearQueue();
        foreach (var kvp in lastData)
        {
            kvp.Value.Deref();
        }
        lastData.Clear();
    }

    public bool AnyFaders
    {
        get {
            lock (lockObject) {
                return faders.Count != 0 || linkedFaders.Count != 0;
            }
        }
    }

    /// <summary>
    /// Called per tick. Runs each fader for this timestamp, collects finished faders and their post
    /// actions, and drops completed linked faders. On the last frame, all remaining faders are
    /// marked completed and cleared, and their post actions still run. Post actions then run in
    /// order on one thread-pool item outside the lock, and an exception stops the rest and is
    /// logged. Mark triggers are fired last.
    /// </summary>
    internal void ProcessFaders(Milliseconds timestampMS, bool isLastFrame)
    {
        List<int>? completed = null;
        List<(int, Action)>? postActions = null;
        
        lock (lockObject)
        {
            // Faders
            foreach (var fader in faders.Values)
            {
                // IsStarted raises FadeStart and IsFinished raises FadeComplete. Both are raised
                // inside the lock, before the fader is removed.
                var result = fader.Process(timestampMS, isLastFrame);
                if (result.IsStarted)
                {
                    TriggerDataOperator(timestampMS, TriggerDataOperations.FadeStart, new FadeData { Id = fader.FadeId, Key = fader.FadeKey });
                }
                
                if (result.IsFinished)
                {
                    completed ??= [];
                    completed.Add(fader.FadeId);
                    if (fader.PostAction is not null)
                        (postActions ??= []).Add((fader.FadeId, fader.PostAction));
                    fader.Completed = true;
                    log.LogDebug("Completed fade {FadeId} - {FadeKey}", fader.FadeId, fader.FadeKey);
                    
                    TriggerDataOperator(timestampMS, TriggerDataOperations.FadeComplete, new FadeData { Id = fader.FadeId, Key = fader.FadeKey });
                }
            }

            // LinkedFaders
            if (linkedFaders.Count != 0)
            {
                List<int>? completedFaders = null;
                foreach (var kvp in linkedFaders)
                {
                    if (kvp.Value.Completed)
                    {
                        completedFaders ??= [];
                        completedFaders.Add(kvp.Key);
                    }
                }

                if (completedFaders is not null)
                {
                    foreach (var fadeId in completedFaders)
                    {
                        linkedFaders.Remove(fadeId);
                    }
                }
            }

            // Removal happens after the loop, because a dictionary cannot change while it is
            // enumerated.
            if (completed is not null)
            {
                foreach (var item in completed)
                {
                    faders.Remove(item);
                }
            }

            if (isLastFrame)
            {
                lock (lockObject) {
                    foreach (var fader in faders.Values) {
                        if (fader.PostAction is not null)
                            (postActions ??= []).Add((fader.FadeId, fader.PostAction));
                        
                        fader.Completed = true;
                        log.LogDebug("Ending fade {FadeId} - {FadeKey}", fader.FadeId, fader.FadeKey);
                    }

                    faders.Clear();
                    linkedFaders.Clear();
                }
            }
        }

        if (postActions is not null && postActions.Count > 0)
        {
            ThreadPool.QueueUserWorkItem(actions =>
            {
                try
                {
                    foreach (var action in actions)
                    {
                        action.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Exception during fader post actions in Stager: {Message}", ex.Message);
                }
            }, postActions.Select(x => x.Item2).ToList(), false);
            postActions.Clear();
        }
        
        if (markTriggers.Count > 0)
        {
            lock (lockObject) {
                // ToList allows removal while iterating; triggers for other loop counts stay.
                foreach (var markTrigger in markTriggers.Where(x => x.Loop == LoopCount && x.Position <= NonLoopPositionMS).ToList()) {
                    dataOperatorSubject.OnNext((markTrigger.Position, TriggerDataOperations.MarkTrigger, null));
                    markTriggers.Remove(markTrigger);
                }
            }
        }
    }

    /// <summary>
    /// Source position at the last master clock reading. It is null while no offset is known, and a
    /// missing reading counts as 0.
    /// </summary>
    public Milliseconds? PositionMS
    {
        get
        {
            Milliseconds time = lastUsedMasterClockMS ?? 0;
            var offset = masterClockOffset + localClockOffset;
            if (offset is null)
                return null;
            return time - offset.Value;
        }
    }

    public Milliseconds? NonLoopPositionMS => nonLoopTimestampMS;

    private void UpdateNonLoopPosition()
    {
        // Null until a played frame sets the non-loop origin.
        nonLoopTimestampMS = nonLoopOffsetTimestamp is not null
            ? (lastUsedMasterClockMS ?? 0) - nonLoopOffsetTimestamp!.Value
            : null;
    }

    /// <summary>
    /// With the normal clock, 2 queued frames reach the low mark and 4 reach the high mark.
    /// </summary>
    public bool IsQueueAboveLowMark => sendQueue.Count >=  (isDebugMasterClock ? 1 : 2);
    public bool IsQueueAboveHighMark => sendQueue.Count >= (isDebugMasterClock ? 2 : 4);
    public int SendQueueLength => sendQueue.Count;

    public string PlayerId => player.Id;
    
    public Milliseconds? MaxDurationMS { get; set; }

    /// <summary>
    /// Shifts a DMX buffer in place by channelOffset and zero-fills the gap. With length 512 and
    /// offset 3, channels 0..508 move to 3..511 and 0..2 are cleared; with offset -3, channels
    /// 3..511 move to 0..508 and 509..511 are cleared. Zero, or an offset whose size is at least
    /// length, leaves the array unchanged.
    /// </summary>
    internal static void ApplyChannelOffset(byte[] array, int length, int channelOffset)
    {
        if (channelOffset > 0 && channelOffset < length)
        {
            Array.Copy(array, 0, array, channelOffset, length - channelOffset);
            Array.Clear(array, 0, channelOffset);
        }
        else if (channelOffset < 0 && -channelOffset < length)
        {
            Array.Copy(array, -channelOffset, array, 0, length + channelOffset);
            Array.Clear(array, length + channelOffset, -channelOffset);
        }
    }
}

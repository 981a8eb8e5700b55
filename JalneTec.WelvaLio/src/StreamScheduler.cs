/*
 * Runs a dedicated send loop that, once per timer period, collects the current DMX frames from the
 * registered stream stagers. It merges frames that address the same zone and universe by priority
 * and merge mode, then hands the result to the output manager. Stagers register through
 * GetStreamStager and are read under a shared lock, while the loop itself owns the merged buffers,
 * the set of universes already sent and the end-of-data state. When no stager supplies data, or a
 * single universe disappears, an end-of-data operation (repeat last, blackout, stop, or blackout
 * then stop) runs after a 100 ms debounce. SendData buffers are reference counted and released
 * through Deref as they are merged or sent. StopOutput and Dispose signal the loop through shared
 * flags and wake events, then wait for it for up to 5 seconds.
 */
using System.Buffers;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using JalneTec.WelvaLio.Contract;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio
{
    /// <summary>
    /// The constructor starts the worker, so an instance sends from the moment it is created until
    /// Dispose sets shutdown.
    /// </summary>
    public class StreamScheduler : IStreamScheduler
    {
        /// <summary>
        /// Timer handed to the master clock's waiter; its PeriodMS seeds periodMS at construction.
        /// </summary>
        private readonly IHighAccuracyTimer sendTimer;
        private readonly ISchedulerOutputManager outputManager;
        /// <summary>
        /// Set only by Dispose; both worker loops test it, and the shutdown cleanup runs once the
        /// inner loop sees it.
        /// </summary>
        private bool shutdown;
        private readonly IMasterClock masterClock;
        /// <summary>
        /// Guards stagers, finishUpEvents and the stopRequested reset in GetStreamStager; the
        /// worker holds it for the whole stager scan of a pass.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Spacing between passes: each pass schedules its wake-up at its own timestamp plus this
        /// value, and the master clock is read with it.
        /// </summary>
        private Milliseconds periodMS;
        private readonly ILogger log;
        /// <summary>
        /// Starts signalled and is reset at the start of the worker loop and whenever a pass has
        /// data. It is set in the pass after an empty one (unless StoppingOutput is in progress)
        /// and on shutdown; StopOutput waits on it.
        /// </summary>
        private readonly ManualResetEvent endOfOutputEvent = new ManualResetEvent(true);
        /// <summary>
        /// Passed to the timer waiter so a wait can end before its timestamp; AddFinishUpEvent,
        /// StopOutput and Dispose set it, and it is also exposed as StagersHaveData.
        /// </summary>
        private readonly ManualResetEvent stagersHaveData = new ManualResetEvent(false);
        /// <summary>
        /// Every event here is set after each pass's send; AddFinishUpEvent hands them out and
        /// RemoveFinishUpEvent takes them back.
        /// </summary>
        private readonly List<ManualResetEvent> finishUpEvents = new List<ManualResetEvent>();
        /// <summary>
        /// Universes for which SendDmx reported DataSent. End-of-data blackouts, repeats and stop
        /// sends go to exactly these ids, and an id leaves the set once its stop sequence
        /// completes.
        /// </summary>
        private readonly HashSet<int> usedCosmosIds = new HashSet<int>();
        /// <summary>
        /// Restarted at the start of the worker loop; it drives the one-second statistics cadence
        /// and the debounce for single dropped universes.
        /// </summary>
        private readonly Stopwatch progressClock = new Stopwatch();
        private double lastCapturedStatistics;
        private readonly ISubject<Statistics> statisticsSubject = new Subject<Statistics>();
        private readonly MemoryPool<byte> memoryPool = MemoryPool<byte>.Shared;
        private readonly ISubjectWithValue<bool> outputActiveSubject = new SubjectWithValue<bool>(false);
        private readonly ISubjectWithValue<int> streamSourceChangedSubject = new SubjectWithValue<int>(0);
        /// <summary>
        /// True until a pass actually sends something. While it is true, an empty pass returns at
        /// once without any end-of-data output.
        /// </summary>
        private bool outputStopped = true;
        private readonly List<StreamStager> stagers = new List<StreamStager>();
        /// <summary>
        /// Sum of the time remaining before each scheduled wake-up, paired with the count in
        /// accWaitPeriods; a negative contribution means that pass ran past its slot.
        /// </summary>
        private Milliseconds accWaitTimeMS;
        private Milliseconds minWaitTimeMS;
        private int accWaitPeriods;
        private readonly Task senderTask;
        /// <summary>
        /// End-of-data operation for the whole output: null while data flows, chosen on the first
        /// empty pass. SendDataFromList moves it through BlackoutAndStop, StoppingOutput and
        /// OutputStopped.
        /// </summary>
        private InternalEndOfDataOperations? executeEndOfDataOperation;
        /// <summary>
        /// Set by StopOutput and cleared when a new stager is created. While set, every stager
        /// counts as stale and the 100 ms debounces are skipped.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// Counts empty passes that ran a non-repeat end-of-data operation and is reset to zero by
        /// any confirmed send. Zero enables the debounce, a nonzero value marks blackouts as
        /// repeats, and reaching three under StoppingOutput ends the output.
        /// </summary>
        private int blackoutOrTerminateCounter;
        /// <summary>
        /// Debounce timer for the whole output losing data. It starts on the first pass without DMX
        /// data and is stopped as soon as any DMX data is present.
        /// </summary>
        private readonly Stopwatch outputEndTimeout = new Stopwatch();
        /// <summary>
        /// Debounce length in milliseconds, used both for the whole output and for single dropped
        /// universes.
        /// </summary>
        private const long DropDebounceMS = 100;

        /// <summary>
        /// End-of-data progress for one universe that was sent before but is missing from the
        /// current merged output.
        /// </summary>
        private sealed class DroppedUniverseState
        {
            /// <summary>
            /// Chosen when the drop is noticed; BlackoutAndStop becomes StoppingOutput once its
            /// blackout has been sent.
            /// </summary>
            public InternalEndOfDataOperations Operation { get; set; }
            /// <summary>
            /// Sends made under the current Operation; for StoppingOutput, the third send completes
            /// the universe.
            /// </summary>
            public int Counter { get; set; }
            /// <summary>
            /// progressClock reading at the moment the drop was noticed, the start of the 100 ms
            /// debounce.
            /// </summary>
            public long DroppedAtRealMS { get; set; }
            /// <summary>
            /// Latched to true once 100 ms have passed, so later passes act without rechecking the
            /// time.
            /// </summary>
            public bool DebounceElapsed { get; set; }
        }

        /// <summary>
        /// Keyed by universe id; cleared when the whole output runs dry and on shutdown.
        /// </summary>
        private readonly Dictionary<int, DroppedUniverseState> droppedCosmosIds = new Dictionary<int, DroppedUniverseState>();

        /// <summary>
        /// Passed as the reset flag to each periodic LogStatistics call.
        /// </summary>
        public bool ResetStatistics { get; set; } = true;
        /// <summary>
        /// One-shot override of the end-of-data operation. An empty pass in SendDataFromList
        /// applies and clears it, the dropped-universe check reads it without clearing, and null
        /// falls back to DefaultEndOfDataOperation.
        /// </summary>
        public EndOfDataOperations? EndOfDataOperation { get; set; }

        public EndOfDataOperations DefaultEndOfDataOperation { get; set; } = EndOfDataOperations.StoppingOutput;

        /// <summary>
        /// Tie-break used by SendData.Merge when two layers on the same zone and universe have
        /// equal priority.
        /// </summary>
        public MergeModes MergeMode { get; set; }

        /// <summary>
        /// One universe's frame with its priorities, fade mask and zone; reference counted so
        /// several holders can share one pooled buffer.
        /// </summary>
        public class SendData
        {
            /// <summary>
            /// Effective merge priority whenever MergePriority is null.
            /// </summary>
            public const byte DefaultPriority = 100;

            /// <summary>How many data sources are using this DMX Data.</summary>
            public int ReferenceCounter { get; set; } = 1;

            /// <summary>
            /// Universe id; the worker pairs it with ZoneId as the merge key.
            /// </summary>
            public int CosmosId { get; set; }

            /// <summary>
            /// Pooled buffer shared by the ReferenceCounter holders and disposed when the count
            /// reaches zero.
            /// </summary>
            public IMemoryOwner<byte>? DmxData { get; set; }

            /// <summary>The override DMX priority (for the DMX data output), normal HTP.</summary>
            public byte? Priority { get; set; }

            /// <summary>The priority used internally when merging multiple inputs, and may be reduced by HTP highlight processing. A higher number is higher priority than lower.</summary>
            public byte? MergePriority { get; set; }

            /// <summary>Array of booleans indicating whether the level is higher for filtering. Normally the ratio for fading.</summary>
            public bool[]? FadeMasking { get; set; }

            /// <summary>Zone identifier for output routing. Null = zone 0 (default).</summary>
            public int? ZoneId { get; set; }

            /// <summary>
            /// Drops one reference. At zero it disposes the buffer and nulls it, so the memory
            /// returns to its owner exactly once; further calls drive the count negative and
            /// dispose nothing.
            /// </summary>
            public void Deref()
            {
                if (--ReferenceCounter == 0)
                {
                    if (DmxData != null!)
                    {
                        DmxData.Dispose();
                        DmxData = null;
                    }
                }
            }

            /// <summary>
            /// Additive merge: widening to ushort stops the sum from wrapping before the clamp, so
            /// 200 + 100 gives 255 rather than 44.
            /// </summary>
            private static void AddAndClamp(Span<byte> destData, ReadOnlySpan<byte> sourceDataA, ReadOnlySpan<byte> sourceDataB)
            {
                // Fast path when all three spans have one length; otherwise each index past a
                // source's end counts as 0 from that source.
                if (destData.Length == sourceDataA.Length && sourceDataA.Length == sourceDataB.Length)
                {
                    for (var index = 0; index < destData.Length; index++)
                    {
                        var dmxValue1 = (ushort)sourceDataA[index];
                        var dmxValue2 = (ushort)sourceDataB[index];
                        destData[index] = (byte)Math.Min(dmxValue1 + dmxValue2, 255);
                    }
                    return;
                }

                for (var index = 0; index < destData.Length; index++)
                {
                    ushort dmxValue1 = 0;
                    ushort dmxValue2 = 0;
                    if (index < sourceDataA.Length)
                    {
                        dmxValue1 = sourceDataA[index];
                    }
                    if (index < sourceDataB.Length)
                    {
                        dmxValue2 = sourceDataB[index];
                    }
                    destData[index] = (byte)Math.Min(dmxValue1 + dmxValue2, 255);
                }
            }

            /// <summary>
            /// Merges layer B into this instance's data (layer A) and returns the priority the
            /// result carries. For example, with A's MergePriority null (so 100) and B at 120, B is
            /// copied whole and 120 returned; with B at 80, A is copied and 100 returned; with B at
            /// 100, the channels are mixed by MergeEqual.
            /// </summary>
            public byte Merge(Span<byte> destData, ReadOnlySpan<byte> sourceDataB, bool[]? fadeMasking, MergeModes tieBreak, byte effPriorityB)
            {
                // With no data of its own, layer B is taken as the result together with B's
                // priority.
                if (DmxData == null)
                {
                    sourceDataB.CopyTo(destData);
                    return effPriorityB;
                }

                var sourceDataA = DmxData.Memory.Span;

                var effPriorityA = MergePriority ?? SendData.DefaultPriority;

                if (effPriorityB > effPriorityA)
                {
                    sourceDataB.CopyTo(destData);
                    return effPriorityB;
                }

                if (effPriorityB < effPriorityA)
                {
                    sourceDataA.CopyTo(destData);
                    return effPriorityA;
                }


                // Equal priorities: the result keeps the shared value, so the return is the same
                // as A's.
                MergeEqual(destData, sourceDataA, sourceDataB, fadeMasking, tieBreak);


                return effPriorityA;
            }

            /// <summary>
            /// Mixes two equal-priority layers per channel. Without a mask, SingleSource gives
            /// highest-takes-precedence and every other mode adds and clamps. With a mask, masked
            /// channels and SingleSource take the higher value and the rest add and clamp.
            /// </summary>
            private static void MergeEqual(Span<byte> destData, ReadOnlySpan<byte> sourceDataA, ReadOnlySpan<byte> sourceDataB, bool[]? fadeMasking, MergeModes tieBreak)
            {

                if (fadeMasking == null)
                {
                    if (tieBreak == MergeModes.SingleSource)
                    {
                        Htp(destData, sourceDataA, sourceDataB);
                        return;
                    }

                    AddAndClamp(destData, sourceDataA, sourceDataB);
                    return;
                }

                // When all lengths agree, the loop reads directly; otherwise channels beyond a
                // source read as 0 and channels beyond the mask count as unmasked.
                var sizeMatch = sourceDataA.Length == destData.Length
                                && sourceDataB.Length == destData.Length
                                && fadeMasking.Length == destData.Length;

                for (var index = 0; index < destData.Length; index++)
                {
                    var dmxValue1 = (ushort)(!sizeMatch && index >= sourceDataA.Length ? 0 : sourceDataA[index]);
                    var dmxValue2 = (ushort)(!sizeMatch && index >= sourceDataB.Length ? 0 : sourceDataB[index]);

                    // && binds tighter than ||, so SingleSource takes the maximum whatever the
                    // mask says. Example: A 200 and B 100 give 200 on a masked channel and 255 on
                    // an unmasked one in an additive mode.
                    if ((sizeMatch || index < fadeMasking.Length) && fadeMasking[index]
                        || tieBreak == MergeModes.SingleSource)
                    {
                        destData[index] = (byte)(Math.Max(dmxValue1, dmxValue2));
                    }
                    else
                    {
                        destData[index] = (byte)(Math.Min(dmxValue1 + dmxValue2, 255));
                    }

                }
            }

            /// <summary>
            /// Highest-takes-precedence: each channel takes the larger input, so 40 and 90 give 90;
            /// a channel beyond a source's end counts as 0 from that source.
            /// </summary>
            private static void Htp(Span<byte> destData, ReadOnlySpan<byte> sourceDataA, ReadOnlySpan<byte> sourceDataB)
            {
                if (destData.Length == sourceDataA.Length && sourceDataA.Length == sourceDataB.Length)
                {
                    for (var index = 0; index < destData.Length; index++)
                    {
                        var dmxValue1 = sourceDataA[index];
                        var dmxValue2 = sourceDataB[index];
                        destData[index] = (dmxValue1 > dmxValue2)
                            ? dmxValue1
                            : dmxValue2;
                    }
                    return;
                }

                for (var index = 0; index < destData.Length; index++)
                {
                    var dmxValue1 = index < sourceDataA.Length ? sourceDataA[index] : (byte)0;
                    var dmxValue2 = index < sourceDataB.Length ? sourceDataB[index] : (byte)0;
                    destData[index] = (dmxValue1 > dmxValue2)
                        ? dmxValue1
                        : dmxValue2;
                }
            }
        }


        /// <summary>
        /// Captures the timer period, then starts Worker as a long-running task. Unwrap makes
        /// senderTask finish when the async Worker itself finishes, which is what Dispose waits
        /// for.
        /// </summary>
        public StreamScheduler(
            ILogger logger,
            IHighAccuracyTimer sendTimer,
            IMasterClock masterClock,
            ISchedulerOutputManager outputManager)
        {
            log = logger;
            this.outputManager = outputManager;
            this.sendTimer = sendTimer;
            this.masterClock = masterClock;
            periodMS = sendTimer.PeriodMS;
            senderTask = Task.Factory.StartNew(Worker, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        public Milliseconds PeriodMS
        {
            get => periodMS;
            set => periodMS = value;
        }

        /// <summary>
        /// Current master clock time, read with the current period.
        /// </summary>
        public Milliseconds MasterClockMS => masterClock.GetClockMS(periodMS);

        public long PlayedFrames { get; private set; }
        public ManualResetEvent StagersHaveData => stagersHaveData;

        public IMasterClock MasterClock => masterClock;

        /// <summary>
        /// Hands out an unsignalled event that the worker sets after its next completed send, and
        /// wakes the worker so the caller need not wait out a full period. The worker never resets
        /// these events, so once set they stay set until removed with RemoveFinishUpEvent.
        /// </summary>
        internal WaitHandle AddFinishUpEvent()
        {
            var returnEvent = new ManualResetEvent(false);
            lock (lockObject)
            {
                finishUpEvents.Add(returnEvent);
            }

            stagersHaveData.Set();

            return returnEvent;
        }

        /// <summary>
        /// Only events created by AddFinishUpEvent are removed; any other handle type is ignored.
        /// </summary>
        internal void RemoveFinishUpEvent(WaitHandle waitHandle)
        {
            if (waitHandle is ManualResetEvent returnEvent)
            {
                lock (lockObject)
                {
                    finishUpEvents.Remove(returnEvent);
                }
            }
        }


        /// <summary>
        /// The new stager joins the merge on the next pass. Adding one also clears a pending stop,
        /// so output can resume after StopOutput.
        /// </summary>
        public IStreamStager GetStreamStager(ILogger logger, IPlayer player, bool runFadersWhenDisabled)
        {
            var returnStager = new StreamStager(logger, this, player, runFadersWhenDisabled);
            lock (lockObject)
            {
                stagers.Add(returnStager);
                stopRequested = false;
            }

            return returnStager;
        }


        /// <summary>
        /// Taking the lock keeps the list from changing while a pass iterates it.
        /// </summary>
        internal void RemoveStager(StreamStager stager)
        {
            lock (lockObject)
            {
                this.stagers.Remove(stager);
            }
        }

        /// <summary>
        /// Makes every stager count as stale from the next pass on, wakes the worker, and blocks
        /// for up to 5 seconds on endOfOutputEvent. The worker sets that event at the start of the
        /// pass following an empty one; final statistics are logged either way.
        /// </summary>
        public void StopOutput()
        {
            log.LogInformation("Stop output requested");
            stopRequested = true;
            stagersHaveData.Set();
            if (!endOfOutputEvent.WaitOne(5000))
            {
                log.LogWarning("endOfOutputEvent Wait timed out");
            }
            outputManager.LogStatistics(progressClock.Elapsed, true, false);
        }

        public IObservable<Statistics> StatisticsReport => statisticsSubject.AsObservable();


        /// <summary>
        /// Changes are published by the worker at the start of each pass, based on the previous
        /// pass's send result.
        /// </summary>
        public Haukcode.Reactive.Linq.IObservableWithValue<bool> OutputActive => outputActiveSubject.AsObservableWithValue();

        /// <summary>
        /// Hash of the contributing player ids, published whenever the contributing set changes and
        /// reset to 0 at shutdown.
        /// </summary>
        public Haukcode.Reactive.Linq.IObservableWithValue<int> StreamSourcesChanged => streamSourceChangedSubject.AsObservableWithValue();

        public IThreadSynchronizer GetEventWaiter(string name)
        {
            return masterClock.GetEventWaiter(name);
        }

        /// <summary>
        /// Maps the public end-of-data choices onto internal states; an undefined value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private InternalEndOfDataOperations GetInternalEndOfDataOperation(EndOfDataOperations input)
        {
            switch (input)
            {
                case EndOfDataOperations.RepeatLastFrame:
                    return InternalEndOfDataOperations.RepeatLast;
                case EndOfDataOperations.Blackout:
                    return InternalEndOfDataOperations.Blackout;
                case EndOfDataOperations.StoppingOutput:
                    return InternalEndOfDataOperations.StoppingOutput;
                case EndOfDataOperations.BlackoutAndStop:
                    return InternalEndOfDataOperations.BlackoutAndStop;
                default:
                    throw new ArgumentOutOfRangeException(nameof(input), input, null);
            }
        }

        /// <summary>
        /// OutputStopped has no public counterpart and marks that the stop sequence has finished.
        /// </summary>
        internal enum InternalEndOfDataOperations
        {
            Unknown = 0,
            RepeatLast,
            Blackout,
            StoppingOutput,
            OutputStopped,
            BlackoutAndStop
        }

        /// <summary>
        /// DataSent makes the next pass send a sync first; DataSent and OutputActiveNothingSent
        /// keep OutputActive true, and NothingSent makes it false.
        /// </summary>
        internal enum SendDataResultTypes
        {
            Unknown = 0,
            NothingSent,
            OutputActiveNothingSent,
            DataSent
        }

        /// <summary>
        /// Frame data stored with an unshifted source timestamp; GetTimestampMS applies an offset
        /// on each read, so 1000 with an offset of 250 gives 1250.
        /// </summary>
        internal class InternalQueueData
        {
            private Milliseconds timestampMS;

            public Milliseconds SourceTimestampMS => timestampMS;

            public FrameDataOperations Operation { get; set; }
            
            public Milliseconds GetTimestampMS(Milliseconds offset)
            {
                return timestampMS + offset;
            }

            public IList<SendData> Data { get; set; }
            public bool IsFirstFrame { get; set; }
            public int LoopCount { get; set; }

            public InternalQueueData(Milliseconds timestampMS, IList<SendData> data, bool isFirstFrame, int loopCount, FrameDataOperations operation)
            {
                this.timestampMS = timestampMS;
                Data = data;
                IsFirstFrame = isFirstFrame;
                LoopCount = loopCount;
                Operation = operation;
            }
        }


        /// <summary>
        /// Send loop. Each pass syncs the frame sent by the previous pass, publishes output state,
        /// delivers deferred triggers, reads every stager under the lock, merges universes outside
        /// it, sends, sets the finish-up events, and then waits for the next period. The waiter is
        /// created per outer iteration and disposed in the finally block.
        /// </summary>
        async Task Worker()
        {
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            // Hash of the previous pass's contributing sources, compared with each new pass to
            // detect a change.
            var previousHashCode = new HashCode();

            List<SendData>? mergedCosmosOutput = null;

            // Trigger notifications collected during the stager scan, held until a pass starts
            // with output active, then delivered and cleared.
            IList<(IStreamStager, Milliseconds, TriggerDataOperations)> usedStagers = new List<(IStreamStager, Milliseconds, TriggerDataOperations)>();

            while (!shutdown)
            {
                endOfOutputEvent.Reset();
                progressClock.Restart();
                lastCapturedStatistics = 0;
                var noDataInLastPass = false;
                SendDataResultTypes sendDataResult = SendDataResultTypes.Unknown;
                Milliseconds? nextTimestampMS = null;
                Milliseconds lastTimestampMS = 0;
                // The waiter sleeps until a timestamp but can be woken early through
                // stagersHaveData.
                ITimerWaiter? waiter = masterClock.GetTimerWaiter("StreamScheduler", stagersHaveData, sendTimer, null);


                try
                {
                    while (!shutdown)
                    {
                        var timestampMS = MasterClockMS;

                        try
                        {
                            // Result of the previous pass: a frame that was sent gets its sync
                            // now, stamped with that frame's timestamp, before the next frame is
                            // built.
                            var lastSendDataResult = sendDataResult;

                            if (sendDataResult == SendDataResultTypes.DataSent)
                            {
                                await outputManager.SendSync(lastTimestampMS);
                                sendDataResult = SendDataResultTypes.Unknown;
                            }

                            // Output counts as active if the previous pass sent data or reported
                            // output it was still holding active.
                            var outputActive = lastSendDataResult == SendDataResultTypes.DataSent || lastSendDataResult == SendDataResultTypes.OutputActiveNothingSent;
                            if (outputActiveSubject.Value != outputActive)
                            {
                                log.LogTrace("Switching output to {OutputEnabled}", outputActive);
                                outputActiveSubject.OnNext(outputActive);
                            }

                            // Triggers are delivered only while output is active; otherwise they
                            // stay queued for a later pass.
                            if (outputActive)
                            {
                                foreach (var usedStager in usedStagers)
                                {
                                    usedStager.Item1.TriggerDataOperator(usedStager.Item2, usedStager.Item3, null);
                                }

                                usedStagers.Clear();
                            }

                            UpdateProgress(false);

                            // The pass after an empty one signals endOfOutputEvent, except while
                            // StoppingOutput runs, so StopOutput is released only after the stop
                            // sequence has moved on.
                            if (noDataInLastPass && executeEndOfDataOperation != InternalEndOfDataOperations.StoppingOutput)
                            {
                                endOfOutputEvent.Set();
                                noDataInLastPass = false;
                            }

                            Milliseconds? stagerNextTimestampMS;
                            Milliseconds? sourceTimestampMS;

                            var sourceHash = new HashCode();

                            int sourceCount = 0;

                            List<StageData> mergedStageData = new List<StageData>();

                            // One character per stager that provided data: X contributed, o had
                            // nothing current, . is disabled. Used only in the trace log.
                            var usedStageData = new StringBuilder(stagers.Count);
                            var usedStageDataPlayers = new List<string>();

                            // Keyed by zone and universe, so the same universe in different zones
                            // is merged separately; it stays null when no stager contributes.
                            Dictionary<(int? ZoneId, int CosmosId), SendData>? accumulatedData = null;
                            var hasData = false;

                            nextTimestampMS = null;

                            lock (lockObject)
                            {
                                foreach (var stager in stagers)
                                {
                                    // A disabled stager can keep its faders running even though
                                    // its data is left out.
                                    if (stager.Disabled && stager.RunFadersWhenDisabled)
                                    {
                                        stager.ProcessFaders(timestampMS, false);
                                    }

                                    if (stager.AnyDataProvided)
                                    {
                                        if (stager.Disabled)
                                        {
                                            usedStageData.Append('.');
                                            usedStageDataPlayers.Add( "-" + stager.PlayerId + "-");
                                            continue;
                                        }

                                        // Advances the stager to the current timestamp. The frame
                                        // it returns is released below; the data that is output
                                        // comes from GetLastData.
                                        var result = stager.GetSendData(timestampMS, out stagerNextTimestampMS, out sourceTimestampMS, out var isFirstFrame, out var operation);

                                        // JustStarted is queued only for the first frame, and
                                        // jumps and finishes are always queued; all of them wait
                                        // for output to be active.
                                        switch (operation)
                                        {
                                            case FrameDataOperations.Interpolate:

                                                if (isFirstFrame)
                                                {
                                                    usedStagers.Add((stager, (stager.NonLoopPositionMS ?? 0), TriggerDataOperations.JustStarted));
                                                }
                                                break;
                                            case FrameDataOperations.Jump:
                                                usedStagers.Add((stager, (stager.NonLoopPositionMS ?? 0), TriggerDataOperations.Jump));
                                                break;
                                            case FrameDataOperations.Finished:
                                                usedStagers.Add((stager, Milliseconds.Zero, TriggerDataOperations.Finished));
                                                break;
                                        }

                                        // Keeps the earliest next timestamp any stager reports.
                                        if (stagerNextTimestampMS.HasValue)
                                        {
                                            if (nextTimestampMS == null || (stagerNextTimestampMS < nextTimestampMS))
                                            {
                                                nextTimestampMS = stagerNextTimestampMS;
                                            }
                                        }

                                        // A stop request makes every stager stale, so none
                                        // contributes from then on.
                                        var isStale = stager.IsStale(timestampMS) || stopRequested;

                                        // Stale or finished stagers are paused, which affects
                                        // whether their data is read below.
                                        if (isStale || result.IsFinished)
                                        {
                                            stager.Paused = true;
                                        }

                                        // References returned by GetSendData are released here,
                                        // and the entry is cleared so it is not released twice.
                                        var hasSendData = result.Item1 != null;
                                        if (hasSendData)
                                        {
                                            foreach (var kvp in result.Item1!)
                                            {
                                                kvp.Value.Deref();
                                            }

                                            result.Item1 = null;
                                        }

                                        Dictionary<int, SendData>? state = null;
                                        // Data is read only from non-stale stagers that got a
                                        // frame this pass, are still running, or still have queued
                                        // frames.
                                        if (!isStale && (hasSendData || !stager.Paused || stager.SendQueueLength != 0))
                                        {
                                            state = stager.GetLastData();
                                            // Without a source timestamp from the frame, one is
                                            // derived from the clock offset: clock 5000 ms with
                                            // offset 1200 ms gives 3800 ms.
                                            if (state != null && sourceTimestampMS == null && stager.MasterClockOffset != null)
                                            {
                                                sourceTimestampMS = timestampMS - stager.MasterClockOffset.Value;
                                            }
                                        }

                                        if (state != null)
                                        {
                                            usedStageData.Append('X');
                                            usedStageDataPlayers.Add(stager.PlayerId);

                                            sourceHash.Add(stager.PlayerId);
                                            sourceCount++;

                                            hasData = true;

                                            mergedStageData.Add(new StageData()
                                            {
                                                Data = state,
                                                SourceTimestampMS = sourceTimestampMS,
                                                Stager = stager
                                            });

                                            // Faders advance only when the source time is known
                                            // and not negative; a FrameSnap operation makes them
                                            // snap.
                                            if (sourceTimestampMS != null && sourceTimestampMS >= Milliseconds.Zero)
                                            {
                                                stager.ProcessFaders(timestampMS, operation == FrameDataOperations.FrameSnap);
                                            }
                                        }
                                        else
                                        {
                                            // A stale stager's faders snap even though it
                                            // contributes no data.
                                            if (isStale)
                                            {
                                                stager.ProcessFaders(timestampMS, true);
                                            }

                                            usedStageData.Append('o');
                                            usedStageDataPlayers.Add("[" + stager.PlayerId + "]");
                                            // An empty entry is still hashed, so a stager moving
                                            // between contributing and not contributing changes
                                            // the hash.
                                            sourceHash.Add(String.Empty);
                                        }
                                    }
                                }
                            }

                            // Merging runs outside the lock in stager list order: earlier stagers
                            // form the accumulated layer and later ones are merged into it.
                            foreach (var item in mergedStageData)
                            {

                                var sendData = item.Data!;
                                // When ApplyDimmer returns a new dictionary, the undimmed
                                // originals are released and the new one is used.
                                Dictionary<int, SendData>? mixedSendData = item.Stager.ApplyDimmer(sendData);
                                if (mixedSendData != null)
                                {
                                    foreach (var original in sendData.Values)
                                    {
                                        original.Deref();
                                    }

                                    sendData = mixedSendData;
                                }

                                accumulatedData ??= new Dictionary<(int? ZoneId, int CosmosId), SendData>();

                                foreach (var entry in sendData)
                                {
                                    // Entries without DMX data are left out of the merged output.
                                    if (entry.Value.DmxData != null)
                                    {
                                        if (accumulatedData.TryGetValue((entry.Value.ZoneId, entry.Key), out var accLayer))
                                        {
                                            // Merge another playback layer into another.
                                            var mergedDmxData = memoryPool.Rent(512);

                                            // The merge goes into a fresh pooled buffer of at
                                            // least 512 bytes. Both input layers are released, and
                                            // the new item starts with one reference owned by the
                                            // accumulated dictionary.
                                            var thisMergePriority = entry.Value.MergePriority ?? SendData.DefaultPriority;

                                            var resultingMergePriority =
                                                accLayer.Merge(mergedDmxData.Memory.Span, entry.Value.DmxData.Memory.Span, entry.Value.FadeMasking, MergeMode, thisMergePriority);

                                            accLayer.Deref();
                                            entry.Value.Deref();

                                            // Output Priority comes from the later layer, while
                                            // MergePriority is the winner returned by Merge, so a
                                            // third layer competes against the winner. No fade
                                            // mask is carried forward.
                                            var newItem = new SendData()
                                            {
                                                CosmosId = entry.Key,
                                                DmxData = mergedDmxData,
                                                Priority = entry.Value.Priority,
                                                MergePriority = resultingMergePriority,
                                                ReferenceCounter = 1,
                                                ZoneId = entry.Value.ZoneId
                                            };
                                            accumulatedData[(entry.Value.ZoneId, entry.Key)] = newItem;
                                        }
                                        else
                                        {
                                            // The first layer for a key is kept as it is, along
                                            // with its reference.
                                            accumulatedData.Add((entry.Value.ZoneId, entry.Key), entry.Value);
                                        }
                                    }
                                }
                            }

                            // The next wake-up is one period after this pass's timestamp: with
                            // 1000 ms and a 25 ms period, it is 1025 ms.
                            nextTimestampMS = timestampMS + periodMS;

                            lastTimestampMS = timestampMS;

                            // The source set changed since the last pass: logged and published,
                            // and the new hash kept for comparison.
                            if (previousHashCode.ToHashCode() != sourceHash.ToHashCode())
                            {
                                log.LogTrace("Timestamp {TimestampMS:N0}  New Sources count: {SourceCount}  Sources: {Sources}  Details: {Stagers}", timestampMS, sourceCount, usedStageData, String.Join(",", usedStageDataPlayers));
                                // Published on the thread pool so subscribers cannot delay the
                                // send loop.
                                ThreadPool.QueueUserWorkItem(_ =>
                                {
                                    try
                                    {
                                        streamSourceChangedSubject.OnNext(sourceHash.ToHashCode());
                                    }
                                    catch (Exception error)
                                    {
                                        log.LogError(error, "Exception during Stream Source changed in Scheduler: {Message}",
                                            error.Message);
                                    }
                                });

                                previousHashCode = sourceHash;
                            }

                            // Null when no stager contributed; SendDataFromList treats null as end
                            // of data.
                            if (accumulatedData !=null)
                            {
                                mergedCosmosOutput = accumulatedData.Values.ToList();
                            }
                            else
                            {
                                mergedCosmosOutput = null;
                            }

                            // Data ends any end-of-data operation in progress.
                            if (hasData)
                            {
                                endOfOutputEvent.Reset();
                                executeEndOfDataOperation = null;
                            }
                            else
                            {
                                noDataInLastPass = true;
                                // The end-of-data operation is picked once, and only if something
                                // has been sent since the output last stopped.
                                if (!outputStopped)
                                {
                                    if (executeEndOfDataOperation == null)
                                    {
                                        executeEndOfDataOperation = GetInternalEndOfDataOperation(EndOfDataOperation ?? DefaultEndOfDataOperation);
                                    }
                                }
                            }

                            // Buffers in mergedCosmosOutput are released inside SendDataFromList.
                            sendDataResult = await SendDataFromList(lastTimestampMS, mergedCosmosOutput);

                            // Every registered waiter is told that a pass has completed.
                            lock (lockObject)
                            {
                                foreach (var finishUpEvent in finishUpEvents)
                                {
                                    finishUpEvent.Set();
                                }
                            }

                        }
                        catch (Exception e)
                        {
                            // A failing pass is logged and the loop still goes on to the wait.
                            log.LogError(e, "Error when sending: {Message}", e.Message);
                        }

                        // nextTimestampMS is null here only when the pass threw before it was set.
                        if (nextTimestampMS != null)
                        {
                            // Measured before waiting: the time left until the target, negative
                            // when the pass overran its slot.
                            var waitingOverheadMS = nextTimestampMS.Value - MasterClockMS;

                            // Waits until the whole millisecond at or below the target, or until
                            // stagersHaveData wakes the waiter.
                            waiter!.WaitUntilTimestamp(nextTimestampMS.Value.Floor());

                            accWaitPeriods++;
                            accWaitTimeMS += waitingOverheadMS;


                            if (waitingOverheadMS < minWaitTimeMS)
                            {
                                minWaitTimeMS = waitingOverheadMS;
                            }
                        }
                    }

                    // Shutdown cleanup: last statistics, clock stopped, StopOutput callers
                    // released, output published as inactive with a zero source hash, universes
                    // forgotten, and the output manager stopped.
                    if (shutdown)
                    {
                        log.LogInformation("Scheduler completed");

                        UpdateProgress(true);
                        masterClock.Stop();
                        endOfOutputEvent.Set();
                        progressClock.Stop();
                        outputActiveSubject.OnNext(false);
                        streamSourceChangedSubject.OnNext(0);
                        usedCosmosIds.Clear();
                        droppedCosmosIds.Clear();
                        outputManager.StopOutput();

                        mergedCosmosOutput = null;
                    }
                }
                finally
                {
                    // Runs however the loop ends, so the waiter is always disposed.
                    waiter?.Dispose();
                    waiter = null;
                }
            }
        }

        /// <summary>
        /// Queues LogStatistics on the thread pool at most once per second of progressClock: at
        /// 2400 ms with the last capture at 1300 ms it runs and records 2400.
        /// </summary>
        private void UpdateProgress(bool force)
        {
            if (progressClock.ElapsedMilliseconds - lastCapturedStatistics >= 1000)
            {
                lastCapturedStatistics = progressClock.ElapsedMilliseconds;

                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        outputManager.LogStatistics(progressClock.Elapsed, false, ResetStatistics);
                    }
                    catch (Exception error)
                    {
                        log.LogError(error, "Exception during LogStatistics: {Message}", error.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Sends one pass. With data, each universe is sent and released, and missing universes get
        /// their own end-of-data handling. With null, the whole-output end-of-data state machine
        /// advances. The result reports whether anything went out or output should still count as
        /// active.
        /// </summary>
        private async Task<SendDataResultTypes> SendDataFromList(Milliseconds timestampMS, IEnumerable<SendData>? sendDatas)
        {
            var anythingSent = false;
            var outputDataAvailable = false;

            // Once output has stopped, further empty passes only clear the override and report
            // NothingSent.
            if (sendDatas == null && (executeEndOfDataOperation == InternalEndOfDataOperations.OutputStopped || outputStopped))
            {
                EndOfDataOperation = null;
                executeEndOfDataOperation = null;
                outputStopped = true;
                return SendDataResultTypes.NothingSent;
            }

            try
            {
                if (sendDatas == null)
                {
                    // The whole output is empty, so per-universe tracking gives way to the
                    // whole-output operation.
                    droppedCosmosIds.Clear();

                    // An override replaces the current operation and restarts its pass count.
                    if (EndOfDataOperation != null)
                    {
                        log.LogDebug("End of data set to {EndOfDataOverride}, currently {IntEndOfData}", EndOfDataOperation, executeEndOfDataOperation );

                        executeEndOfDataOperation = GetInternalEndOfDataOperation(EndOfDataOperation.Value);
                        blackoutOrTerminateCounter = 0;
                        EndOfDataOperation = null;
                    }

                    // Debounce: the first empty pass starts a 100 ms timer and reports output
                    // still active; later passes inside 100 ms do the same, and the first pass
                    // after that goes on to act. It is skipped on a stop request, once a blackout
                    // or stop pass has run, and for RepeatLast.
                    if (!stopRequested && blackoutOrTerminateCounter==0 &&executeEndOfDataOperation != InternalEndOfDataOperations.RepeatLast)
                    {

                        if (outputEndTimeout.IsRunning)
                        {
                            if (outputEndTimeout.ElapsedMilliseconds < DropDebounceMS)
                            {
                                return SendDataResultTypes.OutputActiveNothingSent;
                            }
                            log.LogTrace("Output end timer completed");
                            outputEndTimeout.Stop();
                        }
                        else
                        {
                            log.LogTrace("Output end timer started");
                            outputEndTimeout.Restart();
                            return SendDataResultTypes.OutputActiveNothingSent;
                        }
                    }

                    // Universes are handled in ascending id order.
                    foreach (var id in usedCosmosIds.OrderBy((x) => x))
                    {
                        if (executeEndOfDataOperation == InternalEndOfDataOperations.BlackoutAndStop || executeEndOfDataOperation == InternalEndOfDataOperations.Blackout)
                        {
                            // The third argument is false on the first blackout pass and true on
                            // every later one.
                            await outputManager.SendBlackout(timestampMS, id, (blackoutOrTerminateCounter > 0));
                            anythingSent = true;
                        }
                        else if (executeEndOfDataOperation == InternalEndOfDataOperations.RepeatLast)
                        {
                            await outputManager.SendLast(timestampMS, id, false);
                            anythingSent = true;
                        }
                    }

                    // Counts non-repeat passes; this count drives the debounce skip, the repeat
                    // flag and the three-pass stop.
                    if ( executeEndOfDataOperation != null && executeEndOfDataOperation != InternalEndOfDataOperations.RepeatLast )
                    {
                        blackoutOrTerminateCounter++;
                    }

                    // Blackouts are synced here and anythingSent is cleared, so the result is
                    // NothingSent and the worker does not sync again.
                    if (anythingSent)
                    {
                        if (executeEndOfDataOperation == InternalEndOfDataOperations.BlackoutAndStop || executeEndOfDataOperation == InternalEndOfDataOperations.Blackout)
                        {
                            await outputManager.SendSync(timestampMS);
                            anythingSent = false;
                        }
                    }

                    // Each StoppingOutput pass sends the last frame with the stop flag. The count
                    // reaches 1, 2 and then 3, so the third pass clears the universes and moves to
                    // OutputStopped. The next empty pass then returns NothingSent and sets
                    // outputStopped.
                    if (executeEndOfDataOperation == InternalEndOfDataOperations.StoppingOutput)
                    {
                        foreach (var id in usedCosmosIds.OrderBy((x) => x))
                        {
                            await outputManager.SendLast(timestampMS, id, true);
                        }

                        anythingSent = true;

                        if (blackoutOrTerminateCounter >= 3)
                        {
                            usedCosmosIds.Clear();

                            executeEndOfDataOperation = InternalEndOfDataOperations.OutputStopped;
                        }
                    }

                    // After one blackout pass, BlackoutAndStop becomes StoppingOutput with a zero
                    // count. The next empty pass therefore goes through the debounce again before
                    // the three stop passes.
                    if (executeEndOfDataOperation == InternalEndOfDataOperations.BlackoutAndStop)
                    {
                        executeEndOfDataOperation = InternalEndOfDataOperations.StoppingOutput;
                        blackoutOrTerminateCounter = 0;
                    }
                }
                else
                {
                    // Universes present this pass, including entries that carry no DMX data.
                    HashSet<int> presentCosmosIds = new HashSet<int>();

                    foreach (var sendData in sendDatas)
                    {
                        SendResultTypes dataSent = default;
                        presentCosmosIds.Add(sendData.CosmosId);

                        // Any DMX data cancels the whole-output debounce.
                        if (sendData.DmxData != null)
                        {
                            outputEndTimeout.Stop();

                            outputDataAvailable = true;
                            try
                            {
                                 // A failure is logged per universe so the remaining universes
                                 // still go out.
                                 dataSent = await outputManager.SendDmx(timestampMS, sendData.CosmosId, sendData.DmxData.Memory, sendData.Priority, null, null, sendData.ZoneId);
                            }
                            catch (Exception error)
                            {
                                log.LogError(error, "Failed to send dmx data: {Message}", error.Message);
                            }
                        }

                        // Released whether or not the send succeeded.
                        sendData.Deref();

                        // Only confirmed sends add the universe to usedCosmosIds and reset the
                        // end-of-data count.
                        if (dataSent == SendResultTypes.DataSent)
                        {
                            usedCosmosIds.Add(sendData.CosmosId);
                            anythingSent = true;
                            blackoutOrTerminateCounter = 0;
                        }
                    }

                    // Track final-frame cosmosIds that disappeared and kick off graceful end-of-data operations.
                    if (!stopRequested )
                    {
                        // Skipped while a stop is requested, so no per-universe blackouts or
                        // repeats compete with the stop.
                        if (await ProcessDroppedUniverses(timestampMS, presentCosmosIds))
                        {
                            anythingSent = true;
                        }
                    }

                    // Merged output with no DMX data on any universe gets the same 100 ms debounce
                    // as a null pass.
                    if (!outputDataAvailable && !stopRequested)
                    {
                        if (outputEndTimeout.IsRunning)
                        {
                            if (outputEndTimeout.ElapsedMilliseconds < DropDebounceMS)
                            {
                                return SendDataResultTypes.OutputActiveNothingSent;
                            }
                            log.LogTrace("Output end timer completed");
                            outputEndTimeout.Stop();
                        }
                        else
                        {
                            log.LogTrace("Output end timer started");
                            outputEndTimeout.Restart();
                            return SendDataResultTypes.OutputActiveNothingSent;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged at trace level, and the result reflects whatever had been sent
                // before the error.
                log.LogTrace(e, "Failed to send queue data: {Message}", e.Message);
            }

            // Any send marks output as running, which enables end-of-data handling later.
            if (anythingSent)
            {
                outputStopped = false;
                return SendDataResultTypes.DataSent;
            }

            return outputDataAvailable ? SendDataResultTypes.OutputActiveNothingSent : SendDataResultTypes.NothingSent;
        }

        /// <summary>
        /// Per-universe end of data. Used universes missing from this pass are recorded with the
        /// current operation. After 100 ms each universe gets its operation every pass, and it is
        /// forgotten once its stop sends complete or it reappears. Example: universe 3 missing from
        /// 5000 ms is left alone until 5100 ms; under StoppingOutput it then gets three stop sends
        /// and is removed from both sets.
        /// </summary>
        private async Task<bool> ProcessDroppedUniverses(Milliseconds timestampMS, HashSet<int> presentCosmosIds)
        {
            foreach (var cosmosId in usedCosmosIds)
            {
                if (!presentCosmosIds.Contains(cosmosId) && !droppedCosmosIds.ContainsKey(cosmosId))
                {
                    var operation = GetInternalEndOfDataOperation(EndOfDataOperation ?? DefaultEndOfDataOperation);
                    log.LogDebug("Universe {CosmosId} dropped from active output, scheduling {Operation}", cosmosId, operation);
                    droppedCosmosIds[cosmosId] = new DroppedUniverseState
                    {
                        Operation = operation,
                        Counter = 0,
                        DroppedAtRealMS = progressClock.ElapsedMilliseconds,
                        DebounceElapsed = false
                    };
                }
            }

            // Nothing recorded means nothing to send.
            if (droppedCosmosIds.Count == 0)
            {
                return false;
            }

            var anythingSent = false;
            var needSync = false;
            var completed = new List<int>();

            foreach (var (cosmosId, state) in droppedCosmosIds)
            {
                // A universe that reappears cancels its end-of-data handling without being removed
                // from usedCosmosIds.
                if (presentCosmosIds.Contains(cosmosId))
                {
                    log.LogDebug("Universe {CosmosId} resumed, cancelling end-of-data", cosmosId);
                    completed.Add(cosmosId);
                    continue;
                }

                if (!state.DebounceElapsed)
                {
                    if (progressClock.ElapsedMilliseconds - state.DroppedAtRealMS < DropDebounceMS)
                    {
                        continue;
                    }
                    state.DebounceElapsed = true;
                }

                switch (state.Operation)
                {
                    // RepeatLast and Blackout repeat every pass until the universe reappears or
                    // the whole output runs empty and clears the tracking.
                    case InternalEndOfDataOperations.RepeatLast:
                        await outputManager.SendLast(timestampMS, cosmosId, false);
                        anythingSent = true;
                        break;

                    case InternalEndOfDataOperations.Blackout:
                        await outputManager.SendBlackout(timestampMS, cosmosId, state.Counter > 0);
                        state.Counter++;
                        anythingSent = true;
                        needSync = true;
                        break;

                    // One blackout, then StoppingOutput with a zero count; the debounce is already
                    // latched, so the stop sends begin on the next pass.
                    case InternalEndOfDataOperations.BlackoutAndStop:
                        await outputManager.SendBlackout(timestampMS, cosmosId, false);
                        state.Operation = InternalEndOfDataOperations.StoppingOutput;
                        state.Counter = 0;
                        anythingSent = true;
                        needSync = true;
                        break;

                    case InternalEndOfDataOperations.StoppingOutput:
                        await outputManager.SendLast(timestampMS, cosmosId, true);
                        state.Counter++;
                        anythingSent = true;
                        if (state.Counter >= 3)
                        {
                            completed.Add(cosmosId);
                        }
                        break;
                }
            }

            // One sync covers all blackouts sent in this pass.
            if (needSync)
            {
                await outputManager.SendSync(timestampMS);
            }

            // Removal happens after the loop because the dictionary cannot change while it is
            // enumerated; resumed universes stay in usedCosmosIds.
            foreach (var cosmosId in completed)
            {
                droppedCosmosIds.Remove(cosmosId);
                if (!presentCosmosIds.Contains(cosmosId))
                {
                    usedCosmosIds.Remove(cosmosId);
                }
            }

            return anythingSent;
        }

        /// <summary>
        /// Sets shutdown, then wakes both the worker and every stager's fill event so nothing stays
        /// blocked, and waits up to 5 seconds. The task is disposed only if it finished within that
        /// time.
        /// </summary>
        public void Dispose()
        {
            shutdown = true;
            stagersHaveData.Set();

            lock (lockObject)
            {
                foreach (var stager in stagers)
                {
                    stager.SetFillEvent();
                }
            }

            if (!senderTask.Wait(5000))
            {
                log.LogWarning("StreamScheduler.senderTask Wait timed out");
            }
            else
            {
                senderTask.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The percent properties are fractions, not multiplied by 100: 250 ms in the sender over
        /// 1000 ms gives 0.25, and a zero DurationMS gives NaN or infinity.
        /// </summary>
        public class Statistics
        {
            public double DurationMS { get; internal set; }
            public double TimeInSender { get; internal set; }
            public double TimeNotInSender { get; internal set; }
            public double TimeInSenderPercent => TimeInSender / DurationMS;
            public double TimeNotInSenderPercent => TimeNotInSender / DurationMS;
            public int GetLast { get; internal set; }
        }

        /// <summary>
        /// Data taken from one contributing stager during one pass, merged after the lock is
        /// released.
        /// </summary>
        internal class StageData
        {
            public Dictionary<int, SendData>? Data { get; set; }

            public Milliseconds? SourceTimestampMS { get; set; }

            public StreamStager Stager { get; set; } = null!;
        }
    }
}

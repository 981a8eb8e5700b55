/*
 * Staging point between a player and the send queue. StageData hands in timestamped DMX buffers
 * per cosmos id, and QueueStagedData queues what was staged. FillBuffer and EndOfData are wait
 * handles a producer can block on through an IThreadSynchronizer. QueueEndOfData and
 * ClearSendQueue close or empty the queue. Player clock, master clock offset and the pause and
 * disabled flags shape timing, while faders and the DataOperator stream carry fades and marks
 * alongside the data.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace JalneTec.WelvaLio.Contract
{
    // used by input and play files
    public interface IStreamStager : IDisposable
    {
        void ClearSendQueue(IThreadSynchronizer threadSynchronizer);

        void QueueEndOfData();

        IThreadSynchronizer GetEventWaiter(string name);

        WaitHandle FillBuffer { get; }

        WaitHandle EndOfData { get; }

        void ResetPlayerClock(Milliseconds localClockOffset = default);

        void SetMasterClockOffset(Milliseconds? masterClockOffset);

        void SetFillEvent();

        /// <summary>
        /// The buffer arrives as an IMemoryOwner, the .NET type for handing over responsibility for
        /// disposal. Defaults are Timestamp sync, no priority, loop 0, no zone and no merge
        /// priority.
        /// </summary>
        void StageData(Milliseconds timestampMS, int cosmosId, IMemoryOwner<byte> dmxData, FrameDataOperations operation, DmxDebugData debugData,
                       SyncModes syncMode = SyncModes.Timestamp, byte? priority = null, int loopCount = 0, int? zoneId = null,
                       byte? mergePriority = null);

        void QueueStagedData();

        void SetSourcePeriodMS(Milliseconds? periodMS);

        bool Paused { get; set; }

        bool PlayerPaused { get; set; }

        bool AnyFaders { get; }

        int  SendQueueLength { get; }

        // suppress data from being placed on the send queue and. suppresses fades from being executed. But time operations like marks, start and end are still executed.
        bool Disabled { get; set; }

        /// <summary>
        /// Tuple element names do not change the type, so this stream has the same element type as
        /// IPlayer.DataOperator.
        /// </summary>
        IObservable<(Milliseconds Position, TriggerDataOperations Operation, object Extra)> DataOperator { get; }

        Milliseconds? PositionMS { get; }

        Milliseconds? NonLoopPositionMS { get; }

        int LoopCount { get; }

        Milliseconds? MaxDurationMS { get; set; }


        int SeekId { get; }

        bool IsStale(Milliseconds clock);

        IFader AddFader(string key, Milliseconds? startTimestampMS, Milliseconds duration, Action<double> action, double startValue, double endValue, Action preAction = null, Action postAction = null);

        IFader AddFader(string key, Milliseconds? startTimestampMS, Milliseconds duration, IList<FaderData> data, Action preAction = null, Action postAction = null);

        /// <summary>
        /// The returned ILinkedFader exposes only Completed, so callers can watch it but not
        /// control it.
        /// </summary>
        ILinkedFader AddLinkedFader(IFader parentFader, string key, Action<double> action, double startValue, double endValue, Action preAction = null, Action postAction = null);

        void CancelFaders();

        void CancelFader(string key);

        void TriggerDataOperator(Milliseconds position, TriggerDataOperations operation, object extra = null);

        /// <summary>
        /// A mark trigger carries a loop count as well as a position, so the same position in
        /// different loops can be told apart.
        /// </summary>
        void AddMarkTrigger(Milliseconds position, int loopCount);
    }
}

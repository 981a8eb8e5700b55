using System;
using System.Collections.Generic;
using Haukcode.Reactive.Linq;

namespace JalneTec.WelvaLio.Contract
{
    /// <summary>
    /// Orchestrates all local recording activities. Exposes an RX-CurrentState that is set to all active states. States are sticky, they are reset when the next state is set.
    /// </summary>
    public interface IRecordManager
    {
        IObservableWithValue<RecordStates> CurrentState { get; }



        /// <summary>
        /// Dispose the returned handle to end the session; releaseAction is called on release.
        /// </summary>
        IDisposable Enter(bool isLocal, FileOutputOptions fileOutputOption, Guid acnSourceId, String acnSourceName, Action releaseAction);

        /// <summary>
        /// Maps each input universe to the cosmos id it previews on.
        /// </summary>
        void Preview(IDictionary<int, int> universeToCosmosMapping);

        void Stop();
        /// <summary>
        /// Turns the current preview into a recording.
        /// </summary>
        void RecordFromPreview();

        void Reset();

        // gets called when no new input data has been received for more than 1 sec. Indicating that input has stopped.
        void FinishRecord();

        /// <summary>
        /// Current universe state, keyed by universe id.
        /// </summary>
        IDictionary<int, IOutputProcessor.UniverseInfo> CaptureSnapshot();

        IDictionary<int, byte[]> GetSnapshotData();

        // properties

        string RecordedFilename { get; }

        Milliseconds? RecordedDurationMS { get; }

        long SamplesReceived { get; }

        int SequenceErrors { get; }

        int UniverseCount { get; }

        IReadOnlyDictionary<int, InputUniverseData> ActiveUniverseData { get; }

        Milliseconds? RecorderClock { get; }

        /// <summary>
        /// Progress events hold the clock, the samples received and the sequence errors.
        /// </summary>
        IObservable<(Milliseconds?, long, int)> InputProgress { get; }

        IObservable<bool> RecorderFinished { get; }

        /// <summary>
        /// True while a player is busy.
        /// </summary>
        bool IsPlayerBusy { get; }

        bool IsRecorderAvailable { get; }

        bool IsRecorderActive { get; }

        StreamPortTypes? RecordPortType { get; set; }
        bool LivePreview { get; set; }
        int? MonitorInputTriggerId { get; set; }
    }
}

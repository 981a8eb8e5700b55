/*
 * Recording-side contract: StartRecord takes the writer for recorded data and StopRecord ends
 * recording. Receive clock, input universe filter, activity flag and statistics describe the input
 * port.
 */
using System.Collections.Generic;

namespace JalneTec.WelvaLio.Contract
{
    public interface IDmxRecorder
    {
        void StartRecord(IStreamOutputProcessor writer);

        void StopRecord();

        Milliseconds? ReceiveClockMS { get; }

        void ResetClockOffset();

        bool InputActive { get; set; }

        void SetInputUniverseIds(IEnumerable<int> universeIds);

        ReceiveStatistics GetInputStatistics();

        bool RecordWritingSuspended { get; set; }

        StreamPortTypes PortType { get; }
    }
}

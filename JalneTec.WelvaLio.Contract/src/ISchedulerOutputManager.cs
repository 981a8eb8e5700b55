/*
 * Sending surface shared by the scheduler and the output manager. DMX, sync, blackout and
 * last-frame sends are addressed by cosmos id and timestamp. Statistics logging, stopping output
 * and a digital output setter complete it.
 */
using System;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    /// <summary>
    /// Interface for Scheduler and OutputManager
    /// </summary>
    public interface ISchedulerOutputManager
    {
        /// <summary>
        /// The result distinguishes a sent frame, an unmapped cosmos id and a send skipped as
        /// optimized. The predicate receives a port type and an integer per candidate output.
        /// </summary>
        Task<SendResultTypes> SendDmx(Milliseconds timestampMS, int cosmosId, ReadOnlyMemory<byte> data, byte? priority = null, Func<StreamPortTypes, int, bool> predicate = null,
                                      DmxDebugData debugData = null, int? zoneId = null);

        Task SendSync(Milliseconds timestampMS, Func<StreamPortTypes, bool> predicate = null);

        void StopOutput();

        void LogStatistics(Milliseconds progressClockMS, bool force, bool reset = true);

        Task SendBlackout(Milliseconds timestampMS, int cosmosId, bool repeat = false, int? zoneId = null);

        Task SendLast(Milliseconds timestampMS, int cosmosId, bool terminate = false, int? zoneId = null);

        void SetDigitalOutput(byte port, bool value);
    }
}

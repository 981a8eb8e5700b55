using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio.Contract
{
    public interface IStreamScheduler
    {
        // Frequency of the scheduler
        Milliseconds PeriodMS { get; }

        // Masterclock, this can be considered the source clock
        Milliseconds MasterClockMS { get; }

        /// <summary>
        /// When the flag is true, faders keep running while the stager is disabled.
        /// </summary>
        IStreamStager GetStreamStager(ILogger logger, IPlayer player, bool runFadersWhenDisabled = false);

        /// <summary>
        /// What happens when a stream runs out of data.
        /// </summary>
        EndOfDataOperations DefaultEndOfDataOperation { get; set; }
    }
}

/*
 * Output-wide settings: send priority defaults to 100 and output frequency to 40, plus send
 * optimisation, serial passthru function, a master-dimmer flag and the end-of-data operation.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.BusinessObject
{
    public class OutputConfig
    {
        public int SendPriority { get; set; } = 100;
        public int OutputFrequencyInt { get; set; } = 40;
        public bool OptimizeSend { get; set; }
        public SerialPassthruFunctions SerialPassthruFunction { get; set; }
        public bool MasterDimmerAppliedToCues { get; set; }
        public EndOfDataOperations EndOfDataOperation { get; set; }
    }
}

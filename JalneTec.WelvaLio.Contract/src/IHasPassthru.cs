/*
 * Serial passthrough direction setting plus a receiving-signal flag.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface IHasPassthru
    {
        SerialPassthruFunctions SerialPassthruFunction { get; set; }

        bool ReceivingSignal { get; }
    }
}

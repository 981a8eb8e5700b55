/*
 * Actions taken at the end of data; StopWithBlackout and StopWithHoldAtLast are aliases that share
 * the values of BlackoutAndStop and StoppingOutput.
 */
namespace JalneTec.WelvaLio.Contract
{
    public enum EndOfDataOperations
    {
        None,
        RepeatLastFrame,
        Blackout,
        StoppingOutput,
        BlackoutAndStop,
        StopWithBlackout = BlackoutAndStop,
        StopWithHoldAtLast = StoppingOutput,
    }
}

/*
 * WaitForTrigger returns at once and only counts its calls, so waits on it spin instead of
 * blocking.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

public class NopTimer : IHighAccuracyTimer
{
    private int spinCounter;

    public int SpinCounter => spinCounter;

    public string Name => "NOP";

    public Milliseconds PeriodMS { get => Milliseconds.Invalid; set {} }
    public void WaitForTrigger()
    {
        ++spinCounter;
    }
}

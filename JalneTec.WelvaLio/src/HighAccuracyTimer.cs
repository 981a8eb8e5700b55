/*
 * Wraps a high resolution timer that starts ticking at the given period as soon as it is built;
 * callers block in WaitForTrigger until the next tick.
 */
using JalneTec.WelvaLio.Contract;
using HighResolutionTimer = Haukcode.HighResolutionTimer.HighResolutionTimer;

namespace JalneTec.WelvaLio;

/// <summary>
/// Periodic timer based on a high resolution timer, callers wait for each trigger.
/// </summary>
public class HighAccuracyTimer : IHighAccuracyTimer, IDisposable
{
    private readonly HighResolutionTimer timer;
    private Milliseconds periodMS;
    public string Name { get; init; }

    public HighAccuracyTimer(string name, Milliseconds initialPeriodMS)
    {
        Name = name;
        timer = new HighResolutionTimer();
        timer.SetPeriod(initialPeriodMS.InternalValue);

        periodMS = initialPeriodMS;

        timer.Start();
    }

    public void Dispose()
    {
        timer?.Dispose();
    }

    public Milliseconds PeriodMS
    {
        get => periodMS;
        set
        {
            // Changing the period stops the timer, sets the new period and starts it again, and
            // only then updates the stored value.
            timer.Stop();
            timer.SetPeriod(value.InternalValue);
            timer.Start();
            periodMS = value;
        }
    }

    public void WaitForTrigger()
    {
        timer.WaitForTrigger();
    }
}

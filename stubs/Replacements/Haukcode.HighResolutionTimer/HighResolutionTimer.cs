// Replacement for Haukcode.HighResolutionTimer (not served here): a periodic timer that callers wait on.
using System.Diagnostics;

namespace Haukcode.HighResolutionTimer;

public sealed class HighResolutionTimer : IDisposable
{
    private readonly Stopwatch stopwatch = new();
    private readonly object sync = new();
    private double periodMS = 1;
    private double nextTriggerMS;
    private bool disposed;

    public void SetPeriod(double periodMS)
    {
        lock (this.sync)
            this.periodMS = periodMS;
    }

    public void Start()
    {
        lock (this.sync)
        {
            // The clock runs on, so a caller already waiting keeps a near trigger time
            this.stopwatch.Start();
            this.nextTriggerMS = this.stopwatch.Elapsed.TotalMilliseconds + this.periodMS;
        }
    }

    public void Stop()
    {
        lock (this.sync)
            this.stopwatch.Stop();
    }

    // Blocks until the next period boundary; periods missed while the caller was busy are skipped
    public void WaitForTrigger()
    {
        double waitUntil;
        lock (this.sync)
        {
            double now = this.stopwatch.Elapsed.TotalMilliseconds;
            if (this.nextTriggerMS <= now)
                this.nextTriggerMS += Math.Ceiling((now - this.nextTriggerMS) / this.periodMS) * this.periodMS;
            waitUntil = this.nextTriggerMS;
            this.nextTriggerMS += this.periodMS;
        }

        while (!this.disposed && this.stopwatch.IsRunning)
        {
            double left = waitUntil - this.stopwatch.Elapsed.TotalMilliseconds;
            if (left <= 0)
                return;
            if (left > 2)
                Thread.Sleep((int)(left - 1));
            else
                Thread.SpinWait(50);
        }

        // A stopped or disposed timer still paces its caller, a period a call
        if (!this.stopwatch.IsRunning)
            Thread.Sleep((int)Math.Max(1, this.periodMS));
    }

    public void Dispose()
    {
        this.disposed = true;
        this.stopwatch.Stop();
    }
}

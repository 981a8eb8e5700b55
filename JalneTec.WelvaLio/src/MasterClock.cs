using JalneTec.WelvaLio.Contract;
using System.Diagnostics;

namespace JalneTec.WelvaLio;

/// <summary>
/// MasterClock class returns a timer waiter or event waiter
/// </summary>
public class MasterClock : IMasterClock
{
    /// <summary>
    /// In the provider to keeps track of time
    /// </summary>
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();

    /// <summary>
    /// TimerWaiter class waits on a high accuracy timer until the clock
    /// reaches a timestamp
    /// </summary>
    public class TimerWaiter : BaseThreadSynchronizer, ITimerWaiter
    {
        private readonly MasterClock parent;
        private readonly IHighAccuracyTimer timer;
        private readonly Func<bool> forceTrigger;

        /// <summary>
        /// Initializes a timer waiter
        /// </summary>
        /// <param name="parent">Clock to read the time from</param>
        /// <param name="timer">Timer to wait on</param>
        /// <param name="forceTrigger">Optional check that ends the wait early</param>
        public TimerWaiter(MasterClock parent, IHighAccuracyTimer timer, Func<bool> forceTrigger)
        {
            this.parent = parent;
            this.timer = timer;
            this.forceTrigger = forceTrigger;
        }

        /// <summary>
        /// Do nothing as there is no audio to freeze
        /// </summary>
        public void FreezeTimer()
        {
        }

        /// <summary>
        /// Do nothing as there is no audio to freeze
        /// </summary>
        public void SetStarted()
        {
        }

        /// <summary>
        /// Do nothing as there is no audio to un-freeze
        /// </summary>
        public void UnfreezeTimer()
        {
        }

        /// <summary>
        /// Waits until a specified time
        /// </summary>
        /// <param name="nextTimestamp">Timestamp to wait until</param>
        public void WaitUntilTimestamp(Milliseconds nextTimestamp)
        {
            // The clock is read at 1 ms granularity, and the timer is waited on until the
            // timestamp is reached or forceTrigger returns true.
            while (parent.GetClockMS(Milliseconds.One) < nextTimestamp)
            {
                // forceTrigger is checked before each wait, so a true result ends the wait without
                // another timer tick.
                if ((forceTrigger != null) && forceTrigger())
                {
                    break;
                }

                timer.WaitForTrigger();
            }
        }
    }

    /// <summary>
    /// BaseThreadSynchronizer that called by MasterClock class
    /// </summary>
    public class BaseThreadSynchronizer : IThreadSynchronizer
    {
        /// <summary>
        /// BaseThreadSynchronizer constructor
        /// </summary>
        public BaseThreadSynchronizer()
        {
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Waits for the <see cref="WaitHandle"/> to be set.
        /// </summary>
        /// <param name="waitHandle">Handle to wait on</param>
        /// <param name="timeout">Timeout in millisecond</param>
        /// <returns>Returns whether the handle was set</returns>
        public bool WaitOne(WaitHandle waitHandle, int timeout)
        {
            return waitHandle.WaitOne(timeout);
        }

        /// <summary>
        /// Waits until any handle is set
        /// </summary>
        /// <param name="waitHandles">Handles to wait on</param>
        public void WaitUntilAnyEvent(params WaitHandle[] waitHandles)
        {
            // Returns as soon as any handle is signalled; which one is not reported, so callers
            // recheck their own state.
            WaitHandle.WaitAny(waitHandles);
        }

    }

    /// <summary>
    /// Handles the stopping of the internal stopwatch
    /// </summary>
    public void Stop()
    {
        stopwatch.Stop();
    }

    /// <summary>
    /// Returns the elapsed clock time rounded down to a whole number of periods.
    /// </summary>
    /// <param name="periodMS">Time value let us calculate the number of periods, so we can adjust the time value to the period</param>
    /// <returns>Returns the Milliseconds time value rounded down to the period</returns>
    public Milliseconds GetClockMS(Milliseconds periodMS) => (Milliseconds.FromMS(stopwatch.Elapsed.TotalMilliseconds) / periodMS).Floor() * periodMS;

    /// <summary>
    /// Gets handle for a timer waiter
    /// </summary>
    /// <param name="name">Waiter's name</param>
    /// <param name="startTriggerEvent">Start trigger event</param>
    /// <param name="timer">High accuracy timer to wait on</param>
    /// <param name="forceTrigger">Optional parameter to specify if force trigger needed</param>
    /// <returns>Returns a timer waiter based on the given timer</returns>
    public ITimerWaiter GetTimerWaiter(string name, ManualResetEvent startTriggerEvent,
        IHighAccuracyTimer timer, Func<bool> forceTrigger = null)
        => new TimerWaiter(this, timer, forceTrigger);

    /// <summary>
    /// Returns handle for base thread synchronizer
    /// </summary>
    /// <param name="name">Waiter's name. This method always return a base thread synchronizer</param>
    /// <returns>Returns a BaseThreadSynchronizer class</returns>
    public IThreadSynchronizer GetEventWaiter(string name) => new BaseThreadSynchronizer();

}

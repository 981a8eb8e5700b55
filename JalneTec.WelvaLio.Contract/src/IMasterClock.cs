/*
 * Central clock: reads the time for a given period and hands out named timer and event waiters,
 * optionally gated by a start event and a forced-trigger callback.
 */
using System;
using System.Threading;

namespace JalneTec.WelvaLio.Contract
{
    public interface IMasterClock
    {
        void Stop();

        Milliseconds GetClockMS(Milliseconds periodMS);

        ITimerWaiter GetTimerWaiter(string name, ManualResetEvent startTriggerEvent, IHighAccuracyTimer timer, Func<bool> forceTrigger = null);

        IThreadSynchronizer GetEventWaiter(string name);
    }
}

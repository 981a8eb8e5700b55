/*
 * Timer-driven waiter that waits until a timestamp, marks itself started, and can freeze or
 * unfreeze its timer.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface ITimerWaiter : IThreadSynchronizer
    {
        void WaitUntilTimestamp(Milliseconds nextTimestamp);

        void SetStarted();

        void FreezeTimer();
        void UnfreezeTimer();
    }
}

/*
 * Disposable waiter that waits on one handle with a timeout, or blocks until any of several
 * handles is signalled.
 */
using System;
using System.Threading;

namespace JalneTec.WelvaLio.Contract
{
    public interface IThreadSynchronizer : IDisposable
    {
        bool WaitOne(WaitHandle waitHandle, int timeoutMS);

        void WaitUntilAnyEvent(params WaitHandle[] waitHandles);
    }
}

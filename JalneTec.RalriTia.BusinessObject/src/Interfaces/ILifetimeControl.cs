/*
 * Contract for process lifetime: an observable running state, shutdown callbacks and exit.
 * RunningStates starts at Unknown, which is the enum's default value.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject.Interfaces
{
    public interface ILifetimeControl
    {
        void Shutdown();
        IObservable<RunningStates> RunningState { get; }
        void RegisterShutdownEvent(Action shutdownEvent);

        void SetSystemShuttingDown();
        void SetSystemShutdownEvent();
        void Exit();
        void SetReadyState();

        enum RunningStates
        {
            Unknown,
            Starting,
            Running,
            Ready,
            Shutdown,
        }
    }
}

/*
 * Declares the client side of a remote link: connecting to a server address, waiting on
 * authentication, observing connection and server state updates, and pushing state back.
 */
using JalneTec.RalriTia.BusinessObject;
using Haukcode.Reactive.Linq;

namespace JalneTec.RalriTia.Interfaces;

public interface IRemoteClientTransport
{
    System.Threading.Tasks.Task Connect(string serverAddress);
    AuthenticationStatuses AuthenticationStatus { get; }
    bool WaitForAuthentication(System.TimeSpan timeout);
    IObservableWithValue<bool?> Connected { get; }
    bool ServerHasOutput { get; }
    System.IObservable<CurrentServerState> ServerStateUpdated { get; }

    System.Threading.Tasks.Task PushClientState(CurrentServerState state);
}

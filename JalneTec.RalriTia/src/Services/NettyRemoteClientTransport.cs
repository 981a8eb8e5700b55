/*
 * Two thin adapters expose RemoteClient and RemoteServer through the client and server transport
 * interfaces. Every member forwards straight to the wrapped object, so connection handling and
 * state broadcasting live there. Disposing an adapter disposes the object it wraps, so the adapter
 * owns that object's lifetime.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using System.Reactive.Subjects;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// The client side of the Netty-based remote transport, exposed through
    /// <see cref="IRemoteClientTransport"/>.
    /// </summary>
    internal sealed class NettyRemoteClientTransport : IRemoteClientTransport, IAsyncDisposable
    {
        private readonly Services.RemoteClient remoteClient;

        public NettyRemoteClientTransport(Services.RemoteClient remoteClient)
        {
            this.remoteClient = remoteClient;
        }

        // -- IRemoteClientTransport -------------------------------------------

        public Task Connect(string serverAddress) => remoteClient.Connect(serverAddress);

        public BusinessObject.AuthenticationStatuses AuthenticationStatus => remoteClient.AuthenticationStatus;

        /// <summary>
        /// Blocks the calling thread on the client's authentication wait handle until it is
        /// signaled or the timeout passes; false means the timeout passed first.
        /// </summary>
        public bool WaitForAuthentication(TimeSpan timeout) => remoteClient.AuthenticationReceived.WaitOne(timeout);

        public Haukcode.Reactive.Linq.IObservableWithValue<bool?> Connected => remoteClient.Connected;

        public bool ServerHasOutput => remoteClient.ServerHasOutput;

        public IObservable<CurrentServerState> ServerStateUpdated => remoteClient.ServerStateUpdated;

        /// <summary>
        /// Sends the state as an internal CurrentServerData request, tagged with a new Guid on
        /// every call.
        /// </summary>
        public Task PushClientState(CurrentServerState state)
            => remoteClient.SendInternalRequest("CurrentServerData", state, Guid.NewGuid());

        // -- IAsyncDisposable ---------------------------------------------------

        public ValueTask DisposeAsync() => remoteClient.DisposeAsync();
    }

    /// <summary>
    /// The server side of the Netty-based remote transport.
    /// </summary>
    internal sealed class NettyRemoteServerHost : IRemoteServerHost, IAsyncDisposable
    {
        private readonly Services.RemoteServer remoteServer;

        public NettyRemoteServerHost(Services.RemoteServer remoteServer)
        {
            this.remoteServer = remoteServer;
        }

        public Task<bool> StartServer() => remoteServer.Start();

        public bool IsServerRunning => remoteServer.IsRunning;

        public Task SendCurrentStateToConnectedClients() => remoteServer.SendCurrentState();

        public ValueTask DisposeAsync() => remoteServer.DisposeAsync();
    }
}

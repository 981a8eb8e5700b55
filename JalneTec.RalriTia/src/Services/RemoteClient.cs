/*
 * Keeps one DotNetty TCP channel to the remote server and exchanges typed messages over it.
 * Connect stores the address, closes any old channel and calls TryConnect. TryConnect opens a
 * channel when none is active and then always sends an Authenticate message. Connect also starts
 * KeepConnected once, which repeats TryConnect every three seconds until the server answers
 * Authenticated on an active channel. Received handles the answers: the authentication verdict,
 * replies matched by message id to waiting SendAndWaitForReply calls through the replies map, and
 * server state pushed to ServerStateUpdated. connectLock keeps Connect and TryConnect from
 * changing channel at the same time.
 */
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services.Generated;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The remote client's TCP link to its server ("host" or "host:port"): authenticates with this
/// host's instance id as client key, retries until approved and reconnects when the link drops
/// </summary>
public sealed class RemoteClient : IAsyncDisposable
{
    /// <summary>
    /// Also RemoteServer's default listening port, so both ends agree when no port is given or
    /// configured.
    /// </summary>
    public const int DefaultPort = 5150;
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(3);

    private readonly ILogger log;
    private readonly IConfigManager configManager;
    /// <summary>
    /// A single event-loop thread runs this client's channel I/O and handler callbacks.
    /// </summary>
    private readonly MultithreadEventLoopGroup group = new(1);
    /// <summary>
    /// SemaphoreSlim is not reentrant, so code that holds it must not call TryConnect.
    /// </summary>
    private readonly SemaphoreSlim connectLock = new(1, 1);
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Pending requests by message id; an entry exists only while its SendAndWaitForReply call is
    /// waiting.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<object>> replies = new();
    /// <summary>
    /// Starts at null (not yet known), then carries the active flag the channel handler reports on
    /// each change.
    /// </summary>
    private readonly SubjectWithValue<bool?> connected = new(null);
    private readonly Subject<CurrentServerState> serverStateUpdated = new();
    private string? serverAddress;
    private IChannel? channel;
    private Task? keeper;

    public RemoteClient(ILogger<RemoteClient> logger, IConfigManager configManager)
    {
        log = logger;
        this.configManager = configManager;
    }

    public AuthenticationStatuses AuthenticationStatus { get; private set; }
    /// <summary>
    /// Set when an Authentication message arrives and reset by Connect, so waiters see only the
    /// verdict for the current address.
    /// </summary>
    public ManualResetEvent AuthenticationReceived { get; } = new(false);
    public IObservableWithValue<bool?> Connected => connected.AsObservableWithValue();
    public bool ServerHasOutput { get; private set; }
    public IObservable<CurrentServerState> ServerStateUpdated => serverStateUpdated;

    public async Task Connect(string serverAddress)
    {
        await connectLock.WaitAsync();
        try
        {
            this.serverAddress = serverAddress;
            AuthenticationStatus = AuthenticationStatuses.Unknown;
            AuthenticationReceived.Reset();
            // Closing the old channel makes TryConnect open a fresh one to the new address,
            // because it only connects when no active channel exists.
            if (channel != null)
                await channel.CloseAsync();
        }
        finally
        {
            // Released before TryConnect, which takes the same lock itself.
            connectLock.Release();
        }

        await TryConnect();
        // Only the first Connect starts the keeper; later calls reuse it with the new address.
        keeper ??= Task.Run(KeepConnected);
    }

    private async Task KeepConnected()
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                // Cancellation from DisposeAsync ends the loop here.
                await Task.Delay(RetryInterval, cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Retries when the link is down and also when it is up but not approved; for example,
            // a NotApproved client re-sends Authenticate every three seconds.
            if (AuthenticationStatus != AuthenticationStatuses.Authenticated || channel is not { Active: true })
                await TryConnect();
        }
    }

    private async Task TryConnect()
    {
        await connectLock.WaitAsync();
        try
        {
            if (channel is not { Active: true })
            {
                // "host:6000" connects to port 6000 and "host" to DefaultPort; a non-numeric port
                // throws and is logged below like any failed connect.
                var parts = serverAddress!.Split(':');
                channel = await new Bootstrap().Group(group).Channel<TcpSocketChannel>().Option(ChannelOption.TcpNodelay, true)
                    .Handler(new ActionChannelInitializer<ISocketChannel>(ch =>
                        RemoteChannelHandler.AddTo(ch.Pipeline, new RemoteChannelHandler(Received, (_, active) => connected.OnNext(active)))))
                    .ConnectAsync(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : DefaultPort);
            }

            // Sent on every attempt, also over an already active channel, so each retry asks the
            // server again.
            await RemoteChannelHandler.Send(channel, "Authenticate", Guid.NewGuid(),
                new { HostName = configManager.DeviceName, ClientKey = configManager.CurrentHostConfig.InstanceId });
        }
        catch (Exception ex)
        {
            // Failures are only logged; the next KeepConnected round tries again.
            log.LogWarning("Remote server {Server} not reached: {Message}", serverAddress, ex.Message);
        }
        finally
        {
            connectLock.Release();
        }
    }

    private Task Received(IChannel source, JObject message)
    {
        var data = message["Data"]!;
        // Unknown message types are ignored.
        switch ((string?)message["Type"])
        {
            case "Authentication":
                AuthenticationStatus = data["Status"]!.ToObject<AuthenticationStatuses>();
                ServerHasOutput = (bool)data["HasOutput"]!;
                log.LogInformation("Remote server {Server}: {Status}", serverAddress, AuthenticationStatus);
                // Set after the status and ServerHasOutput are written, so a waiter woken by it
                // reads the new values.
                AuthenticationReceived.Set();
                break;
            case "Reply":
                // A reply whose waiter already timed out finds no entry and is dropped.
                if (replies.TryRemove(message["Id"]!.ToObject<Guid>(), out var reply))
                    reply.TrySetResult(data.ToObject<ServerOperationResult>()!);
                break;
            case "CurrentServerState":
                // Subscribers run synchronously on the channel's event-loop thread.
                serverStateUpdated.OnNext(data.ToObject<CurrentServerState>()!);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing when the channel is missing or inactive, whereas SendAndWaitForReply throws.
    /// </summary>
    public Task SendInternalRequest(string type, object data, Guid requestId)
        => channel is { Active: true } ? RemoteChannelHandler.Send(channel, type, requestId, data) : Task.CompletedTask;

    /// <summary>
    /// Throws when not connected or when no reply comes within the timeout
    /// </summary>
    public async Task<object> SendAndWaitForReply(ServerOperationEnvelope envelope, TimeSpan timeout)
    {
        // The active channel is captured once, so a reconnect during the call can't move the
        // request to another channel.
        var current = channel is { Active: true } ? channel : throw new InvalidOperationException($"Not connected to remote server {serverAddress}");
        var id = Guid.NewGuid();
        // Without RunContinuationsAsynchronously, the awaiting code would resume inside Received
        // on the event-loop thread.
        var reply = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so even an immediate reply finds its entry.
        replies[id] = reply;
        try
        {
            await RemoteChannelHandler.Send(current, "ServerOperation", id, envelope);
            // WaitAsync throws TimeoutException when no reply arrives in time.
            return await reply.Task.WaitAsync(timeout);
        }
        finally
        {
            // Runs after success, timeout and send failure alike, so no stale entries stay in
            // replies.
            replies.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Both the container and the transport dispose it: only the first call closes the link
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The cancelled token doubles as the disposed flag.
        if (cts.IsCancellationRequested)
            return;
        // Stops KeepConnected at its next delay.
        cts.Cancel();
        if (channel != null)
            await channel.CloseAsync();
        await group.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(200));
    }
}

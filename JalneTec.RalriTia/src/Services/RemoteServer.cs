/*
 * Listens for remote clients with DotNetty and answers their messages. Start binds the port and
 * subscribes to the storage manager's state changes, so each change goes to every authenticated
 * client. Received handles two message types. For Authenticate, it records the channel in
 * authenticatedClients when the data layer approves its key. For ServerOperation, it runs the
 * operation only for recorded channels. Dispatch turns an operation envelope into a reflective
 * call on the data manager and wraps the result or the exception in a ServerOperationResult. A
 * channel leaves authenticatedClients when it turns inactive or fails a later authentication.
 */
using System.Collections.Concurrent;
using System.Reflection;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services.Generated;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The server side of the remote link (port setting "RemoteControlPort"): authenticates remote
/// clients by their remote-control API key, runs their server operations on this host's database
/// and sends them this host's state
/// </summary>
public sealed class RemoteServer : IAsyncDisposable
{
    private readonly ILogger log;
    private readonly IDataManager dataManager;
    private readonly IConfigManager configManager;
    private readonly IServiceProvider services;
    private readonly int port;
    /// <summary>
    /// One boss thread accepts connections; the threads of workerGroup run the client channels.
    /// </summary>
    private readonly MultithreadEventLoopGroup bossGroup = new(1);
    private readonly MultithreadEventLoopGroup workerGroup = new();
    /// <summary>
    /// Used as a concurrent set of approved channels; the bool value carries no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<IChannel, bool> authenticatedClients = new();
    private IChannel? serverChannel;
    private IDisposable? stateSubscription;
    private bool disposed;

    public RemoteServer(ILogger<RemoteServer> logger, IConfiguration configuration, IDataManager dataManager, IConfigManager configManager, IServiceProvider services)
    {
        log = logger;
        this.dataManager = dataManager;
        this.configManager = configManager;
        this.services = services;
        // Defaults to RemoteClient.DefaultPort, so an unconfigured server and client meet on the
        // same port.
        port = configuration.GetValue("RemoteControlPort", RemoteClient.DefaultPort);
    }

    public bool IsRunning => serverChannel is { Active: true };

    public async Task<bool> Start()
    {
        try
        {
            serverChannel = await new ServerBootstrap().Group(bossGroup, workerGroup).Channel<TcpServerSocketChannel>()
                .ChildHandler(new ActionChannelInitializer<ISocketChannel>(ch => RemoteChannelHandler.AddTo(ch.Pipeline,
                    new RemoteChannelHandler(Received, (client, active) => { if (!active) authenticatedClients.TryRemove(client, out _); }))))
                .BindAsync(port);
        }
        catch (Exception ex)
        {
            // Bind errors, such as a port already in use, make Start return false instead of
            // throwing.
            log.LogError("Remote server not started on port {Port}: {Message}", port, ex.Message);
            return false;
        }

        // No subscription when no IStorageManager is registered; clients then only get the state
        // sent at authentication.
        stateSubscription = services.GetService<IStorageManager>()?.CurrentStateChanged.Subscribe(_ => SendCurrentState());
        log.LogInformation("Remote server listening on port {Port}", port);
        return true;
    }

    /// <summary>
    /// Sends to all authenticated clients in parallel and completes at once when there are none.
    /// </summary>
    public Task SendCurrentState() => Task.WhenAll(authenticatedClients.Keys.Select(SendCurrentState));

    private Task SendCurrentState(IChannel client)
    {
        var state = services.GetService<IStorageManager>()?.CurrentStateChanged.Value;
        // Nothing is sent while the storage manager or its state is null.
        return state == null ? Task.CompletedTask : RemoteChannelHandler.Send(client, "CurrentServerState", Guid.NewGuid(), state);
    }

    private async Task Received(IChannel client, JObject message)
    {
        // The reply reuses this id so the client can match it to its pending request.
        var id = message["Id"]!.ToObject<Guid>();
        var data = message["Data"]!;
        switch ((string?)message["Type"])
        {
            case "Authenticate":
                var status = await Authenticate((string?)data["HostName"], (string?)data["ClientKey"]);
                if (status == AuthenticationStatuses.Authenticated)
                    authenticatedClients[client] = true;
                else
                    authenticatedClients.TryRemove(client, out _);

                // Sent for every verdict, not only success, so the client's AuthenticationReceived
                // wait ends in either case.
                await RemoteChannelHandler.Send(client, "Authentication", id, new { Status = status, HasOutput = configManager.HasLightingLicense });
                if (status == AuthenticationStatuses.Authenticated)
                    await SendCurrentState(client);
                break;
            case "ServerOperation":
                // Unauthenticated channels get an error reply rather than a silent drop.
                var result = authenticatedClients.ContainsKey(client)
                    ? await Dispatch(data.ToObject<ServerOperationEnvelope>()!)
                    : new ServerOperationResult { Error = "Remote client not authenticated", ErrorType = typeof(UnauthorizedAccessException).FullName };
                await RemoteChannelHandler.Send(client, "Reply", id, result);
                break;
        }
    }

    /// <summary>
    /// An unknown client key is registered by the data layer and waits for approval
    /// </summary>
    private async Task<AuthenticationStatuses> Authenticate(string? hostName, string? clientKey)
    {
        // The concrete DataManager is required to authenticate, so with any other IDataManager
        // every client fails.
        if (string.IsNullOrEmpty(clientKey) || dataManager is not DataManager dm)
            return AuthenticationStatuses.Failed;

        var api = await dm.AuthenticateRemoteControl(hostName ?? string.Empty, clientKey);
        // Approved true authenticates, false fails, and null (not yet decided) gives NotApproved.
        if (api.Approved != true)
            return api.Approved == false ? AuthenticationStatuses.Failed : AuthenticationStatuses.NotApproved;

        // Only approved connections update the key's last-connect time.
        await dm.SetApiLastConnect(api.ApiId);
        return AuthenticationStatuses.Authenticated;
    }

    private async Task<ServerOperationResult> Dispatch(ServerOperationEnvelope envelope)
    {
        try
        {
            // Looked up by name only; an unknown name becomes a MissingMethodException and so an
            // error result.
            var method = typeof(IServerOperations).GetMethod(envelope.Operation) ?? throw new MissingMethodException(nameof(IServerOperations), envelope.Operation);
            // Each supplied value is converted to its parameter type by RemotingArg.Arg, and
            // missing trailing values take the parameter's default. For example, Op(int a, int b =
            // 5) with one arg gives [converted Args[0], 5].
            var args = method.GetParameters()
                .Select((p, i) => i < envelope.Args.Length ? RemotingArg.Arg(envelope.Args[i], p.ParameterType) : p.DefaultValue)
                .ToArray();
            // Set before the call, so the operation runs with the remote caller's user, source and
            // IP.
            dataManager.SetAuditInfo(envelope.UserId, envelope.AuditSource, envelope.ClientIP!);
            // The return value is cast to Task, so every operation is awaited the same way.
            var task = (Task)method.Invoke(dataManager, args)!;
            await task;
            // For Task<T> the value is read through the Result property, which is complete after
            // the await; a plain Task gives null Data.
            return new ServerOperationResult { Success = true, Data = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null };
        }
        catch (Exception ex)
        {
            // Invoke wraps exceptions thrown synchronously in TargetInvocationException;
            // unwrapping sends the client the real message and type. Exceptions from the awaited
            // task arrive unwrapped.
            if (ex is TargetInvocationException { InnerException: { } inner })
                ex = inner;
            return new ServerOperationResult { Error = ex.Message, ErrorType = ex.GetType().FullName, StackTrace = ex.StackTrace };
        }
    }

    /// <summary>
    /// Both the container and the host adapter dispose it: only the first call closes the link
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Stops a second dispose call here.
        if (disposed)
            return;
        disposed = true;
        // Stops state broadcasts before the channel closes.
        stateSubscription?.Dispose();
        if (serverChannel != null)
            await serverChannel.CloseAsync();
        await Task.WhenAll(bossGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(200)), workerGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(200)));
    }
}

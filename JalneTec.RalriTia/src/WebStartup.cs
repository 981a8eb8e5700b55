/*
 * Builds and starts the web host. Build wires Serilog, registers the services and then runs
 * Configure. Configure sets up the middleware and starts configuration, storage, the chosen
 * external DSP manager and the protocols, then queues the remote link for when the host has
 * started. Storage startup blocks until the database is checked and, on a non-remote host, the
 * show is loaded; a remote host loads its show only after its server approves it. Many singletons
 * start just by being resolved, so the order of those calls in Configure is the order in which
 * they start.
 */
using JalneTec.RalriTia.BusinessObject;
using System.Reactive.Concurrency;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.Services.Generated;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Destructurama;
using Microsoft.AspNetCore.Authentication;
using Serilog;
using Serilog.Events;

namespace JalneTec.RalriTia;

/// <summary>
/// The web host: logging, services and the request pipeline
/// </summary>
public class WebStartup
{
    public static WebApplication Build(string[] args, Action<IServiceCollection>? configureServices = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Serilog replaces the default logging, set up by ConfigureLogging.
        builder.Host.UseSerilog((context, configuration) => ConfigureLogging(configuration));
        ConfigureServices(builder.Services);
        // Runs after the defaults, so a caller's registration of the same service type wins when a
        // single instance is resolved.
        configureServices?.Invoke(builder.Services);

        var app = builder.Build();
        Configure(app);
        return app;
    }

    public static LoggerConfiguration ConfigureLogging(LoggerConfiguration configuration)
    {
        // Logs Information and above, except ASP.NET Core's own categories, which log only
        // warnings and above.
        return configuration
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
            .Enrich.With(StartupService.BalenaInfoEnricherInstance)
            .Enrich.With(new SimpleClassNameEnricher())
            .Destructure.UsingAttributes()
            .Destructure.With(new NoTypeDestructuringPolicy())
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}");
    }

    public static void ConfigureServices(IServiceCollection services)
    {
        // Every controller action passes the exception and audit filters; controllers are taken
        // from this assembly.
        services.AddControllers(options => { options.Filters.Add<HttpResponseExceptionFilter>(); options.Filters.Add<AuditInfoFilter>(); })
            .AddApplicationPart(typeof(WebStartup).Assembly);
        // Token authentication is the default scheme for every authenticated endpoint.
        services.AddAuthentication(TokenAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>(TokenAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();
        services.AddSingleton<IOutputManager, OutputManager>();
        services.AddSingleton<IConfigManager, ConfigManager>();
        // On Balena the IIoManager is the Balena manager; on every other deployment it is the
        // Linux one.
        if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Balena)
            services.AddSingleton<IIoManager>(sp =>
            {
                var balenaManager = new BalenaManager(sp.GetRequiredService<ILogger<BalenaManager>>());
                // The panel's network rows edit the settings the device has now
                balenaManager.ProposedNetworkSettings = Task.Run(balenaManager.GetNetworkSettings).GetAwaiter().GetResult();
                return balenaManager;
            });
        else
            services.AddSingleton<IIoManager, LinuxIoManager>();
        services.AddHostedService<NetworkChangeMonitorService>();
        services.AddSingleton<RemoteClient>();
        services.AddSingleton<IRemoteClientTransport, NettyRemoteClientTransport>();
        services.AddSingleton<IServerOperationTransport, NettyServerOperationTransport>();
        services.AddSingleton<RemoteServer>();
        services.AddSingleton<IRemoteServerHost, NettyRemoteServerHost>();
        services.AddSingleton<MqttManager>();
        // Forwards to the same MqttManager instance, so both types give one object.
        services.AddSingleton<IMqttManager>(provider => provider.GetRequiredService<MqttManager>());
        services.AddSingleton<IMetronomeManager, MetronomeManager>();
        services.AddSingleton<UdpSender>();
        services.AddSingleton<IExtConnManager, ExtConnManager>();
        services.AddSingleton<OscServer>();
        services.AddSignalR();
        services.AddHostedService<MetronomeBroadcaster>();
        services.AddSingleton<SymetrixManager>();
        services.AddSingleton<QSysManager>();
        AddStorage(services);
    }

    /// <summary>
    /// StorageManager and the engine, database and backup services it stands on
    /// </summary>
    private static void AddStorage(IServiceCollection services)
    {
        services.AddSingleton<IAudioManager, NullAudioManager>();
        // Two registrations of one interface: resolving a single IHighAccuracyTimer gives the last
        // one ("SCHEDULE"), while resolving IEnumerable<IHighAccuracyTimer> gives both.
        services.AddSingleton<IHighAccuracyTimer>(_ => new HighAccuracyTimer("OUTPUT", 25));
        services.AddSingleton<IHighAccuracyTimer>(_ => new HighAccuracyTimer("SCHEDULE", 5));
        services.AddSingleton<IMasterClock, MasterClock>();
        services.AddSingleton<PortOperationManager>();
        services.AddSingleton<IScheduler>(TaskPoolScheduler.Default);
        services.AddSingleton<LocalServerOperations>();
        // Chosen once, at first resolve: a remote host sends operations through the server
        // transport, and any other host runs them locally.
        services.AddSingleton<IServerOperations>(sp => sp.GetRequiredService<IConfigManager>().CurrentHostConfig.IsRemote
            ? RemoteServerOperations.Create(sp.GetRequiredService<IServerOperationTransport>())
            : sp.GetRequiredService<LocalServerOperations>());
        // IDataManager is always the local operations instance, on a remote host too.
        services.AddSingleton<IDataManager>(sp => sp.GetRequiredService<LocalServerOperations>());
        services.AddSingleton<IFixtureManager, FixtureManager>();
        services.AddSingleton<IMessageServer, MessageServer>();
        services.AddSingleton<IControlSurfaceManager, ControlSurfaceManager>();
        services.AddSingleton<IRecordManager, RecordManager>();
        services.AddSingleton<ILocalOperations, LocalOperations>();
        services.AddSingleton<IBackupManager, BackupManager>();
        services.AddSingleton<StorageManager>();
        // Forwards to the StorageManager singleton, so both types give one instance.
        services.AddSingleton<IStorageManager>(sp => sp.GetRequiredService<StorageManager>());
    }

    /// <summary>
    /// The start of StorageManager: the Art-Net input records, the database is migrated, the show
    /// data loaded and the saved state restored; on exit the state is saved.
    /// </summary>
    private static void StartStorage(WebApplication app)
    {
        var outputManager = app.Services.GetRequiredService<IOutputManager>();
        // Only the first Art-Net output that can record is used; with none, recording setup is
        // skipped.
        if (outputManager.GetOutputs(StreamPortTypes.ArtNet).OfType<IDmxRecorder>().FirstOrDefault() is { } artNet)
        {
            app.Services.GetRequiredService<PortOperationManager>().SetDmxRecorder(artNet);
            outputManager.SetRecordInputType(StreamPortTypes.ArtNet);
        }

        var storageManager = app.Services.GetRequiredService<StorageManager>();
        // Blocks startup until the database check is done, because loading the show follows.
        Task.Run(storageManager.CheckDatabase).GetAwaiter().GetResult();
        storageManager.UpdateAudioManager();
        // A remote host reads its show data from the server: StartRemoteLink loads it once approved
        if (!app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.IsRemote)
            Task.Run(() => LoadShow(storageManager)).GetAwaiter().GetResult();

        // Blocks the stopping callback until the state is saved and storage is disposed, so the
        // host doesn't exit first.
        app.Lifetime.ApplicationStopping.Register(() => Task.Run(async () =>
        {
            await storageManager.Shutdown();
            await storageManager.DisposeAsync();
        }).GetAwaiter().GetResult());
    }

    private static async Task LoadShow(StorageManager storageManager)
    {
        // A null state means there is nothing to restore.
        var fixtureState = await storageManager.InitializeServer();
        if (fixtureState != null)
        {
            // Zero fade time applies the saved state at once.
            await storageManager.FadeToState(Milliseconds.Zero, fixtureState);
        }

        // Cache and scheduler start after the state is applied, in this order.
        await storageManager.InitializeCache();
        await storageManager.InitializeScheduler();
    }

    public static void Configure(WebApplication app)
    {
        // First in the pipeline, so every request, URL triggers included, is logged.
        app.UseSerilogRequestLogging();
        // URL triggers are open: they answer before authentication
        app.UseMiddleware<DynamicUrlTriggerMiddleware>();
        // Authentication must come before authorization, so the token's user is known when
        // endpoints are authorized.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapHub<ConnectionHub>("/hub");
        app.MapControllers();
        // Runs before everything below that reads the host config.
        ConfigManager.Start(app.Services);
        StartStorage(app);
        // The external DSP the host config selects connects from the start
        var externalControlType = app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.ExternalControlType;
        if (externalControlType == ExternalControlTypes.Symetrix)
            app.Services.GetRequiredService<SymetrixManager>();
        if (externalControlType == ExternalControlTypes.QSys)
            app.Services.GetRequiredService<QSysManager>();
        StartProtocols(app);
        // Runs after the host has started and is not awaited, so startup never waits on the remote
        // server.
        app.Lifetime.ApplicationStarted.Register(() => _ = StartRemoteLink(app.Services));
    }

    /// <summary>
    /// MQTT (the broker from the settings Mqtt:Server, Port, Username and Password; localhost:1883
    /// by default), the metronome and OSC (on the host config's port) run from the start
    /// </summary>
    public static void StartProtocols(WebApplication app)
    {
        var mqttManager = app.Services.GetRequiredService<MqttManager>();
        var mqtt = app.Configuration.GetSection("Mqtt");
        // Not awaited: startup continues while the connection is made, and a failure is only
        // logged. Without a Server setting localhost is used, and a missing Port passes null.
        _ = mqttManager.Connect(mqtt["Username"]!, mqtt["Password"]!, mqtt["Server"] ?? "localhost", mqtt.GetValue<int?>("Port"))
            .ContinueWith(t => app.Logger.LogWarning(t.Exception, "MQTT broker not reached"), TaskContinuationOptions.OnlyOnFaulted);
        // Outputs publish through this same MQTT manager.
        app.Services.GetRequiredService<IOutputManager>().MqttSender = mqttManager;
        // Resolved only to construct it.
        app.Services.GetRequiredService<IMetronomeManager>();
        app.Services.GetRequiredService<OscServer>().Start(app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.OscPort);
    }

    /// <summary>
    /// A remote host connects to its server and, once approved, loads its show data from it; any
    /// other host serves remote clients
    /// </summary>
    private static async Task StartRemoteLink(IServiceProvider services)
    {
        var configManager = services.GetRequiredService<IConfigManager>();
        if (configManager.CurrentHostConfig.IsRemote)
        {
            await configManager.ConnectToRemoteServer();
            var link = services.GetRequiredService<IRemoteClientTransport>();
            var stopping = services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
            // Polls every 500 ms until the server approves this host or the application stops; a
            // host that is never approved waits here and never loads its show.
            while (link.AuthenticationStatus != AuthenticationStatuses.Authenticated && !stopping.IsCancellationRequested)
                await Task.Delay(500);
            // Loads the show only when approval, not shutdown, ended the wait.
            if (!stopping.IsCancellationRequested)
                await LoadShow(services.GetRequiredService<StorageManager>());
        }
        else
            await services.GetRequiredService<IRemoteServerHost>().StartServer();
    }
}

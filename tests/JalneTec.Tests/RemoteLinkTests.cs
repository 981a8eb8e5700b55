/*
 * Starts two copies of the web program in one process, each with its own data folder, and links
 * one to the other as a remote client over a shared link port. InitializeAsync migrates the
 * server's database and then starts the server. StartRemote writes a host config that points the
 * remote at the server and waits for the link to report NotApproved; by then the server lists the
 * single API entry that SetApproval changes. The tests check that an approved remote works on the
 * server's data and follows its state, and that an unapproved or rejected remote gets
 * ServerException.
 */
using System.Net;
using System.Net.Sockets;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services.Generated;
using JalneTec.WelvaLio.Contract;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using UsefulDotNet.Unit;
using MainDbContext = JalneTec.RalriTia.DataModel.MainDbContext;

namespace JalneTec.Tests;

/// <summary>
/// Two copies of the program on 127.0.0.1 (own data folders and link port): one set up as remote to the other
/// </summary>
public class RemoteLinkTests : IAsyncLifetime
{
    /// <summary>
    /// Guid-named folders keep runs apart; DisposeAsync deletes both.
    /// </summary>
    private readonly string serverFolder = Path.Combine(Path.GetTempPath(), "RemoteLinkTests-" + Guid.NewGuid().ToString("n"));
    private readonly string remoteFolder = Path.Combine(Path.GetTempPath(), "RemoteLinkTests-" + Guid.NewGuid().ToString("n"));
    /// <summary>
    /// Both copies get this port: the server is given it as its link port, and the remote's host
    /// config points at it.
    /// </summary>
    private readonly int linkPort = FreePort();
    private WebApplication server = null!;
    private IDataManager serverData = null!;

    public async Task InitializeAsync()
    {
        server = Start(serverFolder);
        var hostConfig = server.Services.GetRequiredService<IConfigManager>().CurrentHostConfig;
        // The database is brought to the current schema before the server starts using it.
        using (var db = new MainDbContext { DatabaseFolder = hostConfig.DatabaseFolder })
            await new DatabaseMigrator(NullLoggerFactory.Instance, db).MigrateAsync(hostConfig);
        await server.StartAsync();
        serverData = server.Services.GetRequiredService<IDataManager>();
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        // Clears pooled SQLite connections, so the database files are closed before the folders
        // are deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(serverFolder, true);
        Directory.Delete(remoteFolder, true);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Port 0 for HTTP lets each copy take a free port of its own.
    /// </summary>
    private WebApplication Start(string folder) => WebStartup.Build([$"--DataFolder={folder}", "--urls=http://127.0.0.1:0", $"--RemoteControlPort={linkPort}"]);

    private async Task<(WebApplication, IRemoteClientTransport)> StartRemote()
    {
        Directory.CreateDirectory(Path.Combine(remoteFolder, "config"));
        // The remote's host config gives it a new instance id and the server's link address, so it
        // connects to the server when it starts.
        File.WriteAllText(Path.Combine(remoteFolder, "config", "host-config.json"), $"{{\"InstanceId\":\"{Guid.NewGuid():n}\",\"RemoteControlServer\":\"127.0.0.1:{linkPort}\"}}");
        var remote = Start(remoteFolder);
        await remote.StartAsync();
        var link = remote.Services.GetRequiredService<IRemoteClientTransport>();
        await Until(() => link.AuthenticationStatus == AuthenticationStatuses.NotApproved);
        return (remote, link);
    }

    private async Task SetApproval(bool approved)
    {
        // Fails unless the server lists exactly one API, the remote's.
        var api = Assert.Single(await serverData.ListApis());
        api.Approved = approved;
        await serverData.SaveApi(api);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms and fails the test after 15 s.
        for (var end = DateTime.UtcNow.AddSeconds(15); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    [Fact]
    public async Task ApprovedRemoteSavesCueInServerDatabaseAndFollowsServerState()
    {
        var (remote, link) = await StartRemote();
        await using var _ = remote;
        await SetApproval(true);
        await Until(() => link.AuthenticationStatus == AuthenticationStatuses.Authenticated);

        var remoteOperations = remote.Services.GetRequiredService<IServerOperations>();
        // The cue is saved through the remote's operations and must then be found in the server's
        // database, read there directly.
        var cue = new Cue { Code = await remoteOperations.GetNextCueCode(), Name = "From remote", CueType = CueTypes.File, FileDurationMS = Milliseconds.FromMS(1500) };
        int cueId = (await remoteOperations.SaveCue(cue)).Id;
        Assert.Equal("From remote", (await serverData.GetCue(cueId)).Name);
        Assert.Equal(1500.0, (double)(await remoteOperations.GetCue(cueId)).FileDurationMS);

        var remoteStorage = remote.Services.GetRequiredService<IStorageManager>();
        // A master dimmer set on the server has to reach the remote's own store.
        server.Services.GetRequiredService<IStorageManager>().MasterDimmer = 0.25;
        await Until(() => remoteStorage.MasterDimmer == 0.25);
    }

    [Fact]
    public async Task UnknownClientIsRefusedUntilApprovedAndFailsWhenRejected()
    {
        var (remote, link) = await StartRemote();
        await using var _ = remote;
        var remoteOperations = remote.Services.GetRequiredService<IServerOperations>();
        // Before approval, calls over the link throw ServerException.
        await Assert.ThrowsAsync<ServerException>(() => remoteOperations.GetCueCount());

        // Rejecting the API moves the link to Failed, and calls still throw.
        await SetApproval(false);
        await Until(() => link.AuthenticationStatus == AuthenticationStatuses.Failed);
        await Assert.ThrowsAsync<ServerException>(() => remoteOperations.GetCueCount());
    }
}

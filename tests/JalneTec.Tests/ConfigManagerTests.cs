/*
 * Builds the whole application through WebStartup.Build and checks the config and output managers
 * it registers. It covers the files written on first start, settings that survive a rebuild, the
 * Art-Net output, the delayed reaction to an address change, unlicensed behaviour against a local
 * HTTP server, and which issue severities count as serious.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio.Contract;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace JalneTec.Tests;

/// <summary>
/// ConfigManager as the program joins it (WebStartup), each test on its own fresh data folder.
/// </summary>
public class ConfigManagerTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps folders apart; the "n" format is 32 hex digits with no
    /// hyphens.
    /// </summary>
    private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "ConfigManagerTests-" + Guid.NewGuid().ToString("n"));

    /// <summary>
    /// The data-folder option always comes first, and any extra command-line options are spread
    /// after it.
    /// </summary>
    private WebApplication Start(params string[] args) => WebStartup.Build([$"--DataFolder={dataFolder}", .. args]);

    public void Dispose() => Directory.Delete(dataFolder, true);

    [Fact]
    public async Task FreshDataFolderGetsConfigAndAChangedSettingSurvivesARestart()
    {
        string? instanceId;
        // The first app is disposed before the second is built, so the second sees only what the
        // first saved to disk.
        await using (var app = Start())
        {
            var config = app.Services.GetRequiredService<IConfigManager>();
            Assert.True(config.FirstStart);
            Assert.True(File.Exists(config.HostConfigFilename));
            Assert.True(File.Exists(config.OutputConfigFilename));
            instanceId = config.CurrentHostConfig.InstanceId;
            config.CurrentHostConfig.ShowName = "Gala";
            config.SaveHostConfig();
            // SendPriority 150 goes in through UpdateOutputConfig and is expected back from the
            // output manager after the rebuild.
            config.UpdateOutputConfig(new OutputConfig { SendPriority = 150 });
        }

        await using (var app = Start())
        {
            var config = app.Services.GetRequiredService<IConfigManager>();
            Assert.False(config.FirstStart);
            Assert.Equal(instanceId, config.CurrentHostConfig.InstanceId);
            Assert.Equal("Gala", config.CurrentHostConfig.ShowName);
            // The cue folder is expected to sit under the data folder.
            Assert.StartsWith(dataFolder, config.CurrentHostConfig.CueFolder);
            Assert.Equal(150, app.Services.GetRequiredService<IOutputManager>().SendPriority);
        }
    }

    [Fact]
    public async Task ArtNetOutputExistsAfterStartAndTakesALoopbackMapping()
    {
        await using var app = Start();
        var outputs = app.Services.GetRequiredService<IOutputManager>();
        Assert.Single(outputs.GetOutputs(StreamPortTypes.ArtNet));
        // A loopback mapping on the Art-Net output must be accepted; the null! arguments only
        // silence nullable warnings.
        Assert.True(outputs.AddMapping(1, StreamPortTypes.ArtNet, null!, null!, IPAddress.Loopback, 1, 1, null, 0, null!));
    }

    [Fact]
    public async Task AddressChangeUpdatesManagersAfterTheQuietTime()
    {
        await using var app = Start();
        var config = app.Services.GetRequiredService<IConfigManager>();
        var monitor = app.Services.GetServices<IHostedService>().OfType<NetworkChangeMonitorService>().Single();
        var updated = new TaskCompletionSource();
        // Completes on the first ConfigUpdated event; TrySetResult ignores any later ones.
        using var subscription = config.ConfigUpdated.Subscribe(_ => updated.TrySetResult());
        await monitor.StartAsync(default);

        // No address can be changed here, so the handler NetworkChange calls is called directly
        var watch = Stopwatch.StartNew();
        // Calls the private instance handler through reflection, with a null sender and empty
        // event args.
        typeof(NetworkChangeMonitorService).GetMethod("OnNetworkAddressChanged", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(monitor, [null, EventArgs.Empty]);
        await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The update must arrive no sooner than 4.5 s after the call and within the 10 s wait.
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(4.5));
        await monitor.StopAsync(default);
    }

    [Fact]
    public async Task WithoutAVerifiableLicenceTheProgramRunsUnlicensedAndRequestsTheNag()
    {
        // A licence server on 127.0.0.1 that hands out a licence text
        int port;
        // Port 0 lets the OS choose a free port; the probe is closed so that HttpListener can then
        // bind to it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // Answers exactly one request with the text "LICENSE-lighting", then closes the response.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("LICENSE-lighting"u8.ToArray());
            context.Response.Close();
        });

        await using var app = Start($"--LicenseServerUrl=http://127.0.0.1:{port}/");
        var config = app.Services.GetRequiredService<IConfigManager>();
        bool? nag = null;
        // The assert right after Subscribe expects the current value to be delivered immediately.
        using var subscription = config.LicenseNagRequested.Subscribe(x => nag = x);
        Assert.True(nag);
        Assert.False(app.Services.GetRequiredService<IOutputManager>().DemoLicense);

        // Even with the served text in the "lic" tag, validation and the online update are
        // expected to fail, leaving no lighting or demo licence and no features.
        config.DeviceTags = new Dictionary<string, string> { ["lic"] = "LICENSE-lighting" };
        Assert.False(config.ValidateLicense().isValid);
        Assert.False(await config.UpdateLicenseOnline());
        Assert.False(config.HasLightingLicense);
        Assert.False(config.HasDemoLicense);
        Assert.Empty(config.LicenseFeatures);
        Assert.True(config.ClearLicense());
    }

    [Fact]
    public async Task WarningsAndWorseAreSeriousConfigIssues()
    {
        await using var app = Start();
        var config = app.Services.GetRequiredService<IConfigManager>();
        // Info, UnableToCheck and None do not count as serious.
        await config.SetConfigIssues([
            new ConfigIssue("A", "a", "", IssueSeverities.Info),
            new ConfigIssue("B", "b", "", IssueSeverities.UnableToCheck),
            new ConfigIssue("C", "c", "", IssueSeverities.None)]);
        Assert.False(config.HasSeriousConfigIssues);

        config.AddConfigIssue(new ConfigIssue("PORT", "port", "", IssueSeverities.Error));
        Assert.True(config.HasSeriousConfigIssues);
        config.RemoveConfigIssue("PORT");
        Assert.False(config.HasSeriousConfigIssues);

        // An issue with a known code replaces the earlier one
        config.AddConfigIssue(new ConfigIssue("A", "a", "", IssueSeverities.Warning));
        // Still three issues, with A now a Warning, which counts as serious.
        Assert.Equal(3, config.ConfigIssues.Count);
        Assert.True(config.HasSeriousConfigIssues);
    }
}

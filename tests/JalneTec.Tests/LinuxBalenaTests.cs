using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.UnoHost;
using JalneTec.RalriTia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Xaml;
using Newtonsoft.Json.Linq;
using Tmds.DBus;

namespace JalneTec.Tests;

/// <summary>
/// The Balena and Linux tests set process environment variables (the code reads its hosts from them), so they
/// run alone.
/// </summary>
[CollectionDefinition("LinuxBalena", DisableParallelization = true)]
public class LinuxBalenaCollection
{
}

/// <summary>
/// A private system bus (Debian's dbus-daemon) with the NetworkManager stand-in, and the Balena stand-in on
/// 127.0.0.1, for one test; the environment variables that lead the program to them are set until disposed.
/// </summary>
internal sealed class StandInHosts : IDisposable
{
    public const string Uuid = "0123456789abcdef0123456789abcdef";
    public static readonly string Root = FindRoot();
    static readonly string Config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!;
    public static readonly string StandIns = Path.Combine(Root, "stubs/StandIns/bin", Config, "net10.0/StandIns.dll");
    public static readonly string ProgramDll = Path.Combine(Root, "JalneTec.RalriTia/bin", Config, "net10.0/JalneTec.RalriTia.dll");
    public static readonly string ExampleDll = Path.Combine(Root, "JalneTec.RalriTia.UnoHost.Example/bin", Config, "net10.0/JalneTec.RalriTia.UnoHost.Example.dll");

    /// <summary>
    /// Every process started through StartAsync, so Dispose can kill them all.
    /// </summary>
    readonly List<Process> processes = new();
    /// <summary>
    /// One temporary folder per instance. It holds the bus socket, is used as a data folder by some
    /// tests, and is deleted with its contents on Dispose.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("rt-linux-").FullName;
    public string Bus => $"unix:path={Folder}/bus";
    public int Port { get; } = FreePort();
    /// <summary>
    /// Records each variable set here so Dispose can clear it. Tests also pass the same set to the
    /// child processes they start.
    /// </summary>
    public Dictionary<string, string> Environment { get; } = new();
    readonly HttpClient http = new();

    /// <summary>
    /// If any start fails, the partly built instance is disposed before the exception is rethrown.
    /// Started processes are then killed, the variables cleared and the folder removed.
    /// </summary>
    public static async Task<StandInHosts> StartAsync(string ipv4 = "auto")
    {
        var hosts = new StandInHosts();
        try
        {
            await hosts.StartAllAsync(ipv4);
        }
        catch
        {
            hosts.Dispose();
            throw;
        }
        return hosts;
    }

    async Task StartAllAsync(string ipv4)
    {
        Assert.True(File.Exists(StandIns), StandIns + " is missing: build stubs/StandIns");
        _ = PlatformEnvironment.Current; // fixed before BALENA_DEVICE_UUID is set: this process stays a Linux desktop
        // The bus is ready once dbus-daemon prints its address, which begins with "unix:" because
        // of --print-address.
        await StartAsync("dbus-daemon", ["--config-file=" + Path.Combine(Root, "stubs/StandIns/dbus/system.conf"), "--address=" + Bus, "--nofork", "--print-address"], "unix:");
        // The ipv4 argument gives the starting method of the wired connection. For example, "auto"
        // starts it on DHCP, which the network tests read back.
        await StartAsync("dotnet", [StandIns, "networkmanager", "--bus", Bus, "--ipv4", ipv4], "ready");
        await StartAsync("dotnet", [StandIns, "balena", "--port", Port.ToString(), "--uuid", Uuid], "ready");
        foreach (var (name, value) in new Dictionary<string, string>
        {
            ["DBUS_SYSTEM_BUS_ADDRESS"] = Bus,
            ["BALENA_DEVICE_UUID"] = Uuid,
            ["BALENA_DEVICE_NAME_AT_INIT"] = "stand-in-device",
            ["BALENA_SUPERVISOR_ADDRESS"] = $"http://127.0.0.1:{Port}",
            ["BALENA_SUPERVISOR_API_KEY"] = "supervisor-key",
            ["BALENA_APP_ID"] = "1001",
            ["BALENA_API_KEY"] = "api-key",
            ["BALENA_API_URL"] = $"http://127.0.0.1:{Port}",
            ["SNAPCRAFT_INFO_URL"] = $"http://127.0.0.1:{Port}/v2/snaps/info/ralritia",
        })
        {
            Environment[name] = value;
            // Set in this process too, because BalenaManager and LinuxIoManager run in the test
            // process and read these variables directly.
            System.Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>
    /// Starts a process and waits (bounded) for a line of its output holding readyText, if given; its lines are kept in Output
    /// </summary>
    public async Task<Process> StartAsync(string fileName, IEnumerable<string> arguments, string? readyText, IDictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        // Extra variables are added to the inherited environment, so a child sees both.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }
        var process = Process.Start(startInfo)!;
        // Recorded before waiting, so a process that never becomes ready is still killed on
        // Dispose.
        processes.Add(process);
        var ready = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) =>
        {
            // Output is shared by every process of this instance, and the handlers run on other
            // threads, hence the lock.
            lock (Output)
            {
                Output.Add(e.Data ?? "");
            }
            // A null line means standard output closed, that is, the process ended. The readiness
            // wait then fails with everything captured so far.
            if (e.Data == null)
            {
                process.WaitForExit(1000);
                // TrySet is used because lines keep arriving after the first result, and a second
                // Set would throw.
                ready.TrySetException(new InvalidOperationException($"{fileName} ended: {string.Join('\n', Output)}"));
            }
            else if (readyText == null || e.Data.Contains(readyText))
            {
                ready.TrySetResult();
            }
        };
        process.ErrorDataReceived += (_, e) => { lock (Output) Output.Add(e.Data ?? ""); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Without readyText the process is returned at once. With it, the wait is at most 30
        // seconds before a TimeoutException.
        if (readyText != null)
        {
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        return process;
    }

    public List<string> Output { get; } = new();

    /// <summary>
    /// The Balena stand-in's state: device, target release, hardware tag and the requests it got
    /// </summary>
    public async Task<JObject> StateAsync() => JObject.Parse(await http.GetStringAsync($"http://127.0.0.1:{Port}/standin/state"));

    /// <summary>
    /// The NetworkManager stand-in's saved ipv4 settings of the active (wired) connection
    /// </summary>
    public async Task<IDictionary<string, object>> WiredIpv4Async()
    {
        using var connection = new Connection(Bus);
        await connection.ConnectAsync();
        var settings = await connection.CreateProxy<NetworkManager.DBus.IConnection>("org.freedesktop.NetworkManager",
            "/org/freedesktop/NetworkManager/Settings/1").GetSettingsAsync();
        // The ipv4 group is returned as a whole. Tests read its "method", "gateway" and
        // "address-data" keys.
        return settings["ipv4"];
    }

    public void Dispose()
    {
        // The variables are cleared first, so the next test in the collection starts without them
        // even if a kill below throws.
        foreach (var name in Environment.Keys)
        {
            System.Environment.SetEnvironmentVariable(name, null);
        }
        foreach (var process in processes)
        {
            // The whole tree is killed, because dotnet and sh children outlive their parents
            // otherwise.
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }
        Directory.Delete(Folder, true);
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port, and the listener is stopped at once to hand
        // that number on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the folder holding the solution. At the file system
        // root Parent is null, so the tests must run below that folder.
        while (!File.Exists(Path.Combine(folder.FullName, "JalneTec.sln")))
        {
            folder = folder.Parent!;
        }
        return folder.FullName;
    }
}

[Collection("LinuxBalena")]
public class LinuxBalenaTests
{
    /// <summary>
    /// Exposes SetHardwareTags to the tests through a public method.
    /// </summary>
    sealed class TaggingBalenaManager() : BalenaManager(NullLogger.Instance), IDisposable
    {
        public Task TagAsync(string serial, params (string, string, string)[] outputs) => SetHardwareTags(serial, outputs);
    }

    [Fact]
    public async Task NetworkSettingsAreReadAndAppliedStaticThenDhcp()
    {
        using var hosts = await StandInHosts.StartAsync("auto");
        using var manager = new TaggingBalenaManager();

        var settings = await manager.GetNetworkSettings();
        Assert.Equal(("eth0", true, "192.0.2.50", 24, "192.0.2.1", "0123456"),
            (settings.InterfaceName, settings.UseDHCP, settings.Address, settings.NetmaskLength, settings.Gateway, settings.OverrideHostName));

        manager.ProposedNetworkSettings = new NetworkInterfaceSettings { UseDHCP = false, Address = "192.0.2.77", NetmaskLength = 25, Gateway = "192.0.2.126" };
        Assert.False(await manager.ApplyProposedNetworkSettings()); // host name stays the UUID's first 7 characters
        // Checks what was saved on the bus, not only what the manager reports back.
        var ipv4 = await hosts.WiredIpv4Async();
        Assert.Equal("manual", ipv4["method"]);
        Assert.Equal("192.0.2.126", ipv4["gateway"]);
        settings = await manager.GetNetworkSettings();
        Assert.Equal((false, "192.0.2.77", 25), (settings.UseDHCP, settings.Address, settings.NetmaskLength));

        manager.ProposedNetworkSettings = new NetworkInterfaceSettings { UseDHCP = true };
        await manager.ApplyProposedNetworkSettings();
        ipv4 = await hosts.WiredIpv4Async();
        Assert.Equal("auto", ipv4["method"]);
        // Switching to DHCP removes the saved static address.
        Assert.False(ipv4.ContainsKey("address-data"));
        Assert.True((await manager.GetNetworkSettings()).UseDHCP);
    }

    [Fact]
    public async Task StaticAddressOutOfRangeChangesNothing()
    {
        using var hosts = await StandInHosts.StartAsync("auto");
        using var manager = new TaggingBalenaManager();
        // A loopback address is refused with ArgumentOutOfRangeException, and so is a /31 netmask
        // below.
        manager.ProposedNetworkSettings = new NetworkInterfaceSettings { Address = "127.0.0.5", NetmaskLength = 24 };
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(manager.ApplyProposedNetworkSettings);
        manager.ProposedNetworkSettings = new NetworkInterfaceSettings { Address = "192.0.2.5", NetmaskLength = 31 };
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(manager.ApplyProposedNetworkSettings);
        // Neither refusal reached NetworkManager, so the method is still auto.
        Assert.Equal("auto", (await hosts.WiredIpv4Async())["method"]);
    }

    [Fact]
    public async Task SupervisorGivesHostInfoAndDeviceName()
    {
        using var hosts = await StandInHosts.StartAsync();
        using var manager = new TaggingBalenaManager();

        var info = await manager.GetHostInfo();
        Assert.Equal(("16.4.0", "balenaOS 5.3.0", "stand-in-device", true, false, "c102"),
            (info.SupervisorVersion, info.OSVersion, info.DeviceName, info.VpnEnabled, info.VpnConnected, info.AppCommitId));
        Assert.Equal("prod", info.Tags!["env"]);
        Assert.Equal("stand-in-device", await manager.GetDeviceName());
        Assert.Equal("c102", await manager.GetAppCommitId());
    }

    [Fact]
    public async Task ReleasesShowUpdateAndUpgradeMovesTheDevice()
    {
        using var hosts = await StandInHosts.StartAsync();
        using var manager = new TaggingBalenaManager();

        var releases = await manager.GetReleases();
        // prod releases only, valid and successful, newest first; the running one is current
        Assert.Equal([103L, 102, 101], releases.Releases.Select(x => x.Id));
        Assert.Equal("1.1.0", releases.CurrentVersion);
        Assert.Equal(102, releases.Releases.Single(x => x.IsCurrent).Id);
        // The newest release (103) is newer than the running one (102).
        Assert.True(manager.UpdateAvailable);
        // GetReleases also fills the static StartupService.ReleaseData with the running release's
        // date.
        Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc), StartupService.ReleaseData.Date!.Value.ToUniversalTime());
        Assert.Equal("1.2.0+rev1", (await BalenaManager.GetReleaseInfo("c103")).Version);

        await manager.UpgradeToRelease(103);
        Assert.Equal(103, (long)(await hosts.StateAsync())["targetRelease"]!);
        Assert.Equal("c103", (string)(await hosts.StateAsync())["runningCommit"]!);
        Assert.False(manager.UpdateAvailable);
    }

    [Fact]
    public async Task RebootShutdownAndRestartReachTheSupervisor()
    {
        using var hosts = await StandInHosts.StartAsync();
        using var manager = new TaggingBalenaManager();

        await manager.Reboot();
        await manager.Shutdown();
        await manager.RestartService();
        // The timer starts after RestartService returns. Its request is therefore sent later, and
        // the poll below waits up to 15 seconds in 200 ms steps.
        var sent = Stopwatch.StartNew();
        while (!(await hosts.StateAsync())["events"]!.Any(x => (string)x! == "POST /v2/applications/1001/restart-service") && sent.Elapsed < TimeSpan.FromSeconds(15))
        {
            await Task.Delay(200);
        }
        Assert.True(sent.Elapsed > TimeSpan.FromSeconds(4), "restart is sent 5 s later");
        Assert.Equal(["POST /v1/reboot", "POST /v1/shutdown", "POST /v2/applications/1001/restart-service"],
            (await hosts.StateAsync())["events"]!.Select(x => (string)x!).Where(x => x.StartsWith("POST")));
    }

    [Fact]
    public async Task HardwareTagIsCreatedThenUpdated()
    {
        using var hosts = await StandInHosts.StartAsync();
        using var manager = new TaggingBalenaManager();

        await manager.TagAsync("SN1", ("/dev/ttyUSB0", "/dev/serial/by-id/a", "A"));
        Assert.Equal("s=SN1, out=A@/dev/ttyUSB0", (string)(await hosts.StateAsync())["hwTag"]!);
        await manager.TagAsync("SN1", ("/dev/ttyUSB0", "", "A"), ("/dev/ttyUSB1", "", "B"));
        Assert.Equal("s=SN1, out=A@/dev/ttyUSB0/B@/dev/ttyUSB1", (string)(await hosts.StateAsync())["hwTag"]!);
        // The same tags again send no request. Three calls therefore give two create or update
        // requests in all.
        await manager.TagAsync("SN1", ("/dev/ttyUSB0", "", "A"), ("/dev/ttyUSB1", "", "B"));
        Assert.Equal(2, (await hosts.StateAsync())["events"]!.Count(x => ((string)x!).StartsWith("PATCH /v6/device_tag") || ((string)x!).StartsWith("POST /v6/device_tag")));
    }

    /// <summary>
    /// The program on a Balena device: a USB stick holding jalnetec.txt with "force-dhcp" switches eth0 to
    /// DHCP, storage is mounted and unmounted, and Startup.Start fetches the running release and caches it.
    /// It runs in its own mount namespace on an overlay of / (so /mnt, /data and /tmp stay this machine's).
    /// </summary>
    [Fact]
    public async Task ProgramOnBalenaAppliesForceDhcpFromUsbAndCachesTheRelease()
    {
        // The wired connection starts as manual, so only the force-dhcp file can turn it back to
        // auto.
        using var hosts = await StandInHosts.StartAsync("manual");
        string root = Directory.CreateTempSubdirectory("rt-root-").FullName;
        // Runs inside the sandbox. It marks sda1 as vfat and sdb1 as tmpfs for the program, mounts
        // a tmpfs as the stick with a jalnetec.txt holding force-dhcp, and records c102 as the
        // running commit.
        string device = """
            mkdir -p /tmp/RalriTiaTemp/devices /mnt/storage-sda1 /mnt/storage-sdb1 &&
            echo vfat > /tmp/RalriTiaTemp/devices/sda1 && echo tmpfs > /tmp/RalriTiaTemp/devices/sdb1 &&
            mount -t tmpfs /dev/sda1 /mnt/storage-sda1 && printf 'hello\nforce-dhcp\n' > /mnt/storage-sda1/jalnetec.txt &&
            echo '{"Commit":"c102"}' > /tmp/_app-state.json
            """;
        // The mounts are made private so nothing leaks out of the new namespace. / becomes the
        // lower layer of an overlay whose upper layer lives on a tmpfs, and /proc, /dev, /sys and
        // the hosts folder holding the bus socket are bound in. The device script's single quotes
        // are escaped as '\'' to survive the inner sh -c '...'.
        string sandbox = $"""
            mount --make-rprivate / && mount -t tmpfs t {root} && mkdir {root}/u {root}/w {root}/m &&
            mount -t overlay o -o lowerdir=/,upperdir={root}/u,workdir={root}/w {root}/m &&
            for d in /proc /dev /sys {hosts.Folder}; do mount --rbind $d {root}/m$d; done &&
            exec chroot {root}/m sh -c '{device.Replace("'", "'\\''")} && exec dotnet {StandInHosts.ProgramDll} --urls http://127.0.0.1:{StandInHosts.FreePort()}'
            """;
        var program = await hosts.StartAsync("unshare", ["-m", "sh", "-c", sandbox], "downloaded release info: 1.1.0", hosts.Environment);
        try
        {
            Assert.Equal("auto", (await hosts.WiredIpv4Async())["method"]);
            // Read through /proc/<pid>/root, which sees the program's chroot, so the cached file
            // lies in the overlay and not on this machine.
            var cached = File.ReadAllText($"/proc/{program.Id}/root/data/_release-info/c102.json");
            Assert.Equal("1.1.0", (string)JObject.Parse(cached)["Version"]!);
            // the stick was already mounted, sdb1 is mounted by the program; both are unmounted again
            Assert.DoesNotContain("storage-sd", File.ReadAllText($"/proc/{program.Id}/mounts"));
            // Gives later log lines time to arrive before the output is searched.
            await Task.Delay(500);
            string output = string.Join("\n", hosts.Output);
            Assert.Contains("Mounting device sdb1 with file system tmpfs", output);
            Assert.DoesNotContain("Mounting device sda1", output);
            Assert.DoesNotContain("mounting result", output, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            program.Kill(entireProcessTree: true);
            program.WaitForExit(5000);
            // Non-recursive delete: the tmpfs filling root was mounted only in the program's
            // namespace, so here the folder is empty.
            Directory.Delete(root);
        }
    }

    /// <summary>
    /// The front panel on the program's host on a Balena device (BALENA_DEVICE_UUID set, as the program decides it):
    /// its network rows read NetworkManager and apply a static address, then DHCP; the NTP status comes from
    /// timedated; the update page lists the releases and an upgrade reaches the supervisor. The platform is worked
    /// out once a process, so the host runs in a load context with the program's assemblies of its own.
    /// </summary>
    [Fact]
    public async Task PanelOnBalenaReachesNetworkManagerTimedatedAndTheSupervisor()
    {
        using var hosts = await StandInHosts.StartAsync("auto");
        // timedated joins the private bus through the passed variables. Nothing waits for it here,
        // because the panel polls the NTP status later.
        await hosts.StartAsync("/lib/systemd/systemd-timedated", [], null, hosts.Environment);
        var context = new ProgramLoadContext();
        using (context.EnterContextualReflection())
        {
            // Loads this test assembly again inside the context and finds the test type there.
            // PanelOnBalenaAsync then runs against the context's copy of the program, whose
            // PlatformEnvironment is worked out with BALENA_DEVICE_UUID already set.
            var tests = context.LoadFromAssemblyName(typeof(LinuxBalenaTests).Assembly.GetName()).GetType(typeof(LinuxBalenaTests).FullName!)!;
            await (Task)tests.GetMethod(nameof(PanelOnBalenaAsync), BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [Path.Combine(hosts.Folder, "data")])!;
        }
        var state = await hosts.StateAsync();
        // The upgrade pressed on the panel reached the supervisor as target release 103 and an
        // update request.
        Assert.Equal(103, (long)state["targetRelease"]!);
        Assert.Contains("POST /v1/update", state["events"]!.Select(x => (string)x!));
    }

    // The program's assemblies, this one and Tmds.DBus (its proxies are built for the program's interfaces) loaded anew;
    // entered as the contextual one, so assemblies loaded by name (EF's migrations) come from it too
    sealed class ProgramLoadContext() : AssemblyLoadContext(nameof(ProgramLoadContext))
    {
        /// <summary>
        /// Returning null for every other assembly leaves it to the default context. Only the
        /// JalneTec and Tmds.DBus assemblies found next to the tests are loaded anew.
        /// </summary>
        protected override Assembly? Load(AssemblyName name) =>
            (name.Name!.StartsWith("JalneTec.") || name.Name.StartsWith("Tmds.DBus")) && File.Exists(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    static async Task PanelOnBalenaAsync(string dataFolder)
    {
        Assert.Equal(DeploymentEnvironment.Balena, PlatformEnvironment.Current.Deployment);
        // The data folder lies inside the hosts folder, so it is removed with it.
        var app = WebStartup.Build([$"--DataFolder={dataFolder}"], services => services.AddFrontPanel());
        await using var _ = app;
        app.UseFrontPanel();
        var navigator = (PanelNavigator)app.Services.GetRequiredService<IMyNavigator>();
        var storage = app.Services.GetRequiredService<StorageManager>();
        // The settings menu is built for a logged-on user, here one whose role holds these two
        // permissions.
        var role = new Role { Name = "Panel", Permissions = [UserPermissions.SystemSettings, UserPermissions.Themes] };
        await storage.SaveRole(role);
        var user = new User { Name = "panel", FriendlyName = "Panel", Pin = "1234", RoleId = role.RoleId };
        await storage.SaveUser(user);
        await app.Services.GetRequiredService<ISessionManager>().LogOnUser(user.UserId);
        // Starting brightness for the LED steps below: one + gives 55, then two - give 45, so each
        // step is 5.
        app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.FrontLedBrightness = 50;

        var ioManager = app.Services.GetRequiredService<IIoManager>();
        var ntp = await ioManager.GetNtpStatus();
        // Polls for up to 200 × 100 ms until timedated answers.
        for (int i = 0; i < 200 && ntp == null; i++)
        {
            await Task.Delay(100);
            ntp = await ioManager.GetNtpStatus();
        }
        Assert.NotNull(ntp);
        var menus = app.Services.GetRequiredService<IMenuManager>();
        var populator = new SettingsListPopulator(() => menus.GetSettingsMenu(navigator));
        await populator.Populate();
        await navigator.NavigateViewModelAsync<SettingsViewModel>(navigator, data: populator);
        var rows = ((SettingsViewModel)navigator.CurrentPage!).SettingItems;
        SettingItem Row(string title) => rows.Single(i => i.Title == title);
        // The Date / Time row is present only when NTP reports false.
        Assert.Equal(ntp == false, rows.Any(i => i.Title == "Date / Time"));
        Assert.Equal(["True", "192.0.2.50", "255.255.255.0 (/24)", "192.0.2.1"], new[] { "Use DHCP", "IP Address", "Netmask", "Gateway" }.Select(t => Row(t).ValueText));
        // The front LED keys: + brightens, - dims; at the ends + goes to 100 then wraps to 0, - to 0 then wraps to 100, saved
        await Row("Front LED brightness").StepAsync("+");
        Assert.Equal("55", Row("Front LED brightness").ValueText);
        await Row("Front LED brightness").StepAsync("-");
        await Row("Front LED brightness").StepAsync("-");
        Assert.Equal("45", Row("Front LED brightness").ValueText);
        var steps = new List<string>();
        // Each case sets the brightness first and then presses one key: 95 + gives 100, 100 +
        // wraps to 0, 5 - gives 0, and 0 - wraps to 100.
        foreach (var (from, key) in new[] { (95, "+"), (100, "+"), (5, "-"), (0, "-") })
        {
            app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.FrontLedBrightness = (byte)from;
            await Row("Front LED brightness").StepAsync(key);
            steps.Add(Row("Front LED brightness").ValueText);
        }
        Assert.Equal(["100", "0", "0", "100"], steps);
        // The last step left 100, and the test expects it in config/host-config.json under the
        // data folder, with the key matched without regard to case.
        var saved = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "config", "host-config.json")));
        Assert.Equal(100, (int)saved.GetValue("FrontLedBrightness", StringComparison.OrdinalIgnoreCase)!);

        // Every text prompt answers with the new address and every yes/no prompt answers yes.
        // Other routes get null.
        navigator.Dialogs = (route, data) => route switch { "InputText" => "192.0.2.77", "ConfirmYesNo" => true, _ => null };
        // These taps turn DHCP off, enter the address through the dialog and apply. Netmask and
        // gateway keep their earlier values.
        await Row("Use DHCP").TapAsync();
        await Row("IP Address").TapAsync();
        await Row("Apply Network Changes").TapAsync();
        var applied = await ioManager.GetNetworkSettings();
        Assert.Equal((false, "192.0.2.77", 24, "192.0.2.1"), (applied.UseDHCP, applied.Address, applied.NetmaskLength, applied.Gateway));
        // A second tap turns DHCP back on.
        await Row("Use DHCP").TapAsync();
        await Row("Apply Network Changes").TapAsync();
        Assert.True((await ioManager.GetNetworkSettings()).UseDHCP);

        await navigator.NavigateViewModelAsync<UpdateViewModel>(navigator);
        var update = (UpdateViewModel)navigator.CurrentPage!;
        // The release list loads in the background, so this polls for up to 200 × 50 ms.
        for (int i = 0; i < 200 && update.ReleaseItems == null; i++)
        {
            await Task.Delay(50);
        }
        Assert.Equal([103L, 102, 101], update.ReleaseItems.Select(r => r.Id));
        var knob = (MenuFocusManager)app.Services.GetRequiredService<IMenuFocusManager>();
        // The first item is the newest release, 103. The press on it starts the upgrade checked
        // after this method returns.
        knob.FocusedItem = new FrameworkElement { DataContext = update.ReleaseItems[0] };
        await knob.PressAsync(false);
    }

    [Fact]
    public void SnapInfoKeepsTheProcessArchitectureNewestFirst()
    {
        const string info = """
            { "channel-map": [
              { "version": "1.4.0", "channel": { "architecture": "arm64", "name": "stable", "released-at": "2024-04-01T08:00:00+00:00" } },
              { "version": "snap.1.6.0+g12", "channel": { "architecture": "arm64", "name": "edge" } },
              { "version": "1.5.0", "channel": { "architecture": "ARM64", "name": "candidate", "released-at": "2024-05-01T08:00:00+00:00" } },
              { "version": "1.5.1", "channel": { "architecture": "amd64", "name": "candidate", "released-at": "2024-05-02T08:00:00+00:00" } },
              { "version": "1.3.0", "channel": { "architecture": "armhf", "name": "stable", "released-at": "2024-03-01T08:00:00+00:00" } }
            ] }
            """;
        // The converter passed here adds two hours, which shows in the first release date.
        var releases = ReleaseParser.ParseSnapInfo(info, Architecture.Arm64, x => x.AddHours(2));
        // The test expects only the process architecture's entries, matched without regard to
        // case, newest release date first, with an undated entry last and "snap." and "+..."
        // stripped from versions.
        Assert.Equal([("candidate", "1.5.0"), ("stable", "1.4.0"), ("edge", "1.6.0")], releases.Select(x => (x.Channel, x.Version)));
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), releases[0].ReleaseDate);
        Assert.Null(releases[2].ReleaseDate);
        // The test expects X86 to take the amd64 entry and Arm the armhf one, while empty input
        // gives no releases.
        Assert.Equal(["1.5.1"], ReleaseParser.ParseSnapInfo(info, Architecture.X86, x => x).Select(x => x.Version));
        Assert.Equal(["1.3.0"], ReleaseParser.ParseSnapInfo(info, Architecture.Arm, x => x).Select(x => x.Version));
        Assert.Empty(ReleaseParser.ParseSnapInfo("{}", Architecture.X64, x => x));
    }

    /// <summary>
    /// An IConfigManager that only has a host config
    /// </summary>
    public class ConfigManagerStandIn : DispatchProxy
    {
        public static IConfigManager Create() => DispatchProxy.Create<IConfigManager, ConfigManagerStandIn>();

        /// <summary>
        /// Every read of CurrentHostConfig builds a new HostConfig on the temp folder. Any other
        /// member throws NotImplementedException with its name.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_CurrentHostConfig" ? new HostConfig(Path.GetTempPath()) : throw new NotImplementedException(method.Name);
    }

    [Fact]
    public async Task DeviceStatusComesFromProc()
    {
        using var manager = new LinuxIoManager(NullLoggerFactory.Instance, ConfigManagerStandIn.Create());
        var status = await manager.GetDeviceStatus();

        // MemTotal is in kB, so the expected figure is kB / 1024, rounded. For example, 8048576 kB
        // gives 7860 MB.
        var memTotalKb = File.ReadLines("/proc/meminfo").First(x => x.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
        Assert.Equal((int)Math.Round(double.Parse(memTotalKb) / 1024), status.MemoryTotalMB);
        Assert.InRange(status.MemoryUsageMB, 1, status.MemoryTotalMB);
        // Storage is compared in whole MiB, truncated.
        Assert.Equal((int)(new DriveInfo("/").TotalSize / (1024 * 1024)), status.StorageTotalMB);
        Assert.InRange(status.StorageUsageMB, 1, status.StorageTotalMB);
        Assert.InRange(status.CpuUsage, 0.1, 100);
        var uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
        // Uptime may differ by up to 5 seconds between the two reads.
        Assert.InRange(status.SystemUpTime.TotalSeconds, uptime - 5, uptime + 5);
        Assert.Equal(System.Environment.MachineName, status.HostName);
    }

    [Fact]
    public async Task SnapReleasesComeFromTheStoreWithTheCurrentChannel()
    {
        using var hosts = await StandInHosts.StartAsync();
        // Process-wide, hence the reset in finally. The "snap." prefix is dropped, so the current
        // version reads as 1.4.0.
        System.Environment.SetEnvironmentVariable("SNAP_VERSION", "snap.1.4.0");
        try
        {
            using var manager = new LinuxIoManager(NullLoggerFactory.Instance, ConfigManagerStandIn.Create());
            var info = await manager.GetReleases();
            Assert.Equal(("1.4.0", "stable"), (info.CurrentVersion, info.CurrentChannel));
            Assert.Equal([("stable", "1.4.0")], info.Releases.Where(x => x.IsCurrent).Select(x => (x.Channel, x.Version)));
            Assert.Contains(info.Releases, x => x.Channel == "candidate" && x.Version == "1.5.0");
            Assert.False(manager.UpdateAvailable);
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("SNAP_VERSION", null);
        }
    }

    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void SetSystemDateTimeRunsDateFromPath()
    {
        // a fake date first on PATH: this machine's clock is never set
        string folder = Directory.CreateTempSubdirectory("rt-date-").FullName;
        string path = System.Environment.GetEnvironmentVariable("PATH")!;
        // The script only writes its arguments to a file, so the call below can be checked without
        // running the real date.
        File.WriteAllText(Path.Combine(folder, "date"), $"#!/bin/sh\necho \"$@\" > {folder}/args\n");
        File.SetUnixFileMode(Path.Combine(folder, "date"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        System.Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            // Confirms a shell now finds the fake date first on PATH.
            using var which = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", "command -v date"]) { RedirectStandardOutput = true })!;
            Assert.Equal(Path.Combine(folder, "date"), which.StandardOutput.ReadToEnd().Trim());

            using var manager = new LinuxIoManager(NullLoggerFactory.Instance, ConfigManagerStandIn.Create());
            manager.SetSystemDateTime(new DateTime(2031, 1, 2, 3, 4, 0));
            // The expected argument is month, day, hour, minute and four-digit year run together.
            Assert.Equal("010203042031", File.ReadAllText(Path.Combine(folder, "args")).Trim());
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The program in a network namespace of its own: an address added there reaches UpdateManagers (after 5 s
    /// of quiet), through NetworkChangeMonitorService as WebStartup registers it
    /// </summary>
    [Fact]
    public async Task NetworkAddressChangeUpdatesManagers()
    {
        using var hosts = new StandInHosts();
        // A new network namespace starts with lo down. Port 5080 is free there because the
        // namespace has ports of its own.
        string run = $"ip link set lo up && exec dotnet {StandInHosts.ProgramDll} --urls http://127.0.0.1:5080 --DataFolder={hosts.Folder}";
        // The snap lookup points at a loopback port in the program's namespace where nothing
        // listens, and temporary files go to the hosts folder.
        var program = await hosts.StartAsync("unshare", ["-n", "sh", "-c", run], "Application started",
            new Dictionary<string, string> { ["SNAPCRAFT_INFO_URL"] = "http://127.0.0.1:9/", ["TMPDIR"] = hosts.Folder });
        // Output is filled by handlers on other threads, so it is read under its lock.
        int Updates() { lock (hosts.Output) return hosts.Output.Count(x => x.Contains("Updating managers")); }
        // One update runs at startup.
        Assert.Equal(1, Updates());

        // the change goes to the program's namespace, never to this machine's
        Assert.NotEqual(new FileInfo("/proc/self/ns/net").LinkTarget, new FileInfo($"/proc/{program.Id}/ns/net").LinkTarget);
        // nsenter runs ip inside the program's network namespace and adds a second address to its
        // lo.
        using (var change = Process.Start("nsenter", ["-t", program.Id.ToString(), "-n", "ip", "addr", "add", "127.0.0.2/8", "dev", "lo"]))
        {
            await change.WaitForExitAsync();
            Assert.Equal(0, change.ExitCode);
        }
        var changed = Stopwatch.StartNew();
        while (Updates() < 2 && changed.Elapsed < TimeSpan.FromSeconds(20))
        {
            await Task.Delay(200);
        }
        Assert.Equal(2, Updates());
        // The second update has to come no sooner than 4 seconds after the change.
        Assert.InRange(changed.Elapsed.TotalSeconds, 4, 20);
    }
}

// Every LinuxIoManager (one in each program host the other tests build) takes the shared USB event file, so this runs alone
[CollectionDefinition(nameof(UsbEventTests), DisableParallelization = true)]
[Collection(nameof(UsbEventTests))]
public class UsbEventTests
{
    [Fact]
    public async Task UsbEventFileRaisesDevicePlug()
    {
        // This takes the shared USB event file that every LinuxIoManager watches.
        using var manager = new LinuxIoManager(NullLoggerFactory.Instance, LinuxBalenaTests.ConfigManagerStandIn.Create());
        var plugs = new List<bool>();
        // The callback runs on another thread, hence the lock.
        using var subscription = manager.DevicePlug.Subscribe(x => { lock (plugs) plugs.Add(x); });
        string usb = "/tmp/RalriTiaTemp/devices/usb";
        Directory.CreateDirectory(Path.GetDirectoryName(usb)!);

        // The counts are cumulative. A file ending in add is expected to give one true, and a file
        // ending in remove one false, whatever lines come before.
        foreach (var (text, count) in new[] { ("remove /devices/usb1/1-1\nadd /devices/usb1/1-1\n", 1), ("add /devices/usb1/1-1\nremove /devices/usb1/1-1\n", 2) })
        {
            File.WriteAllText(usb, text);
            // Waits up to 5 seconds in 100 ms steps for the event.
            for (int i = 0; i < 50 && plugs.Count < count; i++)
            {
                await Task.Delay(100);
            }
            // The manager deletes the file once it has read it.
            Assert.False(File.Exists(usb));
        }
        Assert.Equal([true, false], plugs);
    }
}

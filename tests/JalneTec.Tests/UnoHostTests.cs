/*
 * Runs the program's host with the front panel added, as WebStartup.Build with AddFrontPanel and
 * then UseFrontPanel join it, and drives the panel's view models through the PanelNavigator, the
 * knob (MenuFocusManager) and their commands. Each test instance builds its host on a new
 * temporary data folder. Dialogs are answered by the delegate set on navigator.Dialogs rather than
 * by a screen. Restart disposes the host and builds a new one on the same folder, so a test can
 * check what was persisted. DisposeAsync disposes the last host before deleting the folder.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.UnoHost;
using JalneTec.RalriTia.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using DataModel = JalneTec.RalriTia.DataModel;

namespace JalneTec.Tests;

/// <summary>
/// The front panel joined to the program's host (the example: WebStartup.Build with AddFrontPanel, then
/// UseFrontPanel sets App.Host) and driven as its knob and taps would, each test on its own data folder.
/// </summary>
// App.Host is one for the process, and the Symetrix manager's port is fixed: these tests run one at a time, with ExtCtrlTests
[Collection("Test collection for JalneTec.Tests.ExtCtrlTests")]
public class UnoHostTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own GUID-named
    /// folder and none sees another's database or config.
    /// </summary>
    private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "UnoHostTests-" + Guid.NewGuid().ToString("n"));
    private WebApplication app = null!;
    private PanelNavigator navigator = null!;

    public Task InitializeAsync()
    {
        Start();
        return Task.CompletedTask;
    }

    private void Start()
    {
        // The host is built but not started here; only PinChangeOnThePanel... starts it, because
        // that test needs the web API.
        app = WebStartup.Build([$"--DataFolder={dataFolder}"], services => services.AddFrontPanel());
        app.UseFrontPanel();
        // The cast relies on AddFrontPanel registering PanelNavigator as IMyNavigator; if another
        // navigator were registered, the cast would throw.
        navigator = (PanelNavigator)app.Services.GetRequiredService<IMyNavigator>();
    }

    private async Task Restart(string? hostConfig = null)
    {
        // The old host is disposed first so it has released the data folder before the config file
        // is overwritten and the new host reads it at start.
        await app.DisposeAsync();
        if (hostConfig != null)
            File.WriteAllText(Path.Combine(dataFolder, "config", "host-config.json"), hostConfig);
        Start();
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Up to 200 polls 50 ms apart, about 10 s in all; the final Assert reports a timeout as a
        // test failure rather than a hang.
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
        Directory.Delete(dataFolder, true);
    }

    private async Task LogOn(params UserPermissions[] permissions)
    {
        // The concrete StorageManager is resolved because SaveRole and SaveUser are called on that
        // type.
        var storage = app.Services.GetRequiredService<StorageManager>();
        var role = new Role { Name = "Panel", Permissions = [.. permissions] };
        await storage.SaveRole(role);
        // PIN "1234" is what EditUserPin later enters as the current PIN.
        var user = new User { Name = "panel", FriendlyName = "Panel", Pin = "1234", RoleId = role.RoleId };
        await storage.SaveUser(user);
        // The session takes the user's permissions from the saved role, so only the permissions
        // passed here unlock menu sections.
        await app.Services.GetRequiredService<ISessionManager>().LogOnUser(user.UserId);
    }

    private async Task<SettingsViewModel> OpenSettings()
    {
        var menus = app.Services.GetRequiredService<IMenuManager>();
        // The populator is given a factory rather than a finished menu, so Populate builds the
        // menu from the session as it is at that moment.
        var populator = new SettingsListPopulator(() => menus.GetSettingsMenu(navigator));
        // The list is filled before navigating because the page receives the populator as its
        // data.
        await populator.Populate();
        await navigator.NavigateViewModelAsync<SettingsViewModel>(this, data: populator);
        return (SettingsViewModel)navigator.CurrentPage!;
    }

    [Fact]
    public async Task EditedSettingReachesTheHostConfigFile()
    {
        await LogOn(UserPermissions.ChangeSystemSettings);
        var settings = await OpenSettings();
        // Only the InputText dialog gets an answer; any other route gets null, as if it were
        // cancelled.
        navigator.Dialogs = (route, data) => route == "InputText" ? "Stage Left" : null;

        var nickname = settings.SettingItems.Single(i => i.Title == "Device Nickname");
        await nickname.TapAsync();

        // ValueText updates as soon as the dialog returns; the Restart below shows the value was
        // also written to host-config.json and read back by a fresh host.
        Assert.Equal("Stage Left", nickname.ValueText);
        await Restart();
        Assert.Equal("Stage Left", app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.DeviceNickname);
    }

    [Fact]
    public async Task SectionsFollowTheUsersPermissionsAndTheLicence()
    {
        static string?[] Headers(SettingsViewModel vm) => [.. vm.SettingItems.Where(i => i.IsHeader).Select(i => i.Title)];

        // With nobody logged on, no section header is shown.
        Assert.Empty(Headers(await OpenSettings()));
        // OutputSettings alone shows no Protocol section: there is no lighting licence
        await LogOn(UserPermissions.ChangePreferenceSettings, UserPermissions.UserManagement, UserPermissions.ChangeOutputSettings);
        var settings = await OpenSettings();
        // Headers appear in the order the menu builds them, and ChangeOutputSettings alone adds
        // none.
        Assert.Equal(["Preferences", "User Settings"], Headers(settings));
        Assert.Contains(settings.SettingItems, i => i.Title == "Change current user's pin");
    }

    [Fact]
    public async Task PlayerSettingsReachStorageAndTheLoopsSurviveARestart()
    {
        var cuePlayer = app.Services.GetRequiredService<CuePlayerViewModel>();
        var soundPlayer = app.Services.GetRequiredService<SoundPlayerViewModel>();
        cuePlayer.SetNavigator(navigator);
        soundPlayer.SetNavigator(navigator);
        // Integer dialogs get 40 for "Master Dimmer" and 3 for any other title, so both loop
        // prompts get 3; a decimal dialog gets 1.5.
        navigator.Dialogs = (route, data) => data switch { InputIntegerModel m => m.Title == "Master Dimmer" ? 40 : 3, InputDecimalModel => 1.5, _ => null };

        await ((IAsyncRelayCommand)cuePlayer.SetLoopCommand).ExecuteAsync(null);
        await ((IAsyncRelayCommand)cuePlayer.SetMasterDimmerCommand).ExecuteAsync(null);
        await ((IAsyncRelayCommand)cuePlayer.SetFadeInCommand).ExecuteAsync(null);
        await ((IAsyncRelayCommand)soundPlayer.SetLoopCommand).ExecuteAsync(null);

        var storage = app.Services.GetRequiredService<IStorageManager>();
        Assert.Equal("3 times", cuePlayer.LoopDescription);
        // The dimmer is entered as 40 and stored as a fraction, 0.4, compared to three decimal
        // places.
        Assert.Equal(0.4, storage.MasterDimmer, 3);
        // 1.5 s is stored as 1500 ms, and the description formats it back as "1.5 s".
        Assert.Equal((1500, "1.5 s"), (storage.DefaultCueFadeInDurationMS, cuePlayer.FadeInDescription));
        await Restart();
        storage = app.Services.GetRequiredService<IStorageManager>();
        // Both loop counts survive the restart only if they were written to storage rather than
        // kept in the view models.
        Assert.Equal((3, 3), (storage.DefaultCueLoop, storage.DefaultSoundLoop));
    }

    [Fact]
    public async Task BusyOverlayShowsStatusAndConfigIssuesGoBackOnALongPress()
    {
        var knob = (MenuFocusManager)app.Services.GetRequiredService<IMenuFocusManager>();
        var status = new Subject<string>();
        // The status arrives through the Subject, so the page can only show it after it
        // subscribes.
        await navigator.NavigateViewModelAsync<BusyViewModel>(this, data: new BusyModel { Title = "Backup", Status = status });
        var busy = (BusyViewModel)navigator.CurrentPage!;
        status.OnNext("Copying cues");
        // A long press on the busy page must not leave it.
        await knob.PressAsync(true);
        // The status may reach the page asynchronously, so it is polled up to 50 × 20 ms, about 1
        // s.
        for (int i = 0; i < 50 && busy.BusyStatus != "Copying cues"; i++)
            await Task.Delay(20);
        Assert.Equal("Copying cues", busy.BusyStatus);
        Assert.Same(busy, navigator.CurrentPage);

        app.Services.GetRequiredService<IConfigManager>().AddConfigIssue(new ConfigIssue("PANEL", "Panel issue", "Fix it", IssueSeverities.Error));
        await navigator.NavigateViewModelAsync<ConfigIssueViewModel>(this);
        Assert.Contains(((ConfigIssueViewModel)navigator.CurrentPage!).ConfigIssues, i => i.Title == "Panel issue");
        // On the config-issue page, a long press returns to the page beneath it, the busy page.
        await knob.PressAsync(true);
        Assert.Same(busy, navigator.CurrentPage);
    }

    [Fact]
    public async Task ReleasesComeFromTheSnapStoreAndAConfirmedUpdateIsRequested()
    {
        using var hosts = new StandInHosts();
        // The returned task completes once the child process prints "ready", so the port is
        // listening before the store URL points at it.
        await hosts.StartAsync("dotnet", [StandInHosts.StandIns, "balena", "--port", hosts.Port.ToString()], "ready");
        // The environment variable is process-wide, so its old value is kept and put back in the
        // finally block even if an assert fails.
        var snapStore = Environment.GetEnvironmentVariable("SNAPCRAFT_INFO_URL");
        Environment.SetEnvironmentVariable("SNAPCRAFT_INFO_URL", $"http://127.0.0.1:{hosts.Port}/v2/snaps/info/ralritia");
        try
        {
            var asked = new List<string>();
            // Each dialog route is recorded in order; only ConfirmYesNo gets a yes, and any other
            // dialog gets null.
            navigator.Dialogs = (route, data) => { asked.Add(route); return route == "ConfirmYesNo" ? true : null; };
            await navigator.NavigateViewModelAsync<UpdateViewModel>(this);
            var update = (UpdateViewModel)navigator.CurrentPage!;
            // ReleaseItems stays null until the store has answered.
            await WaitForAsync(() => update.ReleaseItems != null);
            Assert.Contains(update.ReleaseItems, r => r.Version == "1.5.0" && r.Channel == "candidate");

            var knob = (MenuFocusManager)app.Services.GetRequiredService<IMenuFocusManager>();
            // Focus is set by hand to an element whose DataContext is a release that is not
            // running, as if the knob had turned to it.
            knob.FocusedItem = new FrameworkElement { DataContext = update.ReleaseItems.First(r => !r.IsCurrent) };
            await knob.PressAsync(false);
            // A short press asks for confirmation first, and after the yes, one more "Dialog"
            // follows; no other dialog is shown.
            Assert.Equal(["ConfirmYesNo", "Dialog"], asked);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SNAPCRAFT_INFO_URL", snapStore);
        }
    }

    [Fact]
    public async Task ReleaseListShowsTheRunningVersionOnceTheStoreHasAnswered()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the URL.
        var store = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        store.Start();
        var snapStore = Environment.GetEnvironmentVariable("SNAPCRAFT_INFO_URL");
        Environment.SetEnvironmentVariable("SNAPCRAFT_INFO_URL", $"http://127.0.0.1:{((System.Net.IPEndPoint)store.LocalEndpoint).Port}/v2/snaps/info/ralritia");
        try
        {
            await navigator.NavigateViewModelAsync<ReleaseViewModel>(this);
            var releases = (ReleaseViewModel)navigator.CurrentPage!;
            var changed = new List<string>();
            // Notifications may be raised off the test thread, so the list is locked.
            releases.PropertyChanged += (s, e) => { lock (changed) changed.Add(e.PropertyName!); };
            // The store hangs up: the list is empty, the subtitle names the running version
            using (await store.AcceptTcpClientAsync())
                store.Stop();
            // The page is expected to give up waiting on the store when the connection closes, and
            // still set ReleaseItems.
            await WaitForAsync(() => releases.ReleaseItems != null);
            Assert.StartsWith("Currently running", releases.SubTitle);
            lock (changed)
                Assert.Contains("SubTitleVisibility", changed);
        }
        finally
        {
            // Stop is repeated here so the listener is closed even if the accept or an assert
            // failed.
            store.Stop();
            Environment.SetEnvironmentVariable("SNAPCRAFT_INFO_URL", snapStore);
        }
    }

    [Fact]
    public async Task ExternalDspPageSwitchesPagesTapsButtonsAndTurnsTheFaderOnTheSymetrix()
    {
        using var hosts = new StandInHosts();
        await hosts.StartAsync("dotnet", [StandInHosts.StandIns, "symetrix"], "ready");
        // Restart writes host-config.json, so the new host starts with external control set and
        // the DSP at 127.0.0.1.
        await Restart("""{ "ExternalControlType": "Symetrix", "SymetrixServer": "127.0.0.1" }""");
        var dsp = app.Services.GetRequiredService<SymetrixManager>();
        // Page P1 holds one button (control 2), and page P2 holds one fader (control 1).
        await app.Services.GetRequiredService<IStorageManager>().SavePluginSettings("SYMETRIX", new Settings { Pages = [
            new Page { Code = "P1", Title = "Power", Sections = [new Section { Controls = [new Control { ControlId = "2", ControlType = ControlTypes.LightningStrike }] }] },
            new Page { Code = "P2", Title = "Levels", Sections = [new Section { Controls = [new Control { ControlId = "1", ControlType = ControlTypes.Fader }] }] }] });

        // The data "P1" opens that page first.
        await navigator.NavigateViewModelAsync<ExtCtrlViewModel>(this, data: "P1");
        var page = (ExtCtrlViewModel)navigator.CurrentPage!;
        var knob = (MenuFocusManager)app.Services.GetRequiredService<IMenuFocusManager>();
        // Focuses the only menu item in the only column of P1.
        knob.FocusedItem = new FrameworkElement { DataContext = ((ExtCtrlButtonsViewModel)page.ColumnItems.Single()).MenuItems.Single() };
        await knob.PressAsync(false);
        // A short press on the button sets control 2 to ushort.MaxValue, 65535, on the DSP.
        await WaitForAsync(() => dsp.GetControlData("2")?.Value == ushort.MaxValue);

        page.Pages.Single(p => p.Text == "Levels").OnClick();
        Assert.Equal("Levels", page.Title);
        // With nothing focused, a knob turn goes to the page's fader.
        knob.FocusedItem = null;
        knob.Turn(5);
        // The level moves one step per turn unit, from 0 to 5; 5 % of 65535 is 3276.75, held as
        // 3277.
        await WaitForAsync(() => dsp.GetControlData("1")?.Value == 3277);
        // The page may be rebuilt for the saved settings meanwhile: its fader follows the DSP
        await WaitForAsync(() => ((ExtCtrlFaderViewModel)page.ColumnItems.Single()).Level == 5);

        // Back on the page without a fader, the knob moves no level of the page left
        var fader = (ExtCtrlFaderViewModel)page.ColumnItems.Single();
        page.Pages.Single(p => p.Text == "Power").OnClick();
        knob.Turn(5);
        // The kept fader is no longer on screen, so turning the knob leaves it at 5.
        Assert.Equal(5, fader.Level);

        // A level the DSP holds as 19005 (29 %, the nearest step) comes back as 29
        page.Pages.Single(p => p.Text == "Levels").OnClick();
        // From 5, 24 more steps reach 29; 29 % of 65535 is 19005.15, held as 19005.
        knob.Turn(24);
        await WaitForAsync(() => dsp.GetControlData("1")?.Value == 19005);
        page.Pages.Single(p => p.Text == "Power").OnClick();
        // Leaving and returning rebuilds the fader, so its level of 29 is read back from the DSP
        // value.
        page.Pages.Single(p => p.Text == "Levels").OnClick();
        Assert.Equal(29, ((ExtCtrlFaderViewModel)page.ColumnItems.Single()).Level);
    }

    [Fact]
    public async Task FaderSwitchesBackAfterItsTimeoutOnTheUiThread()
    {
        // The panel's own scheduler is an event loop (its UI thread); the fader switches back to Main 1 s after leaving it
        using var ui = new EventLoopScheduler();
        // Observable.Start runs the lambda on the scheduler's single thread, giving its id to
        // compare with later.
        int uiThread = await Observable.Start(() => Environment.CurrentManagedThreadId, ui);
        // The fader gets this scheduler in place of the panel's own, so the thread its
        // notifications arrive on can be checked.
        var fader = new ExtCtrlFaderViewModel(app.Services.GetRequiredService<SymetrixManager>(), ui);
        fader.AddLevelControl("1", "Main", 1, null, null, true);
        fader.AddLevelControl("3", "Aux", null, null, null, true);
        // Switches from Main to Aux, which starts the timeout that switches back.
        fader.SwitchCommand.Execute(null);
        Assert.Equal("Aux", fader.SwitchHeader);

        var threads = new List<int>();
        fader.PropertyChanged += (s, e) => { lock (threads) threads.Add(Environment.CurrentManagedThreadId); };
        // Waits, up to about 10 s, for five property notifications from the switch back.
        await WaitForAsync(() => { lock (threads) return threads.Count == 5; });
        Assert.Equal("Main", fader.SwitchHeader);
        // Every notification from the switch back was raised on the scheduler's thread.
        Assert.All(threads, t => Assert.Equal(uiThread, t));
    }

    [Fact]
    public async Task AutoLogonSetInTheMenuLogsTheUserOnAtThePanelsStart()
    {
        await LogOn(UserPermissions.UserManagement);
        var settings = await OpenSettings();
        // The MessageDialog shown after the tap is answered with true.
        navigator.Dialogs = (route, data) => route == "MessageDialog" ? true : null;
        await settings.SettingItems.Single(i => i.Title == "Auto logon current user").TapAsync();
        // The logged-on user's id is read before the restart, to compare with who is logged on
        // after it.
        var userId = app.Services.GetRequiredService<ISessionManager>().CurrentUser.Value.UserId;

        await Restart();
        // CurrentUser.Value can be null after a restart, hence the null-conditional.
        Assert.Equal(userId, app.Services.GetRequiredService<ISessionManager>().CurrentUser.Value?.UserId);

        // Once the user is deleted the panel starts with nobody logged on
        await app.Services.GetRequiredService<StorageManager>().DeleteUser(userId);
        await Restart();
        // A saved auto-logon id whose user is gone leaves nobody logged on instead of failing the
        // start.
        Assert.Null(app.Services.GetRequiredService<ISessionManager>().CurrentUser.Value);
    }

    [Fact]
    public async Task PinChangeOnThePanelIsAuditedUnderThePanelUserAfterAWebUsersRequest()
    {
        // Port 0 picks a free port; the host is started here so its web API can be called.
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        // The token is written straight to the database, since no API call issues one.
        await using (var db = new DataModel.MainDbContext { DatabaseFolder = app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.DatabaseFolder })
        {
            db.UserToken.Add(new DataModel.UserToken { User = new() { Name = "web", Created = DateTimeOffset.UtcNow }, Token = "web-token", Created = DateTimeOffset.UtcNow });
            await db.SaveChangesAsync();
        }
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()), Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "web-token");
        (await http.GetAsync("/api/ApiAccount")).EnsureSuccessStatusCode();

        await LogOn(UserPermissions.UserManagement);
        await navigator.NavigateViewModelAsync<EditUserPinViewModel>(this);
        var editPin = (EditUserPinViewModel)navigator.CurrentPage!;
        (editPin.CurrentPin, editPin.NewPin) = ("1234", "4321");
        await ((IAsyncRelayCommand)editPin.SaveCommand).ExecuteAsync(null);

        var audit = (await app.Services.GetRequiredService<StorageManager>().ListAudits(1)).Single();
        var userId = app.Services.GetRequiredService<ISessionManager>().CurrentUser.Value.UserId;
        // The audit names the panel user, UserLocal as the source and no IP, not the web user and
        // address from the request before.
        Assert.Equal((AuditTypes.PinChanged, AuditSources.UserLocal, userId, null), (audit.Type, audit.Source, audit.UserId, audit.ClientIP));
    }

    [Fact]
    public async Task ExampleWalksTheSettingsMenuAndChangesASettingFromTheConsole()
    {
        // The example program runs the panel on the program's host, logging the user on at its start
        await LogOn(UserPermissions.ChangePreferenceSettings);
        var config = app.Services.GetRequiredService<IConfigManager>();
        // Saving this id makes the example program log the user on at its start.
        config.CurrentHostConfig.AutoLogonUserId = app.Services.GetRequiredService<ISessionManager>().CurrentUser.Value.UserId;
        await config.SetHostConfig();
        // The host is disposed so the example process can use the same data folder.
        await app.DisposeAsync();

        var startInfo = new ProcessStartInfo("dotnet", [StandInHosts.ExampleDll, $"--DataFolder={dataFolder}", "--urls=http://127.0.0.1:0"])
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var example = Process.Start(startInfo)!;
        try
        {
            // Each command prints the page again, the focused row marked with '>'
            async Task<string> SendAsync(string command)
            {
                await example.StandardInput.WriteLineAsync(command);
                string line;
                // Lines are skipped until the focused row, which starts with '>'; each read waits
                // at most 60 s.
                while (!(line = (await example.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)))!).StartsWith('>')) { }
                return line;
            }

            // "+" is sent up to 30 times, until the focused row names Display Host Name.
            for (int i = 0; i < 30 && !(await SendAsync("+")).Contains("Display Host Name"); i++) { }
            Assert.Equal(">   Display Host Name: True", await SendAsync("p"));
            // "q" ends the example, and its exit is awaited so the config has been written before
            // it is read.
            await example.StandardInput.WriteLineAsync("q");
            await example.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            // Kill(true) also stops child processes, so nothing is left running if a step fails or
            // times out.
            example.Kill(true);
        }
        // The test's host is rebuilt on the folder: it reads the setting the example saved, and
        // DisposeAsync has a host to dispose.
        Start();
        Assert.True(app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.DisplayHostName);
    }
}

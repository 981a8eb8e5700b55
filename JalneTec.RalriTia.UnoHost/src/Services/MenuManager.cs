/*
 * Builds the system settings menu as a flat, ordered list of section headers and editable items,
 * shown only where deployment type, licensing and the session's permissions allow. Most items bind
 * through an expression selector to a property of a shared object: the current host config, the
 * current output config, the proposed network settings, or a local placeholder. Each such item
 * carries a save callback that persists the whole config after an edit. Items appear to the user
 * in the same order as the Add calls. Option lists, the OSC port's prior value and the
 * placeholders' starting values are all captured when the menu is built.
 */
using System.Globalization;
using System.Linq.Expressions;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Models;
using Microsoft.UI.Xaml.Controls;
using Uno.Extensions.Navigation;
using Consts = JalneTec.RalriTia.Common.Consts;

namespace JalneTec.RalriTia.Services;

public partial class MenuManager : IMenuManager
{
    /// <summary>
    /// Awaits the NTP status and the current user's pin while building, so the list depends on
    /// those results at call time; returns the filled SettingsList and nothing else.
    /// </summary>
    public async Task<SettingsList> GetSettingsMenu(INavigator navigator)
    {
        var result = new SettingsList() { Title = "System Settings" };
        // Network items edit this proposed object with no per-item save callback; nothing reaches
        // the system until the "Apply Network Changes" action calls SetNetworkSettings.
        var networkSettings = ioManager.ProposedNetworkSettings;
        var outputConfig = configManager.CurrentOutputConfig;

        // The same host config instance is edited by most items below, and SetHostConfig takes no
        // argument, so each save persists every pending change held on this object, not just the
        // edited field.
        var hostConfig = configManager.CurrentHostConfig;
        // Date and time editing appears only on embedded deployments and only when the NTP status
        // is anything other than true, so a false or absent status both show it.
        if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Embedded && await ioManager.GetNtpStatus() is not true)
        {
            result.Items.Add(SettingItem.CreateHeader("Date / Time"));

            // The placeholders give SettingItem a property to bind to; their save callbacks read
            // the placeholder's edited value, which starts from the host's current time at build
            // time.
            var datePlaceholder = new DatePlaceHolder() { Value = DateOnly.FromDateTime(hostConfig.CurrentTime) };
            result.Items.Add(SettingItem.Create(navigator, "Current Date", datePlaceholder, x => x.Value, () => ioManager.SetCurrentDate(datePlaceholder.Value)));
            var timePlaceholder = new TimePlaceHolder() { Value = TimeOnly.FromDateTime(hostConfig.CurrentTime) };
            result.Items.Add(SettingItem.Create(navigator, "Current Time", timePlaceholder, x => x.Value, () => ioManager.SetCurrentTime(timePlaceholder.Value)));
        }

        // The SystemSettings permission gates both the network and remote control sections.
        if (sessionManager.HasPermission(UserPermissions.SystemSettings))
        {
            if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Embedded)
            {
                result.Items.Add(SettingItem.CreateHeader("Network"));

                result.Items.Add(SettingItem.Create(navigator, "Use DHCP", networkSettings, x => x.UseDHCP));

                result.Items.Add(SettingItem.Create(navigator, "Override Host Name*", hostConfig, x => x.OverrideHostName, keyboardType: InputTextModel.KeyboardTypes.HostEntry, minimumLength: 0));

                result.Items.Add(SettingItem.Create(navigator, "IP Address", networkSettings, x => x.Address, keyboardType: InputTextModel.KeyboardTypes.IpAddress));
                // Each option stores the prefix length itself as its value, with the display text
                // produced by NetmaskOptionLabel for that length.
                result.Items.Add(SettingItem.Create(navigator, "Netmask", networkSettings, x => x.NetmaskLength, options: JalneTec.RalriTia.Common.Helper.NetmaskPrefixLengths.Select(p => new InputOption(p, JalneTec.RalriTia.Common.Helper.NetmaskOptionLabel(p)))));
                result.Items.Add(SettingItem.Create(navigator, "Gateway", networkSettings, x => x.Gateway, keyboardType: InputTextModel.KeyboardTypes.IpAddress, minimumLength: 0));
                if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Embedded)
                    result.Items.Add(SettingItem.Create(navigator, "Custom NTP Server", hostConfig, x => x.CustomNtpServer, keyboardType: InputTextModel.KeyboardTypes.HostEntry, minimumLength: 0));
                // A single confirm action pushes all the proposed network edits at once.
                result.Items.Add(SettingItem.CreateConfirmAction(menuFocusManager, navigator, "Apply Network Changes", async (arg, item) => await ioManager.SetNetworkSettings(), actionIcon: Symbol.Accept));
            }

            // This section is hidden by a flag that is itself editable further down, in the System
            // section.
            if (!hostConfig.HideRemoteControlFeature)
            {
                result.Items.Add(SettingItem.CreateHeader("Remote Control"));
                result.Items.Add(SettingItem.Create(navigator, "Disable Remote", hostConfig, x => x.DisableRemoteClient, async () => await configManager.SetHostConfig()));
                result.Items.Add(SettingItem.Create(navigator, "Remote Control Host", hostConfig, x => x.RemoteControlServer, async () => await configManager.SetHostConfig(), minimumLength: 0, keyboardType: InputTextModel.KeyboardTypes.HostEntry));
            }
        }

        // Protocol settings need all three conditions: a non-remote host, a lighting license and
        // the OutputSettings permission.
        if (!configManager.CurrentHostConfig.IsRemote && configManager.HasLightingLicense && sessionManager.HasPermission(UserPermissions.OutputSettings))
        {
            result.Items.Add(SettingItem.CreateHeader("Protocol"));

            // SaveOutputConfig is passed as a method group, so every protocol item persists the
            // output config after an edit; the send priority is bounded to 1 through 255.
            result.Items.Add(SettingItem.Create(navigator, "sACN Send Priority", outputConfig, x => x.SendPriority, SaveOutputConfig, minimum: 1, maximum: 255));
            result.Items.Add(SettingItem.Create(navigator, "Output Frequency", outputConfig, x => x.OutputFrequencyInt, SaveOutputConfig, minimum: 10, maximum: 60));
            result.Items.Add(SettingItem.Create(navigator, "Optimize Send", outputConfig, x => x.OptimizeSend, SaveOutputConfig));

            // The passthru option is offered only when at least one USB output exists.
            if (outputManager.GetOutputs(StreamPortTypes.Usb).Any())
            {
                result.Items.Add(SettingItem.Create(navigator, "Passthru function", outputConfig, x => x.SerialPassthruFunction, SaveOutputConfig));
            }

            result.Items.Add(SettingItem.Create(navigator, "Master Dimmer Cue Control", outputConfig, x => x.MasterDimmerAppliedToCues, SaveOutputConfig));
            result.Items.Add(SettingItem.Create(navigator, "End of Data", outputConfig, x => x.EndOfDataOperation, SaveOutputConfig));
        }

        // The Configuration permission gates the System, Audio and Software Updates sections.
        if (sessionManager.HasPermission(UserPermissions.Configuration))
        {
            result.Items.Add(SettingItem.CreateHeader("System"));

            // Taking a single UTC instant means every zone label is computed from the same moment;
            // the times shown are fixed at build time.
            var utcNow = DateTime.UtcNow;
            List<InputOption> zoneOptions = [.. Consts.TimeZones.Select(tz =>
            {
                // The "t" format is the current culture's short time, so under en-US a zone with a
                // non-zero priority is labelled like "Id* (3:45 PM)". The stored value is tz.Name,
                // while the label shows tz.Id.
                var timeInZone = TimeZoneInfo.ConvertTimeFromUtc(utcNow, tz.TimeZoneInfo).ToString("t", CultureInfo.CurrentCulture);
                var priority = tz.Priority == 0 ? "" : "*";
                return new InputOption(tz.Name, $"{tz.Id}{priority} ({timeInZone})");
            })];
            result.Items.Add(SettingItem.Create(navigator, "Timezone", hostConfig, x => x.DisplayTimeZone, async () => await configManager.SetHostConfig(), options: zoneOptions));

            // The stored value is the culture name, such as "en-GB".
            result.Items.Add(SettingItem.Create(navigator, "Language and Region", hostConfig, x => x.Culture, async () => await configManager.SetHostConfig(),
            options: [
                new("en-US", "English (United States)"),
                new("en-AU", "English (Australia)"),
                new("en-GB", "English (Great Britain)"),
            ]));

            result.Items.Add(SettingItem.Create(navigator, "Device Nickname", hostConfig, x => x.DeviceNickname, async () => await configManager.SetHostConfig(), keyboardType: InputTextModel.KeyboardTypes.Propercase, minimumLength: 0));
            result.Items.Add(SettingItem.Create(navigator, "Show Name", hostConfig, x => x.ShowName, async () => await configManager.SetHostConfig(), minimumLength: 0));
            // The pin uses an integer keyboard with at most four digits; a minimum length of 0
            // allows clearing it.
            result.Items.Add(SettingItem.Create(navigator, "Screen Unlock Pin", hostConfig, x => x.ScreenUnlockPin, async () => await configManager.SetHostConfig(), keyboardType: InputTextModel.KeyboardTypes.Integer, minimumLength: 0, maximumDigits: 4));

            if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Embedded)
            {
                // The VNC password is read once here and passed as a fixed text; the cloud login
                // state is passed as a callback instead, so it is evaluated later.
                result.Items.Add(SettingItem.CreateReadonlyText("Current VNC password", storageManager.VncPassword, () => selrelorCloudService.LoggedIn));
                result.Items.Add(SettingItem.Create(navigator, "Fixed VNC Password", hostConfig, x => x.FixedVncPassword, async () => await configManager.SetHostConfig(), minimumLength: 0));
                // The formatter shows 0 as "No" and any other value as, for example, "30 seconds".
                result.Items.Add(SettingItem.Create(navigator, "Screen lock timeout", hostConfig, x => x.LockScreenSeconds, async () => await configManager.SetHostConfig(), stringFormat: (v, s) => v != 0 ? $"{v} seconds" : "No", hintText: "Lock screen after X seconds (0 to disable)"));
            }

            result.Items.Add(SettingItem.Create(navigator, "Lock Down device", hostConfig, x => x.AdminLockDown, async () => await configManager.SetHostConfig()));

            result.Items.Add(SettingItem.Create(navigator, "Only show custom menu", hostConfig, x => x.CustomMenuOnly, async () => await configManager.SetHostConfig()));

            result.Items.Add(SettingItem.Create(navigator, "Only allow admins to record", hostConfig, x => x.RecordOnlyForAdmin, async () => await configManager.SetHostConfig()));

            result.Items.Add(SettingItem.Create(navigator, "Allow stop output when locked down", hostConfig, x => x.StopOutputAvailableWhenLockDown, async () => await configManager.SetHostConfig()));

            result.Items.Add(SettingItem.Create(navigator, "Hide fixture functionality", hostConfig, x => x.HideFixtureFeature, async () => await configManager.SetHostConfig()));

            result.Items.Add(SettingItem.Create(navigator, "Hide remote control functionality", hostConfig, x => x.HideRemoteControlFeature, async () => await configManager.SetHostConfig()));

            result.Items.Add(SettingItem.Create(navigator, "Multi-Zone Playback", hostConfig, x => x.EnableMultiZonePlayback, async () => await configManager.SetHostConfig()));

            result.Items.Add(SettingItem.Create(navigator, "Enable Remote Access", hostConfig, x => x.TunnelProxyEnabled, async () => await configManager.SetHostConfig()));

            // The port value is captured when the menu is built, so OnOscPortSaveAsync compares
            // against it even if the port is edited several times in the same menu.
            var oscPortBeforeEdit = hostConfig.OscPort;
            result.Items.Add(SettingItem.Create(navigator, "OSC Port", hostConfig, x => x.OscPort, async () =>
                {
                    // The old-port handler runs before the config is persisted.
                    await OnOscPortSaveAsync(oscPortBeforeEdit);
                    await configManager.SetHostConfig();
                },
                minimum: 1, maximum: 65535, hintText: "OSC Port (requires restart)"));

            if (PlatformEnvironment.Current.Deployment != DeploymentEnvironment.Embedded)
            {
                // HTTP and HTTPS share this callback. It waits for host navigation to finish
                // initializing, then focuses the system settings page. It saves the config before
                // prompting for a restart, so the new port is already stored when the prompt
                // appears.
                Func<Task> promptLocalHttpLikePortRestart = async () =>
                {
                    await App.HostNavInitializeTcs.Task;
                    var vm = PageService.GetRequiredPage<SystemSettingsViewModel>();
                    await menuFocusManager.RequestFocusAsync(vm);
                    await configManager.SetHostConfig();
                    await PromptLocalTrafficPortRestartAsync(vm);
                };
                result.Items.Add(SettingItem.Create(navigator, "Local HTTP Port", hostConfig, x => x.LocalHttpPort, promptLocalHttpLikePortRestart, minimum: 1, maximum: 65535, hintText: "Local HTTP Port (requires restart)"));
                result.Items.Add(SettingItem.Create(navigator, "Local HTTPS Port", hostConfig, x => x.LocalHttpsPort, promptLocalHttpLikePortRestart, minimum: 1, maximum: 65535, hintText: "Local HTTPS Port (requires restart)"));
            }

            result.Items.Add(SettingItem.CreateHeader("Audio"));

            // The device options are enumerated once, at build time.
            result.Items.Add(SettingItem.Create(navigator, "Audio Device", hostConfig, x => x.AudioDeviceId, async () => await configManager.SetHostConfig(), options: audioManager.GetAudioDevices(true).Select(x => new InputOption(x.Id, x.Name))));
            result.Items.Add(SettingItem.Create(navigator, "Disable Audio", hostConfig, x => x.DisableAudio, async () => await configManager.SetHostConfig()));
            result.Items.Add(SettingItem.Create(navigator, "Audio Sample Rate", hostConfig, x => x.AudioFrequency, async () => await configManager.SetHostConfig()));

            // The update section appears only when Velopack reports the app as installed.
            if (velopack.IsInstalled)
            {
                result.Items.Add(SettingItem.CreateHeader("Software Updates"));

                // The save callback returns SetHostConfig's task directly rather than awaiting it
                // in an async lambda; the effect is the same.
                result.Items.Add(SettingItem.Create(navigator, "Update Channel", hostConfig, x => x.ReleaseChannel, () => configManager.SetHostConfig(), options: Consts.VelopackChannelOptions().Select(o => new InputOption(o.Channel, o.Description))));

                if (PlatformEnvironment.Current.IsMacOS)
                    result.Items.Add(SettingItem.Create(navigator, "Automatically install updates", hostConfig, x => x.AutoUpdate, async () => await configManager.SetHostConfig()));
            }
        }

        // The Themes permission gates the Preferences section.
        if (sessionManager.HasPermission(UserPermissions.Themes))
        {
            result.Items.Add(SettingItem.CreateHeader("Preferences"));

            // The theme item does not bind to config: edits go into the local appTheme through the
            // getter and setter closures, and the async setter then applies that value.
            var themeService = this.ThemeService;
            AppTheme appTheme = themeService.Theme;

            result.Items.Add(SettingItem.Create(navigator, "System Theme", getter: () => appTheme, setter: v => { appTheme = v; }, setterAsync: () =>
            {
                // The converter's dark flag is updated before the theme switch starts.
                ThemeBasedUriConverter.IsDarkMode = appTheme == AppTheme.Dark;
                return themeService.SetThemeAsync(appTheme);
            }, options: [
                new(AppTheme.Light, "Light"),
                new(AppTheme.Dark, "Dark"),
                ]));

            if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Embedded)
            {
                // The command action only toggles between the ends of the range. A value of 0
                // becomes 100, 100 becomes 0, and any other value is left unchanged.
                result.Items.Add(SettingItem.Create(navigator, "Backlight brightness", hostConfig, x => x.BacklightBrightness, async () => await configManager.SetHostConfig(), setterCommandAction: (item, direction) =>
                {
                    if (hostConfig.BacklightBrightness == 0)
                    {
                        hostConfig.BacklightBrightness = 100;
                    }
                    else if (hostConfig.BacklightBrightness == 100)
                    {
                        hostConfig.BacklightBrightness = 0;
                    }
                }));
                result.Items.Add(SettingItem.Create(navigator, "Front LED brightness", hostConfig, x => x.FrontLedBrightness, async () => await configManager.SetHostConfig(), setterCommandAction: (item, direction) =>
                {
                    // A "-" direction steps down by 5 and wraps: 0 goes to 100, 1 through 5 go to
                    // 0, and 40 goes to 35. Any other direction steps up the same way: 100 goes to
                    // 0, 95 through 99 go to 100, and 40 goes to 45. The clamping branches keep
                    // the byte cast from wrapping.
                    if (direction is "-")
                    {
                        if (hostConfig.FrontLedBrightness <= 0)
                        {
                            hostConfig.FrontLedBrightness = 100;
                        }
                        else if (hostConfig.FrontLedBrightness <= 5)
                        {
                            hostConfig.FrontLedBrightness = 0;
                        }
                        else
                        {
                            hostConfig.FrontLedBrightness = (byte)(hostConfig.FrontLedBrightness - 5);
                        }
                    }
                    else
                    {
                        if (hostConfig.FrontLedBrightness >= 100)
                        {
                            hostConfig.FrontLedBrightness = 0;
                        }
                        else if (hostConfig.FrontLedBrightness >= 95)
                        {
                            hostConfig.FrontLedBrightness = 100;
                        }
                        else
                        {
                            hostConfig.FrontLedBrightness = (byte)(hostConfig.FrontLedBrightness + 5);
                        }
                    }
                }));

                // Both backlight timers are capped at 3600 seconds.
                result.Items.Add(SettingItem.Create(navigator, "Dim Display after X seconds", hostConfig, x => x.BacklightDurationSeconds1, async () => await configManager.SetHostConfig(), maximum: 3600));
                result.Items.Add(SettingItem.Create(navigator, "Turn Off Display after X seconds", hostConfig, x => x.BacklightDurationSeconds2, async () => await configManager.SetHostConfig(), maximum: 3600));
                result.Items.Add(SettingItem.Create(navigator, "Wrap Navigation", hostConfig, x => x.WrapNavigationKnob, async () => await configManager.SetHostConfig()));
                result.Items.Add(SettingItem.Create(navigator, "Back button nav order", hostConfig, x => x.BackButtonLast, async () => await configManager.SetHostConfig()));
                result.Items.Add(SettingItem.Create(navigator, "Focus on Back button first", hostConfig, x => x.BackButtonFocusFirst, async () => await configManager.SetHostConfig()));
            }

            result.Items.Add(SettingItem.Create(navigator, "Display Name instead of Code", hostConfig, x => x.DisplayNameInsteadOfCode, async () => await configManager.SetHostConfig()));
            result.Items.Add(SettingItem.Create(navigator, "Show Product Name when Idle", hostConfig, x => x.ShowProductNameWhenIdle, async () => await configManager.SetHostConfig()));
            // The two play-detail items need a lighting license on top of the Themes permission.
            if (configManager.HasLightingLicense)
            {
                result.Items.Add(SettingItem.Create(navigator, "Always Display Play Details on Home Page", hostConfig, x => x.AlwaysDisplayPlayDetailsOnHomePage, async () => await configManager.SetHostConfig()));
                result.Items.Add(SettingItem.Create(navigator, "Default player control to be visible", hostConfig, x => x.DefaultPlayerControlVisible, async () => await configManager.SetHostConfig()));
            }

            result.Items.Add(SettingItem.Create(navigator, "Display Host Name", hostConfig, x => x.DisplayHostName, async () => await configManager.SetHostConfig()));
            if (PlatformEnvironment.Current.Deployment != DeploymentEnvironment.Embedded)
                result.Items.Add(SettingItem.Create(navigator, "Run in full screen", hostConfig, x => x.FullScreen, async () => await configManager.SetHostConfig()));
        }

        if (sessionManager.HasPermission(UserPermissions.ManageUsers))
        {
            // The user section needs a logged-in user as well as the ManageUsers permission.
            if (sessionManager.CurrentUser.Value is {} user)
            {
                result.Items.Add(SettingItem.CreateHeader("User Settings"));
                // The checkbox starts checked when this user is the configured auto-logon user.
                var boolPlaceholder = new BoolPlaceHolder { Value = hostConfig.AutoLogonUserId == user.UserId};

                // By the time this runs, the placeholder already holds the new checkbox state.
                // Checking it asks for confirmation and, only on a true answer, stores the user id
                // and saves. Unchecking it clears the id and saves without asking.
                result.Items.Add(SettingItem.Create(navigator, "Auto logon current user", boolPlaceholder, x => x.Value, async () =>
                {
                    if (boolPlaceholder.Value)
                    {
                        if (await DialogService.ShowMessageDialogAsync("Automatically Logon user", $"Are you sure that you would like to automatically log in '{user.FriendlyName}'?")  is true)
                        {
                            hostConfig.AutoLogonUserId = user.UserId;
                            await configManager.SetHostConfig();
                            return;
                        }
                    }
                    else
                    {
                        hostConfig.AutoLogonUserId = null;
                        await configManager.SetHostConfig();
                        return;
                    }
                    // Reached only when the confirmation is not accepted; the checkbox flips back
                    // to unchecked so it matches the unchanged config.
                    boolPlaceholder.Value = !boolPlaceholder.Value;
                }));

                // Changing the pin is offered only when the current user already has a non-empty
                // pin.
                if (!string.IsNullOrEmpty(await sessionManager.GetCurrentPin()))
                {
                    result.Items.Add(SettingItem.CreateAction(navigator, "Change current user's pin", async _ =>
                    {
                        // The menu manager itself is passed as navigation data to the pin editor.
                        await navigator.NavigateViewModelAsync<EditUserPinViewModel>(this);
                    }, icon: Symbol.Admin));
                }
            }
        }

        // The Plugins permission gates the external control settings.
        if (sessionManager.HasPermission(UserPermissions.Plugins))
        {
            result.Items.Add(SettingItem.CreateHeader("Plugins"));

            // The two server addresses allow empty input and use the host-entry keyboard.
            result.Items.Add(SettingItem.Create(navigator, "External Control Type", hostConfig, x => x.ExternalControlType, async () => await configManager.SetHostConfig()));
            result.Items.Add(SettingItem.Create(navigator, "QSC Q-SYS DSP Address", hostConfig, x => x.QSysDspServer, async () => await configManager.SetHostConfig(), keyboardType: InputTextModel.KeyboardTypes.HostEntry, minimumLength: 0));
            result.Items.Add(SettingItem.Create(navigator, "Symetrix Address", hostConfig, x => x.SymetrixServer, async () => await configManager.SetHostConfig(), keyboardType: InputTextModel.KeyboardTypes.HostEntry, minimumLength: 0));
        }

        return result;
    }
}

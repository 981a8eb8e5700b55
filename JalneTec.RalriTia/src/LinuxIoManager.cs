/*
 * Implements the IIoManager contract for a generic Linux host, where most hardware controls are
 * no-ops and the real work comes from the filesystem, /proc, /sys and child processes. Two timers
 * start in the constructor. One polls a USB event file every second and pushes plug events to
 * DevicePlug. The other calls GetReleases 30 seconds after construction and then hourly, which
 * refreshes the UpdateAvailable flag. GetDeviceStatus pulls CPU, memory, storage, network speed
 * and uptime on demand; each helper returns zeros or null on failure, so a status object is always
 * built. Mount, unmount and mount checks shell out to the standard util-linux tools.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Services;

using Haukcode.Network;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;

using Meadow.Peripherals.Displays;

using Microsoft.Extensions.Logging;

using UnitsNet;


namespace JalneTec.RalriTia
{
    public class LinuxIoManager : BaseIoManager, IIoManager
    {
        /// <summary>
        /// Read on every access rather than cached, so changing the environment variable takes
        /// effect on the next release check without a restart.
        /// </summary>
        private static string SnapcraftInfoUrl =>
            Environment.GetEnvironmentVariable("SNAPCRAFT_INFO_URL") ?? "https://api.snapcraft.io/v2/snaps/info/ralritia";
        
        /// <summary>
        /// Protected so a derived class can push display state; nothing in this class calls OnNext
        /// on it.
        /// </summary>
        protected readonly ISubject<bool> displayActiveSubject = new Subject<bool>();
        private readonly ISubject<bool> devicePlugSubject = new Subject<bool>();
        /// <summary>
        /// Holds a current value, starting at false, so RotaryPush subscribers can read the state
        /// without waiting for an event.
        /// </summary>
        protected readonly ISubjectWithValue<bool> rotaryPushSubject = new SubjectWithValue<bool>(false);
        private ISubject<bool> rotaryPressSubject = new Subject<bool>();
        private readonly ISubject<int> rotateSubject = new Subject<int>();
        /// <summary>
        /// Started in the constructor and restarted by UserActivity, so Elapsed is the idle time
        /// since the last reported activity, or since construction if there has been none.
        /// </summary>
        private readonly Stopwatch timeSinceLastUserActivity = new Stopwatch();
        private readonly IConfigManager configManager;
        /// <summary>
        /// Started when the object is created; its Elapsed value is reported as AppUpTime in
        /// GetDeviceStatus.
        /// </summary>
        private readonly Stopwatch appUpTime = Stopwatch.StartNew();
        /// <summary>
        /// One client shared by every release check, including the hourly timer and ForceUpdate.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();

        // Timers for reactive state updates
        private readonly Timer perSecondTimer;
        /// <summary>
        /// Both timers are created in the constructor and stopped only by Dispose.
        /// </summary>
        private readonly Timer updateTimer;

        // Update notification
        private bool updateAvailable = false;

        // Diagnostic logging (one-time warnings to avoid log spam)
        private bool memoryStatusFailedLogged = false;
        private bool storageStatusFailedLogged = false;
        private bool networkSpeedUnavailableLogged = false;

        /// <summary>
        /// Protected so a derived class can set it, for example from SetupExternalDisplay; in this
        /// class it stays null.
        /// </summary>
        protected IPixelDisplay externalDisplay;

        public LinuxIoManager(ILoggerFactory loggerFactory, IConfigManager configManager) 
            : base(loggerFactory.CreateLogger("LinuxIoManager"))
        {
            // The config manager is needed later by GetReleases to format release dates through
            // the current host config.
            this.configManager = configManager;
            
            // Start the time since last user activity tracking
            timeSinceLastUserActivity.Start();
            
            // Initialize timers for reactive state updates
            perSecondTimer = new Timer(PerSecondTimer_Tick, null, 1000, 1000);
            // The first release check runs 30 seconds after construction and then once an hour.
            // The callback runs on a thread-pool thread, so it may run while other members are in
            // use.
            updateTimer = new Timer(UpdateTimerCallback, null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));
        }

        /// <summary>
        /// Hands the async work to Task.Run so the timer thread is not blocked by the HTTP request;
        /// any exception is caught and logged so it cannot escape the fire-and-forget task.
        /// </summary>
        private void UpdateTimerCallback(object state)
        {
            Task.Run(async () =>
            {
                try
                {
                    // GetReleases sets updateAvailable as a side effect; the returned ReleaseInfo
                    // is discarded here.
                    await GetReleases();
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Failed to get Linux release info: {Message}", ex.Message);
                }
            });
        }

        /// <summary>
        /// Polls a marker file once a second instead of watching it. Only the last line decides the
        /// event: if it starts with "add " the event is true, otherwise false, and that includes an
        /// empty file, where LastOrDefault gives null. For example, a file with "remove x" then
        /// "add y" yields true.
        /// </summary>
        private void PerSecondTimer_Tick(object state)
        {
            try
            {
                // Check for USB device changes
                if (File.Exists("/tmp/RalriTiaTemp/devices/usb"))
                {
                    var lines = File.ReadAllLines("/tmp/RalriTiaTemp/devices/usb");
                    var lastLine = lines.LastOrDefault();
                    var added = lastLine?.StartsWith("add ") ?? false;

                    devicePlugSubject.OnNext(added);

                    // Deleting the file after publishing makes each write produce one event. If
                    // reading or publishing throws first, the file stays and the next tick reads
                    // it again.
                    File.Delete("/tmp/RalriTiaTemp/devices/usb");
                }
            }
            catch (Exception ex)
            {
                log.LogError("Error in PerSecondTimer_Tick: {Message}", ex.Message);
            }
        }

        #region IIoManager

        public IObservableWithValue<bool> RotaryPush
        {
            get { return rotaryPushSubject.AsObservableWithValue(); }
        }

        public IObservable<bool> RotaryPress
        {
            get { return rotaryPressSubject.AsObservable(); }
        }

        public IObservable<int> Rotate
        {
            get { return rotateSubject.AsObservable(); }
        }

        /// <summary>
        /// Fixed at 0, and writes are ignored; the separate BacklightBrightness auto-property below
        /// keeps whatever value is set.
        /// </summary>
        public byte CurrentBacklightBrightness
        {
            get { return 0; }
            set { }
        }

        public TimeSpan TimeSinceLastUserActivity
        {
            get
            {
                return timeSinceLastUserActivity.Elapsed;
            }
        }

        public IObservable<bool> DisplayActive
        {
            get { return displayActiveSubject.AsObservable(); }
        }

        public bool UpdateAvailable
        {
            get { return updateAvailable; }
        }

        public bool SupportsUpgrade => false;

        public byte BacklightBrightness { get; set; }

        public string OperatingEnvironment { get; set; }

        public NetworkInterfaceSettings ProposedNetworkSettings { get; set; }

        public float FrontPanelLedBrightness { get; set; }

        /// <summary>
        /// The machine host name stands in as the device identifier, so it changes if the host is
        /// renamed.
        /// </summary>
        public string DeviceUUID
        {
            get { return Environment.MachineName; }
        }

        public string LicenseString
        {
            get { return string.Empty; }
        }

        public IObservable<bool> DevicePlug
        {
            get { return devicePlugSubject.AsObservable(); }
        }

        public string[] OneWireDeviceIds => Array.Empty<string>();

        public IPixelDisplay ExternalDisplay
        {
            get
            {
                return externalDisplay;
            }
        }

        public string HardwareModel
        {
            // Gives "Linux", or "Linux (Snap)" when the detected deployment is a Snap.
            get => "Linux" + (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Snap ? " (Snap)" : string.Empty);
        }

        public TimeSpan BacklightDuration1 { get; set; }
        public TimeSpan BacklightDuration2 { get; set; }

        public HardwareBoardTypes HardwareBoard => HardwareBoardTypes.Snap;

        /// <summary>
        /// Only the timers are disposed; the HttpClient and the subjects are left as they are.
        /// </summary>
        public void Dispose()
        {
            // Dispose timers if they exist
            perSecondTimer?.Dispose();
            updateTimer?.Dispose();
        }

        public Temperature? ReadBoardTemperature()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Collects internal UARTs first and then USB serial adapters. The /dev scan runs outside
        /// the try, so an error there propagates to the caller. A failure in the USB part is
        /// logged, and the caller still gets whatever AMA entries were already added.
        /// </summary>
        public IList<SerialPortInfo> ListSerialPorts()
        {
            var list = new List<SerialPortInfo>();
            foreach (var name in Directory.GetFiles("/dev", "ttyAMA*"))
            {
                // Every /dev/ttyAMA* entry except the one ending in ttyAMA0 is listed as internal;
                // for example /dev/ttyAMA1 is added and /dev/ttyAMA0 is skipped.
                if (!name.EndsWith("ttyAMA0"))
                {
                    list.Add(new SerialPortInfo { Manufacturer = "Internal", Product = "Internal AMA", PortName = name });
                }
            }

            try
            {
                // Used only as a filter below: a USB device is kept only when its name appears
                // exactly in this list.
                var names = System.IO.Ports.SerialPort.GetPortNames();

                foreach (var name in names)
                {
                    log.LogTrace("Serial port: {SerialPort}", name);
                }

                // Enumerate USB devices via /sys and match to tty names
                var usbTtys = LinuxIoHelper.GetUsbTtyDevices(log);
                foreach (var (parent, device) in usbTtys)
                {
                    // Manufacturer and product are read from the parent USB device, not from the
                    // tty node itself.
                    var manufacturer = LinuxIoHelper.ReadDeviceInfo(parent, "manufacturer");
                    var product = LinuxIoHelper.ReadDeviceInfo(parent, "product");

                    log.LogTrace("USB device: {Parent} {DeviceName}   Manufacturer: {Manufacturer}   Product: {Product}", parent, device, manufacturer, product);

                    if (names.Contains(device))
                    {
                        list.Add(new SerialPortInfo
                        {
                            PortName = device,
                            Manufacturer = manufacturer,
                            Product = product
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Failed to list serial ports: {Message}", ex.Message);
            }

            return list;
        }

        /// <summary>
        /// Fills settings from the first Ethernet adapter with an IPv4 address, falling back to the
        /// first wireless one. If neither exists, the settings object is returned with its
        /// defaults. The work is synchronous and wrapped in a completed task.
        /// </summary>
        public Task<NetworkInterfaceSettings> GetNetworkSettings()
        {
            var settings = new NetworkInterfaceSettings();

            // Find the first Ethernet (or else wireless) adapter that has an IPv4 address
            var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            var adapters = Utils.GetCommonAdapters(true);

            var firstAdapter = adapters.FirstOrDefault(x => x.Type == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet) ??
                               adapters.FirstOrDefault(x => x.Type == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211);

            if (firstAdapter != null && firstAdapter.AllIpv4Addresses.Any())
            {
                // Matches the adapter back to the framework NetworkInterface by Id to reach its IP
                // properties; First throws if no interface has that Id.
                var nic = networkInterfaces.First(x => x.Id == firstAdapter.Id);

                IPInterfaceProperties properties = nic.GetIPProperties();
                var ipv4 = properties.GetIPv4Properties();
                var address = properties.UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                settings.InterfaceName = firstAdapter.Name;
                settings.Address = address?.Address.ToString();
                settings.NetmaskLength = CountBits(address.IPv4Mask.GetAddressBytes());
                // Takes the first gateway listed, or leaves the field null when there is none.
                settings.Gateway = properties.GatewayAddresses.FirstOrDefault()?.Address.ToString();
            }

            return Task.FromResult(settings);
        }

        /// <summary>
        /// Each byte is widened to uint and passed to the private overload, and the per-byte counts
        /// are summed.
        /// </summary>
        public static int CountBits(byte[] bytes) => bytes.Sum(x => CountBits(x));

        /// <summary>
        /// Each pass clears the lowest set bit with value &amp; (value - 1), so the loop runs once
        /// per set bit. For example, 240 goes 240 → 224 → 192 → 128 → 0, which gives 4.
        /// </summary>
        private static int CountBits(uint value)
        {
            var count = 0;

            while (value != 0u)
            {
                count++;
                value &= value - 1u;
            }
            return count;
        }

        /// <summary>
        /// Called to reset the idle timer that TimeSinceLastUserActivity reports.
        /// </summary>
        public override void UserActivity()
        {
            timeSinceLastUserActivity.Restart();
        }

        public void SetFrontpanelLed(Color color)
        {
        }

        public void SystemReady()
        {
        }

        public Task<HostInfo> GetHostInfo()
        {
            return Task.FromResult(new HostInfo
            {
                DeviceName = Environment.MachineName
            });
        }

        public Task Shutdown()
        {
            return Task.CompletedTask;
        }

        public Temperature? ReadCpuTemperature()
        {
            return LinuxIoHelper.ReadCpuTemperature(log);
        }

        /// <summary>
        /// Runs the checks one after another and returns them in the order they were added; each
        /// RunCheckAsync result is appended whatever its outcome. Snap-specific interface checks
        /// are added only when running as a Snap.
        /// </summary>
        public async Task<IList<ConfigIssue>> VerifyGlobalConfig()
        {
            var issues = new List<ConfigIssue>();

            // Verify system operating environment
            LinuxIoHelper.CheckNetworkConfig(issues);

            issues.Add(await ConfigIssue.RunCheckAsync(
                code: "DIALOUT_GROUP",
                title: "Dialout group membership",
                error: "User is not a member of the dialout group, which may prevent access to USB devices.",
                severity: IssueSeverities.Warning,
                checkAction: async () =>
                {
                    return await LinuxIoHelper.CheckDialoutGroupMembership(log);
                }
            ));

            if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Snap)
            {
                issues.Add(await ConfigIssue.RunCheckAsync(
                    code: "SNAP:RAW_USB",
                    title: "Snap raw_usb connected",
                    error: "Snap doesn't have raw_usb connected",
                    severity: IssueSeverities.Warning,
                    checkAction: async () =>
                    {
                        return await LinuxIoHelper.CheckSnapInterfaceConnected("raw-usb", log);
                    }
                ));

                issues.Add(await ConfigIssue.RunCheckAsync(
                    code: "SNAP:ALSA",
                    title: "Snap alsa connected",
                    error: "Snap doesn't have alsa connected, which may prevent audio functionality.",
                    severity: IssueSeverities.Warning,
                    checkAction: async () =>
                    {
                        return await LinuxIoHelper.CheckSnapInterfaceConnected("alsa", log);
                    }
                ));

                // The network-control check is added only when the list has no
                // IGMP_MAX_MEMBERSHIPS entry, or that entry's severity is None.
                if (issues.FirstOrDefault(x => x.Code == "IGMP_MAX_MEMBERSHIPS")?.Severity is null or IssueSeverities.None)
                {
                    issues.Add(await ConfigIssue.RunCheckAsync(
                        code: "SNAP:NETWORK-CONTROL",
                        title: "Snap network-control connected",
                        error: "Snap doesn't have network-control connected, which may prevent network config check.",
                        severity: IssueSeverities.Warning,
                        checkAction: async () =>
                        {
                            return await LinuxIoHelper.CheckSnapInterfaceConnected("network-control", log);
                        }
                    ));
                }

                // The hardware-observe check is run only when no CPU temperature can be read, and
                // it is reported as Info instead of Warning.
                if (ReadCpuTemperature() == null)
                {
                    issues.Add(await ConfigIssue.RunCheckAsync(
                        code: "SNAP:HARDWARE-OBSERVE",
                        title: "Snap hardware-observe connected",
                        error: "Snap doesn't have hardware-observe connected, which may prevent temperature checks.",
                        severity: IssueSeverities.Info,
                        checkAction: async () =>
                        {
                            return await LinuxIoHelper.CheckSnapInterfaceConnected("hardware-observe", log);
                        }
                    ));
                }
            }

            return issues;
        }

        
        /// <summary>
        /// Builds release info and updates updateAvailable. On a Snap it asks the snap store
        /// endpoint for releases and infers the tracked channel. Everywhere else, or when
        /// SNAP_VERSION is empty, the version falls back to the executing assembly version, and the
        /// channel stays "main" with an empty release list.
        /// </summary>
        public virtual async Task<ReleaseInfo> GetReleases()
        {
            var releaseInfo = new ReleaseInfo
            {
                Releases = new List<Release>(),
                CurrentChannel = "main"
            };

            // On Snap deployments, fetch release info from the SnapCraft endpoint
            if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Snap)
            {
                // SnapCraft https://api.snapcraft.io/v2/snaps/info/ralritia
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, SnapcraftInfoUrl);
                    // These headers are sent with the store request; TryAddWithoutValidation adds
                    // them without header format checks.
                    request.Headers.TryAddWithoutValidation("Snap-Device-Series", "16");
                    request.Headers.TryAddWithoutValidation("User-Agent", "RalriTia/1.0");
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");

                    var response = await httpClient.SendAsync(request);
                    var content = await response.Content.ReadAsStringAsync();
                    // The status check runs after the body is read; a non-success status throws
                    // into the catch below, which leaves Releases as the empty list.
                    response.EnsureSuccessStatusCode();

                    // Parsing is given the process architecture and the host's date formatter, so
                    // the release list depends on both.
                    releaseInfo.Releases = ReleaseParser.ParseSnapInfo(content, System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
                                                              configManager.CurrentHostConfig.GetDisplayDateTime);
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Failed to fetch Snap manifest: {Message}", ex.Message);
                }

                // The snap self-identifies its tracked channel via SNAP_VERSION, which
                // the snapd REST API has no concept of. Infer which channel YOU are on
                // by finding the one whose version matches yours; stable wins when the
                // same build is promoted across channels.
                releaseInfo.CurrentVersion = ReleaseInfo.ExtractVersion(Environment.GetEnvironmentVariable("SNAP_VERSION"));
                // An empty release list or an unparsable version makes InferSnapChannel return
                // null, and the channel falls back to "main".
                releaseInfo.CurrentChannel = InferSnapChannel(releaseInfo.Releases, releaseInfo.CurrentVersion) ?? "main";
                log.LogDebug("Current snap version {SnapVersion} and channel {SnapChannel}",
                             releaseInfo.CurrentVersion,
                             releaseInfo.CurrentChannel);
            }

            // Reached when not a Snap, or when SNAP_VERSION was missing or gave no version; the
            // assembly version can itself be null.
            if (string.IsNullOrEmpty(releaseInfo.CurrentVersion))
                releaseInfo.CurrentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();

            releaseInfo.UpdateCurrent();

            // Written from whichever thread ran this call, including the hourly timer's task;
            // UpdateAvailable reads it without locking.
            updateAvailable = releaseInfo.IsRemoteVersionNewer();

            return releaseInfo;
        }

        // Maps the version you are running to the most-stable channel currently
        // carrying a release with that version.
        private static string InferSnapChannel(IList<Release> releases, string currentVersion)
        {
            // Both sides are compared as System.Version after ExtractVersion, so "1.4" and "1.4.0"
            // are different values, because unset parts are -1.
            if (string.IsNullOrEmpty(currentVersion) || !Version.TryParse(currentVersion, out var current))
                return null;

            // Risks are tried from most to least stable, and the first risk with a version match
            // wins. For example, if 1.4.2 is on both latest/edge and latest/stable, the result is
            // latest/stable.
            foreach (var risk in new[] { "stable", "candidate", "beta", "edge" })
            {
                // The channel is matched on its suffix without regard to case, so any track name
                // before the risk is accepted.
                var match = releases.FirstOrDefault(r =>
                    r.Channel.EndsWith(risk, StringComparison.OrdinalIgnoreCase)
                    && Version.TryParse(ReleaseInfo.ExtractVersion(r.Version), out var v)
                    && v == current);

                if (match != null)
                    return match.Channel;
            }

            return null;
        }

        public Task UpgradeToRelease(long? releaseId)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the same release check as the hourly timer, right away.
        /// </summary>
        public Task ForceUpdate()
        {
            return GetReleases();
        }

        public Task<bool> ApplyProposedNetworkSettings()
        {
            return Task.FromResult(false);
        }

        public Task<string> GetDeviceName()
        {
            return Task.FromResult(Environment.MachineName);
        }

        public Task Reboot()
        {
            log.LogWarning("Reboot not supported on Linux");
            return Task.CompletedTask;
        }

        public Task RestartService()
        {
            log.LogWarning("Service restart not supported on Linux");
            return Task.CompletedTask;
        }

        public void SetVncPassword(string password)
        {
        }

        public void SetBlink(bool value)
        {
            log.LogDebug("Set blink = {Value}", value);
        }

        public Task SetHardwareTags(IEnumerable<(string pixelOutputName, string rs485Type, string hardware)> outputs)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Asks findmnt about /dev/{deviceName} and takes the exit code as the answer; the output
        /// is redirected but not read.
        /// </summary>
        public override bool IsMounted(string deviceName)
        {
            // Use findmnt to check if the device is mounted
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/findmnt",
                ArgumentList = { "-rno", "SOURCE,TARGET", $"/dev/{deviceName}" },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            
            proc.WaitForExit();
            
            // findmnt returns exit code 0 if the device is found (mounted), 1 if not found
            return proc.ExitCode == 0;
        }

        /// <summary>
        /// Mounts /dev/{deviceName} read-write at /mnt/storage-{deviceName} with the given
        /// filesystem type. The mount point must already exist for mount to succeed.
        /// </summary>
        public override bool MountDevice(string deviceName, string fileSystem)
        {
            // Mount to a static mount point (this is really rude, but works for Pi!)
            log.LogInformation("Mounting device {DeviceName} with file system {FileSystem}", deviceName, fileSystem);

            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/mount",
                ArgumentList = { "-t", fileSystem, "-o", "rw", $"/dev/{deviceName}", $"/mnt/storage-{deviceName}" },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The output streams are read only after the process exits, and they are logged only
            // when the exit code is non-zero.
            proc.WaitForExit();

            var output = proc.StandardOutput.ReadToEnd();
            var error = proc.StandardError.ReadToEnd();
            if (proc.ExitCode != 0)
            {
                log.LogDebug("Mounting result {ExitCode}   Output {Output}   Error {ErrorText}", proc.ExitCode, output, error);
            }

            return proc.ExitCode == 0;
        }

        /// <summary>
        /// Uses a forced unmount and reports success only when umount exits with code 0.
        /// </summary>
        public override bool UnmountDevice(string mountPoint)
        {
            log.LogInformation("Unmounting device at {MountPoint}", mountPoint);

            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/umount",
                ArgumentList = { "-f", mountPoint },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            proc.WaitForExit();

            var output = proc.StandardOutput.ReadToEnd();
            var error = proc.StandardError.ReadToEnd();
            if (proc.ExitCode != 0)
            {
                log.LogDebug("Unmounting result {ExitCode}   Output {Output}   Error {ErrorText}", proc.ExitCode, output, error);
            }

            return proc.ExitCode == 0;
        }

        /// <summary>
        /// Gets the current device status (memory, storage, network usage, uptime)
        /// </summary>
        public Task<DeviceStatus> GetDeviceStatus()
        {
            // Each helper catches its own errors and returns zeros or null, so one failed source
            // does not stop the status from being built.
            var (memoryUsage, totalMemory) = GetMemoryUsage();
            var (storageUsage, totalStorage) = GetStorageUsage();
            var cpuTemperature = ReadCpuTemperature();
            
            return Task.FromResult(new DeviceStatus
            {
                HostName = Environment.MachineName,
                CpuUsage = GetCpuUsage(),
                MemoryUsageMB = memoryUsage,
                MemoryTotalMB = totalMemory,
                StorageUsageMB = storageUsage,
                StorageTotalMB = totalStorage,
                NetworkSpeedMbit = GetNetworkSpeedMbit(),
                CpuTemperature = cpuTemperature,
                BoardTemperature = ReadBoardTemperature(),
                AppUpTime = appUpTime.Elapsed,
                SystemUpTime = GetSystemUptime()
            });
        }

        /// <summary>
        /// Counts user plus system ticks against user, nice, system and idle from the aggregate cpu
        /// line. Since /proc/stat counters add up from boot, the figure covers the whole uptime.
        /// For example, "cpu 100 0 50 850" gives 150/1000 = 15.0.
        /// </summary>
        private double GetCpuUsage()
        {
            try
            {
                // Read /proc/stat to calculate CPU usage
                // Format: cpu  user nice system idle iowait irq softirq steal guest guest_nice
                var lines = File.ReadAllLines("/proc/stat");
                if (lines.Length == 0)
                {
                    return 0;
                }

                var cpuLine = lines[0]; // First line is aggregate CPU stats
                var parts = cpuLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // Needs the "cpu" label plus at least four counters; shorter lines give 0.
                if (parts.Length < 5)
                {
                    return 0;
                }

                var user = long.Parse(parts[1]);
                var nice = long.Parse(parts[2]);
                var system = long.Parse(parts[3]);
                var idle = long.Parse(parts[4]);

                var total = user + nice + system + idle;
                
                if (total <= 0)
                {
                    return 0;
                }

                var activeTime = user + system;
                var usagePercentage = (activeTime / (double)total) * 100;

                return Math.Round(usagePercentage, 1);
            }
            catch (Exception ex)
            {
                log.LogDebug(ex, "Failed to read CPU usage: {Message}", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Used memory is MemTotal minus MemAvailable, both in kB, converted to MB and rounded. For
        /// example, 8000000 and 6000000 give 1953 used; 7812.5 total rounds to 7812 because
        /// Math.Round rounds halves to even. A missing MemTotal gives (0, 0).
        /// </summary>
        private (int usageMB, int totalMB) GetMemoryUsage()
        {
            try
            {
                // Read /proc/meminfo to get memory information
                var lines = File.ReadAllLines("/proc/meminfo");
                double memTotal = 0;
                double memAvailable = 0;

                foreach (var line in lines)
                {
                    if (line.StartsWith("MemTotal:"))
                    {
                        // Takes the first token after the colon, so "MemTotal:  8000000 kB" gives
                        // "8000000".
                        var value = line.Split(':')[1].Trim().Split(' ')[0];
                        memTotal = double.Parse(value, CultureInfo.InvariantCulture);
                    }
                    else if (line.StartsWith("MemAvailable:"))
                    {
                        var value = line.Split(':')[1].Trim().Split(' ')[0];
                        memAvailable = double.Parse(value, CultureInfo.InvariantCulture);
                    }
                }

                if (memTotal <= 0)
                {
                    return (0, 0);
                }

                // Calculate memory usage in MB
                var totalMB = memTotal / 1024.0; // Convert from KB to MB
                var usageMB = (memTotal - memAvailable) / 1024.0; // Convert from KB to MB

                return ((int)Math.Round(usageMB), (int)Math.Round(totalMB));
            }
            catch (Exception ex)
            {
                if (!memoryStatusFailedLogged)
                {
                    memoryStatusFailedLogged = true;
                    log.LogWarning(ex, "Failed to read memory usage from /proc/meminfo: {Message}", ex.Message);
                }
                return (0, 0);
            }
        }

        /// <summary>
        /// Reads the root filesystem; integer division truncates, so 32000000000 bytes gives 30517
        /// MB, not 30518.
        /// </summary>
        private (int usageMB, int totalMB) GetStorageUsage()
        {
            try
            {
                var drive = new DriveInfo("/");
                var totalSpace = drive.TotalSize;
                var usedSpace = drive.TotalSize - drive.TotalFreeSpace;

                var totalMB = (int)(totalSpace / (1024L * 1024L)); // Convert from bytes to MB
                var usedMB = (int)(usedSpace / (1024L * 1024L)); // Convert from bytes to MB

                return (usedMB, totalMB);
            }
            catch (Exception ex)
            {
                if (!storageStatusFailedLogged)
                {
                    storageStatusFailedLogged = true;
                    log.LogWarning(ex, "Failed to read storage usage for '/': {Message}", ex.Message);
                }
                return (0, 0);
            }
        }

        /// <summary>
        /// Looks only at Ethernet interfaces that are up. It takes the fastest speed the framework
        /// reports, and if every speed is zero or below it falls back to sysfs per interface. It
        /// returns null when there are no such interfaces or no speed is found, and logs that case
        /// once.
        /// </summary>
        private int? GetNetworkSpeedMbit()
        {
            try
            {
                var ethernetNics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    .Where(x => x.OperationalStatus == OperationalStatus.Up)
                    .ToList();

                if (ethernetNics.Count == 0)
                    return null;

                // Prefer the fastest active Ethernet port by advertised link speed.
                var bestNic = ethernetNics
                    .Where(x => x.Speed > 0)
                    .OrderByDescending(x => x.Speed)
                    .FirstOrDefault();

                if (bestNic != null)
                {
                    // The framework reports bits per second, so 1000000000 becomes 1000. Among
                    // equal speeds the first in enumeration order wins, because OrderByDescending
                    // keeps ties in their original order.
                    return (int)Math.Round(bestNic.Speed / 1_000_000.0);
                }

                // Fallback for multi-port NICs where .NET speed is 0 (common with Pi/USB NICs):
                // read explicit link speed from sysfs for each candidate ethernet interface.
                foreach (var nic in ethernetNics)
                {
                    var sysfsSpeed = TryGetNetworkSpeedFromSysFs(nic.Name);
                    if (sysfsSpeed.HasValue && sysfsSpeed.Value > 0)
                    {
                        return sysfsSpeed.Value;
                    }
                }

                // Link-up NIC may not expose speed in this environment (HubNIC/virtual/disconnected, etc.)
                if (!networkSpeedUnavailableLogged)
                {
                    networkSpeedUnavailableLogged = true;
                    log.LogDebug("Ethernet link speed is unavailable. No active Ethernet interface reported a valid speed from .NET or /sys/class/net/<iface>/speed.");
                }
                return null;
            }
            catch (Exception ex)
            {
                if (!networkSpeedUnavailableLogged)
                {
                    networkSpeedUnavailableLogged = true;
                    log.LogDebug(ex, "Failed to read ethernet speed: {Message}", ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// The sysfs speed file is already in Mbit/s, so no conversion is needed; a missing file,
        /// bad text or any read error gives null.
        /// </summary>
        private int? TryGetNetworkSpeedFromSysFs(string interfaceName)
        {
            try
            {
                var speedPath = Path.Combine("/sys/class/net", interfaceName, "speed");
                if (!File.Exists(speedPath))
                {
                    return null;
                }

                var speedText = File.ReadAllText(speedPath).Trim();
                if (!int.TryParse(speedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var speedMbps))
                {
                    return null;
                }

                // Linux uses -1 (unknown) or 0 when no link speed is available.
                return speedMbps > 0 ? speedMbps : null;
            }
            catch
            {
                return null;
            }
        }

        public Task<bool?> GetNtpStatus()
        {
            return Task.FromResult((bool?)null);
        }

        public void UpdateNtpSource(string ntpServer)
        {
        }

        /// <summary>
        /// The fan speed, duty and state slots are all null because there is no fan source on this
        /// platform.
        /// </summary>
        public (int?, int?, bool?) ReadFanData() => (null, null, null);

        public Task<(string, string)> GetChronyStatus() => Task.FromResult<(string, string)>((null, null));

        /// <summary>
        /// Gets the system uptime
        /// </summary>
        private TimeSpan GetSystemUptime()
        {
            try
            {
                // Read /proc/uptime to get system uptime
                // Format: uptime_seconds idle_seconds
                var uptimeContent = File.ReadAllText("/proc/uptime");
                var parts = uptimeContent.Split(' ');
                
                if (parts.Length > 0 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var uptimeSeconds))
                {
                    return TimeSpan.FromSeconds(uptimeSeconds);
                }
                
                
                return TimeSpan.Zero;
            }
            catch (Exception ex)
            {
                log.LogDebug(ex, "Failed to read system uptime: {Message}", ex.Message);
            }
            
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Virtual no-op so a derived class can supply its own behaviour.
        /// </summary>
        public virtual Task Test(bool value)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Virtual no-op; externalDisplay stays null unless an override sets it.
        /// </summary>
        public virtual void SetupExternalDisplay(ExternalDisplays externalDisplayType)
        {
        }
    }
}

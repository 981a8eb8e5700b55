/*
 * Runs the early startup steps and keeps their results in shared static state. Start first takes
 * an exclusive lock file so that only one copy runs, except on Balena. It then fills
 * StartupService.ReleaseData and BalenaInfoEnricherInstance with a shortened hardware id and a
 * version string chosen by deployment type. CheckForConfigFile is a separate synchronous entry
 * that mounts external storage, applies a DHCP override if a text file asks for it, and always
 * unmounts afterwards.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using System.Reflection;
using System.Text;

namespace JalneTec.RalriTia
{
    public static class Startup
    {
        /// <summary>
        /// Held open for the life of the process so the exclusive share stays in force. A non-null
        /// value means the lock is already held, so a second call to EnsureSingleInstance returns
        /// at once.
        /// </summary>
        private static FileStream? singleInstanceLockFile;

        /// <summary>
        /// Win32 message box import, called only after IsWindowsDeployment has confirmed a Windows
        /// deployment.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

        private static bool IsWindowsDeployment()
        {
            // True for both x64 and ARM64 Windows, and false for every other deployment value.
            return PlatformEnvironment.Current.Deployment == DeploymentEnvironment.WindowsX64
                || PlatformEnvironment.Current.Deployment == DeploymentEnvironment.WindowsARM64;
        }

        private static void ShowSingleInstanceErrorOnWindows(string message)
        {
            if (!IsWindowsDeployment())
            {
                return;
            }

            try
            {
                // 0x10 is the MB_ICONERROR flag with the default OK button. The call blocks until
                // the dialog is dismissed, and its return value is discarded.
                _ = MessageBoxW(nint.Zero, message, "DMX Core 100", 0x10);
            }
            catch
            {
                // Ignore dialog failures and continue throwing the original startup error.
            }
        }

        public static void CheckForConfigFile()
        {
            // Lets this synchronous method block on the async BalenaManager network calls through
            // jtf.Run.
            var jtf = new JoinableTaskFactory(new JoinableTaskContext());

            // Disposed when the method exits. The BalenaManager logger comes from this factory.
            using var loggerFactory = LoggerFactory.Create(builder =>
            builder
                .SetMinimumLevel(LogLevel.Debug)
                .AddConsole());

            BalenaManager balenaManager = new BalenaManager(loggerFactory.CreateLogger<BalenaManager>());

            try
            {
                // Must run before the file check because the config path lies on the mounted
                // drive. The finally block unmounts even when mounting or reading throws.
                balenaManager.MountExternalStorage();

                var configFile = "/mnt/storage-sda1/jalnetec.txt";
                if (File.Exists(configFile))
                {
                    // read configFile line by line                    
                    foreach (var line in File.ReadAllLines(configFile))
                    {
                        Console.WriteLine("Config line: " + line);
                        // Only lines that start with "force-dhcp" act, and each matching line
                        // applies DHCP again. All other lines are only echoed.
                        if (line.StartsWith("force-dhcp"))
                        {
                            Console.WriteLine("Forcing DHCP");
                            jtf.Run(async () =>
                            {
                                // The current settings are fetched first, so UseDHCP is the only
                                // field changed in the proposed copy.
                                balenaManager.ProposedNetworkSettings = await balenaManager.GetNetworkSettings();
                                balenaManager.ProposedNetworkSettings.UseDHCP = true;
                                await balenaManager.ApplyProposedNetworkSettings();
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures in mounting, reading or network changes are only printed to the
                // console, so startup goes on.
                Console.WriteLine("Error in CheckForConfigFile: " + e.Message);
            }
            finally
            {
                balenaManager.UnmountDevices();
                balenaManager.Dispose();
            }
        }

        private static void EnsureSingleInstance()
        {
            // Balena deployments skip the lock entirely.
            if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Balena)
            {
                return;
            }

            if (singleInstanceLockFile is not null)
            {
                return;
            }

            // Snap uses the app data folder, other Linux uses "RalriTiaTemp" under the temp path,
            // and every other platform uses "RalriTia" under the temp path.
            var lockFolder = PlatformEnvironment.Current.IsSnap
                ? ApplicationPaths.DataFolder
                : PlatformEnvironment.Current.IsLinux
                    ? Path.Combine(Path.GetTempPath(), "RalriTiaTemp")
                    : Path.Combine(Path.GetTempPath(), "RalriTia");
            Directory.CreateDirectory(lockFolder);

            var lockFile = Path.Combine(lockFolder, "app.instance.lock");
            try
            {
                // FileShare.None makes a second process's open of the same file throw IOException,
                // which is caught below. OpenOrCreate lets a file left over from an earlier run be
                // reused.
                singleInstanceLockFile = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // The stamp is the process id, a space, and the UTC time in round-trip "O" format.
                var processStamp = $"{Environment.ProcessId} {DateTimeOffset.UtcNow:O}";
                var bytes = Encoding.UTF8.GetBytes(processStamp);
                // Truncates first so no bytes from a longer earlier stamp remain after the new
                // one.
                singleInstanceLockFile.SetLength(0);
                singleInstanceLockFile.Write(bytes, 0, bytes.Length);
                singleInstanceLockFile.Flush();
            }
            catch (IOException)
            {
                // Every IOException in the try block is reported as another running instance.
                var message = "Another DMX Core 100 instance is already running on this machine.";
                ShowSingleInstanceErrorOnWindows(message);
                throw new InvalidOperationException(message);
            }
        }

        public static async Task Start()
        {
            // Placed outside the try below, so the InvalidOperationException for a second instance
            // leaves Start before any release data is set.
            EnsureSingleInstance();

            try
            {
                var hardwareResult = ConfigManager.GetHardwareId();
                // Looks up the device id for the manager's current version. If there is no entry,
                // HardwareId is left unset.
                if (hardwareResult.deviceIds.TryGetValue(hardwareResult.deviceIdManager.GetCurrentVersion(), out LicenseDeviceId? licenseDeviceId))
                {
                    string hardwareId = licenseDeviceId.HardwareId;
                    // Only ids longer than 12 characters are used, cut to their first 12. A
                    // 16-character id keeps 12 characters, and an id of exactly 12 is skipped.
                    if (!string.IsNullOrEmpty(hardwareId) && hardwareId.Length > 12)
                    {
                        StartupService.BalenaInfoEnricherInstance.HardwareId = hardwareId[..12];
                    }
                }

                if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Snap)
                {
                    // ReleaseData.Version keeps the raw value, while the enricher gets a
                    // "snap."-prefixed form without doubling the prefix. For example, "1.4"
                    // becomes "snap.1.4" and "snap.1.4" stays as it is.
                    string? snapVersion = Environment.GetEnvironmentVariable("SNAP_VERSION");
                    if (!string.IsNullOrEmpty(snapVersion))
                    {
                        StartupService.ReleaseData.Version = snapVersion;
                        StartupService.ReleaseData.VersionPrefix = "snap.";
                        if (!snapVersion.StartsWith("snap."))
                        {
                            snapVersion = $"snap.{snapVersion}";
                        }

                        StartupService.BalenaInfoEnricherInstance.ReleaseVersion = snapVersion;
                    }
                }
                else
                {
                    string localPrefix = PlatformEnvironment.Current.Deployment == DeploymentEnvironment.MacOS
                        ? "mac"
                        : "local";
                    Version? assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    if (assemblyVersion is not null)
                    {
                        StartupService.ReleaseData.VersionPrefix = localPrefix;
                        StartupService.ReleaseData.Version = assemblyVersion.ToString();
                        StartupService.BalenaInfoEnricherInstance.ReleaseVersion = $"{localPrefix}.{assemblyVersion}";
                    }
                }

                // Balena is not Snap, so this block can replace the assembly version that the else
                // branch above has just set.
                if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Balena)
                {
                    StartupService.BalenaInfoEnricherInstance.BalenaDeviceName = Environment.GetEnvironmentVariable("BALENA_DEVICE_NAME_AT_INIT");
                    string stateFile = "/tmp/_app-state.json";
                    if (File.Exists(stateFile))
                    {
                        var stateJson = await File.ReadAllTextAsync(stateFile);
                        // The null-conditional check below also covers a state file whose JSON
                        // deserializes to null.
                        BalenaLocalAppState state = JsonConvert.DeserializeObject<BalenaLocalAppState>(stateJson)!;

                        if (!String.IsNullOrEmpty(state?.Commit))
                        {
                            var releaseInfoFolder = Path.Combine(ConfigManager.DataFolder, "_release-info");
                            Directory.CreateDirectory(releaseInfoFolder);
                            // Release info is cached as one file per commit, so later starts read
                            // it from disk instead of asking Balena.
                            string releaseInfoFile = Path.Combine(releaseInfoFolder, state.Commit + ".json");
                            if (File.Exists(releaseInfoFile))
                            {
                                var releaseInfoJson = await File.ReadAllTextAsync(releaseInfoFile);
                                Release release = JsonConvert.DeserializeObject<Release>(releaseInfoJson)!;
                                // A cached file with an empty Version leaves the earlier version
                                // in place, and it is not fetched again.
                                if (!String.IsNullOrEmpty(release.Version))
                                {
                                    StartupService.ReleaseData.VersionPrefix = "balena.";
                                    StartupService.ReleaseData.Version = release.Version;
                                    StartupService.ReleaseData.Date = release.ReleaseDate;
                                    StartupService.BalenaInfoEnricherInstance.ReleaseVersion = "balena." + release.Version;
                                    Console.WriteLine("Release version from saved release info: " + release.Version);
                                    StartupService.SavedRelease = release;
                                }
                            }
                            else
                            {
                                Console.WriteLine("Request release info from Balena for commit id " + state.Commit);
                                // A successful result is written to the cache before the fields
                                // are set. A null result caches nothing, so the next start asks
                                // again.
                                Release? releaseInfo = await BalenaManager.GetReleaseInfo(state.Commit);
                                if (releaseInfo is not null)
                                {
                                    await File.WriteAllTextAsync(releaseInfoFile, JsonConvert.SerializeObject(releaseInfo));
                                    StartupService.ReleaseData.VersionPrefix = "balena.";
                                    StartupService.ReleaseData.Version = releaseInfo.Version;
                                    StartupService.ReleaseData.Date = releaseInfo.ReleaseDate;
                                    StartupService.BalenaInfoEnricherInstance.ReleaseVersion = "balena." + releaseInfo.Version;
                                    Console.WriteLine("Release version from downloaded release info: " + releaseInfo.Version);
                                    StartupService.SavedRelease = releaseInfo;
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine($"No app state file found: {stateFile}");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure here is printed and swallowed. Fields set before the failure keep
                // their values.
                Console.WriteLine(e.ToString());
            }
        }

    }
}

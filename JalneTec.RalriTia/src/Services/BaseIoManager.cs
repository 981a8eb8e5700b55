/*
 * Base for platform I/O services: on ARM deployments it mounts devices listed in a temp devices
 * folder and unmounts /mnt/storage-* folders, using the abstract mount hooks that subclasses
 * supply. It also keeps a reference count of tokens that hold off display sleep, mirroring it into
 * a protected flag and calling UserActivity after each change. Separately, it sets the system
 * clock through the shell date command and opens URLs in a browser.
 */
using JalneTec.RalriTia.Common;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace JalneTec.RalriTia.Services;

public abstract class BaseIoManager
{
    #region Variables
    protected readonly ILogger log;
    /// <summary>
    /// Number of outstanding sleep-disable tokens, changed only with Interlocked operations.
    /// </summary>
    private int disableDisplaySleepCounter = 0;
    /// <summary>
    /// True while at least one token is outstanding; written only under disableDisplaySleepLock.
    /// </summary>
    protected bool disableDisplaySleep = false;
    private readonly object disableDisplaySleepLock = new();
    #endregion

    #region Constructors, Destructors and Clear

    public BaseIoManager(ILogger logger)
    {
        log = logger;
    }

    #endregion

    #region Abstract Methods
    public abstract bool IsMounted(string deviceName);
    public abstract bool MountDevice(string deviceName, string fileSystem);
    public abstract bool UnmountDevice(string mountPoint);
    public abstract void UserActivity();
    #endregion
    public void UnmountDevices()
    {
        if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Arm)
        {
            if (Path.Exists(@"/mnt"))
            {
                // Each matching folder is unmounted on its own, so an exception from one is logged
                // and the loop goes on to the rest.
                var dirs = Directory.GetDirectories(@"/mnt", "storage-*");
                foreach (var d in dirs)
                {
                    try
                    {
                        this.UnmountDevice(d);
                    }
                    catch (Exception ex)
                    {
                        this.log.LogError(ex, "Failed to unmount device {Device}: {Message}", Path.GetFileName(d), ex.Message);
                    }
                }
            }
        }
    }

    public void MountExternalStorage()
    {
        if (PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Arm)
        {
            // The try wraps the whole loop, so one failure stops every later device in this pass.
            try
            {
                if (Directory.Exists(@"/tmp/RalriTiaTemp/devices"))
                {
                    // Each file name is a device id and its trimmed text is the file system type;
                    // for example, a file sda1 holding "vfat" becomes MountDevice("sda1", "vfat")
                    // unless IsMounted reports it already mounted. The file named w1 and any
                    // content containing a slash are skipped.
                    var deviceFiles = Directory.GetFiles(@"/tmp/RalriTiaTemp/devices");
                    foreach (var deviceFile in deviceFiles)
                    {
                        if (Path.GetFileName(deviceFile) != "w1")
                        {
                            var deviceFsInfo = File.ReadAllText(deviceFile).Trim();
                            if (!deviceFsInfo.Contains("/"))
                            {
                                var deviceId = Path.GetFileName(deviceFile);
                                log.LogDebug("Device {DeviceId} is detected with file system {FileSystem}", deviceId, deviceFsInfo);
                                if (!this.IsMounted(deviceId))
                                {
                                    MountDevice(deviceId, deviceFsInfo);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Failed to mount devices: {Message}", ex.Message);
            }
        }
    }

    #region Display Control
    public IDisposable GetDisableDisplaySleepToken()
    {
        // Only the release that brings the count to zero recomputes the flag. Two tokens raise the
        // count to 1 then 2; disposing one leaves 1 and changes nothing, and disposing the other
        // reaches 0, clears the flag and calls UserActivity.
        ActionOnDispose token = new ActionOnDispose(() =>
        {
            int count = System.Threading.Interlocked.Decrement(ref disableDisplaySleepCounter);
            log.LogDebug("Dec Disable Display Sleep counter = {DisableDisplaySleepCounter}", count);
            if (count == 0)
            {
                // Read under the lock, so an acquire that came in meanwhile keeps the flag set.
                lock (disableDisplaySleepLock) disableDisplaySleep = disableDisplaySleepCounter != 0;
                UserActivity();
            }
        });
        // The count is raised before the token is returned, so every returned token matches one
        // increment its release action undoes.
        var newCount = System.Threading.Interlocked.Increment(ref disableDisplaySleepCounter);
        // The flag is set on every acquire, not just the first.
        lock (disableDisplaySleepLock) disableDisplaySleep = true;
        log.LogDebug("Inc Disable Display Sleep counter = {DisableDisplaySleepCounter}", newCount);
        UserActivity();
        return token;
    }

    #endregion

    public void SetSystemDateTime(DateTime newDateTime)
    {
        try
        {
            // Format: MMddHHmmyyyy (month, day, hour, minute, year)
            var dateString = newDateTime.ToString("MMddHHmmyyyy");

            // Use the date command with specific date/time
            var command = $"date {dateString}";

            // The date string is passed to date through sh -c.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/sh",
                Arguments = $"-c \"{command}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            // The process is awaited before its output streams are read; a nonzero exit code
            // becomes an exception that the catch below logs, so callers never see a failure.
            proc.WaitForExit();
            var output = proc.StandardOutput.ReadToEnd();
            var error = proc.StandardError.ReadToEnd();

            if (proc.ExitCode != 0)
            {
                throw new Exception($"Failed to set date: {error}");
            }

            log.LogInformation("Date set successfully: {Result}", output);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Failed to set date/time: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// The ARM check sits outside the try, so that exception reaches the caller; every failure
    /// inside the try, including the unsupported-OS throw, goes to the fallback, whose own errors
    /// are swallowed.
    /// </summary>
    public static void OpenBrowser(string url)
    {
        if(PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Arm)
        {
            throw new PlatformNotSupportedException();
        }
        try
        {
            // Special case for Windows
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // UseShellExecute lets Windows hand the URL to its registered default handler
                // instead of treating it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }
        catch
        {
            // Fallback: try to open it with the old method
            try
            {
                Process.Start(url);
            }
            catch { }
        }
    }

}

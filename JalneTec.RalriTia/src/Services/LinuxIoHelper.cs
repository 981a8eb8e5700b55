using System.Diagnostics;
using System.Globalization;
using JalneTec.RalriTia.BusinessObject;
using Microsoft.Extensions.Logging;
using UnitsNet;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Reads of /sys and /proc, and checks of the system, for LinuxIoManager
/// </summary>
public static class LinuxIoHelper
{
    /// <summary>
    /// USB serial devices (ttyUSB*, ttyACM*): the USB device folder in /sys (with manufacturer and product) and the
    /// device path in /dev
    /// </summary>
    public static IEnumerable<(string parent, string device)> GetUsbTtyDevices(ILogger log)
    {
        var result = new List<(string parent, string device)>();
        if (!Directory.Exists("/sys/class/tty"))
        {
            return result;
        }

        foreach (var tty in Directory.GetDirectories("/sys/class/tty"))
        {
            string name = Path.GetFileName(tty);
            if (!name.StartsWith("ttyUSB") && !name.StartsWith("ttyACM"))
            {
                continue;
            }

            // The interface the tty hangs from sits below the USB device, which holds idVendor
            var folder = new DirectoryInfo(tty).ResolveLinkTarget(true) as DirectoryInfo ?? new DirectoryInfo(tty);
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "idVendor")))
            {
                folder = folder.Parent;
            }

            if (folder == null)
            {
                log.LogDebug("No USB device found for {Tty}", name);
                continue;
            }
            result.Add((folder.FullName, "/dev/" + name));
        }
        return result;
    }

    /// <summary>
    /// A value file of a /sys device folder, trimmed; empty when missing
    /// </summary>
    public static string ReadDeviceInfo(string parent, string name)
    {
        string file = Path.Combine(parent, name);
        return File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
    }

    /// <summary>
    /// The CPU's thermal zone (else the first one) in /sys/class/thermal; null when there is none
    /// </summary>
    public static Temperature? ReadCpuTemperature(ILogger log)
    {
        try
        {
            var zones = Directory.Exists("/sys/class/thermal") ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*").Order().ToList() : new List<string>();
            string? zone = zones.FirstOrDefault(x => ReadDeviceInfo(x, "type") is var type && (type.Contains("cpu") || type == "x86_pkg_temp"))
                ?? zones.FirstOrDefault();
            if (zone == null)
            {
                return null;
            }
            // millidegrees Celsius
            return Temperature.FromDegreesCelsius(int.Parse(ReadDeviceInfo(zone, "temp"), CultureInfo.InvariantCulture) / 1000.0);
        }
        catch (Exception ex)
        {
            log.LogDebug(ex, "Failed to read CPU temperature: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// sACN joins a multicast group per universe: the kernel must allow as many memberships as universes
    /// </summary>
    public static void CheckNetworkConfig(IList<ConfigIssue> issues)
    {
        const int needed = StorageManager.MaxUniverseCount;
        issues.Add(ConfigIssue.RunCheckAsync(
            code: "IGMP_MAX_MEMBERSHIPS",
            title: "IGMP max memberships",
            error: $"net.ipv4.igmp_max_memberships is below {needed}, which limits the sACN universes that can be received.",
            severity: IssueSeverities.Warning,
            checkAction: () => Task.FromResult(int.Parse(File.ReadAllText("/proc/sys/net/ipv4/igmp_max_memberships").Trim(), CultureInfo.InvariantCulture) >= needed)
        ).Result);
    }

    public static async Task<bool> CheckDialoutGroupMembership(ILogger log)
    {
        var (exitCode, output) = await RunAsync("id", "-Gn");
        log.LogDebug("Groups: {Groups}", output);
        return exitCode == 0 && output.Split(' ', StringSplitOptions.TrimEntries).Contains("dialout");
    }

    /// <summary>
    /// snapctl is-connected exits with 0 when the plug is connected
    /// </summary>
    public static async Task<bool> CheckSnapInterfaceConnected(string plug, ILogger log)
    {
        var (exitCode, output) = await RunAsync("snapctl", "is-connected", plug);
        log.LogDebug("Snap interface {Plug}: {ExitCode} {Output}", plug, exitCode, output);
        return exitCode == 0;
    }

    private static async Task<(int exitCode, string output)> RunAsync(string fileName, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        })!;
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output.Trim());
    }
}

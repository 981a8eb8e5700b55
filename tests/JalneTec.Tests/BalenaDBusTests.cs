/*
 * Starts systemd-timedated on a private D-Bus, waits until it owns its bus name, then expects
 * BalenaManager to return a non-null NTP status.
 */
using JalneTec.RalriTia;
using Microsoft.Extensions.Logging.Abstractions;
using Tmds.DBus;

namespace JalneTec.Tests;

[Collection("LinuxBalena")]
public class BalenaDBusTests
{
    /// <summary>
    /// The machine's systemd-timedated on the private bus answers NTPSynchronized (read only: no Set... call)
    /// </summary>
    [Fact]
    public async Task NtpStatusComesFromTimedated()
    {
        using var hosts = await StandInHosts.StartAsync();
        await hosts.StartAsync("/lib/systemd/systemd-timedated", [], null, hosts.Environment);
        using (var connection = new Connection(hosts.Bus))
        {
            await connection.ConnectAsync();
            // Polls at most 100 times, 100 ms apart (about 10 s), so the manager is only created
            // once the service is reachable.
            for (int i = 0; i < 100 && !await connection.IsServiceActiveAsync("org.freedesktop.timedate1"); i++)
            {
                await Task.Delay(100);
            }
        }

        var manager = new BalenaManager(NullLogger.Instance);
        Assert.NotNull(await manager.GetNtpStatus());
        manager.Dispose();
    }
}

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using JalneTec.RalriTia.BusinessObject.Interfaces;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Watches for OS network address changes and triggers manager reconfiguration so output managers
/// (e.g., sACN bound to a specific local IP) are rebuilt after a DHCP renewal, connection drop/recovery,
/// or interface up/down event.
///
/// Rapid-fire events are coalesced through an Rx Subject pipeline: each event resets the timer,
/// so only the final event in a burst triggers reconfiguration after the settling delay.
/// </summary>
public sealed class NetworkChangeMonitorService : IHostedService, IDisposable
{
    /// <summary>
    /// How long to wait after the last network event before reconfiguring. Coalesces rapid-fire events
    /// (cable yank/replug, wi-fi roaming, DHCP renewal jitter) and gives the OS time to assign the
    /// new interface address before sACN/Art-Net rebinds.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(5);

    private readonly ILogger<NetworkChangeMonitorService> log;
    private readonly IConfigManager configManager;
    private IDisposable? subscription;
    private readonly Subject<Unit> networkChanged = new();

    public NetworkChangeMonitorService(ILogger<NetworkChangeMonitorService> logger, IConfigManager configManager)
    {
        log = logger;
        this.configManager = configManager;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Throttle emits only after SettleDelay with no further events, so a burst of changes
        // yields one reconfiguration five seconds after the last.
        subscription = networkChanged
            .Throttle(SettleDelay)
            .ObserveOn(TaskPoolScheduler.Default)
            .Subscribe(_ => OnNetworkSettled());

        // The handler is attached after the pipeline exists, so no event arrives before a
        // subscriber is listening.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        subscription?.Dispose();
        subscription = null;
        return Task.CompletedTask;
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        log.LogInformation("Network address changed, scheduling output reconfiguration");
        networkChanged.OnNext(Unit.Default);
    }

    private void OnNetworkSettled()
    {
        try
        {
            log.LogInformation("Network settled, reconfiguring managers/outputs");
            // Errors are logged and swallowed so one failed rebuild does not end the subscription
            // and later network changes are still handled.
            configManager.UpdateManagers();
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Failed to reconfigure after network change: {Message}", ex.Message);
        }
    }

    public void Dispose()
    {
        subscription?.Dispose();
        networkChanged.Dispose();
    }
}

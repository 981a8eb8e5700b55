/*
 * Relays the metronome's beat stream to web clients. StartAsync subscribes to the beats, drops
 * every beat but the first of each bar, and hands each remaining beat to BroadcastBeat.
 * BroadcastBeat sends a MetronomeBeat message to the SignalR group. The observer does not await
 * the send, so beat delivery never waits on the network, and send failures are only logged.
 * StopAsync disposes the subscription, after which no more beats are forwarded.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using JalneTec.RalriTia.Interfaces;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Forwards beat-1 events from <see cref="IMetronomeManager"/> to all SignalR clients
/// subscribed to the <c>metronome</c> group, enabling lightweight web-UI flash indicators
/// without any polling.
/// </summary>
public class MetronomeBroadcaster : IHostedService
{
    /// <summary>
    /// Only clients that have been added to this group by name receive the beats.
    /// </summary>
    private const string MetronomeGroup = "metronome";

    private readonly ILogger log;
    private readonly IMetronomeManager metronomeManager;
    private readonly IHubContext<ConnectionHub> hubContext;
    private IDisposable? subscription;

    public MetronomeBroadcaster(
        ILogger<MetronomeBroadcaster> logger,
        IMetronomeManager metronomeManager,
        IHubContext<ConnectionHub> hubContext)
    {
        log = logger;
        this.metronomeManager = metronomeManager;
        this.hubContext = hubContext;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        subscription = metronomeManager.Beats.Subscribe(beat =>
        {
            if (beat.BeatNumber != 1) return; // only send beat-1 to limit traffic
            // Discarded rather than awaited so the beat stream is not held up; BroadcastBeat
            // catches its own exceptions, so the discarded task does not fault.
            _ = BroadcastBeat(beat);
        });

        log.LogInformation("MetronomeBroadcaster started — forwarding beats to SignalR group '{Group}'", MetronomeGroup);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        subscription?.Dispose();
        subscription = null;
        return Task.CompletedTask;
    }

    private async Task BroadcastBeat(BusinessObject.BeatEvent beat)
    {
        try
        {
            await hubContext.Clients.Group(MetronomeGroup)
                .SendAsync("MetronomeBeat", new
                {
                    beatNumber = beat.BeatNumber,
                    bpm = beat.Bpm,
                    timestampMs = beat.Timestamp.ToUnixTimeMilliseconds()
                });
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Failed to broadcast metronome beat");
        }
    }
}

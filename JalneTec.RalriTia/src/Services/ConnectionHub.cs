using Microsoft.AspNetCore.SignalR;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The SignalR hub the web clients connect to; the server pushes status through it
/// </summary>
public class ConnectionHub : Hub
{
    /// <summary>
    /// The caller receives MetronomeBeat from then on
    /// </summary>
    public Task JoinMetronome() => Groups.AddToGroupAsync(Context.ConnectionId, "metronome");
}

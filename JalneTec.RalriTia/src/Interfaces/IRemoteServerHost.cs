/*
 * Declares a server host that starts, reports whether it runs, and sends current state to
 * connected clients.
 */
namespace JalneTec.RalriTia.Interfaces;

public interface IRemoteServerHost
{
    System.Threading.Tasks.Task<bool> StartServer();
    bool IsServerRunning { get; }
    System.Threading.Tasks.Task SendCurrentStateToConnectedClients();
}

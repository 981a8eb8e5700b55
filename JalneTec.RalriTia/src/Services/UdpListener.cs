/*
 * Binds a UdpClient on all interfaces in Start and runs a receive loop. The loop passes each
 * datagram's bytes to ProcessReceivedData one at a time, in arrival order. Dispose closes the
 * client, and that is what ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// UDP input triggers on one port; each datagram is matched against the payloads.
/// </summary>
internal class UdpListener : PayloadTriggerListener
{
    private readonly int port;
    private UdpClient? udpClient;

    public UdpListener(ILogger logger, int port) : base(logger)
    {
        this.port = port;
    }

    /// <summary>
    /// False when the port can't be bound.
    /// </summary>
    public bool Start()
    {
        try
        {
            udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        }
        catch (SocketException ex)
        {
            log.LogWarning(ex, "Unable to bind UDP port {Port}: {Message}", port, ex.Message);
            return false;
        }

        _ = Task.Run(() => Receive(udpClient));
        return true;
    }

    private async Task Receive(UdpClient client)
    {
        while (true)
        {
            try
            {
                // Each datagram arrives whole in its own array; the next one is received only
                // after this one is processed.
                var result = await client.ReceiveAsync();
                await ProcessReceivedData(result.Buffer);
            }
            catch (ObjectDisposedException)
            {
                // Raised once Dispose has closed the client.
                return;
            }
            catch (SocketException ex)
            {
                // A null Client is taken as disposed; any other socket error is logged and
                // receiving continues.
                if (client.Client == null)
                    return;
                log.LogDebug(ex, "UDP receive on port {Port} failed: {Message}", port, ex.Message);
            }
        }
    }

    public override void Dispose()
    {
        udpClient?.Dispose();
    }
}

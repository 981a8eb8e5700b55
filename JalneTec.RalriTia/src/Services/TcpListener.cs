/*
 * Binds a listener on all interfaces, then an accept loop hands each client to its own receive
 * task. Each receive task reads chunks of up to 4096 bytes and passes each to ProcessReceivedData
 * until the client closes. Nothing listens until Start is called. Dispose cancels the shared token
 * and stops the listener, which ends the accept loop and every receive loop.
 */
using System.Net;
using System.Net.Sockets;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// TCP input triggers on one port: accepts any number of clients and matches what each sends
/// against the payloads.
/// </summary>
internal class TcpListener : PayloadTriggerListener
{
    private readonly int port;
    private readonly Action<byte[]>? payloadDebugLogger;
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Fully qualified because this class's own name hides the framework type.
    /// </summary>
    private System.Net.Sockets.TcpListener? listener;

    public TcpListener(ILogger logger, int port, Action<byte[]>? payloadDebugLogger) : base(logger)
    {
        this.port = port;
        this.payloadDebugLogger = payloadDebugLogger;
    }

    /// <summary>
    /// False when the port can't be bound.
    /// </summary>
    public bool Start()
    {
        try
        {
            listener = new System.Net.Sockets.TcpListener(IPAddress.Any, port);
            listener.Start();
        }
        catch (SocketException ex)
        {
            log.LogWarning(ex, "Unable to bind TCP port {Port}: {Message}", port, ex.Message);
            return false;
        }

        // The port is already bound here, so Start's result is known before accepting begins.
        _ = Task.Run(() => Accept(listener));
        return true;
    }

    private async Task Accept(System.Net.Sockets.TcpListener tcpListener)
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                var client = await tcpListener.AcceptTcpClientAsync(cts.Token);
                // Not awaited, so a slow client doesn't hold up accepting others.
                _ = Task.Run(() => Receive(client));
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Errors caused by Dispose end the loop; other errors are logged and accepting
                // continues.
                if (cts.IsCancellationRequested)
                    return;
                log.LogDebug(ex, "TCP accept on port {Port} failed: {Message}", port, ex.Message);
            }
        }
    }

    private async Task Receive(TcpClient client)
    {
        // The client is closed however the read loop ends: the peer closes, the token is cancelled
        // or an I/O error occurs, and the last two are swallowed.
        using (client)
        {
            var stream = client.GetStream();
            var buffer = new byte[4096];
            try
            {
                int length;
                while ((length = await stream.ReadAsync(buffer, cts.Token)) > 0)
                {
                    // Copied, because the next read reuses buffer.
                    var data = buffer[..length];
                    payloadDebugLogger?.Invoke(data);
                    await ProcessReceivedData(data);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
            }
        }
    }

    public override void Dispose()
    {
        cts.Cancel();
        listener?.Stop();
    }
}

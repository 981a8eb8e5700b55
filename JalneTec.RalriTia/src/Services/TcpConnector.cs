/*
 * Runs a background loop from construction on. The loop connects to the address, reads chunks of
 * up to 4096 bytes and hands each chunk to ProcessReceivedData. After a failure or a closed
 * connection it waits reconnectInterval and starts over. The open stream is kept in a volatile
 * field, so SendData, called from other threads, writes to it directly while connected. Dispose
 * only cancels the token, which ends the loop during its connect, read or wait.
 */
using System.Net.Sockets;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// A TCP client to one address and port, kept connected (reconnecting after the interval when it
/// can't connect or the peer closes); what the peer sends is matched against the payloads, and
/// SendData writes to the open connection.
/// </summary>
internal class TcpConnector : PayloadTriggerListener
{
    private readonly string address;
    private readonly int port;
    private readonly TimeSpan reconnectInterval;
    private readonly Action<byte[]>? payloadDebugLogger;
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Null whenever no connection is open; the loop clears it in its finally.
    /// </summary>
    private volatile NetworkStream? stream;

    public TcpConnector(ILogger logger, string address, int port, int reconnectIntervalSeconds, Action<byte[]>? payloadDebugLogger) : base(logger)
    {
        this.address = address;
        this.port = port;
        reconnectInterval = TimeSpan.FromSeconds(reconnectIntervalSeconds);
        this.payloadDebugLogger = payloadDebugLogger;
        // Connecting starts in the constructor, so SendData may be called before the first
        // connection exists.
        _ = Task.Run(Run);
    }

    private async Task Run()
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                // Disposed at the end of each attempt, closing the socket before the next one.
                using var client = new TcpClient();
                await client.ConnectAsync(address, port, cts.Token);
                log.LogDebug("Connected to {Address}:{Port}", address, port);
                stream = client.GetStream();
                var buffer = new byte[4096];
                int length;
                // A read of 0 means the peer closed; the loop then falls through to the reconnect
                // wait.
                while ((length = await stream.ReadAsync(buffer, cts.Token)) > 0)
                {
                    // Copied, because the next read overwrites buffer.
                    var data = buffer[..length];
                    payloadDebugLogger?.Invoke(data);
                    await ProcessReceivedData(data);
                }
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                log.LogDebug("Connection to {Address}:{Port} failed: {Message}", address, port, ex.Message);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                // Cleared before the wait, so SendData reports "not connected" instead of writing
                // to a closed stream.
                stream = null;
            }

            try
            {
                await Task.Delay(reconnectInterval, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Dropped when not connected.
    /// </summary>
    public void SendData(byte[] data)
    {
        // Read once into a local, so the value can't become null between the check and the Write.
        var current = stream;
        if (current == null)
        {
            log.LogDebug("Not connected to {Address}:{Port}, data not sent", address, port);
            return;
        }

        try
        {
            // Synchronous write on the caller's thread.
            current.Write(data);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            log.LogDebug("Send to {Address}:{Port} failed: {Message}", address, port, ex.Message);
        }
    }

    public override void Dispose()
    {
        cts.Cancel();
    }
}

// Replacement for LucHeart.CoreOSC (not served here): sends and receives OSC messages on one UDP socket.
using System.Net;
using System.Net.Sockets;

namespace LucHeart.CoreOSC;

public class OscDuplex : IDisposable
{
    private readonly UdpClient UdpClient;

    // Replies go to the end point each send names, so the remote one is not kept
    public OscDuplex(IPEndPoint local, IPEndPoint remote)
    {
        UdpClient = new UdpClient(local);
    }

    public async Task SendAsync(IPEndPoint endPoint, OscMessage message)
    {
        var bytes = message.GetBytes();
        await UdpClient.SendAsync(bytes, bytes.Length, endPoint);
    }

    public async Task<(OscMessage Message, IPEndPoint EndPoint)> ReceiveMessageExAsync()
    {
        var result = await UdpClient.ReceiveAsync();
        return (OscMessage.Parse(result.Buffer), result.RemoteEndPoint);
    }

    public void Dispose() => UdpClient.Dispose();
}

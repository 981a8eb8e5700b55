using System.Net;
using System.Net.Sockets;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Sends single UDP datagrams for the output events.
/// </summary>
public class UdpSender
{
    public void SendPacket(IPAddress address, int port, byte[] data)
    {
        using var client = new UdpClient(address.AddressFamily);
        client.Send(data, data.Length, new IPEndPoint(address, port));
    }
}

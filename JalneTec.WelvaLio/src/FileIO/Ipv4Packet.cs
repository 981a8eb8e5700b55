using System.Net;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.FileIO;

/// <summary>
/// Ethernet and IPv4 header fields of a captured frame.
/// </summary>
public class Ipv4Packet
{
    public byte[] DestinationMac { get; set; } = new byte[6];

    public byte[] SourceMac { get; set; } = new byte[6];

    public byte TimeToLive { get; set; } = 64;

    public IPAddress SourceAddress { get; set; } = IPAddress.Any;

    public IPAddress DestinationAddress { get; set; } = IPAddress.Any;

    /// <summary>
    /// 224-239.x is multicast; a last byte of 255 (like 2.255.255.255) is broadcast.
    /// </summary>
    public IPAddressType DestinationAddressType
    {
        get
        {
            var bytes = DestinationAddress.GetAddressBytes();
            if (bytes[0] >= 224 && bytes[0] <= 239)
                return IPAddressType.Multicast;
            return bytes[^1] == 255 ? IPAddressType.Broadcast : IPAddressType.Unicast;
        }
    }
}

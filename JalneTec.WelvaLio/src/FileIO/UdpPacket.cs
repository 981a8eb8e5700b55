/*
 * Builds and parses the 42-byte Ethernet, IPv4 and UDP header that comes before each captured
 * payload. The MAC addresses, IP addresses and TTL are kept in the Ipv4Packet base. WritePacket
 * fills a fresh header, computes the IPv4 header checksum, then writes the header and the payload
 * to the stream. CreateFromStream reads the three headers back, rejects anything that is not
 * IPv4/UDP and leaves the stream at the payload.
 */
using System.Buffers.Binary;
using System.Net;

namespace JalneTec.WelvaLio.FileIO;

/// <summary>
/// An Ethernet/IPv4/UDP frame header as captured in a pcap file.
/// </summary>
public class UdpPacket(int payloadLength) : Ipv4Packet
{
    private const int EthernetLength = 14;
    private const int IpLength = 20;
    private const int UdpLength = 8;

    public ushort SourcePort { get; set; }

    public ushort DestinationPort { get; set; }

    /// <summary>
    /// Header bytes plus the payload length given to the constructor, e.g. 14 + 20 + 8 + 512 = 554.
    /// </summary>
    public int PacketLength => EthernetLength + IpLength + UdpLength + payloadLength;

    public void WritePacket(Stream stream, ReadOnlySpan<byte> payload)
    {
        // The array is fresh, so every field not set below stays zero, including the checksum
        // bytes that are summed later and the UDP checksum; byte 13 completes EtherType 0x0800.
        var header = new byte[EthernetLength + IpLength + UdpLength];
        DestinationMac.CopyTo(header, 0);
        SourceMac.CopyTo(header, 6);
        header[12] = 0x08; // IPv4
        var ip = header.AsSpan(EthernetLength, IpLength);
        // Version 4 with a header length of five 32-bit words, which matches IpLength.
        ip[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(ip[2..], (ushort)(IpLength + UdpLength + payload.Length));
        ip[8] = TimeToLive;
        ip[9] = 17; // UDP
        SourceAddress.GetAddressBytes().CopyTo(ip[12..]);
        DestinationAddress.GetAddressBytes().CopyTo(ip[16..]);
        // Ones'-complement sum over the ten 16-bit header words; carries above 16 bits are folded
        // back before complementing, e.g. 0x2ABCD folds to 0xABCF.
        var sum = 0;
        for (var i = 0; i < IpLength; i += 2)
            sum += (ip[i] << 8) | ip[i + 1];
        sum = (sum & 0xFFFF) + (sum >> 16);
        BinaryPrimitives.WriteUInt16BigEndian(ip[10..], (ushort)~(sum + (sum >> 16)));
        var udp = header.AsSpan(EthernetLength + IpLength);
        BinaryPrimitives.WriteUInt16BigEndian(udp, SourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(udp[2..], DestinationPort);
        BinaryPrimitives.WriteUInt16BigEndian(udp[4..], (ushort)(UdpLength + payload.Length));
        stream.Write(header);
        stream.Write(payload);
    }

    /// <summary>
    /// Reads the headers and leaves the stream at the UDP payload; null when the frame is not
    /// IPv4/UDP.
    /// </summary>
    public static UdpPacket? CreateFromStream(Stream stream)
    {
        var ethernet = new byte[EthernetLength];
        // A short read is treated like a non-IPv4 frame and yields null.
        if (stream.Read(ethernet) < EthernetLength || ethernet[12] != 0x08 || ethernet[13] != 0x00)
            return null;
        var ip = new byte[IpLength];
        if (stream.Read(ip) < IpLength || ip[0] >> 4 != 4 || ip[9] != 17)
            return null;
        // Skips IPv4 options: a header-length nibble of 6 gives 24 - 20 = 4 bytes to skip; the
        // stream must be seekable.
        stream.Seek(((ip[0] & 0x0F) * 4) - IpLength, SeekOrigin.Current);
        var udp = new byte[UdpLength];
        if (stream.Read(udp) < UdpLength)
            return null;
        // The payload length is the UDP length field minus its own 8 header bytes, e.g. 520 gives
        // 512.
        return new UdpPacket(BinaryPrimitives.ReadUInt16BigEndian(udp.AsSpan(4)) - UdpLength)
        {
            DestinationMac = ethernet[..6],
            SourceMac = ethernet[6..12],
            TimeToLive = ip[8],
            SourceAddress = new IPAddress(ip[12..16]),
            DestinationAddress = new IPAddress(ip[16..20]),
            SourcePort = BinaryPrimitives.ReadUInt16BigEndian(udp),
            DestinationPort = BinaryPrimitives.ReadUInt16BigEndian(udp.AsSpan(2)),
        };
    }
}

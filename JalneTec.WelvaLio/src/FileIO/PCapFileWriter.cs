/*
 * Writes UDP payloads into a new classic pcap file, deleting any file already at that path. Each
 * payload is wrapped in a UDP packet with a fixed source address, a zeroed source MAC and a source
 * port equal to the destination port. The packet is stored under the caller's timestamp, given
 * either in milliseconds or as seconds plus microseconds.
 */
using JalneTec.WelvaLio.Contract;
using Haukcode.ArtNet.Packets;
using Haukcode.PcapngUtils.Common;
using Haukcode.PcapngUtils.Pcap;
using System.Net;
using System.Net.Sockets;

namespace JalneTec.WelvaLio.FileIO;

public class PCapFileWriter : IDisposable
{
    protected IWriter writer;

    public PCapFileWriter(string fileName)
    {
        if (File.Exists(fileName))
        {
            File.Delete(fileName);
        }
        writer = new PcapWriter(fileName, false, false);
    }

    public void Dispose()
    {
        // The writer is closed before it is disposed.
        writer.Close();
        writer.Dispose();
    }

    public void WritePacket(byte[] destinationMac, System.Net.IPEndPoint destinationEP, ReadOnlySpan<byte> payload, Milliseconds timestampMS)
    {
        // Splits milliseconds into whole seconds and leftover microseconds. For 1234.5678 ms this
        // gives 1 s, and 1234567.8 − 1000000 cast to uint gives 234567 µs.
        uint seconds = (uint)(Math.Floor((timestampMS.InternalValue / 1000)));
        uint microSeconds = (uint)(Math.Round((timestampMS.InternalValue * 1000), 3) - (seconds * 1000000));

        WritePacket(destinationMac, destinationEP, payload, seconds, microSeconds);
    }

    public void WritePacket(byte[] destinationMac, System.Net.IPEndPoint destinationEP, ReadOnlySpan<byte> payload, uint seconds, uint microSeconds)
    {
        var packet = new UdpPacket(payload.Length)
        {
            DestinationMac = destinationMac,
            SourceMac = new byte[6],
            TimeToLive = 60,
            SourceAddress = IPAddress.Parse("1.2.3.4"),
            DestinationAddress = destinationEP.Address,
            SourcePort = (ushort)destinationEP.Port,
            DestinationPort = (ushort)destinationEP.Port,
        };

        // The stream starts with the packet's full length as capacity, and ToArray copies out
        // exactly what was written.
        using var memoryStream = new MemoryStream(packet.PacketLength);
        packet.WritePacket(memoryStream, payload);
        var pcapPacket = new PcapPacket(seconds, microSeconds, memoryStream.ToArray());

        writer.WritePacket(pcapPacket);
    }
}

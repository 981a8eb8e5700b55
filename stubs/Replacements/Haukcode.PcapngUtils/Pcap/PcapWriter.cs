// Replacement for Haukcode.PcapngUtils (not served here): writes a classic pcap file of Ethernet frames.
using Haukcode.PcapngUtils.Common;

namespace Haukcode.PcapngUtils.Pcap;

public sealed class PcapWriter : IWriter
{
    private readonly BinaryWriter writer;
    private readonly bool nanoseconds;

    public PcapWriter(string path, bool append, bool nanoseconds)
    {
        this.nanoseconds = nanoseconds;
        var exists = append && File.Exists(path) && new FileInfo(path).Length > 0;
        writer = new BinaryWriter(new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write));
        if (!exists)
        {
            writer.Write(nanoseconds ? PcapReader.MagicNanoseconds : PcapReader.MagicMicroseconds);
            writer.Write((ushort)2);
            writer.Write((ushort)4);
            writer.Write(0L);
            writer.Write(65535);
            writer.Write(1); // Ethernet
        }
    }

    public void WritePacket(PcapPacket packet)
    {
        writer.Write(packet.Seconds);
        writer.Write(nanoseconds ? packet.Microseconds * 1000 : packet.Microseconds);
        writer.Write(packet.Data.Length);
        writer.Write(packet.Data.Length);
        writer.Write(packet.Data);
    }

    /// <summary>
    /// Only flushes, so the file stays open until Dispose, unlike the library's writer, whose Close
    /// ends the writer.
    /// </summary>
    public void Close() => writer.Flush();

    public void Dispose() => writer.Dispose();
}

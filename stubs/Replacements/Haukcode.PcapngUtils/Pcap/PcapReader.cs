// Replacement for Haukcode.PcapngUtils (not served here): reads a classic pcap file (either byte order).
using System.Buffers.Binary;
using Haukcode.PcapngUtils.Common;

namespace Haukcode.PcapngUtils.Pcap;

internal sealed class PcapReader : IReader
{
    internal const uint MagicMicroseconds = 0xA1B2C3D4;
    internal const uint MagicNanoseconds = 0xA1B23C4D;
    private const int HeaderLength = 24;

    private readonly FileStream stream;
    private readonly bool swapped;
    private readonly bool nanoseconds;

    public PcapReader(string path)
    {
        stream = File.OpenRead(path);
        var header = new byte[HeaderLength];
        if (stream.Read(header) < HeaderLength)
            Fail("too short");
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(header);
        swapped = magic is 0xD4C3B2A1 or 0x4D3CB2A1;
        if (swapped)
            magic = BinaryPrimitives.ReverseEndianness(magic);
        // A pcapng file also fails here, whereas the library's reader factory recognises pcapng
        // captures and opens them with its own reader.
        if (magic is not (MagicMicroseconds or MagicNanoseconds))
            Fail("no pcap magic");
        nanoseconds = magic == MagicNanoseconds;
    }

    private void Fail(string reason)
    {
        stream.Dispose();
        throw new ArgumentException($"Not a pcap file: {reason}");
    }

    public long Position { get => stream.Position; set => stream.Position = value; }

    public bool MoreAvailable => stream.Position + 16 <= stream.Length;

    public void Rewind() => stream.Position = HeaderLength;

    public PcapPacket? ReadNextPacket()
    {
        var header = new byte[16];
        if (stream.Read(header) < header.Length)
            return null;
        var seconds = ReadUInt32(header, 0);
        var fraction = ReadUInt32(header, 4);
        var data = new byte[ReadUInt32(header, 8)];
        if (stream.Read(data) < data.Length)
            return null;
        return new PcapPacket(seconds, nanoseconds ? fraction / 1000 : fraction, data);
    }

    private uint ReadUInt32(byte[] buffer, int offset) => swapped
        ? BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset))
        : BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));

    public void Dispose() => stream.Dispose();
}

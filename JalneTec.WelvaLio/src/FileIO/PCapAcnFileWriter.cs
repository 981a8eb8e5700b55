/*
 * Output builds each packet in a byte array sized to its content. It fills the root layer shared
 * by both packet kinds, then the framing layer and either the DMP layer or the sync fields, and
 * hands the packet to WritePacket with the frame's timestamp. Sequence counters are kept per
 * universe for data, while sync packets use the negated sync address as their key. Header and
 * Footer write nothing.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.FileIO;

/// <summary>
/// Writes frames as sACN (E1.31) data and sync packets in a pcap capture, each sent to the
/// universe's multicast group 239.255.hi.lo on port 5568.
/// </summary>
public class PCapAcnFileWriter(string fileName, Guid sourceId, string sourceName, int priority) : PCapFileWriter(fileName), IFileWriter
{
    private const int Port = 5568;
    private readonly Dictionary<int, byte> sequences = [];

    public void Header(int universeId)
    {
    }

    public void Footer(int universeId)
    {
    }

    public void Output(DmxDataOutputPacket dmxData)
    {
        var content = dmxData.Content;
        byte[] packet;
        int address;
        if (content is DmxDataFrame frame)
        {
            address = frame.UniverseId;
            // At most 512 slots are sent and longer data is cut. The packet holds 126 header bytes
            // plus the slots, so a full universe gives 638.
            var slots = Math.Min(frame.Data.Length, 512);
            packet = CreateRootLayer(126 + slots, 0x04);
            // The framing layer's flags and length count from offset 38 to the end of the packet.
            WriteFlagsAndLength(packet, 38);
            // Framing vector 0x02 marks a data packet; the sync branch uses 0x01.
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(40), 0x02);
            var name = Encoding.UTF8.GetBytes(sourceName ?? string.Empty);
            // The name is cut to 63 bytes, so the 64-byte field at 44 always keeps a zero at its
            // end. A null name leaves the field empty.
            name.AsSpan(0, Math.Min(name.Length, 63)).CopyTo(packet.AsSpan(44));
            // Priority is cast to a byte, so values above 255 wrap.
            packet[108] = (byte)priority;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(109), (ushort)frame.SyncAddress);
            packet[111] = NextSequence(address);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(113), (ushort)address);
            // The DMP layer starts at 115, with vector 0x02 and address type 0xA1. The first
            // address at 119 stays zero, the increment is 1, and the count is the slots plus the
            // start code at 125, which also stays zero.
            WriteFlagsAndLength(packet, 115);
            packet[117] = 0x02;
            packet[118] = 0xA1;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(121), 1);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(123), (ushort)(slots + 1));
            frame.Data.AsSpan(0, slots).CopyTo(packet.AsSpan(126));
        }
        else
        {
            // Any content other than a DmxDataFrame is written as a 49-byte sync packet: the root
            // layer, framing vector 0x01, the sequence at 44 and the sync address at 45.
            address = content.SyncAddress;
            packet = CreateRootLayer(49, 0x08);
            WriteFlagsAndLength(packet, 38);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(40), 0x01);
            packet[44] = NextSequence(-address);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(45), (ushort)address);
        }

        // The group comes from the high and low bytes of the address; for example, universe 258
        // (0x0102) gives 239.255.1.2.
        var group = new IPAddress([239, 255, (byte)(address >> 8), (byte)address]);
        byte[] mac = [0x01, 0x00, 0x5E, 0x7F, (byte)(address >> 8), (byte)address];
        WritePacket(mac, new IPEndPoint(group, Port), packet, dmxData.TimestampMS);
    }

    /// <summary>
    /// A new key starts at 1, and 255 wraps to 0 because the byte cast drops the carry.
    /// </summary>
    private byte NextSequence(int key) => sequences[key] = (byte)(sequences.GetValueOrDefault(key) + 1);

    /// <summary>
    /// Root layer: preamble size 0x0010 at offset 0, the ACN packet identifier at 4, flags and
    /// length from 16, the given vector at 18, and the source GUID at 22 in big-endian byte order.
    /// </summary>
    private byte[] CreateRootLayer(int length, uint vector)
    {
        var packet = new byte[length];
        packet[1] = 0x10;
        "ASC-E1.17\0\0\0"u8.CopyTo(packet.AsSpan(4));
        WriteFlagsAndLength(packet, 16);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(18), vector);
        sourceId.ToByteArray(true).CopyTo(packet, 22);
        return packet;
    }

    /// <summary>
    /// The high nibble 0x7 holds the flags and the low 12 bits hold the length from offset to the
    /// packet end; for example, 638 − 38 = 600 gives 0x7258.
    /// </summary>
    private static void WriteFlagsAndLength(byte[] packet, int offset) =>
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(offset), (ushort)(0x7000 | (packet.Length - offset)));
}

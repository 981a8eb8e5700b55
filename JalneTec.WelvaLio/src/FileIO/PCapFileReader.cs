/*
 * Base class for readers of packet captures. It wraps an IReader from IReaderFactory, decodes each
 * record as UDP and returns the payload with a timestamp measured from the first packet. The
 * constructor peeks at that first packet to learn the offset, then restores the reader position.
 * Subclasses call ReadPacket in a loop and pass 8-bit sequence numbers to GetSequence or
 * GetSequenceSync. Those methods keep the last value and a wrap count per key in dictionaries.
 * Rewind clears those dictionaries so numbering starts again.
 */
using JalneTec.WelvaLio.Contract;
using Haukcode.PcapngUtils;
using Haukcode.PcapngUtils.Common;
using System.Net.Sockets;

namespace JalneTec.WelvaLio.FileIO;

public abstract class PCapFileReader : IDisposable
{
    public long Position
    {
        get { return reader.Position; }
        // Setting 0 goes through Rewind, which also clears the sequence state; any other value
        // only moves the reader.
        protected set
        {
            if (value == 0)
                Rewind();
            else
                reader.Position = value;
        }
    }

    public string Filename => filename;

    private readonly Dictionary<int, byte> lastSequences = new();
    private readonly Dictionary<int, byte> lastSequencesSync = new();

    private readonly Dictionary<int, int> sequenceWraparounds = new();
    private readonly Dictionary<int, int> sequenceWraparoundsSync = new();

    private readonly IReader reader;
    private readonly string filename;
    /// <summary>
    /// Subtracted from every timestamp; the constructor's peek runs before it is set, so the peeked
    /// timestamp is absolute.
    /// </summary>
    private Milliseconds timestampOffsetMs;

    public PCapFileReader(string fileName)
    {
        filename = fileName;
        try
        {
            reader = IReaderFactory.GetReader(fileName);

            // Peek ahead to first packet timestamp (so we can make them zero-based)
            var savedPosition = reader.Position;

            var result = ReadPacket();
            if (result.packet != null)
            {
                timestampOffsetMs = result.timestampMS;
            }
            // The position is restored so callers read the first packet again.
            reader.Position = savedPosition;
        }
        catch (ArgumentException exc)
        {
            reader?.Dispose();
            throw new InvalidDataException("Not a PCap file", exc);
        }
        catch
        {
            reader?.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        reader.Dispose();
    }

    public bool DataAvailable => reader.MoreAvailable;

    public virtual void Rewind()
    {
        reader.Rewind();
        lastSequences.Clear();
        lastSequencesSync.Clear();
        sequenceWraparounds.Clear();
        sequenceWraparoundsSync.Clear();
    }

    /// <summary>
    /// Throws EndOfStreamException when nothing is left; returns (null, null) when the reader
    /// yields no packet, (null, empty array) when the record is not UDP, and otherwise the bytes
    /// after the UDP header.
    /// </summary>
    protected (Ipv4Packet? packet, byte[]? payload, Milliseconds timestampMS) ReadPacket()
    {
        if (!DataAvailable)
        {
            throw new EndOfStreamException();
        }

        var packet = reader.ReadNextPacket();
        if (packet == null)
        {
            return (null, null, Milliseconds.Zero);
        }

        using MemoryStream packetStream = new(packet.Data);
        var udpPacket = UdpPacket.CreateFromStream(packetStream);
        if (udpPacket == null)
        {
            return (null, Array.Empty<byte>(), Milliseconds.Zero);
        }

        // Whatever follows the parsed headers in the stream is the payload.
        var buffer = new byte[packetStream.Length - packetStream.Position];
        _ = packetStream.Read(buffer, 0, buffer.Length);
        // For example, 12 s and 500000 µs give 12500 ms, from which the first packet's time is
        // then subtracted.
        var timestampMs = Milliseconds.FromMS((packet.Seconds * 1000.0) + (packet.Microseconds / 1000.0));
        return (udpPacket, buffer, timestampMs - timestampOffsetMs);
    }

    /// <summary>
    /// Any drop below the previous number, even from reordering, counts as one wrap. A universe not
    /// seen yet starts at last 0 and 0 wraps. Example with 255: last 250, then seqNo 3, gives 1
    /// wrap and 3 + 255 = 258.
    /// </summary>
    protected long GetSequence(int universeId, byte seqNo, int numbersInFormat)
    {
        lastSequences.TryGetValue(universeId, out var lastSequenceNo);
        sequenceWraparounds.TryGetValue(universeId, out var wraparounds);

        long finalSequence = seqNo;
        if (seqNo < lastSequenceNo)
        {
            wraparounds++;
        }
        finalSequence += wraparounds * numbersInFormat;

        lastSequences[universeId] = seqNo;
        sequenceWraparounds[universeId] = wraparounds;

        return finalSequence;
    }

    /// <summary>
    /// Works like GetSequence in separate dictionaries keyed by sync address, with a fixed 256 per
    /// wrap.
    /// </summary>
    protected long GetSequenceSync(int syncAddress, byte seqNo)
    {
        lastSequencesSync.TryGetValue(syncAddress, out var lastSequenceNo);
        sequenceWraparoundsSync.TryGetValue(syncAddress, out var wraparounds);

        long finalSequence = seqNo;
        if (seqNo < lastSequenceNo)
        {
            wraparounds++;
        }
        finalSequence += wraparounds * 256;

        lastSequencesSync[syncAddress] = seqNo;
        sequenceWraparoundsSync[syncAddress] = wraparounds;

        return finalSequence;
    }

}

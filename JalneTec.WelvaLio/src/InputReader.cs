/*
 * Turns the packet stream of an IFileReader into frames of DMX data that share one timestamp,
 * measured from the in-point. Seek positions the file reader near a target through the index. It
 * keeps the first packet at or after the target in pending, which ReadFrame consumes first. The
 * same pending slot holds a packet that starts the next frame. GetFrame restarts from the in-point
 * when a pass ends and loops remain, and nextOperation tags the first frame after a rewind, jump
 * or loop.
 */
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// Groups the packets of a file reader into frames: a sync packet, a universe already in the
/// frame, or a time step over a third of the period starts the next one. Loops, seeks through an
/// optional index (.idx) and plays between an in- and out-point.
/// </summary>
public class InputReader(ILogger log, IFileReader fileReader, Milliseconds? inPoint = null, Milliseconds? outPoint = null) : IInputReader, IDisposable
{
    /// <summary>
    /// Pairs of file offset and timestamp from the index file, in file order.
    /// </summary>
    private List<(long FilePosition, Milliseconds TimestampMS)>? index;
    private DmxDataOutputPacket? pending;
    private Milliseconds periodMS = 25;
    private FrameDataOperations nextOperation = FrameDataOperations.Play;
    private int loopCount;
    private int lastUsedLoopCount;
    private int? lastLoop;
    /// <summary>
    /// Frame counter across all loops; only Rewind resets it.
    /// </summary>
    private long position;
    /// <summary>
    /// Highest raw timestamp read so far, used for the duration when there is no index.
    /// </summary>
    private Milliseconds lastTimestampMS;

    public bool HasSyncFrames { get; private set; }

    public int Loop { get; private set; } = 1;

    /// <summary>Up to the out-point, else to the end of the last frame (indexed or read so far).</summary>
    public Milliseconds PlayDurationMS => (outPoint ?? (index?.Count > 0 ? index[^1].TimestampMS : lastTimestampMS) + periodMS) - (inPoint ?? Milliseconds.Zero);

    public void SetIndexFile(string filename)
    {
        using var reader = new BinaryReader(File.OpenRead(filename));
        index = [];
        // Each record is an Int64 offset and a double timestamp, 16 bytes in all; a shorter tail
        // is ignored.
        while (reader.BaseStream.Position + 16 <= reader.BaseStream.Length)
        {
            index.Add((reader.ReadInt64(), Milliseconds.FromMS(reader.ReadDouble())));
        }

        log.LogDebug("Loaded index {Filename} with {Count} frames", filename, index.Count);
    }

    public void SetFileDetails(Milliseconds periodMS) => this.periodMS = periodMS;

    /// <summary>
    /// Reading ends with the loop that the player last used.
    /// </summary>
    public void StopAtCompletion() => lastLoop = lastUsedLoopCount;

    public void SetLastUsedLoopCount(int loopCount) => lastUsedLoopCount = loopCount;

    /// <summary>
    /// Loop 0 repeats until stopped. Bounce is played as a plain loop.
    /// </summary>
    public void Rewind(bool preload = true, bool bounce = false, int loop = 1, Milliseconds? startPos = null)
    {
        Loop = loop;
        loopCount = 0;
        lastLoop = null;
        position = 0;
        nextOperation = FrameDataOperations.Play;
        // A start position is used as a file timestamp as given, while JumpToPosition adds the
        // in-point.
        Seek(startPos ?? inPoint ?? Milliseconds.Zero);
    }

    public bool JumpToPosition(Milliseconds positionMS)
    {
        if (!Seek((inPoint ?? Milliseconds.Zero) + positionMS))
            return false;

        nextOperation = FrameDataOperations.Jump;
        return true;
    }

    private bool Seek(Milliseconds timestampMS)
    {
        pending = null;
        // With no entry at or before the target, the default tuple has offset 0, so the reader
        // rewinds to the start.
        var entry = index?.LastOrDefault(x => x.TimestampMS <= timestampMS);
        if (entry is { FilePosition: > 0 } found)
            fileReader.SetPosition(found.FilePosition);
        else
            fileReader.Rewind();

        // Reads forward to the first packet at or after the target and keeps it in pending;
        // returns false when the file ends first.
        while ((pending = fileReader.ReadFrame()) != null && pending.TimestampMS < timestampMS)
        {
        }

        return pending != null;
    }

    public Task<InputFrame?> GetFrame()
    {
        var frame = ReadFrame();
        // Loop 3 allows two more passes (loopCount 0 and 1), and Loop 0 is endless unless
        // StopAtCompletion caps it. The position > 0 check keeps a file that yielded no frames
        // from looping forever.
        if (frame == null && (lastLoop ?? (Loop == 0 ? int.MaxValue : Loop - 1)) > loopCount && position > 0)
        {
            loopCount++;
            Seek(inPoint ?? Milliseconds.Zero);
            nextOperation = FrameDataOperations.Loop;
            frame = ReadFrame();
        }

        return Task.FromResult(frame);
    }

    private InputFrame? ReadFrame()
    {
        InputFrame? frame = null;
        while (true)
        {
            var packet = pending ?? fileReader.ReadFrame();
            pending = null;
            // A packet past the out-point is dropped and ends the pass.
            if (packet == null || (outPoint != null && packet.TimestampMS > outPoint.Value))
                return frame;

            if (packet.Content is DmxDataFrame data)
            {
                // Adding the in-point back turns the frame's relative time into a raw one. With a
                // period of 25, a packet more than 8.33 ms after the frame's first packet starts a
                // new frame.
                if (frame != null && (frame.DmxData.Any(x => x.UniverseId == data.UniverseId) ||
                                      packet.TimestampMS - (frame.TimestampMS + (inPoint ?? Milliseconds.Zero)) > periodMS / 3))
                {
                    pending = packet;
                    return frame;
                }

                if (frame == null)
                {
                    frame = new InputFrame
                    {
                        TimestampMS = packet.TimestampMS - (inPoint ?? Milliseconds.Zero),
                        FilePosition = packet.FilePosition,
                        Position = position++,
                        LoopCount = loopCount,
                        Operation = nextOperation,
                    };
                    nextOperation = FrameDataOperations.Normal;
                    if (packet.TimestampMS > lastTimestampMS)
                        lastTimestampMS = packet.TimestampMS;
                }

                frame.DmxData.Add(data);
            }
            else
            {
                HasSyncFrames = true;
                // A sync packet closes the current frame with its address; one that arrives before
                // any data is discarded.
                if (frame != null)
                {
                    frame.SyncAddress = packet.Content.SyncAddress;
                    return frame;
                }
            }
        }
    }

    public void Dispose()
    {
        (fileReader as IDisposable)?.Dispose();
    }
}

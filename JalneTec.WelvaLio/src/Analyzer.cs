/*
 * Analyze pulls frames from an IInputReader until GetFrame yields no InputFrame. Along the way it
 * passes each frame to an optional callback and collects universe keys, per-universe sequence
 * checks and timestamps. The adjusted interval, the misaligned count and the length are computed
 * only once the reader is drained, so they have meaning only after Analyze completes. Results
 * build up on the instance and are not cleared when Analyze starts.
 */
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// Reads a cue to its end and reports its universes, length, frame interval (the mean, adjusted
/// to a whole frame rate), sync use and sequence errors.
/// </summary>
public class Analyzer(ILoggerFactory loggerFactory)
{
    private readonly ILogger log = loggerFactory.CreateLogger<Analyzer>();

    public List<UniverseKey> Universes { get; } = [];

    public Milliseconds Length { get; private set; }

    public Milliseconds? ShortestIntervalMS { get; private set; }

    public Milliseconds? AdjustedIntervalMS { get; private set; }

    /// <summary>
    /// Frames per second from the shortest gap, or null when no gap was found; for example, 25 ms
    /// gives 40.
    /// </summary>
    public double? ShortestFrequency => 1000 / ShortestIntervalMS?.InternalValue;

    public double? AdjustedFrequency => 1000 / AdjustedIntervalMS?.InternalValue;

    /// <summary>Frames more than 1 ms away from a multiple of the adjusted interval.</summary>
    public int MisalignedTimestamps { get; private set; }

    public bool SyncFrameDetected { get; private set; }

    public Milliseconds? FirstSyncTimestampMS { get; private set; }

    /// <summary>Packets whose sequence number repeats or goes back within their universe.</summary>
    public int SequenceErrors { get; private set; }

    public async Task Analyze(IInputReader inputReader, Action<InputFrame>? frameAction = null)
    {
        var timestamps = new List<Milliseconds>();
        // The last sequence seen for each universe id. It is keyed by id alone, so the same id at
        // two destinations shares one entry.
        var lastSequences = new Dictionary<int, long>();
        while (await inputReader.GetFrame() is InputFrame frame)
        {
            frameAction?.Invoke(frame);
            foreach (var data in frame.DmxData)
            {
                var key = new UniverseKey(data.Destination, data.UniverseId);
                // A list lookup rather than a set, which keeps universes in the order they were
                // first seen.
                if (!Universes.Contains(key))
                    Universes.Add(key);
                // The first packet of a universe is never counted. After that, 7 following 7 or 3
                // following 7 each count as one error.
                if (lastSequences.TryGetValue(data.UniverseId, out var last) && data.Sequence <= last)
                    SequenceErrors++;
                lastSequences[data.UniverseId] = data.Sequence;
            }

            // This tests the reader's HasSyncFrames flag, not the frame itself, and records the
            // timestamp of the frame read when the flag is first found true.
            if (!SyncFrameDetected && inputReader.HasSyncFrames)
            {
                SyncFrameDetected = true;
                FirstSyncTimestampMS = frame.TimestampMS;
            }

            // Compares with the previously read frame. An equal or earlier timestamp is skipped,
            // so duplicates never give a zero interval; for example, 0, 25, 40 yields 15.
            if (timestamps.Count > 0 && frame.TimestampMS > timestamps[^1] && (ShortestIntervalMS == null || frame.TimestampMS - timestamps[^1] < ShortestIntervalMS))
                ShortestIntervalMS = frame.TimestampMS - timestamps[^1];
            timestamps.Add(frame.TimestampMS);
        }

        // Duplicates are dropped and the times sorted, so the mean spans the first to the last
        // unique time.
        var distinct = timestamps.Distinct().Order().ToList();
        if (distinct.Count > 1)
        {
            // Mean gap = span / (unique count − 1); for example, 0, 25, 50, 75 ms gives 75 / 3 =
            // 25.
            var mean = (distinct[^1] - distinct[0]).InternalValue / (distinct.Count - 1);
            // Rounds to a whole frame rate and converts back: a 24 ms mean gives 1000/24 ≈ 41.67,
            // rounded to 42, for an interval of ≈ 23.81 ms. With a mean of 2000 ms or more the
            // rate would round to 0, so Max holds it at 1, giving an interval of 1000 ms.
            AdjustedIntervalMS = Milliseconds.FromMS(1000 / Math.Max(1, Math.Round(1000 / mean)));
            // Counts every frame, duplicates included, lying more than 1 ms from the nearest
            // multiple of the interval. With 25 ms, 51 is 1 off and passes, while 52 is 2 off and
            // counts.
            MisalignedTimestamps = timestamps.Count(x => Math.Abs(x.InternalValue - Math.Round(x.InternalValue / AdjustedIntervalMS.Value.InternalValue) * AdjustedIntervalMS.Value.InternalValue) > 1);
        }

        // The last timestamp plus one interval, so the final frame's own duration is included; for
        // example, a last frame at 975 ms with 25 ms gives 1000. A single distinct time adds
        // nothing.
        Length = timestamps.Count > 0 ? timestamps.Max() + (AdjustedIntervalMS ?? Milliseconds.Zero) : Milliseconds.Zero;
        log.LogDebug("Analyzed {Frames} frames, {Universes} universes, length {Length:N0} ms", timestamps.Count, Universes.Count, Length.InternalValue);
    }
}

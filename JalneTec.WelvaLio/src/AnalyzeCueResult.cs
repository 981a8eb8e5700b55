/*
 * The outcome of a cue analysis: file format, sync use, misaligned timestamp and sequence error
 * counts, update frequency, and universe ids, which start as an empty list.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

public class AnalyzeCueResult
{
    public FileFormats FileFormat { get; set; }

    public bool HasSync { get; set; }

    public int MisalignedTimestamps { get; set; }

    public double? UpdateFrequency { get; set; }

    public List<int> UsedUniverseIds { get; set; } = [];

    public int SequenceErrors { get; set; }
}

/*
 * Holds details read from a sound file: its name, duration, bit depth, sample rate, channel count
 * and format, and whether it is encoded.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

public class SoundData
{
    public string? Name { get; set; }

    public Milliseconds Duration { get; set; }

    public int Bits { get; set; }

    public int SampleRate { get; set; }

    public int Channels { get; set; }

    public SoundFileFormats FileFormat { get; set; }

    /// <summary>Compressed audio, stored converted to FLAC.</summary>
    public bool Encoded { get; set; }
}

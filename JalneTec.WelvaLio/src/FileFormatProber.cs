using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.FileIO;

namespace JalneTec.WelvaLio;

/// <summary>
/// Opens a cue file with the reader its content fits: a .pdrec ("Cage" header), an Art-Net pcap
/// capture, or SPlay records of 518 bytes.
/// </summary>
public static class FileFormatProber
{
    public static IFileReader? ProbeAndOpenFile(string filename)
    {
        var header = new byte[4];
        long length;
        using (var file = File.OpenRead(filename))
        {
            length = file.Length;
            if (file.Read(header) < header.Length)
                return null;
        }

        if (header.AsSpan().SequenceEqual("Cage"u8))
            return new PdRecFileReader(filename);

        try
        {
            return new PCapArtNetFileReader(filename);
        }
        catch (InvalidDataException)
        {
        }

        return length % 518 == 0 ? new SPlayCueFileReader(filename) : null;
    }
}

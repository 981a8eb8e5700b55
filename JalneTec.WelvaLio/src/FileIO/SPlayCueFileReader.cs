using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.FileIO;

public class SPlayCueFileReader(string fileName) : BaseFileReader(fileName)
{
    public override string FileFormatName => "SPlayCue";

    public override bool SupportsSyncAddress => false;

    public override FileFormats FileFormat => FileFormats.SPlayCue;
    /// <summary>
    /// Each record is a 6-byte header followed by 512 data bytes. Byte 0 is the universe, and bytes
    /// 2 to 5 are a little-endian time in ms, so E8 03 00 00 gives 1000 ms. At end of file null is
    /// returned; a record cut short throws.
    /// </summary>
    public override DmxDataOutputPacket? ReadFrame(int? maxToRead = null)
    {
        var filePosition = fileStream.Position;
        var header = new byte[6];
        var headerRead = fileStream.Read(header);
        if (headerRead == 0) return null;
        if (headerRead < header.Length) throw new ArgumentException("Unable to read header");

        var frame = new DmxDataFrame();

        var packet = new DmxDataOutputPacket
        {
            Content = frame,
            FilePosition = filePosition,
            TimestampMS = Milliseconds.FromMS(header[2] | (header[3] << 8) | (header[4] << 16) | (header[5] << 24))
        };

        // Universes are 0-based in the file...
        frame.UniverseId = header[0] + 1;

        frame.Data = new byte[512];
        if (fileStream.Read(frame.Data) < frame.Data.Length) throw new ArgumentException("Unable to read data");

        return packet;
    }
}

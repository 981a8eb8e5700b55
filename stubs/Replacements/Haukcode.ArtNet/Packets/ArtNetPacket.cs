// Replacement for Haukcode.ArtNet (not served here): parses the Art-Net packets a capture holds.
namespace Haukcode.ArtNet.Packets;

public abstract class ArtNetPacket
{
    /// <summary>
    /// Throws InvalidDataException for data that is not Art-Net; unknown opcodes give an
    /// ArtNetUnknownPacket.
    /// </summary>
    public static ArtNetPacket Parse(byte[] data)
    {
        if (data.Length < 10 || !data.AsSpan(0, 8).SequenceEqual("Art-Net\0"u8))
            throw new InvalidDataException("Not an Art-Net packet");

        switch (data[8] | (data[9] << 8))
        {
            case 0x5000:
                if (data.Length < 18)
                    throw new InvalidDataException("Short ArtDmx packet");
                var length = Math.Min((data[16] << 8) | data[17], data.Length - 18);
                return new ArtNetDmxPacket
                {
                    Sequence = data[12],
                    Universe = data[14] | ((data[15] & 0x7F) << 8),
                    DmxData = data.AsSpan(18, length).ToArray(),
                };
            case 0x5200:
                return new ArtSyncPacket();
            default:
                return new ArtNetUnknownPacket();
        }
    }
}

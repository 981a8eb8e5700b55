// Replacement for Haukcode.ArtNet (not served here): an ArtDmx packet.
namespace Haukcode.ArtNet.Packets;

public class ArtNetDmxPacket : ArtNetPacket
{
    public byte Sequence { get; set; }

    /// <summary>The 15-bit port-address (net, sub-net, universe).</summary>
    public int Universe { get; set; }

    public byte[] DmxData { get; set; } = [];
}

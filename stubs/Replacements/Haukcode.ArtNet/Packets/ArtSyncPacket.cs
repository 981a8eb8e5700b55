// Replacement for Haukcode.ArtNet (not served here): an ArtSync packet.
namespace Haukcode.ArtNet.Packets;

public class ArtSyncPacket : ArtNetPacket
{
}

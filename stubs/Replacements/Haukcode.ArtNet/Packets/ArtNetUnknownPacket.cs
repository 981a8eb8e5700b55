// Replacement for Haukcode.ArtNet (not served here): an Art-Net packet with an opcode not parsed here.
namespace Haukcode.ArtNet.Packets;

public class ArtNetUnknownPacket : ArtNetPacket
{
}

// Replacement for Haukcode.PcapngUtils (not served here): one captured frame with its time.
namespace Haukcode.PcapngUtils.Pcap;

public class PcapPacket(uint seconds, uint microseconds, byte[] data)
{
    public uint Seconds { get; } = seconds;

    public uint Microseconds { get; } = microseconds;

    public byte[] Data { get; } = data;
}

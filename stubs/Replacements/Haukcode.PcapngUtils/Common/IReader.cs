// Replacement for Haukcode.PcapngUtils (not served here): reads packets from a capture.
using Haukcode.PcapngUtils.Pcap;

namespace Haukcode.PcapngUtils.Common;

public interface IReader : IDisposable
{
    long Position { get; set; }

    bool MoreAvailable { get; }

    void Rewind();

    PcapPacket? ReadNextPacket();
}

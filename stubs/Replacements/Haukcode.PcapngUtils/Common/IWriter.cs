// Replacement for Haukcode.PcapngUtils (not served here): writes packets to a capture.
using Haukcode.PcapngUtils.Pcap;

namespace Haukcode.PcapngUtils.Common;

public interface IWriter : IDisposable
{
    void WritePacket(PcapPacket packet);

    void Close();
}

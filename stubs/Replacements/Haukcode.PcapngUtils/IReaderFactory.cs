// Replacement for Haukcode.PcapngUtils (not served here): opens a capture file for reading.
using Haukcode.PcapngUtils.Common;
using Haukcode.PcapngUtils.Pcap;

namespace Haukcode.PcapngUtils;

public static class IReaderFactory
{
    /// <summary>
    /// Throws ArgumentException when the file is not a pcap capture.
    /// </summary>
    public static IReader GetReader(string path) => new PcapReader(path);
}

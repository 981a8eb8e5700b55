/*
 * Holds where one cosmos id's data goes: the output, destination, universe or sub-port, channel
 * offset and sync settings. It also gives the largest universe id each port type accepts.
 */
using System.Net;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// One mapping of a cosmos id to a universe (or sub-port) on an output.
/// </summary>
public class StreamPortOutput : StreamOutputKeyParameters
{
    public int? OutputId { get; set; }

    public IPAddress? Destination { get; set; }

    public int UniverseId { get; set; }

    public int SubPort { get; set; }

    public string? PortId { get; set; }

    public string? DeviceId { get; set; }

    public int ChannelOffset { get; set; }

    public int OutputInstanceId { get; set; }

    public bool SendSync { get; set; }

    public int SyncAddress { get; set; }

    /// <summary>
    /// Any port type not listed here gets a limit of 1.
    /// </summary>
    public static int GetMaxUniverseId(StreamPortTypes portType) => portType switch
    {
        StreamPortTypes.ArtNet => 32768,
        StreamPortTypes.sACN => 63999,
        StreamPortTypes.KiNet => 255,
        _ => 1,
    };
}

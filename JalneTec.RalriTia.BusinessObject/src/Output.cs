/*
 * Settings for one output port: its type, port and device ids, destination, starting cosmos and
 * universe ids, universe count and sub-port (both default to 1), protocol, channel offset,
 * destination address, optional zone and sync flag.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.BusinessObject
{
    public class Output
    {
        public int OutputId { get; set; }
        public string Code { get; set; } = null!;
        public bool Enabled { get; set; }
        public StreamPortTypes OutputType { get; set; }
        public string? PortId { get; set; }
        public string? DeviceId { get; set; }
        public string? Destination { get; set; }
        public int StartCosmosId { get; set; }
        public int StartUniverseId { get; set; }
        public int UniverseCount { get; set; } = 1;
        public int SubPort { get; set; } = 1;
        public bool SingleUniverse { get; set; }
        public OutputProtocols? OutputProtocol { get; set; }
        public int ChannelOffset { get; set; }
        public string? DestinationAddress { get; set; }
        public int? ZoneId { get; set; }
        public bool SendSync { get; set; }
    }
}

/*
 * Describes a stream port: its output instance id, port type, port and device ids, and an optional
 * fixed output count.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class StreamPortInfo
    {
        public int OutputInstanceId { get; set; }

        public StreamPortTypes PortType { get; set; }

        public string PortId { get; set; }

        public string DeviceId { get; set; }

        public int? FixedOutputCount { get; set; }
    }
}

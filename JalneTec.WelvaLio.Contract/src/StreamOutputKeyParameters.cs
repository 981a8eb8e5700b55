/*
 * Identifies a stream output by its port type, optional protocol and destination address string.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class StreamOutputKeyParameters
    {
        public StreamPortTypes OutputType { get; set; }

        public OutputProtocols? OutputProtocol { get; set; }

        public string DestinationAddress { get; set; }
    }
}

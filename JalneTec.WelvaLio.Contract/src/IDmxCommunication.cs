/*
 * Contract for one DMX output port. SendDmx pushes a timestamped frame to a destination and
 * universe or sub-port. The remaining members describe the port, its priority support and its
 * statistics, and stop its output.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IDmxCommunication : IDisposable
    {
        /// <summary>
        /// A caller that passes only the first five arguments sends with no debug data, a null
        /// priority, sync address 0 and no protocol override.
        /// </summary>
        Task SendDmx(Milliseconds timestampMS, IPAddress destination, int universeIdOrSubPort, ReadOnlyMemory<byte> data, OutputFrameTypes outputFrameType,
                     DmxDebugData debugData = null, byte? priority = null, int syncAddress = 0, OutputProtocols? protocol = null);

        Task TestPort();

        string Name { get; }

        byte DefaultSendPriority { get; set; }

        bool SupportsSendPriority { get; }

        StreamPortTypes PortType { get; }

        string Manufacturer { get; }

        string Model { get; }

        void StopOutput();

        SendStatistics GetOutputStatistics(bool reset);

        string GetOutputKey(StreamOutputKeyParameters portConfig);

        bool Operational { get; }

        int? SubPortCount { get; }

        string PortId { get; }

        string DeviceId { get; }

        bool SupportsUniverseId { get; }
    }
}

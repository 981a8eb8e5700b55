using Haukcode.Reactive.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.WelvaLio.Contract.Rdm;

namespace JalneTec.WelvaLio.Contract
{
    /// <summary>
    /// Owns all output ports and routes cosmos ids to them, with triggers, RDM and device scanning.
    /// </summary>
    public interface IOutputManager : ISchedulerOutputManager
    {
        /// <summary>
        /// Write-only; sets the sender that MQTT outputs use.
        /// </summary>
        IMqttSender MqttSender { set; }

        void DisposeAllOutputs();

        /// <summary>
        /// Adds an output port to the ports the manager routes to.
        /// </summary>
        void SetOutput(IDmxCommunication output);

        IList<int> GetMappedCosmosIds();

        void ClearMapping();

        /// <summary>
        /// Maps a cosmos id to a port and universe; the result tells whether the mapping was added.
        /// </summary>
        bool AddMapping(int cosmosId, StreamPortTypes outputType, string portId, string deviceId, IPAddress destination, int universeId, int subPort,
                        OutputProtocols? outputProtocol, int channelOffset, string destinationAddress,
                        int? outputId = null, int? zoneId = null, bool sendSync = false);

        /// <summary>
        /// True only when every added output reports Operational.
        /// </summary>
        bool AllOutputsOperational { get; }

        bool AnyOutputReceivingSignal { get; }

        /// <summary>
        /// Demo licence mode flag.
        /// </summary>
        bool DemoLicense { get; set; }

        bool HasAnyOutput { get; }

        bool IsOutputTypeOperational(StreamPortTypes outputType);

        OutputStatuses GetOutputStatus(int outputId);

        IObservableWithValue<NetworkHealth> NetworkHealth { get; }

        // Does this port expose sub-ports, and if so how many?
        int? GetOutputSubPortCount(int outputInstanceId);

        bool HasSubPorts(int outputInstanceId);

        bool SupportsUniverseId(int outputInstanceId);

        /// <summary>
        /// Null when no output of this type is known.
        /// </summary>
        bool? SupportsUniverseId(StreamPortTypes outputType);

        IList<IDmxCommunication> GetOutputs(StreamPortTypes outputType);

        IList<StreamPortInfo> ListOutputs();

        (int? outputInstanceId, IDmxCommunication output) FindOutputMatch(StreamPortTypes outputType, string portId, string deviceId);

        IDmxCommunication GetOutput(int outputInstanceId);

        void SetupVirtualOutputs();


        /// <summary>
        /// Selects which port type recording reads from.
        /// </summary>
        void SetRecordInputType(StreamPortTypes inputType);

        void SetRecordInputUniverseIds(IEnumerable<int> universeIds);




        /// <summary>
        /// Removes every trigger from all inputs before new ones are added.
        /// </summary>
        void ClearTriggers();

        /// <summary>
        /// Registers a channel threshold trigger on inputs of the given port type.
        /// </summary>
        void AddTrigger(StreamPortTypes portType, ITriggerInstance instance, int universeId, int channel, byte threshold, DmxTriggerModes mode);

        void AddTriggerDigitalInput(ITriggerInstance instance, int subPort, byte threshold);

        /// <summary>
        /// For each port type: whether it supports universe ids and the highest universe id.
        /// </summary>
        IDictionary<StreamPortTypes, (bool supportsUniverseId, int maxUniverseId)> ListPortTypes();
        IObservable<DiscoverDevice> ScanDevices(CancellationToken cancellationToken = default);
        Task<bool> PollDeviceAsync(IPAddress deviceIP, TimeSpan timeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// True when this output type can speak RDM on its transport.
        /// </summary>
        bool SupportsRdm { get; }

        /// <summary>
        /// Performs one-shot RDM UID discovery on an already-open transport.
        /// </summary>
        Task<IReadOnlyList<RdmUid>> DiscoverRdmAsync(IPAddress nodeIp, int universe, bool flush, TimeSpan timeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Multi-universe discovery in ONE call. Results are keyed by universe.
        /// </summary>
        Task<IReadOnlyDictionary<int, IReadOnlyList<RdmUid>>> DiscoverRdmAsync(IPAddress nodeIp, IReadOnlyCollection<int> universes, bool flush, TimeSpan timeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads device information for one discovered UID; check SupportsRdm first.
        /// </summary>
        Task<RdmDeviceInfo> ReadRdmDeviceAsync(IPAddress nodeIp, int universe, RdmUid uid, TimeSpan timeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads the sensor values of one UID; check SupportsRdm first.
        /// </summary>
        Task<IReadOnlyList<RdmSensorReading>> ReadRdmSensorsAsync(IPAddress nodeIp, int universe, RdmUid uid, TimeSpan timeout, CancellationToken cancellationToken = default);

        /// <summary>Sends SET IDENTIFY_DEVICE to an RDM UID via the transport's already-open port. Returns whether the device responded.</summary>
        Task<bool> SetRdmIdentifyAsync(IPAddress nodeIp, int universe, RdmUid uid, bool on, TimeSpan timeout, CancellationToken cancellationToken = default);

        /// <summary>Art-Net vendor query (ArtAddress / ArtTodRequest).</summary>
        Task<byte[]> ArtNetVendorRequestAsync(IPAddress nodeIp, ushort requestOpCode, byte[] requestPayload, ushort replyOpCode, TimeSpan timeout, CancellationToken cancellationToken = default);








        /// <summary>
        /// Default priority for outputs that support send priority.
        /// </summary>
        byte SendPriority { get; set; }

        /// <summary>
        /// When true, frames can be skipped and reported as NotSentOptimized.
        /// </summary>
        bool OptimizeSend { get; set; }

        SerialPassthruFunctions SerialPassthruFunction { get; set; }

        /// <summary>
        /// Last data sent for the cosmos id.
        /// </summary>
        byte[] GetOutputData(int cosmosId);
    }
}

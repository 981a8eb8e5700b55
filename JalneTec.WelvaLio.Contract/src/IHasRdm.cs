using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.WelvaLio.Contract.Rdm;

namespace JalneTec.WelvaLio.Contract
{
    /// <summary>
    /// Optional capability for output plugins that can send and receive RDM
    /// traffic on their already-open transport. Callers must have checked
    /// <c>IOutputManager.SupportsRdm</c> first.
    /// </summary>
    public interface IHasRdm
    {
        /// <summary>
        /// One-shot RDM discovery, collecting every claimed UID.
        /// </summary>
        Task<IReadOnlyList<RdmUid>> DiscoverRdmAsync(
            IPAddress nodeIp,
            int universe,
            bool flush,
            TimeSpan timeout,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Multi-universe discovery in ONE call. Results are keyed by universe.
        /// </summary>
        Task<IReadOnlyDictionary<int, IReadOnlyList<RdmUid>>> DiscoverRdmAsync(
            IPAddress nodeIp,
            IReadOnlyCollection<int> universes,
            bool flush,
            TimeSpan timeout,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads device information for one UID that discovery returned on the same universe.
        /// </summary>
        Task<RdmDeviceInfo> ReadRdmDeviceAsync(
            IPAddress nodeIp,
            int universe,
            RdmUid uid,
            TimeSpan timeout,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads all sensor values of one device in one call; the result can be empty when the
        /// device has no sensors.
        /// </summary>
        Task<IReadOnlyList<RdmSensorReading>> ReadRdmSensorsAsync(
            IPAddress nodeIp,
            int universe,
            RdmUid uid,
            TimeSpan timeout,
            CancellationToken cancellationToken = default);

        /// <summary>Sends SET IDENTIFY_DEVICE (true/false). Returns whether the device responded.</summary>
        Task<bool> SetRdmIdentifyAsync(
            IPAddress nodeIp,
            int universe,
            RdmUid uid,
            bool on,
            TimeSpan timeout,
            CancellationToken cancellationToken = default);
    }
}

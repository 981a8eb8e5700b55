using System;
using System.Net;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    /// <summary>
    /// Optional capability for output plugins that can send and receive raw Art-Net
    /// packets on their already-open transport.
    /// </summary>
    public interface IHasArtNetVendorQuery
    {
        /// <summary>
        /// Sends a raw request with the given opcode and payload, then waits up to the timeout for
        /// a reply with the reply opcode.
        /// </summary>
        Task<byte[]> ArtNetVendorRequestAsync(
            IPAddress nodeIp,
            ushort requestOpCode,
            byte[] requestPayload,
            ushort replyOpCode,
            TimeSpan timeout,
            System.Threading.CancellationToken cancellationToken = default);
    }
}

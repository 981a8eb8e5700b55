/*
 * Adds a separate sync send, addressed by sync address, to a DMX output, with a flag for ports
 * that always send it.
 */
using System.Net;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IDmxCommunicationSync : IDmxCommunication
    {
        Task SendSync(Milliseconds timestampMS, IPAddress destination, int syncAddress, OutputProtocols? protocol = null);

        bool AlwaysSendSync { get; }
    }
}

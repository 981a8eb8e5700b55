/*
 * A BaseDmxFrame built by CreateFrame, which sets only the sync address, the destination IP and
 * the sequence.
 */
using System.Net;

namespace JalneTec.WelvaLio.Contract
{
    public class SyncFrame : BaseDmxFrame
    {
        public static SyncFrame CreateFrame(int syncAddress, IPAddress destination, long sequence)
        {
            return new SyncFrame()
            {
                SyncAddress = syncAddress,
                Destination = destination,
                Sequence = sequence
            };
        }
    }
}

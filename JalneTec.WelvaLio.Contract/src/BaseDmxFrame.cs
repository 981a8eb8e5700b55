/*
 * Shared base for frames; DmxDataFrame extends it, and DmxDataPacket.Content holds any instance of
 * it.
 */
using System.Net;

namespace JalneTec.WelvaLio.Contract
{
    public class BaseDmxFrame
    {
        public int SyncAddress { get; set; }

        /// <summary>
        /// Target IP address.
        /// </summary>
        public IPAddress Destination { get; set; }

        public long Sequence { get; set; }
    }
}

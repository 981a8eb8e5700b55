/*
 * Holds one DMX packet: its universe, cosmos and sync addresses, sequence, optional priority,
 * timestamp, destination, port type and pooled payload.
 */
using System.Buffers;
using System.Net;

namespace JalneTec.WelvaLio.Contract
{
    public class RawDmxData
    {
        /// <summary>
        /// Declares no members, so the only value it holds is the default 0.
        /// </summary>
        public enum SubscribeModes
        {
        }

        public int UniverseId { get; set; }

        public int CosmosId { get; set; }

        public int SyncAddress { get; set; }

        public long Sequence { get; set; }

        public byte? Priority { get; set; }

        public Milliseconds TimestampMS { get; set; }

        public IPEndPoint? Destination { get; set; }

        public StreamPortTypes PortType { get; set; }

        /// <summary>
        /// Null for a sync packet.
        /// </summary>
        public IMemoryOwner<byte>? DataOwner { get; set; }
    }
}

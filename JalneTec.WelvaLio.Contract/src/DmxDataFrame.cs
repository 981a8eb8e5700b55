/*
 * A DMX frame that adds a universe's channel bytes, a universe id and a priority to the base frame
 * fields. A frame can be built three ways: the parameterless constructor starts with an empty data
 * array, the copy constructor takes another frame's values, and CreateFrame takes explicit values
 * with priority defaulting to 100.
 */
using System.Linq;
using System.Net;

namespace JalneTec.WelvaLio.Contract
{
    public class DmxDataFrame : BaseDmxFrame
    {
        public byte[] Data { get; set; }

        /// <summary>
        ///  Universe id, this is for the out side world.
        ///  </summary>
        public int UniverseId { get; set; } = 0;

        public byte Priority { get; set; } = 100;

        public DmxDataFrame()
        {
            Data = new byte[0];
        }

        /// <summary>
        /// Data is assigned by reference, so the copy and the source share one byte array.
        /// </summary>
        public DmxDataFrame(DmxDataFrame source)
        {
            this.Data = source.Data;
            this.UniverseId = source.UniverseId;
            this.SyncAddress = source.SyncAddress;
            this.Destination = source.Destination;
            this.Sequence = source.Sequence;
            this.Priority = source.Priority;
        }

        public static DmxDataFrame CreateFrame(int universeId, int syncAddress, byte[] data, IPAddress destination, long sequence, byte priority = 100)
        {
            return new DmxDataFrame()
            {
                UniverseId = universeId,
                SyncAddress = syncAddress,
                Data = data,
                Destination = destination,
                Sequence = sequence,
                Priority = priority
            };
        }

        /// <summary>
        /// An empty Data array counts as all black, because All returns true on no elements.
        /// </summary>
        public bool IsAllBlack()
        {
            return Data.All(d => d == 0);
        }
    }
}

/*
 * Factory methods for output packets. Each method builds the inner frame and stores the file
 * position and timestamp on the packet itself. The sequence, sync address and destination go into
 * the frame.
 */
using System.Net;

namespace JalneTec.WelvaLio.Contract
{
    public class DmxDataOutputPacket : DmxDataPacket
    {
        public DmxDataOutputPacket()
        {
        }

        public static DmxDataOutputPacket CreateFullFrame(long filePosition, Milliseconds timestamp, long sequence, int universeId, IPAddress destination, byte[] data, int syncAddress, byte priority = 100)
        {
            return new DmxDataOutputPacket()
            {
                FilePosition = filePosition,
                Content = DmxDataFrame.CreateFrame(universeId, syncAddress, data, destination, sequence, priority),
                TimestampMS = timestamp
            };
        }

        /// <summary>
        /// Content is whatever SyncFrame.CreateFrame returns. Unlike CreateFullFrame, this sets no
        /// universe, data or priority.
        /// </summary>
        public static DmxDataOutputPacket CreateSync(long filePosition, Milliseconds timestamp, long sequence, int syncAddress, IPAddress destination)
        {
            return new DmxDataOutputPacket()
            {
                FilePosition = filePosition,
                Content = SyncFrame.CreateFrame(syncAddress, destination, sequence),
                TimestampMS = timestamp
            };
        }
    }
}

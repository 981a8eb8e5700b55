/*
 * Pairs a frame with its file position and timestamp.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class DmxDataPacket
    {
        public long FilePosition { get; set; }

        public Milliseconds TimestampMS { get; set; }

        public BaseDmxFrame Content { get; set; }
    }
}

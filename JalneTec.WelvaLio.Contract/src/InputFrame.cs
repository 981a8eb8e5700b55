using System.Linq;

namespace JalneTec.WelvaLio.Contract
{
    public class InputFrame : OutputFrame
    {
        public long FilePosition { get; set; }

        /// <summary>
        /// Position in input
        /// </summary>
        public long Position { get; set; }

        public int LoopCount { get; set; }

        /// <summary>
        /// All position fields and LoopCount start at zero, and Operation at its default enum
        /// value.
        /// </summary>
        public InputFrame()
        {
        }

        // Debag data to identify the source of the frame

        // This is really the player id from the input
        public int InstanceId { get; set; }

        public FrameDataOperations Operation { get; set; }
    }
}

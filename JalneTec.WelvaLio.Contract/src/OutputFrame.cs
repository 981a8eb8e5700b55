/*
 * A Frame extended with its output timestamp in Milliseconds.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class OutputFrame : Frame
    {
        public Milliseconds TimestampMS { get; set; }
    }
}

/*
 * Abstract base for timeline events, giving each one a name and a track number.
 */
namespace JalneTec.WelvaLio.Contract
{
    public abstract class TimelineEvent
    {
        public string Name { get; set; }

        public int Track { get; set; }
    }
}

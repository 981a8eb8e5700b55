/*
 * A preloaded timeline instance with a settable, nullable master clock offset.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface ITimelinePreloadInstance
    {
        Milliseconds? MasterClockOffset { get; set; }
    }
}

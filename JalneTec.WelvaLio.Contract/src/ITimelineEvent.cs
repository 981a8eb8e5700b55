/*
 * Capability interfaces for timeline events. Background events expose a Finished event with pause,
 * resume and stop. Preloadable events create an instance, preload it, then trigger it. Plain
 * events trigger at a timestamp.
 */
using System.Threading;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface ITimelineEventBackground
    {
        ManualResetEvent Finished { get; }

        void Pause();

        void Resume();

        void Stop();
    }

    public interface ITimelineEventHasPreload
    {
        string Name { get; }

        ITimelinePreloadInstance CreateInstance();

        /// <summary>
        /// The instance from CreateInstance is passed to both Preload and TriggerAsync, so per-run
        /// state can live there rather than in the event.
        /// </summary>
        Task Preload(ITimelinePreloadInstance preloadInstance, Milliseconds triggerMS, ITimelineInstance timelineInstance, Milliseconds scrubOffset);

        Task TriggerAsync(ITimelinePreloadInstance preloadInstance, Milliseconds timestampMS, Milliseconds scrubOffset);

        int Track { get; }
        TimelineEventMainTypes MainType { get; }
    }

    public interface ITimelineEventTrigger
    {
        void Trigger(Milliseconds timestampMS);
    }

    public interface ITimelineEventTriggerAsync
    {
        Task TriggerAsync(Milliseconds timestampMS);
    }

    public interface ITimelineInstance
    {
        Milliseconds? MasterClockOffset { get; }

        void TriggerDataOperation((Milliseconds, TriggerDataOperations, object) value);
    }
}

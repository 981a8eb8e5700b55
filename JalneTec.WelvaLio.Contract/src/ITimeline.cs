/*
 * A timeline with id, name, code, duration and optional fade-in and fade-out durations, plus
 * fade-out and stop commands.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface ITimeline
    {
        int? InternalId { get; }

        string Name { get; }

        string Code { get; }

        Milliseconds DurationMS { get; set; }

        Milliseconds? FadeInDuration { get; set; }

        Milliseconds? FadeOutDuration { get; set; }

        void FadeOut(Milliseconds? duration = null, Milliseconds? startTimestamp = null);

        void Stop();
    }
}

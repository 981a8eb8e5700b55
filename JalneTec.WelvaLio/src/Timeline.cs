using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// A timeline as it plays: events at their start times over a duration.
/// </summary>
public class Timeline : ITimeline
{
    public int? InternalId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Code { get; init; } = string.Empty;

    public Milliseconds DurationMS { get; set; }

    public Milliseconds? FadeInDuration { get; set; }

    public Milliseconds? FadeOutDuration { get; set; }

    public List<(Milliseconds StartMS, ITimelineEventHasPreload Event)> Events { get; } = [];

    public bool HasLightEvents => Events.Any(x => x.Event.MainType is TimelineEventMainTypes.Cue or TimelineEventMainTypes.Preset);

    public bool HasSoundEvents => Events.Any(x => x.Event.MainType == TimelineEventMainTypes.Sound);

    /// <summary>Raised by Stop (false) and StopAtCompletion (true) for the player running it.</summary>
    internal event Action<bool>? StopRequested;

    public void Stop() => StopRequested?.Invoke(false);

    public void StopAtCompletion() => StopRequested?.Invoke(true);

    /// <summary>
    /// Fades the dimmable events down over the duration (default FadeOutDuration), then stops.
    /// </summary>
    public void FadeOut(Milliseconds? duration = null, Milliseconds? startTimestamp = null)
    {
        var fadeMS = (duration ?? FadeOutDuration ?? Milliseconds.Zero).InternalValue;
        var events = Events.Select(x => x.Event).OfType<DimmableTimelineEvent>().ToList();
        Task.Run(async () =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (var left = 1.0; left > 0; left = 1 - clock.Elapsed.TotalMilliseconds / fadeMS)
            {
                events.ForEach(x => x.ControllerFadeDimmer.OnNext(left));
                await Task.Delay(25);
            }

            events.ForEach(x => x.ControllerFadeDimmer.OnNext(0));
            Stop();
        });
    }
}

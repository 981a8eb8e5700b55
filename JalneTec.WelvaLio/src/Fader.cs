using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// A timed fade; a null start time starts it on the first processed tick. Linked faders follow
/// its position.
/// </summary>
public class Fader : BaseFader, IFader
{
    private readonly Milliseconds duration;
    private Milliseconds? startTimestampMS;
    private bool started;
    private readonly List<ILinkedFader> linkedFaders = [];

    public Fader(string fadeKey, Milliseconds duration, Milliseconds? startTimestampMS, Action<double> action, double startValue, double endValue, Action? preAction, Action? postAction)
        : this(fadeKey, duration, startTimestampMS, [new FaderData(startValue, endValue, action)], preAction, postAction)
    {
    }

    public Fader(string fadeKey, Milliseconds duration, Milliseconds? startTimestampMS, IList<FaderData> data, Action? preAction, Action? postAction)
        : base(fadeKey, preAction, postAction, data)
    {
        this.duration = duration;
        this.startTimestampMS = startTimestampMS;
    }

    public void AddLinkedFader(ILinkedFader fader)
    {
        lock (linkedFaders)
            linkedFaders.Add(fader);
    }

    /// <summary>
    /// IsStarted is true on the tick the fade starts, IsFinished on the tick it reaches its end
    /// (or on the last frame, which jumps to the end).
    /// </summary>
    public (bool IsStarted, bool IsFinished) Process(Milliseconds timestampMS, bool isLastFrame)
    {
        startTimestampMS ??= timestampMS;
        if (!isLastFrame && timestampMS < startTimestampMS.Value)
            return (false, false);

        var justStarted = !started;
        if (justStarted)
        {
            started = true;
            PreAction?.Invoke();
        }

        var position = isLastFrame || duration <= Milliseconds.Zero ? 1.0 : Math.Min(1.0, ((timestampMS - startTimestampMS.Value) / duration).InternalValue);
        Apply(position);

        List<ILinkedFader> linked;
        lock (linkedFaders)
            linked = [.. linkedFaders];
        foreach (var fader in linked.OfType<LinkedFader>())
        {
            if (justStarted)
                fader.PreAction?.Invoke();
            fader.Apply(position);
            if (position >= 1.0)
            {
                // Like the stager's own post actions, run outside the scheduler's pass
                if (fader.PostAction is { } postAction)
                    ThreadPool.QueueUserWorkItem(_ => postAction());
                fader.Completed = true;
            }
        }

        return (justStarted, position >= 1.0);
    }
}

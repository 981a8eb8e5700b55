using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// A keyed set of value segments (start to end) that a fade position between 0 and 1 drives.
/// </summary>
public abstract class BaseFader
{
    private static int lastFadeId;

    protected BaseFader(string fadeKey, Action? preAction, Action? postAction, IList<FaderData> data)
    {
        FadeId = Interlocked.Increment(ref lastFadeId);
        FadeKey = fadeKey;
        PreAction = preAction;
        PostAction = postAction;
        Data = data;
    }

    public int FadeId { get; }

    public string FadeKey { get; }

    public Action? PreAction { get; }

    public Action? PostAction { get; }

    public bool Completed { get; set; }

    protected IList<FaderData> Data { get; }

    internal void Apply(double position)
    {
        foreach (var item in Data)
        {
            item.Setter?.Invoke(item.StartValue + (item.EndValue - item.StartValue) * position);
        }
    }
}

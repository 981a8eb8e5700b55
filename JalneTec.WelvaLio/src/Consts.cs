namespace JalneTec.WelvaLio;

public static class Consts
{
    /// <summary>
    /// Fades this short or shorter are applied at once.
    /// </summary>
    public static readonly Milliseconds MinimumFadeDuration = Milliseconds.FromMS(50);
}

/*
 * Each of the five level setters stores its value and rebuilds the byte table from the product of
 * all five, clamped to 0–1, then calls DimmerChanged for subclasses. The table is replaced rather
 * than edited in place, so a reader holding a copied reference always sees one consistent level.
 */
namespace JalneTec.WelvaLio;

/// <summary>
/// Holds the dimmer levels of a player; their product drives a 256-entry lookup table.
/// </summary>
public abstract class DimmerController
{
    private double masterDimmer = 1.0;
    private double controllerDimmer = 1.0;
    private double cueDimmer = 1.0;
    private double controllerFadeDimmer = 1.0;
    private double playerFadeDimmer = 1.0;

    /// <summary>
    /// Entry i is the output for input byte i. The constructor fills it as the identity, since
    /// every level starts at 1.
    /// </summary>
    protected byte[] dimmerLookupTable = new byte[256];

    protected DimmerController()
    {
        UpdateDimmer();
    }

    public double MasterDimmer { get => masterDimmer; set { masterDimmer = value; UpdateDimmer(); } }

    public double ControllerDimmer { get => controllerDimmer; set { controllerDimmer = value; UpdateDimmer(); } }

    public double CueDimmer { get => cueDimmer; set { cueDimmer = value; UpdateDimmer(); } }

    public double ControllerFadeDimmer { get => controllerFadeDimmer; set { controllerFadeDimmer = value; UpdateDimmer(); } }

    public double PlayerFadeDimmer { get => playerFadeDimmer; set { playerFadeDimmer = value; UpdateDimmer(); } }

    /// <summary>
    /// Uses the unclamped product, so a level above 1 also counts as needing the dimmer.
    /// </summary>
    public bool RequiresDimmer => GetDimmerValue() != 1.0;

    public double GetDimmerValue() => masterDimmer * controllerDimmer * cueDimmer * controllerFadeDimmer * playerFadeDimmer;

    protected virtual void DimmerChanged(double value)
    {
    }

    private void UpdateDimmer()
    {
        var value = Math.Clamp(GetDimmerValue(), 0.0, 1.0);
        var table = new byte[256];
        for (var i = 0; i < table.Length; i++)
        {
            // For example, at 0.5, input 255 gives Math.Round(127.5), which rounds to even, 128;
            // input 3 gives 1.5, which rounds to 2.
            table[i] = (byte)Math.Round(i * value);
        }

        // Swapped in whole after it is filled, so no reader sees a half-built table.
        dimmerLookupTable = table;
        DimmerChanged(value);
    }
}

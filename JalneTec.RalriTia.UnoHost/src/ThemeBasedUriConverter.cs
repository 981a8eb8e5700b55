namespace JalneTec.RalriTia;

/// <summary>
/// Picks the light or dark variant of theme-dependent image URIs.
/// </summary>
public static class ThemeBasedUriConverter
{
    public static bool IsDarkMode { get; set; }
}

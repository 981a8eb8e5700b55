using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// What the start found out, before any service exists
/// </summary>
public static class StartupService
{
    public static ReleaseData ReleaseData { get; } = new();

    public static Release? SavedRelease { get; set; }

    public static BalenaInfoEnricher BalenaInfoEnricherInstance { get; } = new();
}

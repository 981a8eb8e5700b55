/*
 * Describes a release by its optional version, version prefix and date.
 */
namespace JalneTec.RalriTia.Services;

public class ReleaseData
{
    public string? Version { get; set; }

    public string? VersionPrefix { get; set; }

    public DateTime? Date { get; set; }
}

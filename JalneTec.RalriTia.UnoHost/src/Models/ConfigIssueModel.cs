using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// One configuration issue as the config issues screen lists it.
/// </summary>
public class ConfigIssueModel(ConfigIssue issue)
{
    public string? Title { get; } = issue.Title;

    public string? Text { get; } = issue.Text;

    public IssueSeverities Severity { get; } = issue.Severity;
}

/*
 * Maps a release record from JSON and converts it into the program's Release object.
 */
using JalneTec.RalriTia.BusinessObject;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

public class BalenaRelease
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("commit")]
    public string Commit { get; set; } = string.Empty;

    [JsonProperty("is_finalized_at__date")]
    public DateTime? IsFinalizedAtDate { get; set; }

    [JsonProperty("known_issue_list")]
    public string? KnownIssueList { get; set; }

    [JsonProperty("note")]
    public string? Note { get; set; }

    [JsonProperty("semver")]
    public string? Semver { get; set; }

    /// <summary>
    /// Revision feeds Version. For example, semver "2.1.0" with revision 3 gives "2.1.0+rev3",
    /// while a null or 0 revision leaves "2.1.0" because the comparison with 0 is then false.
    /// </summary>
    [JsonProperty("revision")]
    public int? Revision { get; set; }

    /// <summary>
    /// The version as Balena shows it: semver, with "+rev{n}" from the second build of a version on
    /// </summary>
    [JsonIgnore]
    public string Version => Revision > 0 ? $"{Semver}+rev{Revision}" : Semver ?? string.Empty;

    /// <summary>
    /// Null notes and known issues become empty strings. The caller supplies isCurrent because a
    /// release record does not say which release the device is running.
    /// </summary>
    public Release GetRelease(bool isCurrent)
    {
        return new Release
        {
            Id = Id,
            Commit = Commit,
            ReleaseDate = IsFinalizedAtDate,
            KnownIssues = KnownIssueList ?? string.Empty,
            ReleaseNotes = Note ?? string.Empty,
            Version = Version,
            IsCurrent = isCurrent
        };
    }
}

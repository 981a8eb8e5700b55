/*
 * A release record: its id, commit, optional date, known issues, notes, channel, version and an
 * IsCurrent flag; text fields start empty, not null.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class Release
    {
        public long Id { get; set; }

        public string Commit { get; set; } = string.Empty;

        public DateTime? ReleaseDate { get; set; }

        public string KnownIssues { get; set; } = string.Empty;

        public string ReleaseNotes { get; set; } = string.Empty;

        public string Channel { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public bool IsCurrent { get; set; }
    }
}

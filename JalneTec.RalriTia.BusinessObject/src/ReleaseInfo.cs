using System.Text.RegularExpressions;

namespace JalneTec.RalriTia.BusinessObject
{
    public class ReleaseInfo
    {
        public IList<Release> Releases { get; set; } = new List<Release>();

        public string? CurrentVersion { get; set; }

        public string? CurrentChannel { get; set; }

        /// <summary>
        /// The leading dotted number of a version text ("snap.1.2.3+g1" gives "1.2.3"); empty when there is none.
        /// </summary>
        public static string ExtractVersion(string? versionText)
        {
            if (string.IsNullOrEmpty(versionText))
            {
                return string.Empty;
            }

            Match match = Regex.Match(versionText, @"\d+(\.\d+){1,3}");
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>
        /// Marks the releases whose version is the current version as current.
        /// </summary>
        public void UpdateCurrent()
        {
            string current = ExtractVersion(CurrentVersion);
            foreach (Release release in Releases)
            {
                release.IsCurrent = current != string.Empty && ExtractVersion(release.Version) == current;
            }
        }

        /// <summary>
        /// True when a release on the current channel has a higher version than the current one.
        /// </summary>
        public bool IsRemoteVersionNewer()
        {
            if (!Version.TryParse(ExtractVersion(CurrentVersion), out Version? current))
            {
                return false;
            }

            return Releases.Any(x => (string.IsNullOrEmpty(CurrentChannel) || x.Channel == CurrentChannel)
                && Version.TryParse(ExtractVersion(x.Version), out Version? remote) && remote > current);
        }
    }
}

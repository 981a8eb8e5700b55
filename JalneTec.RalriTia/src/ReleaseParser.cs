/*
 * Turns two JSON feeds into Release lists: a download manifest gives at most one "main" release,
 * and a snap info document gives one release per channel-map entry for the current process
 * architecture, newest first. Both call a supplied converter to local time and leave ReleaseDate
 * null when no date is known. TryGetReleasedAt both orders the snap entries and supplies their
 * dates, using DateTimeOffset.MinValue to mean no date.
 */
using System.Runtime.InteropServices;
using JalneTec.RalriTia.BusinessObject;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia;

public static class ReleaseParser
{
    public static IList<Release> ParseJalneTecManifest(string manifestJson, Func<DateTime, DateTime> toLocalDateTime)
    {
        DownloadManifestResponse? manifest = JsonConvert.DeserializeObject<DownloadManifestResponse>(manifestJson);
        string version = ReleaseInfo.ExtractVersion(manifest?.Version);
        List<Release> releases = new();

        // A manifest whose extracted version is blank gives an empty list, not a release without a
        // version.
        if (!string.IsNullOrWhiteSpace(version))
        {
            releases.Add(new Release
            {
                Channel = "main",
                Version = version,
                ReleaseDate = manifest?.ReleaseDate is null
                    ? null
                    : toLocalDateTime(manifest.ReleaseDate.Value)
            });
        }

        return releases;
    }

    public static IList<Release> ParseSnapInfo(string snapInfoJson, Architecture processArchitecture, Func<DateTime, DateTime> toLocalDateTime)
    {
        JObject root = JObject.Parse(snapInfoJson);
        // Any other architecture, such as X86, falls back to the amd64 entries.
        string architecture = processArchitecture switch
        {
            Architecture.X64 => "amd64",
            Architecture.Arm64 => "arm64",
            Architecture.Arm => "armhf",
            _ => "amd64"
        };

        // A missing channel-map gives an empty list. Entries with no readable date get MinValue
        // and so sort last.
        List<JObject> channelMaps = root["channel-map"]?
            .OfType<JObject>()
            .Where(x => string.Equals(x["channel"]?["architecture"]?.Value<string>(), architecture, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => TryGetReleasedAt(x))
            .ToList() ?? new List<JObject>();

        List<Release> releases = new();

        foreach (JObject channelMap in channelMaps)
        {
            // Read again here because the sort key is not kept.
            DateTimeOffset releasedAt = TryGetReleasedAt(channelMap);
            releases.Add(new Release
            {
                Version = ReleaseInfo.ExtractVersion(channelMap["version"]?.Value<string>()),
                Channel = channelMap["channel"]?["name"]?.Value<string>() ?? string.Empty,
                ReleaseDate = releasedAt == DateTimeOffset.MinValue
                    ? null
                    : toLocalDateTime(releasedAt.UtcDateTime)
            });
        }

        return releases;
    }

    /// <summary>
    /// Returns MinValue when the date is absent, unparsable, or reading it throws for any reason.
    /// </summary>
    internal static DateTimeOffset TryGetReleasedAt(JObject? channelMap)
    {
        try
        {
            JToken? releasedAt = channelMap?["channel"]?["released-at"];
            if (releasedAt is null)
            {
                return DateTimeOffset.MinValue;
            }

            if (releasedAt.Type == JTokenType.Date)
            {
                // A token Json.NET already parsed as a date is taken as it stands, keeping its zone.
                return (DateTimeOffset)releasedAt;
            }

            return DateTimeOffset.TryParse(releasedAt.Value<string>(), out DateTimeOffset parsed) ? parsed : DateTimeOffset.MinValue;
        }
        catch
        {
            return DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Shape of the download manifest JSON. Json.NET parses releaseDate into a DateTime.
    /// </summary>
    private sealed class DownloadManifestResponse
    {
        [JsonProperty("version")]
        public string? Version { get; set; }

        [JsonProperty("releaseDate")]
        public DateTime? ReleaseDate { get; set; }

        [JsonProperty("files")]
        public List<DownloadManifestFile>? Files { get; set; }
    }

    private sealed class DownloadManifestFile
    {
        [JsonProperty("arch")]
        public string? Arch { get; set; }

        [JsonProperty("filename")]
        public string? Filename { get; set; }
    }
}

/*
 * Maps a device record: its id, its owning application reference and the releases it runs, which
 * stay an empty list when the field is absent.
 */
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Models;

public class BalenaDevice
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("belongs_to__application")]
    public BalenaReference? BelongsToApplication { get; set; }

    [JsonProperty("is_running__release")]
    public List<BalenaRelease> IsRunningRelease { get; set; } = new();
}

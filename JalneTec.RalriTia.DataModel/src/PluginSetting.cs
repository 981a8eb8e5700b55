/*
 * Keeps a plugin name's string value alongside a content hash, the hash at the last backup, and a
 * creation time.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class PluginSetting
    {
        public int PluginSettingId { get; set; }
        public string? PluginName { get; set; }
        public string? Value { get; set; }
        public string? ContentHash { get; set; }
        public string? LastBackupContentHash { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}

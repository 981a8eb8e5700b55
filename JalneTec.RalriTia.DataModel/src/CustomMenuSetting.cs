/*
 * Entity for a custom menu setting: its Value, a ContentHash beside the hash recorded at the last
 * backup, Enabled and OnlyAdmin flags, and audit columns without Deleted.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class CustomMenuSetting
    {
        public int CustomMenuSettingId { get; set; }
        public string? Value { get; set; }
        public string? ContentHash { get; set; }
        public string? LastBackupContentHash { get; set; }
        public bool Enabled { get; set; }
        public bool OnlyAdmin { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public int? CreatedUserId { get; set; }
    }
}

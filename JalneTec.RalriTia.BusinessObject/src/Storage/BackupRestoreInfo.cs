/*
 * Groups a backup's data and a title with a list of backup types, each paired with an optional sub
 * item.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject.Storage
{
    public class BackupRestoreInfo
    {
        public BackupData BackupData { get; set; } = null!;
        public string Title { get; set; } = null!;
        public List<(BackupTypes BackupType, BackupData.SubItem? SubItem)> Items { get; set; } = new();
    }
}

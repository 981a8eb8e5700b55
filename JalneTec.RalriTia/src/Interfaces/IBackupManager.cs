using JalneTec.RalriTia.BusinessObject.Storage;

namespace JalneTec.RalriTia.Interfaces;

public interface IBackupManager
{
    /// <summary>
    /// Reads what a backup zip holds; null when the file isn't a readable backup
    /// </summary>
    BackupData? GetBackupData(string backupFilename);
}

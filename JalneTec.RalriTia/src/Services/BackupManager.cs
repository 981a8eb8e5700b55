/*
 * Opens a backup zip and deserialises its backup.json entry into BackupData. It returns null when
 * the entry is missing, or when the file can't be read or parsed, in which case it also logs a
 * warning.
 */
using System.IO.Compression;
using JalneTec.RalriTia.BusinessObject.Storage;
using JalneTec.RalriTia.Interfaces;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Reads backup zips: what they hold is in their backup.json entry
/// </summary>
public class BackupManager(ILogger<BackupManager> log) : IBackupManager
{
    public const string BackupDataEntry = "backup.json";

    public BackupData? GetBackupData(string backupFilename)
    {
        try
        {
            using var archive = ZipFile.OpenRead(backupFilename);
            var entry = archive.GetEntry(BackupDataEntry);
            // A zip without the entry is not treated as an error and logs nothing.
            if (entry == null)
                return null;
            using var reader = new StreamReader(entry.Open());
            // DeserializeObject also returns null when the entry holds the JSON literal null.
            return JsonConvert.DeserializeObject<BackupData>(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
        {
            log.LogWarning(ex, "Unable to read backup {File}: {Message}", backupFilename, ex.Message);
            return null;
        }
    }
}

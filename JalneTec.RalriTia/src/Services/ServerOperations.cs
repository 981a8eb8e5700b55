using System.IO.Compression;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Storage;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio.Contract;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The server operations of this host: the show database, and backups of it with the configuration
/// and the cue, sound and image files. A full backup holds the folders as they are; a cue or sound
/// backup holds each file with its record (CueVersion1/SoundVersion1) as "{code}-{id}.json", a
/// preset backup only the records.
/// </summary>
public class ServerOperations : DataManager, IServerOperations
{
    private readonly IConfigManager configManager;

    public ServerOperations(ILoggerFactory loggerFactory, IConfigManager configManager)
        : base(loggerFactory, configManager.CurrentHostConfig.DatabaseFolder)
    {
        this.configManager = configManager;
    }

    private IServerOperations Data => this;

    Task<string> IServerOperations.CreateBackup(BackupDestinationTypes destinationType)
    {
        if (destinationType != BackupDestinationTypes.Local)
            throw new NotSupportedException($"Backups to {destinationType} are not available on this host");

        var host = configManager.CurrentHostConfig;
        return Task.FromResult(WriteBackup(NewBackupData(BackupTypes.Full), zip =>
        {
            // The database is copied through SQLite, so what is still in its write-ahead log is in the copy
            string copy = Path.GetTempFileName();
            using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(host.DatabaseFolder, "MainDb.sqlite") }.ToString()))
            using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Pooling = false }.ToString()))
            {
                source.Open();
                source.BackupDatabase(target);
            }
            zip.CreateEntryFromFile(copy, "MainDb.sqlite");
            File.Delete(copy);
            foreach (var (file, entryName) in FullBackupFiles())
                zip.CreateEntryFromFile(file, entryName);
        }));
    }

    /// <summary>
    /// The files of a full backup besides the database, with their names in the zip
    /// </summary>
    private IEnumerable<(string File, string EntryName)> FullBackupFiles()
    {
        var host = configManager.CurrentHostConfig;
        foreach (var file in new[] { configManager.HostConfigFilename, configManager.OutputConfigFilename }.Where(File.Exists))
            yield return (file, Path.GetFileName(file));
        foreach (var (folder, name) in new[] { (host.CueFolder, "cues"), (host.SoundFolder, "sounds"), (host.ImageFolder, "images") })
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(x => !x.EndsWith(".deleted") && !x.EndsWith(".archive")))
                yield return (file, name + "/" + Path.GetRelativePath(folder, file).Replace('\\', '/'));
        }
    }

    /// <summary>
    /// A full backup's size: its database copy holds what is still in the write-ahead log, so it
    /// lies between the database file and that plus the log
    /// </summary>
    Task<(long MinBytes, long MaxBytes, int FileCount)> IServerOperations.EstimateBackup()
    {
        var database = new FileInfo(Path.Combine(configManager.CurrentHostConfig.DatabaseFolder, "MainDb.sqlite"));
        var files = FullBackupFiles().Select(x => new FileInfo(x.File)).Append(database).ToList();
        long bytes = files.Sum(x => x.Length);
        var writeAheadLog = new FileInfo(database.FullName + "-wal");
        return Task.FromResult((bytes, bytes + (writeAheadLog.Exists ? writeAheadLog.Length : 0), files.Count));
    }

    async Task<string> IServerOperations.CreatePresetBackup(int? presetId)
    {
        var presets = presetId.HasValue ? [await Data.GetPreset(presetId.Value)] : await Data.ListPresets(null, true, false);
        var data = NewBackupData(BackupTypes.Preset);
        return WriteBackup(data, zip => data.Presets = presets.Select(preset => AddItem(zip, preset.Code, preset.Name, preset.PresetId, null, preset)).ToList());
    }

    async Task<string> IServerOperations.CreateCueBackup(int? cueId)
    {
        var cues = cueId.HasValue ? [await Data.GetCue(cueId.Value)] : await Data.ListCues(null, false);
        cues = cues.Where(x => x.CueType == CueTypes.File).ToList();
        var folder = configManager.CurrentHostConfig.CueFolder;
        var data = NewBackupData(BackupTypes.Cue);
        return WriteBackup(data, zip => data.Cues = cues.Select(cue => AddItem(zip, cue.Code, cue.Name, cue.CueId,
            Path.Combine(folder, Cue.GetCueFileName(cue.CueId, cue.CueType)), new CueVersion1(cue))).ToList());
    }

    async Task<string> IServerOperations.CreateSoundBackup(int? soundId)
    {
        var sounds = soundId.HasValue ? [await Data.GetSound(soundId.Value)] : await Data.ListSounds(null, false);
        var folder = configManager.CurrentHostConfig.SoundFolder;
        var data = NewBackupData(BackupTypes.Sound);
        return WriteBackup(data, zip => data.Sounds = sounds.Select(sound => AddItem(zip, sound.Code, sound.Name, sound.SoundId,
            Path.Combine(folder, Sound.GetSoundFileName(sound.SoundId, sound.FileFormat)), new SoundVersion1(sound))).ToList());
    }

    private BackupData NewBackupData(BackupTypes type) => new() { BackupType = type, MachineName = configManager.DeviceName, Timestamp = DateTimeOffset.UtcNow };

    private static BackupData.SubItem AddItem(ZipArchive zip, string code, string? name, int id, string? contentFile, object record)
    {
        var item = new BackupData.SubItem { Code = code, Name = name, FileName = $"{code}-{id}.json" };
        if (contentFile != null)
            zip.CreateEntryFromFile(contentFile, Path.GetFileName(contentFile));
        using (var writer = new StreamWriter(zip.CreateEntry(item.FileName).Open()))
            writer.Write(JsonConvert.SerializeObject(record));
        return item;
    }

    /// <summary>
    /// Writes a zip in the backup folder, backup.json last; returns its full name
    /// </summary>
    private string WriteBackup(BackupData data, Action<ZipArchive> addContent)
    {
        string filename = Path.Combine(configManager.CurrentHostConfig.BackupFolder,
            $"{configManager.GetProductFileName()}-{data.BackupType}-{data.Timestamp:yyyyMMdd-HHmmss}.zip");
        filename = FileUtility.GetAvailableFileName(filename);
        using (var zip = ZipFile.Open(filename, ZipArchiveMode.Create))
        {
            addContent(zip);
            using var writer = new StreamWriter(zip.CreateEntry(BackupManager.BackupDataEntry).Open());
            writer.Write(JsonConvert.SerializeObject(data));
        }

        return filename;
    }
}

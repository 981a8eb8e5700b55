/*
 * Loads the saved system state, imports fixture profiles, cues and sounds, and restores backups;
 * authentication, backup creation and fixture queries are passed straight to serverOperations.
 * Saved state is read from the config folder, and older formats are turned into
 * SystemStateVersion1 by mapping stored numeric ids to codes. Each cue or sound import builds its
 * record, saves it, and then saves its content file. Backup imports unpack archive entries into a
 * scratch folder and delete it in a finally block. RestoreBackup works in a fixed order: extract,
 * replace content folders, copy the database and config, clear the system state, then re-import
 * cues or sounds.
 */
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.RalriTia.BusinessLogic;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Storage;
using JalneTec.RalriTia.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Linq;

namespace JalneTec.RalriTia.Services; 
public partial class StorageManager : IStorageManager, IAsyncDisposable
{
    /// <summary>
    /// Returns null when no state file exists, when the stored version is neither 0 nor 1, or when
    /// anything throws; a throw is logged as a warning. The three lookups below let legacy formats
    /// swap numeric ids for codes.
    /// </summary>
    public async Task<SystemStateVersion1> GetSavedSystemState()
    {
        try
        {
            string folder = this.configManager.CurrentHostConfig.ConfigFolder;

            var fixtureDictionary = GetFixtureInstanceIdToCode();
            var zoneDictionary = GetZoneIdToCode();
            // Preset codes come from the server's list; if a PresetId repeats, the indexer keeps
            // the last code seen.
            var presetDictionary = new Dictionary<int, string>();
            foreach(var preset in await this.serverOperations.ListPresets(null, false, false))
            {
                presetDictionary[preset.PresetId] = preset.Code;
            }

            // TryGetValue sets code to default on a miss, so each lookup returns null for an
            // unknown id and never throws.
            Func<int, string> fixtureInstanceIdToCode = (id) =>
            {
                fixtureDictionary.TryGetValue(id, out var code);
                return code;
            };

            Func<int, string> zoneIdToCode = (id) =>
            {
                zoneDictionary.TryGetValue(id, out var code);
                return code;
            };

            Func<int, string> presetIdToCode = (id) =>
            {
                presetDictionary.TryGetValue(id, out var code);
                return code;
            };

            // system_state.json takes precedence; fixture_state.json is only looked at when
            // system_state.json is absent.
            var filenameState = Path.Combine(folder, "system_state.json");
            if (!File.Exists(filenameState))
            {
                var filenameFixture = Path.Combine(folder, "fixture_state.json");
                if (File.Exists(filenameFixture))
                {
                    // If deserialization throws, the catch returns null before the delete runs, so
                    // the legacy file is kept; once read, it is deleted even if the result is
                    // null.
                    var legacyFixtureState = JsonConvert.DeserializeObject<FixtureStateVersion0>(await File.ReadAllTextAsync(filenameFixture), jsonSettings);
                    File.Delete(filenameFixture);
                    if (legacyFixtureState != null)
                    {
                        var fixtureState = legacyFixtureState.GetFixtureState(fixtureInstanceIdToCode, zoneIdToCode);
                        var systemState1 = new SystemStateVersion1()
                        {
                            FixtureState2 = new FixtureStateVersion2(fixtureState)
                        };
                        // The migrated state is written as system_state.json, so later calls take
                        // the other branch and skip the legacy file.
                        PopulateSystemState(systemState1);
                        await SaveSystemState(systemState1);
                        return systemState1;
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
            else
            {
                var json = await File.ReadAllTextAsync(filenameState);

                // The file is first read as SystemStateRoot only to learn SerializationVersion;
                // the same json is then read again as the concrete type. A null root throws here
                // and ends in the catch.
                var stateRoot = JsonConvert.DeserializeObject<SystemStateRoot>(json, jsonSettings);
                if (stateRoot.SerializationVersion == 0)
                {
                    var legacySystemState = JsonConvert.DeserializeObject<SystemStateVersion0>(json, jsonSettings);
                    // Version 0 is converted on every call and is not written back in the newer
                    // format.
                    return legacySystemState.GetSystemState(presetIdToCode, fixtureInstanceIdToCode, zoneIdToCode);
                }
                else if (stateRoot.SerializationVersion == 1)
                {
                    // In version 1 the state sits in a nested JObject; ToObject is called without
                    // jsonSettings, and any other token type gives null.
                    if (stateRoot.State is JObject jsonObject)
                    {
                        return jsonObject.ToObject<SystemStateVersion1>();
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Failed to read system state: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// If a profile with the same ExternalId already exists, its id is copied onto the parsed
    /// profile, so re-importing a file saves under that existing id rather than creating another.
    /// Returns the id from SaveData.
    /// </summary>
    public async Task<int> ImportLightkeyProfile(string filename)
    {
        FixtureProfile fixtureProfile = LightkeyImporter.ImportFixtureProfile(log, filename);
        int? existingFpId = await this.GetFixtureProfileIdFromExternalId(fixtureProfile.ExternalId);
        if (existingFpId.HasValue)
        {
            fixtureProfile.FixtureProfileId = existingFpId.Value;
        }
        var saveData = await this.SaveFixtureProfile(fixtureProfile);
        return saveData.Id;
    }

    /// <summary>
    /// Same flow as ImportLightkeyProfile, with the profile parsed by DaslightImporter instead.
    /// </summary>
    public async Task<int> ImportDaslightProfile(string filename)
    {
        FixtureProfile fixtureProfile = DaslightImporter.ImportFixtureProfile(log, filename);
        int? existingFpId = await this.GetFixtureProfileIdFromExternalId(fixtureProfile.ExternalId);
        if (existingFpId.HasValue)
        {
            fixtureProfile.FixtureProfileId = existingFpId.Value;
        }
        var saveData = await this.SaveFixtureProfile(fixtureProfile);
        return saveData.Id;
    }

    /// <summary>
    /// Rebuilds a cue from backup metadata; the content is not analysed again, and only Bytes is
    /// measured from the file on disk. The record is saved before its content, and the SaveData
    /// from SaveCue is what gets returned.
    /// </summary>
    public async Task<SaveData> ImportCue(string filename, CueVersion1 cueData)
    {
        var newCue = new Cue()
        {
            Bytes = new FileInfo(filename).Length,
            Name = cueData.Name,
            Code = cueData.Code,
            Description = cueData.Description,
            OnlyAdmin = cueData.OnlyAdmin,
            Bounce = cueData.Bounce,
            FileDurationMS = Milliseconds.FromMS(cueData.DurationMS),
            UsedCosmosIds = cueData.UsedCosmosIds,
            PeriodMS = Milliseconds.FromMS(cueData.PeriodMS),
            CueType = CueTypes.File,
            ContentHash = cueData.ContentHash,
            SoundLoop = cueData.SoundLoop,
            ChannelStart = cueData.ChannelStart,
            ChannelEnd = cueData.ChannelEnd,
            InPointMS = cueData.InPointMS,
            OutPointMS = cueData.OutPointMS,
            RestartSoundAtLoop = cueData.RestartSoundAtLoop,
        };

        // The backed-up code is kept unless another cue already uses it; for example, importing
        // code "C7" while "C7" exists stores the cue under whatever GetNextCueCode returns, and
        // the new code is not checked again.
        Cue existing = await this.GetCueByCode(newCue.Code);
        if (existing != null)
        {
            newCue.Code = await this.GetNextCueCode();
        }

        var result = await SaveCue(newCue);
        await this.SaveCueContentAfterAnalysis(filename, newCue, false);
        return result;
    }

    /// <summary>
    /// Throws ArgumentException with only the file name, not the full path, when FileFormatProber
    /// recognises no format.
    /// </summary>
    private IFileReader ProbeFileReader(string filename)
    {
        IFileReader fileReader = FileFormatProber.ProbeAndOpenFile(filename);
        if (fileReader == null)
        {
            // Reached when ProbeAndOpenFile returns null.
            throw new ArgumentException("Unknown file format of file " + Path.GetFileName(filename));
        }
        else
            return fileReader;
    }

    /// <summary>
    /// Imports a new media file by analysing it with PreparePlayingFile. The file is probed only
    /// when no reader is passed in, because of the ?? operator. A given externalId also becomes the
    /// Code, with no duplicate check; otherwise the next free code is used. The saved Cue object
    /// itself is returned.
    /// </summary>
    public async Task<Cue> ImportCue(string filename, string name = null, IFileReader fileReader = null, string externalId = null, int? channelStart = null, int? channelEnd = null)
    {
        (Milliseconds DurationOfCueMS, List<int> UsedCosmosIds, Milliseconds? PeriodOfGraphsMS, 
            string Description, Analyzer Analyzer, string IndexFilename) cueData = await PreparePlayingFile(this.loggerFactory, fileReader ?? ProbeFileReader(filename), filename);

        // PeriodMS falls back to default when the analysis found no graph period, and Name falls
        // back to the file name without its extension.
        var newCue = new Cue
        {
            Bytes = new FileInfo(filename).Length,
            Name = name ?? Path.GetFileNameWithoutExtension(filename),
            Code = externalId ?? await this.GetNextCueCode(),
            Description = cueData.Description,
            FileDurationMS = cueData.DurationOfCueMS,
            UsedCosmosIds = cueData.UsedCosmosIds,
            PeriodMS = cueData.PeriodOfGraphsMS ?? default,
            CueType = CueTypes.File,
            ExternalId = externalId,
            ChannelStart = channelStart,
            ChannelEnd = channelEnd
        };

        await this.SaveCue(newCue);
        // The analyser and index file from the analysis step are handed to SaveCueContent, so
        // content is stored from the same analysis that filled the record.
        await this.SaveCueContent(newCue, filename, cueData.Analyzer, cueData.IndexFilename, true);
        return newCue;
    }

    /// <summary>
    /// Format, duration, bit depth, sample rate and channel count come from audioManager reading
    /// the file; Volume starts at 1.
    /// </summary>
    public async Task<SaveData> ImportSound(string filename, string name)
    {
        SoundData soundData = this.audioManager.GetDataFromSound(filename);
        var newSound = new Sound
        {
            Bytes = new FileInfo(filename).Length,
            Name = name ?? Path.GetFileNameWithoutExtension(filename),
            Code = await this.GetNextSoundCode(),
            Volume = 1,
            FileDurationMS = soundData.Duration,
            Bits = soundData.Bits,
            SampleRate = soundData.SampleRate,
            FileFormat = soundData.FileFormat,
            Channels = soundData.Channels
        };

        // The code was just generated, but if a sound already holds it, one more code is
        // requested; there is only this single retry.
        Sound existing = await this.GetSoundByCode(newSound.Code);
        if (existing != null)
        {
            newSound.Code = await this.GetNextSoundCode();
        }

        var result = await this.SaveSound(newSound);
        await this.SaveSoundContent(newSound, filename, soundData);
        return result;
    }

    /// <summary>
    /// Rebuilds a sound from backup metadata and keeps the backed-up code as it is. FileFormat is
    /// parsed ignoring case, and an unknown name makes Enum.Parse throw ArgumentException.
    /// SaveSoundContent gets null for the sound data because the file is not probed here.
    /// </summary>
    public async Task<SaveData> ImportSound(string filename, SoundVersion1 soundData)
    {
        var newSound = new Sound
        {
            Bytes = new FileInfo(filename).Length,
            Name = soundData.Name,
            Code = soundData.Code,
            Description = soundData.Description,
            FileDurationMS = Milliseconds.FromMS(soundData.DurationMS),
            OnlyAdmin = soundData.OnlyAdmin,
            Volume = soundData.Volume,
            Bits = soundData.Bits,
            SampleRate = soundData.SampleRate,
            ContentHash = soundData.ContentHash,
            Channels = soundData.Channels,
            FileFormat = Enum.Parse<SoundFileFormats>(soundData.FileFormat, true),
            InPointMS = soundData.InPointMS,
            OutPointMS = soundData.OutPointMS,
        };

        var result = await this.SaveSound(newSound);
        await this.SaveSoundContent(newSound, filename, null);
        return result;
    }

    /// <summary>
    /// From here to CreateCloudBackup, each call returns serverOperations' task without awaiting
    /// it, so any failure surfaces when the caller awaits.
    /// </summary>
    public Task<User> AuthenticatePin(string pin)
    {
        return this.serverOperations.AuthenticatePin(pin);
    }

    public Task<Api> AuthenticateApi(string apiKey)
    {
        return this.serverOperations.AuthenticateApi(apiKey);
    }

    public Task<FixtureInstance> GetFixtureInstance(int fixtureInstanceId)
    {
        return serverOperations.GetFixtureInstance(fixtureInstanceId);
    }

    public Task<string> CreateBackup(BackupDestinationTypes destinationType)
    {
        return this.serverOperations.CreateBackup(destinationType);
    }

    public Task<BackupInfoFiles> CreateBackupStream(BackupDestinationTypes destinationType)
    {
        return this.serverOperations.CreateBackupStream(destinationType);
    }

    /// <summary>
    /// The tuple gives a minimum and maximum size in bytes and a file count, as reported by
    /// serverOperations.
    /// </summary>
    public Task<(long MinBytes, long MaxBytes, int FileCount)> EstimateBackup()
    {
        return this.serverOperations.EstimateBackup();
    }

    public Task<string> CreatePresetBackup(int? presetId)
    {
        return this.serverOperations.CreatePresetBackup(presetId);
    }

    public Task<string> CreateCueBackup(int? cueId)
    {
        return this.serverOperations.CreateCueBackup(cueId);
    }

    public Task<string> CreateSoundBackup(int? soundId)
    {
        return this.serverOperations.CreateSoundBackup(soundId);
    }

    /// <summary>
    /// Delegates to serverOperations.CloudBackup; the names differ but nothing is added in between.
    /// </summary>
    public Task<string> CreateCloudBackup()
    {
        return this.serverOperations.CloudBackup();
    }

    /// <summary>
    /// Returns false, extracting nothing, when no entry matches. Matching ignores case and swaps
    /// backslashes for forward slashes on both sides, and the first match wins. destinationPath is
    /// a folder: only the entry's file name is kept, so "cues/12.cap" extracted to /tmp/db-backup
    /// becomes /tmp/db-backup/12.cap, overwriting any file already there.
    /// </summary>
    private static bool ExtractSingleFileFromZip(ILogger log, string zipFilePath, string entryPath, string destinationPath)
    {
        log.LogInformation("Extracting {File} from {ZipFile}", entryPath, zipFilePath);

        using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
        {
            // Normalize path for zip entries (they always use forward slashes)
            string normalizedEntryPath = entryPath.Replace('\\', '/');

            var entry = archive.Entries.FirstOrDefault(e =>
                string.Equals(e.FullName.Replace('\\', '/'),normalizedEntryPath,StringComparison.OrdinalIgnoreCase));
            
            if (entry == null)
            {
                return false; // Entry not found
            }

            destinationPath = Path.Combine(destinationPath, Path.GetFileName(entry.FullName));
            entry.ExtractToFile(destinationPath, overwrite: true);
            return true;
        }
    }

    /// <summary>
    /// Restores one cue from a backup archive. The cue's JSON entry is extracted first, and its
    /// CueId names the content entry, which is extracted next. Both go through ImportCue(string,
    /// CueVersion1). folder is a path prefix inside the archive and may be null or empty.
    /// </summary>
    public async Task<Cue> ImportBackupCue(string backupFilename, string fileName, string folder)
    {
        BackupData backup = backupManager.GetBackupData(backupFilename);
        // Unreadable backup data stops the import before the scratch folder is touched.
        if (backup == null) throw new ArgumentException("Unable to read backup data");

        string backupFolder = Path.GetDirectoryName(backupFilename);
        // The scratch folder has a fixed name under the system temp path; anything already in it
        // is deleted before use.
        string backupTempFolder = Path.Combine(Path.GetTempPath(),"db-backup");
        if (Directory.Exists(backupTempFolder)) 
            Directory.Delete(backupTempFolder, true);
        Directory.CreateDirectory(backupTempFolder);

        try
        {
            string filename = fileName;
            if (!string.IsNullOrEmpty(folder))
            {
                filename = Path.Combine(folder, fileName);
            }
            if (!ExtractSingleFileFromZip(log, backupFilename, filename, backupTempFolder))
            {
                throw new FileNotFoundException("Unable to find " + fileName + " in backup file");
            }

            // The JSON is read from the top of the scratch folder because extraction drops the
            // entry's folders.
            var cueFileName = Path.Combine(backupTempFolder, Path.GetFileName(fileName));
            var cueJson = await File.ReadAllTextAsync(cueFileName);
            var cueData = JsonConvert.DeserializeObject<CueVersion1>(cueJson, this.jsonSettings);

            // For CueId 42 with folder "cues", this looks for "cues/42.cap"; on Windows
            // Path.Combine gives "cues\42.cap", which ExtractSingleFileFromZip normalises before
            // matching.
            var cueContentFileName = $"{cueData.CueId}.cap";
            filename = cueContentFileName;
            if (!string.IsNullOrEmpty(folder))
            {
                filename = Path.Combine(folder, cueContentFileName);
            }
            if (!ExtractSingleFileFromZip(log, backupFilename, filename, backupTempFolder))
            {
                throw new FileNotFoundException("Unable to find " + cueContentFileName + " in backup file");
            }

            // The import may give the cue a new code, so the result is fetched from the server by
            // the saved id instead of being rebuilt from cueData.
            var saveData = await this.ImportCue(Path.Combine(backupTempFolder, cueContentFileName), cueData);
            return await this.serverOperations.GetCue(saveData.Id);
        }
        finally
        {
            // Runs on success and on every exception, so extracted files never remain.
            Directory.Delete(backupTempFolder, true);
        }
    }

    /// <summary>
    /// Sound counterpart of ImportBackupCue. Here the content entry name comes from
    /// Sound.GetSoundFileName, using the SoundId and the parsed file format in the JSON.
    /// </summary>
    public async Task<Sound> ImportBackupSound(string backupFilename, string fileName, string folder)
    {
        BackupData backup = backupManager.GetBackupData(backupFilename);
        if (backup == null) throw new ArgumentException("Unable to read backup data");

        string backupFolder = Path.GetDirectoryName(backupFilename);
        string backupTempFolder = Path.Combine(Path.GetTempPath(), "db-backup");
        if (Directory.Exists(backupTempFolder))
            Directory.Delete(backupTempFolder, true);
        Directory.CreateDirectory(backupTempFolder);

        try
        {
            string filename = fileName;
            if (!string.IsNullOrEmpty(folder))
            {
                filename = Path.Combine(folder, fileName);
            }
            if (!ExtractSingleFileFromZip(this.log, backupFilename, filename, backupTempFolder))
            {
                throw new FileNotFoundException("Unable to find " + fileName + " in backup file");
            }

            var soundFileName = Path.Combine(backupTempFolder, Path.GetFileName(fileName));
            var soundJson = await File.ReadAllTextAsync(soundFileName);
            var soundData = JsonConvert.DeserializeObject<SoundVersion1>(soundJson, this.jsonSettings);

            // An unknown FileFormat makes Enum.Parse throw before the second extraction, and the
            // finally block still clears the scratch folder.
            string soundContentFileName = Sound.GetSoundFileName(soundData.SoundId, Enum.Parse<SoundFileFormats>(soundData.FileFormat, true));
            filename = soundContentFileName;
            if (!string.IsNullOrEmpty(folder))
            {
                filename = Path.Combine(folder, soundContentFileName);
            }
            if (!ExtractSingleFileFromZip(this.log, backupFilename, filename, backupTempFolder))
            {
                throw new FileNotFoundException("Unable to find " + soundContentFileName + " in backup file");
            }

            // This overload keeps the backed-up sound code without checking for conflicts, unlike
            // the cue import.
            var saveData = await this.ImportSound(Path.Combine(backupTempFolder, soundContentFileName), soundData);
            return await this.serverOperations.GetSound(saveData.Id);
        }
        finally
        {
            Directory.Delete(backupTempFolder, true);
        }
    }

    /// <summary>
    /// Returns false only when the backup data cannot be read; every other failure throws. The
    /// archive is unpacked into a folder named "x" next to the backup file, and that folder is
    /// removed in finally.
    /// </summary>
    public async Task<bool> RestoreBackup(string backupFilename)
    {
        BackupData backup = backupManager.GetBackupData(backupFilename);
        if (backup == null) return false;

        string backupFolder = Path.GetDirectoryName(backupFilename);
        string backupTempFolder = Path.Combine(Path.GetDirectoryName(backupFilename), "x");
        if (Directory.Exists(backupTempFolder)) 
            Directory.Delete(backupTempFolder, true);
        Directory.CreateDirectory(backupTempFolder);
        try
        {
            // Extract zip file
            await ZipFile.ExtractToDirectoryAsync(backupFilename, backupTempFolder);

            // Remove existing content, it is replaced by the backup (only a full backup holds the content folders)
            if (backup.BackupType == BackupTypes.Full && Directory.Exists(configManager.CurrentHostConfig.ImageFolder))
                Directory.Delete(configManager.CurrentHostConfig.ImageFolder, true);
            if (backup.BackupType == BackupTypes.Full && Directory.Exists(configManager.CurrentHostConfig.CueFolder))
                Directory.Delete(configManager.CurrentHostConfig.CueFolder, true);
            if (backup.BackupType == BackupTypes.Full && Directory.Exists(configManager.CurrentHostConfig.SoundFolder))
                Directory.Delete(configManager.CurrentHostConfig.SoundFolder, true);

            // Config, database and content folders are created for every backup type, because a
            // full restore has just deleted the content folders and the copies below need them to
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(configManager.HostConfigFilename));
            Directory.CreateDirectory(Path.GetDirectoryName(configManager.OutputConfigFilename));
            Directory.CreateDirectory(configManager.CurrentHostConfig.DatabaseFolder);
            Directory.CreateDirectory(configManager.CurrentHostConfig.ImageFolder);
            Directory.CreateDirectory(configManager.CurrentHostConfig.CueFolder);
            Directory.CreateDirectory(configManager.CurrentHostConfig.SoundFolder);

            // New backup, move to config folders
            if (backup.BackupType == BackupTypes.Full &&  Path.Exists(Path.Combine(backupFolder, "cues")))
                this.MoveDirectory(Path.Combine(backupFolder, "cues"), configManager.CurrentHostConfig.CueFolder);
            // Content folders beside the backup file are moved first, then those inside the
            // archive; MoveDirectory overwrites, so a file found in both places ends up as the
            // archive's copy.
            if (backup.BackupType == BackupTypes.Full &&  Path.Exists(Path.Combine(backupFolder, "sounds")))
                this.MoveDirectory(Path.Combine(backupFolder, "sounds"), configManager.CurrentHostConfig.SoundFolder);
            // New backup
            if (backup.BackupType == BackupTypes.Full && Path.Exists(Path.Combine(backupTempFolder, "cues")))
                this.MoveDirectory(Path.Combine(backupTempFolder, "cues"), configManager.CurrentHostConfig.CueFolder);
            if (backup.BackupType == BackupTypes.Full && Path.Exists(Path.Combine(backupTempFolder, "sounds")))
                this.MoveDirectory(Path.Combine(backupTempFolder, "sounds"), configManager.CurrentHostConfig.SoundFolder);
            // Old backup, move images backup to corresponding folder
            if (backup.BackupType == BackupTypes.Full && Path.Exists(Path.Combine(backupTempFolder, "images")))
                this.MoveDirectory(Path.Combine(backupTempFolder, "images"), configManager.CurrentHostConfig.ImageFolder);

            // Both full and database-only backups replace the current database file when the
            // archive holds MainDb.sqlite.
            if (backup.BackupType == BackupTypes.Full || backup.BackupType == BackupTypes.Database)
            {
                // Copy database file to the database folder
                if (File.Exists(Path.Combine(backupTempFolder, "MainDb.sqlite")))
                {
                    log.LogInformation("Restoring {Filename}", "MainDb.sqlite");
                    // Closing the pooled connections writes back and removes the current database's log
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    // The overwrite flag replaces the live database file.
                    File.Copy(Path.Combine(backupTempFolder, "MainDb.sqlite"), Path.Combine(configManager.CurrentHostConfig.DatabaseFolder, "MainDb.sqlite"), true);
                }
            }

            // Host and output configs are restored only from full backups.
            if (backup.BackupType == BackupTypes.Full && File.Exists(Path.Combine(backupTempFolder, "host-config.json")))
            {
                log.LogInformation("Restoring {Filename}", "host-config.json");
                File.Copy(Path.Combine(backupTempFolder, "host-config.json"), configManager.HostConfigFilename, true);

                try
                {
                    string hostConfigJson = await File.ReadAllTextAsync(configManager.HostConfigFilename);
                    // The restored config is loaded into a fresh HostConfig so that its
                    // identifiers can be replaced and the file written back.
                    HostConfig hostConfig = new HostConfig(ConfigManager.DataFolder);
                    JsonConvert.PopulateObject(hostConfigJson, hostConfig, jsonSettings);

                    // New InstanceId and AcnSourceId values stop the restored config from keeping
                    // the identifiers stored in the backup; "n" formats the GUID as 32 hex digits
                    // without hyphens.
                    hostConfig.InstanceId = Guid.NewGuid().ToString("n");
                    hostConfig.AcnSourceId = Guid.NewGuid();

                    hostConfigJson = JsonConvert.SerializeObject(hostConfig, jsonSettings);
                    await File.WriteAllTextAsync(configManager.HostConfigFilename, hostConfigJson);
                }
                catch (Exception ex)
                {
                    // A failure here is only logged and the restore goes on; the copied file then
                    // keeps the identifiers from the backup.
                    log.LogError(ex, "Failed to update config. Message: {Message}", ex.Message);
                }
            }

            if (backup.BackupType == BackupTypes.Full && File.Exists(Path.Combine(backupTempFolder, "output-config.json")))
            {
                log.LogInformation("Restoring {Filename}", "output-config.json");
                File.Copy(Path.Combine(backupTempFolder, "output-config.json"), configManager.OutputConfigFilename, true);
            }

            // Runs for every backup type, after the files are in place and before any cue or sound
            // re-import.
            ClearSystemState();

            // Each .cap file is paired with the first JSON whose name ends in "-" plus the cap's
            // stem; for 42.cap, any file matching *-42.json. A cap with no such JSON is skipped
            // silently.
            if (backup.BackupType == BackupTypes.Cue)
            {
                // Need to save cue files again - first find the cap and the json
                var files = Directory.GetFiles(backupTempFolder, "*.cap");
                foreach (var cueFile in files)
                {
                    var fileStemName = Path.GetFileNameWithoutExtension(cueFile);
                    var jsonFilename = Directory.GetFiles(backupTempFolder, "*-" + fileStemName + ".json").FirstOrDefault();
                    if (jsonFilename != null)
                    {
                        var cueJson = await File.ReadAllTextAsync(jsonFilename);
                        var cueData = JsonConvert.DeserializeObject<CueVersion1>(cueJson, this.jsonSettings);

                        // Do the save cue
                        await this.ImportCue(cueFile, cueData);
                    }
                }
            }

            // Only .wav, .aiff, .flac and .ogg files are paired with their JSON. The extension
            // check is case-sensitive, so ".WAV" files are skipped.
            if (backup.BackupType == BackupTypes.Sound)
            {
                // Need to save sound files again - first find the sound file and the json
                var files = Directory.GetFiles(backupTempFolder);
                foreach (var soundFile in files)
                {
                    var ext = Path.GetExtension(soundFile);
                    if (ext == ".wav" || ext == ".aiff" || ext == ".flac" || ext == ".ogg")
                    {
                        var fileStemName = Path.GetFileNameWithoutExtension(soundFile);
                        var jsonFilename = Directory.GetFiles(backupTempFolder, "*-" + fileStemName + ".json").FirstOrDefault();
                        if (jsonFilename != null)
                        {
                            var soundJson = await File.ReadAllTextAsync(jsonFilename);
                            var soundData = JsonConvert.DeserializeObject<SoundVersion1>(soundJson, this.jsonSettings);

                            // Do the save sound
                            await this.ImportSound(soundFile, soundData);
                        }
                    }
                }
            }

            // true means the steps finished; skipped pairs and missing optional files are not
            // reported.
            return true;
        }
        finally
        {
            Directory.Delete(backupTempFolder, true);
        }
    }

    /// <summary>
    /// Copies every file under sourceFolder and rebuilds its relative subfolder under destFolder,
    /// overwriting existing files. For example, /a/cues/sub/1.cap from /a/cues goes to
    /// destFolder/sub/1.cap. The relative part is cut from the start of each path, so sourceFolder
    /// must prefix the returned file paths as given.
    /// </summary>
    private void CopyDirectory(string sourceFolder, string destFolder)
    {
        // Copy all files
        foreach (string filename in Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories))
        {
            string subFolder = Path.GetDirectoryName(filename).Substring(sourceFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullDest = Path.Combine(destFolder, subFolder, Path.GetFileName(filename));
            this.log.LogInformation("Restoring {Filename} in folder {SubFolder}", Path.GetFileName(filename), subFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(fullDest));
            File.Copy(filename, fullDest, true);
        }
    }

    /// <summary>
    /// Same layout rule as CopyDirectory, but files are moved, overwriting at the destination; the
    /// source subfolders remain, empty.
    /// </summary>
    private void MoveDirectory(string sourceFolder, string destFolder)
    {
        // Move all files
        foreach (string filename in Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories))
        {
            string subFolder = Path.GetDirectoryName(filename).Substring(sourceFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullDest = Path.Combine(destFolder, subFolder, Path.GetFileName(filename));
            this.log.LogInformation("Restoring {Filename} in folder {SubFolder}", Path.GetFileName(filename), subFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(fullDest));
            File.Move(filename, fullDest, true);
        }
    }

    /// <summary>
    /// The server is stored and saved to the host config before connecting, so the setting is kept
    /// even if Connect fails.
    /// </summary>
    public async Task SetupRemoteControl(string server)
    {
        configManager.CurrentHostConfig.RemoteControlServer = server;
        this.configManager.SaveHostConfig();
        await this.connectionTransport.Connect(server);
    }

    public Task<FixtureControlData> GetFixtureControlData(int fixtureInstanceId)
    {
        return this.serverOperations.GetFixtureControlData(fixtureInstanceId);
    }

    public Task<HashSet<string>> GetAllFixtureFunctions(bool includeDisabled)
    {
        return this.serverOperations.GetAllFixtureFunctions(includeDisabled);
    }

    public Task<HashSet<string>> GetFixtureFunctions(int fixtureInstanceId)
    {
        return this.serverOperations.GetFixtureFunctions(fixtureInstanceId);
    }

    /// <summary>
    /// Reads fixtureInstanceCache under lockObject, keyed by code, and returns null for a code not
    /// in the cache.
    /// </summary>
    private int? GetFixtureInstanceIdFromCode(string code)
    {
        lock (this.lockObject)
        {
            FixtureInstance fixtureInstance;
            if (!this.fixtureInstanceCache.TryGetValue(code, out fixtureInstance)) return null;
            return fixtureInstance.FixtureInstanceId;
        }
    }

    /// <summary>
    /// An unknown code yields a completed task with a null result rather than an exception or a
    /// server call.
    /// </summary>
    public Task<HashSet<string>> GetFixtureFunctions(string fixtureInstanceCode)
    {
        int? fixtureInstanceId = GetFixtureInstanceIdFromCode(fixtureInstanceCode);
        if (!fixtureInstanceId.HasValue) return Task.FromResult<HashSet<string>>(null);

        return this.serverOperations.GetFixtureFunctions(fixtureInstanceId.Value);
    }
}

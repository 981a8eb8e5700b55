/*
 * Routes fixture control, dimmer, effect and playback requests either to local managers or to
 * serverOperations, and rewrites cue files on disk. On a remote host, fixture modifier updates are
 * queued in modifiedFixtures under lockObject and signalled through modifierChanged; on a local
 * host, fixtureManager applies them directly. ProcessCue probes and analyzes a file cue and runs
 * one processing command into a temporary file. It then archives the old cue, moves the new file
 * into place, rebuilds the index and saves the refreshed metadata. JSON cues are remapped, or
 * turned into fade masks in memory. Input mappings, cue fade masks, plugin settings and custom
 * menus are loaded or saved through serverOperations and passed to the managers that use them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalneTec.RalriTia.Interfaces;
using System.Net.Http;
using Meadow;
using Meadow.Foundation.Graphics;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Process;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Common;
using JalneTec.WelvaLio.Contract;
using JalneTec.RalriTia.BusinessObject.Storage;

namespace JalneTec.RalriTia.Services;

public partial class StorageManager : IStorageManager, IAsyncDisposable
{
    public void UpdateGlobalFixtureControl(FixtureModifier fixtureModifier)
    {
        // A remote host only records the change for fixtures already present in modifiedFixtures.
        // Fixtures without an entry are not affected, and an empty dictionary makes this a no-op
        // apart from the signal.
        if (configManager.CurrentHostConfig.IsRemote)
        {
            lock (lockObject)
            {
                // One copy is made and the same instance is assigned to every key, so all entries
                // share a single modifier object rather than each getting its own copy.
                FixtureModifier newModifier = new FixtureModifier(fixtureModifier);
                foreach (int key in modifiedFixtures.Keys)
                {
                    modifiedFixtures[key] = newModifier;
                }
                // modifierChanged is signalled while the lock is still held, so whatever reacts to
                // it sees the dictionary already fully updated.
                modifierChanged.Set();
            }
        }
        else
        {
            // A null instance id is passed to fixtureManager for the global case, with
            // preserveMode fixed to false.
            fixtureManager.UpdateFixtureModifier(null, fixtureModifier, nameof(UpdateGlobalFixtureControl), false);
        }
    }

    /// <param name="preserveMode">Attempt to preserve the current mode as much as possible when
    /// applying fixture control settings</param>
    public void UpdateFixtureControl(int fixtureInstanceId, FixtureModifier fixtureModifier, string source, bool preserveMode = false)
    {
        if (configManager.CurrentHostConfig.IsRemote)
        {
            lock (lockObject)
            {
                // This overwrites any pending modifier for the same fixture, so only the latest
                // one per id is kept until it is consumed.
                modifiedFixtures[fixtureInstanceId] = fixtureModifier;
                modifierChanged.Set();
            }
        }
        else
        {
            // The caller's source is extended with this method's name, so a source of "Ui" becomes
            // "Ui.UpdateFixtureControl".
            fixtureManager.UpdateFixtureModifier(fixtureInstanceId, fixtureModifier, source + $".{nameof(UpdateFixtureControl)}", preserveMode);
        }
    }

    public void UpdateFixtureControl(string fixtureInstanceCode, FixtureModifier fixtureModifier, string source)
    {
        // An unknown code yields no id, and the update is then silently dropped.
        int? fixtureInstanceId = GetFixtureInstanceIdFromCode(fixtureInstanceCode);
        if (fixtureInstanceId.HasValue)
            UpdateFixtureControl(fixtureInstanceId.Value, fixtureModifier, source, false);
    }


    void DisplayShutdownOnExternalDisplay()
    {
        if (externalGraphics != null)
        {
            externalGraphics.CurrentFont = new Font12x16();
            externalGraphics.Clear();
            externalGraphics.DrawText(120, 67, "Shut down", Color.Red, ScaleFactor.X1, HorizontalAlignment.Center, VerticalAlignment.Center);
            externalGraphics.Show();
        }
    }

    /// <summary>
    /// A remote host or a host without a lighting license returns at once, without saving anything.
    /// </summary>
    public async Task Shutdown()
    {
        if (configManager.CurrentHostConfig.IsRemote)
        {
            return;
        }
        if (!configManager.HasLightingLicense)
        {
            return;
        }
        log.LogInformation("Shutting down StorageManager");

        // External display updates are switched off before the save. This keeps the shutdown
        // message drawn afterwards from being replaced.
        UpdateExternalDisplay = false;
        try
        {
            // A failed save is logged and not rethrown, so shutdown continues. The shutdown text
            // is only drawn when the save succeeds.
            await SaveSystemState();
            log.LogInformation("System state saved");
            DisplayShutdownOnExternalDisplay();
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Failed to save system state: {Message}", ex.Message);
        }
    }

    public Task SaveSystemState()
    {
        // The live fixture state is snapshotted first and wrapped as FixtureStateVersion2 inside a
        // SystemStateVersion1. PopulateSystemState then fills the rest before the overload writes
        // it.
        FixtureState fixtureState = fixtureManager.GetFixtureState();

        SystemStateVersion1 systemState = new()
        {
            FixtureState2 = new FixtureStateVersion2(fixtureState)
        };
        PopulateSystemState(systemState);

        return SaveSystemState(systemState);
    }

    public double GetZoneDimmer(int zoneId)
    {
        return currentServerState.GetZoneDimmer(zoneId);
    }

    public void SetZoneDimmer(int zoneId, double value)
    {
        currentServerState.SetZoneDimmer(zoneId, value);
    }

    public Task<FixtureState?> GetFixtureState()
    {
        return serverOperations.GetFixtureState();
    }

    public Task FadeMasterDimmer(Milliseconds? duration, double destination)
    {
        return serverOperations.FadeMasterDimmer(duration, destination);
    }

    public Task FadeZoneDimmer(int zoneId, Milliseconds? duration, double destination)
    {
        return serverOperations.FadeZoneDimmer(zoneId, duration, destination);
    }

    public Task FadeToState(Milliseconds? duration, FixtureState destination)
    {
        return serverOperations.FadeToState(duration, destination);
    }

    public Task FadeToPreset(int presetId, Milliseconds? duration = null, bool isToggle = false, double dimmerScale = 1.0)
    {
        return serverOperations.FadeToPreset(presetId, duration, isToggle, dimmerScale);
    }

    /// <summary>
    /// An empty code or an unknown preset does nothing. Otherwise the preset is applied with a
    /// zero-length fade, scaled by dimmerScale.
    /// </summary>
    public async Task ApplyFlashAfterTouch(string presetCode, double dimmerScale)
    {
        if (string.IsNullOrEmpty(presetCode))
        {
            return;
        }

        Preset? preset = await serverOperations.GetPresetByCode(presetCode);
        if (preset == null)
        {
            return;
        }

        await FadeToPreset(preset.PresetId, Milliseconds.FromMS(0), false, dimmerScale);
    }

    public Task SetGlobalEffect(EffectGenerator.GeneratorType? effect)
    {
        return serverOperations.SetGlobalEffect(effect);
    }

    public Task SetZoneEffect(int zoneId, EffectGenerator.GeneratorType? effect)
    {
        return serverOperations.SetZoneEffect(zoneId, effect);
    }

    public Task SetGlobalEffect(int effectId)
    {
        return serverOperations.SetGlobalEffectById(effectId);
    }

    public Task SetZoneEffect(int zoneId, int effectId)
    {
        return serverOperations.SetZoneEffectById(zoneId, effectId);
    }

    public Task<int?> PlayCue(int cueId, int? loop = null, Milliseconds? fadeInDuration = null, Milliseconds? fadeOutDuration = null, int channelOffset = 0, bool isToggle = false, Milliseconds? startPos = null)
    {
        // A null loop falls back to DefaultCueLoop, and each null fade duration is resolved by
        // GetMilliseconds with its default. startPos is passed before isToggle, which is a
        // different order from this method's parameters.
        return serverOperations.PlayCue(cueId, loop ?? DefaultCueLoop,
            GetMilliseconds(fadeInDuration, DefaultCueFadeInDurationMS),
            GetMilliseconds(fadeOutDuration, DefaultCueFadeOutDurationMS),
            channelOffset, startPos, isToggle);
    }

    public Task<int?> PlaySound(int soundId, int? loop = null, Milliseconds? fadeInDuration = null, Milliseconds? fadeOutDuration = null, Speakers? speakers = null, bool isToggle = false, Milliseconds? startPos = null)
    {
        // Same defaulting as PlayCue, using the sound defaults, with speakers passed through
        // unchanged.
        return serverOperations.PlaySound(soundId, loop ?? DefaultSoundLoop,
                GetMilliseconds(fadeInDuration, DefaultSoundFadeInDurationMS),
                GetMilliseconds(fadeOutDuration, DefaultSoundFadeOutDurationMS),
            speakers, startPos, isToggle);
    }

    public Task<int?> PlayTimeline(int timelineId, Milliseconds? startPos = null)
    {
        return serverOperations.PlayTimeline(timelineId, startPos);
    }

    public Task StopFilePlayback(bool forceSendBlackout = false)
    {
        return serverOperations.StopFilePlayback(forceSendBlackout);
    }

    public Task StopAllTimelines()
    {
        return serverOperations.StopAllTimelines();
    }

    public Task StopSoundPlayback()
    {
        return serverOperations.StopSoundPlayback();
    }

    /// <summary>
    /// Returns context.ResultObject for file cues and a fade mask dictionary or null for JSON cues.
    /// Any other cue type throws NotSupportedException.
    /// </summary>
    public async Task<object> ProcessCue(Cue cue, CueProcessTypes cueProcessType, object requestObject = null)
    {
        // If this cue is the one currently playing, the file player is stopped first, so the file
        // is not in use while it is read and possibly replaced.
        if (portOperationManager.OperationStatus.Value.IsPlaying(PlayingDataTypes.CuePlay, cue.CueId))
        {
            portOperationManager.StopFilePlayer(false);
        }
        string filename = GetCueFullFileName(cue.CueId, cue.CueType);
        if (cue.CueType == CueTypes.File)
        {
            // The prober returns null for a format it cannot recognise, and that is reported as an
            // ArgumentException.
            IFileReader? fileReader = FileFormatProber.ProbeAndOpenFile(filename);
            if (fileReader == null)
            {
                throw new ArgumentException("Unknown file format");
            }
            IFileWriter dataWriter = null;
            // A temporary file is created up front. It is either moved over the cue, or deleted on
            // failure or when nothing was written to it.
            string tempOutputFilename = Path.GetTempFileName();
            ProcessorContext context = new ProcessorContext()
            {
                Log = log,
                SourceFilename = filename,
                RequestObject = requestObject
            };
            var inputReader = new InputReader(loggerFactory.CreateLogger<InputReader>(), fileReader);
            try
            {

                // The reader is rewound before analysis so the analyzer sees the whole stream from
                // the start.
                inputReader.Rewind(true, false);

                Analyzer analyzer = new Analyzer(loggerFactory);
                await analyzer.Analyze(inputReader);

                log.LogTrace("Cue has {MisalignedTimestamps} misaligned timestamps", analyzer.MisalignedTimestamps);

                FileOutputOptions fileOutputOptions;
                // Only ArtNet and KiNet can be written back. Any other format throws here, inside
                // the try, so the catch still deletes the temporary file.
                switch (fileReader.FileFormat)
                {
                    case FileFormats.ArtNet:
                        fileOutputOptions = FileOutputOptions.ArtNet;
                        break;
                    case FileFormats.KiNet:
                        fileOutputOptions = FileOutputOptions.KiNet;
                        break;
                    default:
                        throw new ArgumentException("Unsupported file format");
                }

                Dictionary<int, int>? cosmosIdMapping = null;
                if (cueProcessType == CueProcessTypes.NormalizeCosmosIds)
                {
                    // Universe ids are shifted so the lowest becomes 1 while gaps are kept, e.g.
                    // 5, 6, 8 map to 1, 2, 4. With no universes, Min throws and the catch cleans
                    // up.
                    int firstCosmosId = analyzer.Universes.Min(x => x.UniverseId);
                    cosmosIdMapping = new Dictionary<int, int>();
                    foreach (var u in analyzer.Universes)
                    {
                        cosmosIdMapping.Add(u.UniverseId, u.UniverseId + 1 - firstCosmosId);
                    }
                }

                // The sync facts found by the analyzer are handed to the command through the
                // shared context.
                context.FirstSyncTimestampMS = analyzer.FirstSyncTimestampMS;
                context.HasSyncFrames = analyzer.SyncFrameDetected;

                OutputWriter outputWriter = new OutputWriter(null, null, !context.HasSyncFrames, cosmosIdMapping, analyzer);

                IProcessCommand? processCommand = null;
                // Analyze needs no command and stores its result in the context directly. Any cue
                // process type not listed leaves processCommand null, so only WriteOutput runs and
                // the cue file is left untouched.
                switch (cueProcessType)
                {
                    case CueProcessTypes.NormalizeCosmosIds:
                        processCommand = new WelvaLio.Process.Convert();
                        break;
                    case CueProcessTypes.TrimBlack:
                        processCommand = new TrimBlack(false);
                        break;
                    case CueProcessTypes.GetLoopPoints:
                        processCommand = new FindLoop(false);
                        break;
                    case CueProcessTypes.QuantizeTiming:
                        processCommand = new QuantizeTiming(analyzer);
                        break;
                    case CueProcessTypes.Analyze:
                        context.ResultObject = new AnalyzeCueResult
                        {
                            FileFormat = fileReader.FileFormat,
                            HasSync = analyzer.SyncFrameDetected,
                            MisalignedTimestamps = analyzer.MisalignedTimestamps,
                            UpdateFrequency = analyzer.AdjustedFrequency ?? analyzer.ShortestFrequency,
                            UsedUniverseIds = analyzer.Universes.Select(x => x.UniverseId).Distinct().OrderBy(x => x).ToList(),
                            SequenceErrors = analyzer.SequenceErrors
                        };
                        break;
                    case CueProcessTypes.BuildCueFadeMask:
                        processCommand = new BuildCueFadeMasks();
                        break;
                    case CueProcessTypes.BuildIndex:
                        processCommand = new BuildIndex();
                        break;
                }

                // A data writer on the temporary file is attached only for commands that produce
                // output. Otherwise dataWriter stays null, which later decides whether the cue is
                // replaced.
                if (processCommand is IProcessCommandOutput ||
                    processCommand is IProcessCommandInputOutput)
                {
                    dataWriter = OutputProcessor.CreateDataWriter(fileOutputOptions, tempOutputFilename, configManager.CurrentHostConfig.AcnSourceId, configManager.FullAcnSourceName);
                    outputWriter.FileWriter = dataWriter;
                }

                // Rewind the input again.
                inputReader.Rewind(true, false);

                // The input-output interface is tested first, so a command implementing it runs
                // through that Execute and not through the narrower ones.
                if (processCommand is IProcessCommandInputOutput processCommandInputOutput)
                {
                    await processCommandInputOutput.Execute(context, inputReader, outputWriter);
                }
                else if (processCommand is IProcessCommandOutput processCommandOutput)
                {
                    await processCommandOutput.Execute(context, outputWriter);
                }
                else if (processCommand is IProcessCommandInput processCommandInput)
                {
                    await processCommandInput.Execute(context, inputReader);
                }

                await outputWriter.WriteOutput();

                // The writer is disposed before the temporary file is moved, so the file is closed
                // when it replaces the cue.
                if (dataWriter is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch
            {
                (dataWriter as IDisposable)?.Dispose();
                // On any failure the writer is released and the temporary file removed before the
                // exception is rethrown to the caller.
                File.Delete(tempOutputFilename);
                throw;
            }
            finally
            {
                // The input reader is disposed on both success and failure. The file reader is
                // only disposed after a successful run.
                inputReader?.Dispose();
            }
            (fileReader as IDisposable)?.Dispose();

            if (dataWriter != null)
            {
                // The existing cue is renamed to an archive first, which frees the target name for
                // the move that follows.
                ArchiveCue(cue.CueId, cue.CueType);

                File.Move(tempOutputFilename, filename);

                cue.Bytes = new FileInfo(filename).Length;   
                // The new file is probed again and prepared for playback. The index that produces
                // is moved next to the cue, overwriting any older index.
                var result = await PreparePlayingFile(loggerFactory, ProbeFileReader(filename), filename);
                File.Move(result.IndexFilename, IndexBuilder.GetIndexFilename(filename), true);
                cue.FileDurationMS = result.Length;
                cue.UsedCosmosIds = result.Universes;
                // Size, duration, used universes and hash all describe the rewritten file, and are
                // saved through serverOperations only after the file is in place.
                cue.ContentHash = FileUtility.CalculateSHA256FromFile(filename);
                log.LogInformation("Cue {CueId} has {Bytes} bytes and duration {Duration:N1} ms", cue.CueId, cue.Bytes, cue.FileDurationMS);
                await serverOperations.SaveCue(cue);
            }
            else
            {
                // With no writer the temp file was never filled, so it does not replace the cue
                File.Delete(tempOutputFilename);
            }

            return context.ResultObject;
        }
        else if (cue.CueType == CueTypes.JSON)
        {
            string fileString = await File.ReadAllTextAsync(filename);
            Dictionary<int, byte[]>? dmxData = JsonConvert.DeserializeObject<Dictionary<int, byte[]>>(fileString);
            
            // A JSON cue that deserializes to null is returned as null with nothing changed.
            if (dmxData == null)
            {
                return null;
            }

            Dictionary<int, byte[]>? remapped = null;
            if (cueProcessType == CueProcessTypes.NormalizeCosmosIds)
            {
                // Keys are renumbered from 1 in the same way as file cues, e.g. universes 3 and 7
                // become 1 and 5, and the byte arrays are kept as they are.
                int firstCosmosId = dmxData.Min(x => x.Key);
                remapped = new Dictionary<int, byte[]>();
                foreach (var u in dmxData)
                {
                    remapped.Add(u.Key + 1 - firstCosmosId, u.Value);
                }
            }
            else if (cueProcessType == CueProcessTypes.BuildCueFadeMask)
            {
                // Builds a 512-entry mask per universe that marks each channel with a value above
                // zero. A mask is only created for universes having at least one such channel.
                Dictionary<int, bool[]>? cueFadeMask = new();

                foreach (var kv in dmxData)
                {
                    bool[] bitmask = null;
                    // Only the first 512 bytes of each universe are looked at. Longer arrays are
                    // cut off, and shorter ones leave the remaining mask entries false.
                    for (int i = 0; i < Math.Min(kv.Value.Length, 512); i++)
                    {
                        if (kv.Value[i] > 0)
                        {
                            if (bitmask == null && !cueFadeMask.TryGetValue(kv.Key, out bitmask))
                            {
                                bitmask = new bool[512];
                                cueFadeMask.Add(kv.Key, bitmask);
                            }
                            bitmask[i] = true;
                        }
                    }
                }

                // The fade mask is returned to the caller without writing or saving the cue.
                return cueFadeMask;
            }

            // Only normalisation rewrites a JSON cue. Other process types fall through and return
            // null without touching the file.
            if (remapped != null)
            {
                string tempPath = Path.GetTempFileName();
                await File.WriteAllTextAsync(tempPath, JsonConvert.SerializeObject(remapped));

                ArchiveCue(cue.CueId, cue.CueType);

                File.Move(tempPath, filename);

                cue.Bytes = new FileInfo(filename).Length;
                cue.UsedCosmosIds = remapped.Keys.ToList();
                cue.ContentHash = FileUtility.CalculateSHA256FromFile(filename);
                log.LogInformation("Cue {CueId} has {Bytes} bytes", cue.CueId, cue.Bytes);
                await serverOperations.SaveCue(cue);
            }
            return null;
        }
        else
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Renames the cue file by adding .n.archive to the end, where n is the next higher archive number than 
    /// what exists already. This is a precaution prevention to help prevent data loss.
    /// </summary>
    string ArchiveCue(int cueId, CueTypes cueType)
    {
        // Finds the highest existing archive number for this cue and renames the current file to
        // the next one, so the first archive gets number 1.
        string filename = GetCueFullFileName(cueId, cueType);
        string cueFileName = Cue.GetCueFileName(cueId, cueType);

        int highestFileNumber = 0;
        foreach (string archiveFilename in Directory.GetFiles(CueFolder, cueFileName + ".*.archive"))
        {
            string baseFilename = Path.GetFileName(archiveFilename);
            if (baseFilename.StartsWith(cueFileName + ".") &&
                baseFilename.EndsWith(".archive") &&
                int.TryParse(baseFilename.Substring(cueFileName.Length + 1,
                        baseFilename.Length - cueFileName.Length - 9),
                    out int number))
            {
                if (number > highestFileNumber)
                    highestFileNumber = number;
            }
        }

        string renameFileTo = $"{cueFileName}.{highestFileNumber + 1}.archive";
        // File.Move moves the cue file out of its place, so the caller must put a new file at that
        // path afterwards.
        File.Move(filename, Path.Combine(CueFolder, renameFileTo));
        return renameFileTo;
    }

    public Task<IList<InputMapping>> ListInputMappings()
    {
        return serverOperations.ListInputMappings();
    }

    public Task<InputMapping?> GetInputMapping(int inputMappingId)
    {
        return serverOperations.GetInputMapping(inputMappingId);
    }

    async Task UpdateInputMapping()
    {
        IList<InputMapping> inputMappings = await serverOperations.ListInputMappings();
        // The keys of the combined input mapping become the universe ids the output manager
        // records input from.
        outputManager.SetRecordInputUniverseIds(InputMapping.GetInputMapping(inputMappings).Keys);
    }

    /// <summary>
    /// Merges all enabled fade masks by CosmosId with a logical OR, e.g. two masks for the same
    /// universe marking channels 0 and 3 give one mask with both set. Masks that are null or not
    /// exactly 512 long are skipped.
    /// </summary>
    async Task UpdateCueFadeMask()
    {
        IList<CueFadeMask> cueFadeMasks = await serverOperations.ListCueFadeMasks();

        Dictionary<int, bool[]> cueMasks = new();

        foreach (var mask in cueFadeMasks.Where(x => x.Enabled))
        {
            if (mask.Bitmask != null && mask.Bitmask.Length == 512)
            {
                if (!cueMasks.TryGetValue(mask.CosmosId, out bool[]? currentMask))
                {
                    currentMask = new bool[512];
                    cueMasks.Add(mask.CosmosId, currentMask);
                }

                for (int i = 0; i < currentMask.Length; i++)
                {
                    if (mask.Bitmask[i])
                    {
                        currentMask[i] = true;
                    }
                }
            }
        }

        log.LogInformation("Total {CueFadeMaskCount} cue fade masks, over {MaskUniverseCount} universes", cueFadeMasks.Count, cueMasks.Count);

        // The merged masks replace what the port operation manager uses, including universes that
        // have no masks at all.
        portOperationManager.UpdateCueFadeMasks(cueMasks);
    }

    public async Task<SaveData> SaveInputMapping(InputMapping value)
    {
        SaveData saveData = await serverOperations.SaveInputMapping(value);
        // The id assigned by the save is written back into the caller's object before the recorded
        // universes are refreshed.
        value.InputMappingId = saveData.Id;
        await UpdateInputMapping();
        return saveData;
    }

    public async Task DeleteInputMapping(int inputMappingId)
    {
        await serverOperations.DeleteInputMapping(inputMappingId);
        await UpdateInputMapping();
    }

    #region PluginSettings

    public Task<GenericValueSetting?> GetPluginSettingsValue(string pluginName)
    {
        return serverOperations.GetPluginSetting(pluginName);
    }

    public async Task SavePluginSettingsValue(string pluginName, string stringValue)
    {
        // The submitted string is passed through PopulatePluginSettings with an empty settings
        // object for the plugin, and the resulting string is what is stored.
        object emptyObject = GetEmptyPluginSettingsObject(pluginName);
        stringValue = PopulatePluginSettings(stringValue, emptyObject);
        await serverOperations.SavePluginSetting(pluginName, stringValue);
        // Subscribers are notified only after the save completes, and receive the plugin name, the
        // stored string and the populated object.
        pluginSettingsUpdated.OnNext((pluginName, stringValue, emptyObject));
    }

    #endregion

    public async Task<IList<CustomMenu>> GetCustomMenus()
    {
        // Any non-null cached list is returned as is, including an empty one, so the database is
        // read only until a list is cached.
        if (databaseCache.CustomMenu != null)
        {
            return databaseCache.CustomMenu;
        }

        IList<CustomMenuSettingData> customMenuSetting = await serverOperations.ListCustomMenuSettings();
        List<CustomMenu> customMenus = new();
        if (customMenuSetting != null)
        {
            foreach (var setting in customMenuSetting)
            {
                if (!string.IsNullOrWhiteSpace(setting.Value))
                {
                    CustomMenu? customMenu = null;
                    try
                    {
                        // A stored value not starting with '[' is wrapped into a one-element array
                        // before upgrading and parsing, and only the first menu is kept. Parse
                        // failures are logged and that entry is skipped.
                        customMenu = JsonConvert.DeserializeObject<List<CustomMenu>>(CustomMenuJsonUpgrader.UpgradeJson(setting.Value.TrimStart().StartsWith('[') ? setting.Value : "[" + setting.Value + "]", jsonSettings), jsonSettings)?.FirstOrDefault();
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning(ex, "Failed to load custom menu {Id}: {Message}", setting.Id, ex.Message);
                    }

                    if (customMenu != null)
                    {
                        // Id, flags, timestamps and creator come from the stored setting record
                        // and override whatever the JSON contained.
                        customMenu.CustomMenuId = setting.Id;
                        customMenu.Enabled = setting.Enabled;
                        customMenu.OnlyAdmin = setting.OnlyAdmin;
                        customMenu.Created = setting.Created;
                        customMenu.LastModified = setting.LastModified;
                        customMenu.CreatedUserId = setting.CreatedUserId;
                        customMenu.IsSaved = true;
                        customMenus.Add(customMenu);
                    }
                }
            }
        }
        // The result is cached even when it is empty, so later calls return it without another
        // server call.
        databaseCache.CustomMenu = customMenus;
        return customMenus;
    }
}

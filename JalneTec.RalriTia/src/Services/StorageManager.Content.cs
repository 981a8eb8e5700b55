/*
 * Stores and maintains a host's content and settings. Imported cue and sound files are copied or
 * converted into the cue and sound folders, and then the cue or sound record is updated with its
 * size, SHA-256 hash and timing, and saved on the server only if something changed. Schedules,
 * snoozes, outputs, fixtures and zones are saved or deleted through serverOperations. After that,
 * the matching local state is refreshed: the scheduler is re-initialised, the output manager
 * reloaded, or the fixture instance and zone caches (guarded by lockObject) updated. Playback of a
 * single sound is started here and recorded in the port operation status until it finishes. The
 * system state is written to system_state.json in the config folder, or deleted from there.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using JalneTec.RalriTia.BusinessLogic;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Storage;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using UsefulDotNet.Unit;

namespace JalneTec.RalriTia.Services
{
    public partial class StorageManager : IStorageManager, IAsyncDisposable
    {
        /// <summary>
        /// Returns null without loading anything when the audio manager is unavailable. The
        /// player's volume is the sound's own volume scaled by the argument: for example, 0.8 × 0.5
        /// gives 0.4. The work is synchronous, so the result is wrapped in a completed Task.
        /// </summary>
        internal Task<ISoundPlayer?> InternalPlaySound(Sound sound, int loop, Milliseconds fadeInTime, double volume = 1)
        {
            if (!audioManager.Available)
            {
                return Task.FromResult<ISoundPlayer?>(null);
            }

            ISoundPlayer? soundPlayer = null;

            // Unless the host allows reentrant playback, a sound that is already playing is not
            // started again; soundPlayer then stays null and the caller receives null.
            if (configManager.CurrentHostConfig.ReentrantPlayback || !audioManager.IsPlaying(sound.SoundId))
            {
                var fileName = GetSoundFullFileName(sound.SoundId, sound.FileFormat);
                // The player loads the sound's file from the sound folder, trimmed to the sound's
                // in and out points in milliseconds.
                soundPlayer = audioManager.LoadSound(fileName, sound.SoundId, sound.Code, sound.Name, 0, Milliseconds.Zero,
                    sound.Volume * volume,
                    Speakers.Main,
                    null,
                    Milliseconds.FromMS(sound.InPointMS),
                    Milliseconds.FromMS(sound.OutPointMS));
            }

            if (soundPlayer != null)
            {
                // When the host does not allow concurrent sounds, the other players are faded out
                // over the same fade-in time, and the new player's id is passed to that call.
                if (!configManager.CurrentHostConfig.ConcurrentSoundPlayback)
                {
                    audioManager.FadeOutAllPlayers(fadeInTime, soundPlayer.PlayerId);
                }

                soundPlayer.Play(loop, fadeInTime);

                // The status object read here is captured by the completion handler below, so the
                // sound's end is recorded on that same instance. Its source name is "Snd" plus the
                // player id, for example "Snd3" for player 3.
                OperationStatus opStatus = portOperationManager.OperationStatus.Value;
                opStatus.StartPlaying(PlayingDataTypes.Sound, soundPlayer.InternalSoundId!.Value, soundPlayer.Code, soundPlayer.Name,
                    soundPlayer.DurationMS, false, true, false, $"Snd{soundPlayer.PlayerId}");

                // Once the player reports done, the sound is removed from the captured status, and
                // the port's current operation status is refreshed.
                soundPlayer.DonePlayingObservable.Subscribe(_ =>
                {
                    opStatus.EndPlaying(PlayingDataTypes.Sound, soundPlayer.InternalSoundId.Value);
                    portOperationManager.UpdateCurrentOperationStatus();
                });
            }

            return Task.FromResult(soundPlayer);
        }

        /// <summary>
        /// Builds the cue path from CueFolder and the name Cue.GetCueFileName gives for the id and
        /// type. Sound paths are built the same way from SoundFolder.
        /// </summary>
        public string GetCueFullFileName(int cueId, CueTypes cueType)
        {
            return Path.Combine(CueFolder, Cue.GetCueFileName(cueId, cueType));
        }

        public string GetSoundFullFileName(int soundId, SoundFileFormats fileFormat)
        {
            return Path.Combine(SoundFolder, Sound.GetSoundFileName(soundId, fileFormat));
        }

        /// <summary>
        /// Copies an already prepared cue file into the cue folder, overwriting any existing file.
        /// Then it brings the cue record up to date with that file. A zero CueId throws before any
        /// file is touched.
        /// </summary>
        public async Task SaveCueContent(Cue cue, string inputFilename, Analyzer analyzer, string indexFilename,
            bool checkContentHash = true)
        {
            log.LogDebug("Saving cue content from file {File}", inputFilename);
            if (cue.CueId == 0)
            {
                throw new ArgumentOutOfRangeException("CueId");
            }

            if (analyzer == null)
            {
                throw new ArgumentNullException("analyzer");
            }

            string outFilename = Path.Combine(CueFolder, Cue.GetCueFileName(cue.CueId, cue.CueType));
            File.Copy(inputFilename, outFilename, true);
            // The index file's name is derived from the output file's name, so the prepared index
            // is moved there (overwriting) only if the given index file exists.
            string cueIndexFilename = IndexBuilder.GetIndexFilename(outFilename);
            if (File.Exists(indexFilename))
            {
                File.Move(indexFilename, cueIndexFilename, true);
            }

            bool save = false;
            // For example, a cue recorded as 0 bytes whose copied file is 2048 bytes gets Bytes
            // set to 2048 and is marked for saving.
            if (cue.Bytes != new FileInfo(outFilename).Length)
            {
                cue.Bytes = new FileInfo(outFilename).Length;
                save = true;
            }

            // Both operands of the non-short-circuit | are evaluated. The hash is computed when no
            // hash is stored yet or when checkContentHash is true, and the cue is saved only if
            // the hash differs.
            if (string.IsNullOrEmpty(cue.ContentHash) | checkContentHash)
            {
                string hash = FileUtility.CalculateSHA256FromFile(outFilename);
                if (hash != cue.ContentHash)
                {
                    cue.ContentHash = hash;
                    save = true;
                }
            }

            // Timing and universe data are taken from the analyzer only the first time, while
            // FileDurationMS is still zero. The period uses the adjusted interval, falls back to
            // the shortest interval, and is 0 when both are null.
            if (cue.FileDurationMS == Milliseconds.Zero)
            {
                cue.FileDurationMS = analyzer.Length;
                cue.PeriodMS = analyzer.AdjustedIntervalMS ?? analyzer.ShortestIntervalMS.GetValueOrDefault();
                // The HashSet collapses repeated universe ids, so universes 1, 1 and 2 yield two
                // ids, 1 and 2.
                HashSet<int> universeIds = new HashSet<int>();
                foreach (UniverseKey universe in analyzer.Universes)
                {
                    universeIds.Add(universe.UniverseId);
                }

                cue.UsedCosmosIds = universeIds.ToList();
                save = true;
            }

            // The server is called only when size, hash or timing changed. Otherwise the cue is
            // left as it was.
            if (save)
            {
                await serverOperations.SaveCue(cue);
            }

            log.LogInformation("Saved cue {CueId} to file {Filename} with {Bytes:N0} bytes, code {PlayerCode}",
                cue.CueId, outFilename, cue.Bytes, cue.Code);
        }

        /// <summary>
        /// Writes the cue file by running the quantize-timing process from inputReader into a
        /// binary writer at the cue's path. The record is then updated under the same rules as
        /// SaveCueContent, and finally an index is built from the input. A zero CueId or a null
        /// analyzer throws before anything is written.
        /// </summary>
        public async Task SaveCueContentAndQuantizeTiming(Cue cue, InputReader inputReader, Analyzer analyzer, bool checkContentHash = true)
        {
            if (cue.CueId == 0)
            {
                throw new ArgumentOutOfRangeException("CueId");
            }

            if (analyzer == null)
            {
                throw new ArgumentNullException("analyzer");
            }

            string outFilename = Path.Combine(CueFolder, Cue.GetCueFileName(cue.CueId, cue.CueType));
            ProcessorContext processorContext = new ProcessorContext
            {
                Log = log,
                SourceFilename = outFilename
            };
            // The binary writer is tagged with the host's ACN source id and full source name.
            IFileWriter dataWriter = OutputProcessor.CreateDataWriter(FileOutputOptions.Binary, outFilename, configManager.CurrentHostConfig.AcnSourceId,
                configManager.FullAcnSourceName);
            processorContext.FirstSyncTimestampMS = analyzer.FirstSyncTimestampMS;
            processorContext.HasSyncFrames = analyzer.SyncFrameDetected;

            // The third argument is the negation of HasSyncFrames, so it is true only when the
            // analyzer found no sync frame.
            OutputWriter outputWriter = new OutputWriter(null, null, !processorContext.HasSyncFrames, null, analyzer);

            IProcessCommandInputOutput quantizeTiming = new WelvaLio.Process.QuantizeTiming(analyzer);

            outputWriter.FileWriter = dataWriter;
            // The reader is rewound before quantizing so the process reads the input from its
            // start.
            inputReader.Rewind(true, false, 1, null);
            log.LogDebug("Importing cue using command {Command}", quantizeTiming.GetType().Name);
            // The writer is disposed in finally, so the cue file is released even when quantizing
            // or writing throws. The size and hash checks below then read the finished file.
            try
            {
                await quantizeTiming.Execute(processorContext, inputReader, outputWriter);
                await outputWriter.WriteOutput();
            }
            finally
            {
                (dataWriter as IDisposable)?.Dispose();
            }

            bool save = false;
            if (cue.Bytes != new FileInfo(outFilename).Length)
            {
                cue.Bytes = new FileInfo(outFilename).Length;
                save = true;
            }

            if (string.IsNullOrEmpty(cue.ContentHash) | checkContentHash)
            {
                string hash = FileUtility.CalculateSHA256FromFile(outFilename);
                if (hash != cue.ContentHash)
                {
                    cue.ContentHash = hash;
                    save = true;
                }
            }

            if (cue.FileDurationMS == Milliseconds.Zero)
            {
                cue.FileDurationMS = analyzer.Length;
                cue.PeriodMS = analyzer.AdjustedIntervalMS ?? analyzer.ShortestIntervalMS.GetValueOrDefault();
                HashSet<int> universeIds = new HashSet<int>();
                foreach (UniverseKey universe in analyzer.Universes)
                {
                    universeIds.Add(universe.UniverseId);
                }

                cue.UsedCosmosIds = universeIds.ToList();
                save = true;
            }

            if (save)
            {
                await serverOperations.SaveCue(cue);
            }

            // Quantizing consumed the reader, so it is rewound again before BuildIndex reads it.
            inputReader.Rewind(true, false, 1, null);

            log.LogDebug("Building index");
            await new WelvaLio.Process.BuildIndex().Execute(processorContext, inputReader);

            log.LogInformation("Saved cue {CueId} to file {Filename} with {Bytes:N0} bytes, code {PlayerCode}",
                cue.CueId, outFilename, cue.Bytes, cue.Code);

        }

        /// <summary>
        /// Copies or converts a sound file into the sound folder, then updates and saves the sound
        /// record. A zero SoundId throws before any file work.
        /// </summary>
        public async Task SaveSoundContent(Sound sound, string filename, SoundData? soundData)
        {
            log.LogDebug("Saving sound content from file {File}", filename);
            if (sound.SoundId == 0)
            {
                throw new ArgumentOutOfRangeException("SoundId");
            }

            string outFilename = Path.Combine(SoundFolder, Sound.GetSoundFileName(sound.SoundId, sound.FileFormat));
            // When the caller has no sound data, it is read from the input file, and that result
            // decides whether the file needs converting.
            if (soundData == null)
            {
                soundData = audioManager.GetDataFromSound(filename);
            }

            // Encoded input is converted to FLAC at the output path. Any other input is copied
            // byte for byte, overwriting an existing file.
            if (soundData.Encoded)
            {
                audioManager.ConvertToFLAC(filename, outFilename);
            }
            else
            {
                File.Copy(filename, outFilename, true);
            }

            bool save = false;

            if (sound.Bytes != new FileInfo(outFilename).Length)
            {
                sound.Bytes = new FileInfo(outFilename).Length;
                save = true;
            }

            // Unlike cues, the sound's hash is always recomputed. The record is marked for saving
            // whenever the hash differs from the stored one.
            string hash = FileUtility.CalculateSHA256FromFile(outFilename);
            if (hash != sound.ContentHash)
            {
                sound.ContentHash = hash;
                save = true;
            }

            if (sound.FileDurationMS == Milliseconds.Zero)
            {
                sound.FileDurationMS = soundData.Duration;
                save = true;
            }

            if (save)
            {
                await serverOperations.SaveSound(sound);
            }

            log.LogInformation("Saved sound {SoundId} to file {Filename} with {Bytes:N0} bytes",
                sound.SoundId, outFilename, sound.Bytes);
        }

        /// <summary>
        /// The server's returned id is written back to the output. The full output list is then
        /// reloaded so the output manager matches the server.
        /// </summary>
        public async Task<SaveData> SaveOutput(Output output)
        {
            SaveData saveData = await serverOperations.SaveOutput(output);
            output.OutputId = saveData.Id;
            UpdateOutputManager(await serverOperations.ListOutputs());
            return saveData;
        }

        public async Task DeleteOutput(int outputId)
        {
            await serverOperations.DeleteOutput(outputId);
            UpdateOutputManager(await serverOperations.ListOutputs());
        }

        /// <summary>
        /// A missing EndDate is allowed. Otherwise, an end before the start throws before anything
        /// is sent to the server.
        /// </summary>
        public async Task<SaveData> SaveSchedule(Schedule value)
        {
            if (value.EndDate.HasValue && value.EndDate < value.StartDate)
            {
                throw new ArgumentException("EndDate is before StartDate");
            }

            // The server assigns the id and code, which are copied onto the schedule before the
            // scheduler is rebuilt from the server's list.
            SaveData saveData = await serverOperations.SaveSchedule(value);
            value.ScheduleId = saveData.Id;
            value.Code = saveData.Code;
            await InitializeScheduler();
            return saveData;
        }

        public async Task DeleteSchedule(int scheduleId)
        {
            await serverOperations.DeleteSchedule(scheduleId);
            await InitializeScheduler();
        }

        public Task SetNewPin(int userId, string newPin)
        {
            return serverOperations.SetNewPin(userId, newPin);
        }

        /// <summary>
        /// Does nothing on a remote host or without a lighting license. Otherwise, it reloads the
        /// snooze time and schedules from the server, then queues a schedule check.
        /// </summary>
        public async Task InitializeScheduler()
        {
            if (configManager.CurrentHostConfig.IsRemote)
            {
                return;
            }

            if (!configManager.HasLightingLicense)
            {
                return;
            }

            scheduleManager.SnoozeUntil = await serverOperations.GetScheduleSnooze(LocalNow);
            scheduleManager.RefreshScheduler(await serverOperations.ListSchedules());
            scheduler.ScheduleAsync((ctrl, ct) => CheckSchedules());
            // schedulesStarted makes ScheduleNextJob run only on the first successful
            // initialisation. Later calls just refresh the schedules and queue a check.
            if (!schedulesStarted)
            {
                ScheduleNextJob();
                schedulesStarted = true;
            }
        }

        /// <summary>
        /// The snooze end is computed from LocalNow: for example, a 30-minute duration at 14:00
        /// gives 14:30. It is stored on the server first, so InitializeScheduler reads the same
        /// value back.
        /// </summary>
        public async Task SnoozeSchedules(TimeSpan snoozeDuration)
        {
            DateTime until = LocalNow.Add(snoozeDuration);
            await serverOperations.AddSnoozedSchedule(until);
            scheduleManager.SnoozeUntil = until;
            await InitializeScheduler();
        }

        public async Task SnoozeSchedules(DateTime snoozeUntil)
        {
            await serverOperations.AddSnoozedSchedule(snoozeUntil);
            scheduleManager.SnoozeUntil = snoozeUntil;
            await InitializeScheduler();
        }

        /// <summary>
        /// Clears the snooze on the server and locally. The scheduler then reloads it, which is
        /// read from the server again.
        /// </summary>
        public async Task ResumeSchedules()
        {
            await serverOperations.ResumeSnoozedSchedules();
            scheduleManager.SnoozeUntil = null;
            await InitializeScheduler();
        }

        /// <summary>
        /// Entering or leaving edit mode changes which schedules apply, so a fresh schedule check
        /// is queued right after each change.
        /// </summary>
        public void RemoveScheduleFromEditMode(int scheduleId)
        {
            scheduleManager.RemoveScheduleFromEditMode(scheduleId);
            scheduler.ScheduleAsync((ctrl, ct) => CheckSchedules());
        }

        public void SetScheduleInEditMode(int scheduleId)
        {
            scheduleManager.SetScheduleInEditMode(scheduleId);
            scheduler.ScheduleAsync((ctrl, ct) => CheckSchedules());
        }

        /// <summary>
        /// The cache is keyed by code, so entries are found by scanning for the deleted id. The
        /// fixture manager is then updated from the new state.
        /// </summary>
        public async Task DeleteFixtureInstance(int fixtureInstanceId)
        {
            await serverOperations.DeleteFixtureInstance(fixtureInstanceId);
            lock (lockObject)
            {
                foreach (FixtureInstance item in fixtureInstanceCache.Values.Where((FixtureInstance x) =>
                             x.FixtureInstanceId == fixtureInstanceId))
                {
                    fixtureInstanceCache.Remove(item.Code);
                }
            }

            await fixtureManager.UpdateFixtures();
        }

        /// <summary>
        /// Inverts the code-keyed cache into a copy built under the lock. If two codes share an id,
        /// the one enumerated last wins.
        /// </summary>
        public IDictionary<int, string> GetFixtureInstanceIdToCode()
        {
            Dictionary<int, string> idToCode = new Dictionary<int, string>();
            lock (lockObject)
            {
                foreach (KeyValuePair<string, FixtureInstance> item in fixtureInstanceCache)
                {
                    idToCode[item.Value.FixtureInstanceId] = item.Key;
                }
            }

            return idToCode;
        }

        public IDictionary<int, string> GetZoneIdToCode()
        {
            Dictionary<int, string> idToCode = new Dictionary<int, string>();
            lock (lockObject)
            {
                foreach (KeyValuePair<string, Zone> item in zoneCache)
                {
                    idToCode[item.Value.ZoneId] = item.Key;
                }
            }

            return idToCode;
        }

        /// <summary>
        /// Returns null when the code is not cached. The lookup runs under lockObject like every
        /// cache access here.
        /// </summary>
        public FixtureInstance? GetFixtureInstanceFromCode(string code)
        {
            lock (lockObject)
            {
                if (this.fixtureInstanceCache.TryGetValue(code, out var value))
                {
                    return value;
                }
            }

            return null;
        }

        public Task<int?> GetFixtureProfileIdFromExternalId(string externalId)
        {
            return serverOperations.GetFixtureProfileIdFromExternalId(externalId);
        }

        /// <summary>
        /// Writes the server-assigned id back to the profile before passing it to the fixture
        /// manager.
        /// </summary>
        public async Task<SaveData> SaveFixtureProfile(FixtureProfile value)
        {
            SaveData result = await serverOperations.SaveFixtureProfile(value);
            value.FixtureProfileId = result.Id;
            fixtureManager.UpdateFixtureProfile(value);
            return result;
        }

        public async Task<SaveData> SaveFixtureInstance(FixtureInstance value)
        {
            SaveData result = await serverOperations.SaveFixtureInstance(value);
            value.FixtureInstanceId = result.Id;
            // Subscribers to fixtureInstanceUpdated are notified with the saved instance before
            // the cache is updated.
            fixtureInstanceUpdated.OnNext(value);
            lock (lockObject)
            {
                // Any entry with the same id is removed first, so an instance whose code changed
                // is not left cached under its old code. It is then stored under its current code.
                foreach (FixtureInstance item in fixtureInstanceCache.Values.Where((FixtureInstance x) =>
                             x.FixtureInstanceId == value.FixtureInstanceId))
                {
                    fixtureInstanceCache.Remove(item.Code);
                }

                fixtureInstanceCache[value.Code] = value;
            }

            await fixtureManager.UpdateFixtures();
            return result;
        }

        public async Task DeleteFixtureProfile(int fixtureProfileId)
        {
            await serverOperations.DeleteFixtureProfile(fixtureProfileId);
            await fixtureManager.UpdateFixtures();
        }

        public Zone? GetZoneFromCode(string code)
        {
            lock (lockObject)
            {
                if (this.zoneCache.TryGetValue(code, out var value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the server's id and code to the zone. Older cache entries with that id are
        /// dropped, so the zone is cached under its new code only.
        /// </summary>
        public async Task<SaveData> SaveZone(Zone value)
        {
            SaveData saveData = await serverOperations.SaveZone(value);
            value.ZoneId = saveData.Id;
            value.Code = saveData.Code;
            lock (lockObject)
            {
                foreach (Zone item in zoneCache.Values.Where((Zone x) => x.ZoneId == saveData.Id))
                {
                    zoneCache.Remove(item.Code);
                }

                zoneCache[value.Code] = value;
            }

            return saveData;
        }

        /// <summary>
        /// The zone is deleted on the server before its cached entries, found by id, are removed
        /// under the lock.
        /// </summary>
        public async Task DeleteZone(int zoneId)
        {
            await serverOperations.DeleteZone(zoneId);
            lock (lockObject)
            {
                foreach (Zone item in zoneCache.Values.Where((Zone x) => x.ZoneId == zoneId))
                {
                    zoneCache.Remove(item.Code);
                }
            }
        }

        /// <summary>
        /// Stamps the state with the current UTC time and wraps it in a root object that records
        /// its serialization version. It then writes the JSON to system_state.json in the config
        /// folder, replacing any earlier file.
        /// </summary>
        private Task SaveSystemState(SystemStateVersion1 state)
        {
            var folder = configManager.CurrentHostConfig.ConfigFolder;
            state.SavedAtUtc = DateTime.UtcNow;
            string json = JsonConvert.SerializeObject(new SystemStateRoot()
            {
                SerializationVersion = state.Version,
                State = state
            }, jsonSettings);
            return File.WriteAllTextAsync(Path.Combine(folder, "system_state.json"), json);
        }

        /// <summary>
        /// Deleting is skipped when the file does not exist, so calling this twice does nothing the
        /// second time.
        /// </summary>
        private void ClearSystemState()
        {
            var filename = Path.Combine(configManager.CurrentHostConfig.ConfigFolder, "system_state.json");
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Copies the current defaults, master levels, record settings and metronome values into
        /// the state object. The record input type is stored as upper-case text.
        /// </summary>
        private void PopulateSystemState(SystemStateVersion1 value)
        {
            value.DefaultFadeDurationMS = DefaultFadeDurationMS;
            value.DefaultEffectFadeDurationMS = DefaultEffectFadeDurationMS;
            value.DefaultCueFadeInDurationMS = DefaultCueFadeInDurationMS;
            value.DefaultCueFadeOutDurationMS = DefaultCueFadeOutDurationMS;
            value.DefaultSoundFadeInDurationMS = DefaultSoundFadeInDurationMS;
            value.DefaultSoundFadeOutDurationMS = DefaultSoundFadeOutDurationMS;
            value.DefaultLoop = DefaultCueLoop;
            value.DefaultSoundLoop = DefaultSoundLoop;
            value.RecordInputTriggerId = RecordInputTriggerId;
            value.LivePreview = LivePreview;
            value.RecordInputType = RecordInputType.ToString().ToUpper();
            value.MasterDimmer = MasterDimmer;
            value.MasterVolume = MasterVolume;
            value.MetronomeBpm = metronomeManager.CurrentBpm;
            value.MetronomeLatencyMs = metronomeManager.LatencyMs;
            // An empty bank map is stored as null. A non-empty one is copied into a new
            // dictionary, so later changes to controlSurfaceActiveBanks do not alter the saved
            // state.
            value.ControlSurfaceActiveBanks = controlSurfaceActiveBanks.Count == 0
                ? null
                : new Dictionary<int, int>(controlSurfaceActiveBanks);
        }
    }
}

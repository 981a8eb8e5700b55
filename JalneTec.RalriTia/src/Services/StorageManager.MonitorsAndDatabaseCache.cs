/*
 * Collects StorageManager members for restore listings, web recorder monitor text, a single
 * token-guarded web output monitor session, a cache of database-content flags, master
 * dimmer/volume/mute and server/client state handlers, and cue playback preparation. Handlers for
 * shared state merge the incoming data first and then signal stateChanged so waiters see the
 * merged state. The output monitor lives in one field, so activating a new session replaces the
 * old one, and later calls only act when they present the current token. PreparePlayingFile
 * analyzes a recording once while writing a frame index, and PlayCue pairs an optional sound
 * player with the cue before handing both to portOperationManager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.RalriTia.BusinessLogic;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Storage;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.FileIO;
using Humanizer;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services
{
    public partial class StorageManager : IStorageManager, IAsyncDisposable
    {
        public async Task<BackupRestoreInfo> GetBackupRestoreInfo(string file)
        {
            // The result flattens the backup into one list: a database backup adds a single entry
            // with a null SubItem, and each non-null sub-item list adds one entry per element. For
            // example, a database backup with 2 cues, null sounds and 1 timeline gives 4 items:
            // Database, Cues, Cues, Timelines.
            BackupData backupData = await GetBackupDetails(file);
            List<(BackupTypes BackupType, BackupData.SubItem? SubItem)> items = new();

            if (backupData.BackupType == BackupTypes.Database)
            {
                items.Add((BackupTypes.Database, null));
            }
            if (backupData.Cues != null)
            {
                items.AddRange(backupData.Cues.Select(x => (BackupTypes.Cues, x)));
            }
            if (backupData.Sounds != null)
            {
                items.AddRange(backupData.Sounds.Select(x => (BackupTypes.Sounds, x)));
            }
            if (backupData.Timelines != null)
            {
                items.AddRange(backupData.Timelines.Select(x => (BackupTypes.Timelines, x)));
            }
            return new BackupRestoreInfo()
            {
                BackupData = backupData,
                Title = $"Backup is from {backupData.MachineName} at {configManager.CurrentHostConfig.GetDisplayDateTimeText(backupData.Timestamp.UtcDateTime)}",
                Items = items
            };
        }

        public string? CurrentRecorderToken => webRecorder?.Token;

        public bool SchedulerBlocked
        {
            get => scheduleManager.Blocked;
            set
            {
                // Setting false runs the check even if the scheduler was already unblocked. The
                // scheduled call is not awaited, so the setter returns before CheckSchedules runs.
                scheduleManager.Blocked = value;
                if (!value)
                {
                    // Cause scheduler to run immediately if no longer blocked
                    scheduler.ScheduleAsync(async (ctrl, ct) => await CheckSchedules());
                }
            }
        }

        public int? MonitorUniverseId => webRecorder?.MonitorUniverseId;
        public string? RecorderMonitorTitle
        {
            get
            {
                // Requires an active web recorder. A MonitorUniverseId of -1 selects trigger
                // wording, with trigger details when InputTrigger is set; any other value names
                // the universe, and null gives the plain title.
                if (webRecorder!.MonitorUniverseId == -1)
                {
                    if (webRecorder.InputTrigger is not null)
                    {
                        string type = webRecorder.InputTrigger.Type.Humanize();
                        return $"Monitor Trigger {type} Universe Id {webRecorder.InputTrigger.UniverseId} (Channel {webRecorder.InputTrigger.Channel})";
                    }
                    return "Monitor Universe Id - TRIGGER";
                }
                else if (webRecorder.MonitorUniverseId.HasValue)
                {
                    return $"Monitor Universe Id {webRecorder.MonitorUniverseId}";
                }
                else
                {
                    return "Monitor Universe";
                }
            }
        }

        public string ActivateOutputMonitor(string connectionId)
        {
            // The "n" format gives 32 hex digits with no dashes. Assigning the field drops any
            // earlier session, so its token stops matching every token check below.
            string token = Guid.NewGuid().ToString("n");
            webOutputMonitor = new WebOutputMonitorInfo { Token = token, ConnectionId = connectionId };
            return token;
        }

        public void ReleaseOutputMonitor(string? token)
        {
            // A null token releases whatever session exists. Otherwise only the holder of the
            // current token can release it, so a client with an old token cannot end a newer
            // session.
            if (token is null || webOutputMonitor?.Token == token)
            {
                webOutputMonitor = null;
            }
        }

        public void SelectOutputMonitorCosmos(string token, int? cosmosId)
        {
            // Calls with a token that does not match the current session, or with no session at
            // all, are ignored. A matching call updates the session and then calls Touch on it.
            if (webOutputMonitor?.Token == token)
            {
                webOutputMonitor.SelectedCosmosId = cosmosId;
                webOutputMonitor.Touch();
            }
        }

        public void UpdateOutputMonitorConnectionId(string token, string connectionId)
        {
            if (webOutputMonitor?.Token == token)
            {
                webOutputMonitor.ConnectionId = connectionId;
                webOutputMonitor.Touch();
            }
        }

        /// <summary>
        /// False when no session exists, because the null result of the conditional access never
        /// equals a non-null token.
        /// </summary>
        public bool IsOutputMonitorActive(string token) => webOutputMonitor?.Token == token;

        /// <summary>
        /// Each flag is null until set, and every setter recomputes EmptyDatabase. Before any
        /// setter runs, EmptyDatabase keeps its default of false. After that, null flags count the
        /// same as false.
        /// </summary>
        internal class DatabaseCache
        {
            bool? hasAnyPresets;
            bool? hasAnyCues;
            bool? hasAnySounds;
            bool? hasAnyTimelines;
            IList<CustomMenu>? customMenu;

            public bool? HasAnyPresets
            {
                get => hasAnyPresets;
                set
                {
                    hasAnyPresets = value;
                    UpdateEmptyDatabase();
                }
            }
            public bool? HasAnyCues
            {
                get => hasAnyCues;
                set
                {
                    hasAnyCues = value;
                    UpdateEmptyDatabase();
                }
            }
            public bool? HasAnySounds
            {
                get => hasAnySounds;
                set
                {
                    hasAnySounds = value;
                    UpdateEmptyDatabase();
                }
            }
            public bool? HasAnyTimelines
            {
                get => hasAnyTimelines;
                set
                {
                    hasAnyTimelines = value;
                    UpdateEmptyDatabase();
                }
            }
            public IList<CustomMenu>? CustomMenu
            {
                get => customMenu;
                set
                {
                    customMenu = value;
                    UpdateEmptyDatabase();
                }
            }
            /// <summary>
            /// Null when CustomMenu is null, false for an empty list, true when the list has at
            /// least one item.
            /// </summary>
            public bool? HasCustomMenus => CustomMenu?.Count > 0;
            public bool EmptyDatabase { get; private set; }

            void UpdateEmptyDatabase()
            {
                // For example, HasAnyCues false, the other flags null and an empty CustomMenu give
                // true; then setting HasAnySounds to true gives false.
                bool isEmpty = true;
                if (HasAnyCues == true ||
                    HasAnyPresets == true ||
                    HasAnySounds == true ||
                    HasAnyTimelines == true)
                {
                    isEmpty = false;
                }
                if (HasCustomMenus == true)
                {
                    isEmpty = false;
                }
                EmptyDatabase = isEmpty;
            }
        }
        private void OnStateChanged()
        {
            stateChanged.Set();
        }

        private void OnMasterDimmerChanged(double v)
        {
            // With v = 0.5 and the flag off, the file player gets 1 and the fixture player gets
            // 0.5. The fixture player always receives v, whatever the flag.
            if (configManager.CurrentOutputConfig.MasterDimmerAppliedToCues)
            {
                // To allow us to apply the master dimmer to added cues we do this rather then making the master dimmer an operation status parameter
                portOperationManager.FilePlayerMasterDimmer = v;
            }
            else
            {
                portOperationManager.FilePlayerMasterDimmer = 1;
            }

            portOperationManager.FixturePlayerMasterDimmer = v;
        }

        private void OnMasterVolumeChanged(double v)
        {
            audioManager.MasterVolume = v;
        }

        private void OnMasterMuteChanged(bool v)
        {
            audioManager.MasterMute = v;
        }

        private void OnMasterStateReceived(CurrentServerState state)
        {
            // The state is merged before the signal, so anything woken by stateChanged reads the
            // updated state.
            currentServerState.ReceivedFromServer(state);
            stateChanged.Set();
        }

        private void OnClientStateReceived((string ConnectionId, CurrentServerState State) d)
        {
            currentServerState.ReceivedFromClient(d.State, d.ConnectionId);
            stateChanged.Set();
        }

        private static async Task<(
            Milliseconds Length,
            List<int> Universes,
            Milliseconds? AdjustedIntervalTime,
            string? Description,
            Analyzer Analyzer,
            string IndexFilename)> PreparePlayingFile(ILoggerFactory loggerFactory, IFileReader fileReader, string filename)
        {
            using InputReader inputReader = new InputReader(loggerFactory.CreateLogger<InputReader>(), fileReader);

            // The index file goes in the temp directory and is named after the file name alone,
            // without its folder.
            IndexBuilder indexBuilder = new IndexBuilder(Path.Combine(Path.GetTempPath(), Path.GetFileName(filename)));
            inputReader.Rewind(true);

            Analyzer fileAnalyzer = new Analyzer(loggerFactory);
            try
            {
                // The analyzer passes each frame to WriteFrame as it reads. The finally block
                // closes the index even when analysis throws, and the exception still reaches the
                // caller.
                await fileAnalyzer.Analyze(inputReader, indexBuilder.WriteFrame);
            }
            finally
            {
                indexBuilder.Close();
            }

            // Several UniverseKey entries can share one UniverseId, and the set keeps one copy of
            // each. The returned list follows the set's enumeration order, which is not sorted.
            HashSet<int> universes = new();
            foreach (UniverseKey uni in fileAnalyzer.Universes)
            {
                universes.Add(uni.UniverseId);
            }
            // The interval falls back to ShortestIntervalMS when AdjustedIntervalMS is null. The
            // description comes only from PdRecFileReader metadata and is null for other readers.
            return (
                fileAnalyzer.Length,
                universes.ToList(),
                fileAnalyzer.AdjustedIntervalMS ?? fileAnalyzer.ShortestIntervalMS,
                (fileReader as PdRecFileReader)?.Metadata?.Description,
                fileAnalyzer,
                indexBuilder.IndexFilename);
        }

        private async Task<IPlayer> PlayCue(Cue cue, double volume, int loop, double dimmer, Milliseconds fadeInTime)
        {
            string cueFilename = GetCueFullFileName(cue.CueId, cue.CueType);
            ISoundPlayer? soundPlayer = null;

            // The sound is loaded only when audio is available, the cue names a sound and GetSound
            // finds it. Otherwise soundPlayer stays null and the cue plays without audio. Volumes
            // multiply, so sound 0.8, cue 0.5 and caller volume 1.0 give 0.4.
            if (audioManager.Available && cue.SoundId.HasValue)
            {
                Sound? sound = await serverOperations.GetSound(cue.SoundId.Value);
                if (sound is not null)
                {
                    string soundFilename = GetSoundFullFileName(sound.SoundId, sound.FileFormat);
                    soundPlayer = audioManager.LoadSound(
                        soundFilename,
                        sound.SoundId,
                        sound.Code,
                        sound.Name,
                        0,
                        Milliseconds.FromMS(cue.SoundOffsetMS),
                        sound.Volume * cue.SoundVolume * volume,
                        default(Speakers),
                        cue.SoundLoop,
                        Milliseconds.FromMS(sound.InPointMS),
                        Milliseconds.FromMS(sound.OutPointMS),
                        null,
                        cue.RestartSoundAtLoop);
                }
            }

            // The has-sound argument reflects the cue's SoundId, not whether soundPlayer was
            // created. The dimmer is the cue's own dimmer multiplied by the caller's, and the
            // fade-out always uses DefaultCueFadeOutDurationMS.
            return await portOperationManager.PlayCue(
                cueFilename,
                cue.PeriodMS,
                cue.FileDurationMS,
                loop,
                cue.CueId,
                cue.Code,
                cue.Name,
                cue.CueType,
                cue.SoundId.HasValue,
                cue.Dimmer * dimmer,
                fadeInTime,
                Milliseconds.FromMS(DefaultCueFadeOutDurationMS),
                cue.Bounce,
                0,
                cue.PlaybackLayer,
                soundPlayer,
                null,
                null,
                null,
                null,
                cue.Priority);
        }
    }
}

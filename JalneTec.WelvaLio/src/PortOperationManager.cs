/*
 * Coordinates every DMX playback source behind one port: cue players built from files or static
 * JSON data, timelines, the realtime fixture player and sound players reached through the audio
 * manager. Cue players live in a list guarded by a lock and leave it only when they report Stopped
 * or Ended, after which they are disposed on the thread pool. Recording runs through an
 * OutputProcessor that StartPreview creates and StopRecord or FinishRecord disposes, optionally
 * writing to a temp file created by CreateDataWriter. Player, scheduler and recorder changes all
 * end in UpdateCurrentOperationStatus, which republishes one shared OperationStatus object.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.Process;
using Newtonsoft.Json;

namespace JalneTec.WelvaLio
{
    /// <summary>
    /// Owns the StreamScheduler, FixturePlayer and TimelinePlayer it builds and disposes them in
    /// Dispose; the output manager, audio manager and timers are passed in and used but not
    /// disposed.
    /// </summary>
    public class PortOperationManager : IDisposable
    {
        private readonly ILogger log;
        private readonly ILoggerFactory loggerFactory;
        /// <summary>
        /// Guards cuePlayers and the pushes of fade masks and dimmers into them; player status
        /// callbacks take it too, so work that another player's lock can call back into is kept
        /// outside it.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Kept in creation order, so First() is the oldest player when the list has to be trimmed.
        /// </summary>
        private readonly IList<ICuePlayer> cuePlayers = new List<ICuePlayer>();
        private readonly StreamScheduler scheduler;
        private readonly FixturePlayer fixturePlayer;
        private readonly SubjectWithValue<OperationStatus> operationStatusSubject;
        private OutputProcessor outputProcessor;
        private readonly SubjectWithValue<OutputTypes> outputTypeSubject = new SubjectWithValue<OutputTypes>(OutputTypes.None, false);
        /// <summary>
        /// Set by each CreateDataWriter call and read by FinishRecord to hand the recording back or
        /// delete it.
        /// </summary>
        private string tempRecorderFilename;
        private bool hasRecordedData;
        private readonly SubjectWithValue<bool> recordActiveSubject = new SubjectWithValue<bool>(false, false);
        private readonly Subject<(Milliseconds? ReceiveClockMS, long ReceivedItems, int SeqErrors)> recorderProgressSubject = new Subject<(Milliseconds?, long, int)>();
        private readonly Subject<bool> recordTriggerSubject = new Subject<bool>();
        private readonly ISchedulerOutputManager outputManager;
        private readonly IAudioManager audioManager;
        private OperationStatus operationStatus;
        private int playerId;
        /// <summary>
        /// Three states: null when no recorder is active, true when the active recorder is local,
        /// false when it is not; any non-null value makes the status Sending.
        /// </summary>
        private bool? isRecorderActiveAndLocal;
        /// <summary>
        /// Blocks PlayCue and PlayTimeline while set.
        /// </summary>
        private bool isRecorderActive;
        private readonly TimelinePlayer timelinePlayer;
        private readonly IHighAccuracyTimer masterTimerOutput;
        /// <summary>
        /// Filled in place by UpdateCueFadeMasks and handed to each new cue player, so players
        /// created later get the latest masks.
        /// </summary>
        private readonly Dictionary<int, bool[]> cueFadeMaskCache = new Dictionary<int, bool[]>();
        /// <summary>
        /// Applied to every new cue player and pushed to the existing ones when
        /// FilePlayerMasterDimmer changes.
        /// </summary>
        private double filePlayerDimmer = 1.0;

        public PortOperationManager(ILoggerFactory loggerFactory, IOutputManager outputManager, IAudioManager audioManager,
            IEnumerable<IHighAccuracyTimer> masterTimers, IMasterClock masterClock)
        {
            log = loggerFactory.CreateLogger<PortOperationManager>();
            this.loggerFactory = loggerFactory;
            operationStatus = new OperationStatus(loggerFactory.CreateLogger<OperationStatus>());
            this.outputManager = outputManager;
            this.audioManager = audioManager;
            operationStatusSubject = new SubjectWithValue<OperationStatus>(operationStatus, false);

            // Resolve the output and schedule timers by name from the injected collection
            masterTimerOutput = masterTimers.First(x => x.Name == "OUTPUT");
            var masterTimerSchedule = masterTimers.First(x => x.Name == "SCHEDULE");

            scheduler = new StreamScheduler(loggerFactory.CreateLogger<StreamScheduler>(), masterTimerOutput, masterClock,
                outputManager);
            // Statistics are only traced; nothing else reads them here.
            scheduler.StatisticsReport.Subscribe(s =>
            {
                log.LogTrace(
                    "Time in sender: {TimeInSender:N1} ms ({TimeInSenderP:P1})    Not: {TimeNotInSender:N1} ms ({TimeNotInSenderP:P1})",
                    s.TimeInSender, s.TimeInSenderPercent, s.TimeNotInSender,
                    s.TimeNotInSenderPercent);
            });
            // Output type depends on both the scheduler and audio output, so a change from either
            // side recomputes it before the status is refreshed.
            scheduler.OutputActive.Subscribe(_ =>
            {
                UpdateOutputType();
                UpdateCurrentOperationStatus();
            });
            this.audioManager.OutputActive.Subscribe(_ =>
            {
                UpdateOutputType();
                UpdateCurrentOperationStatus();
            });
            fixturePlayer = new FixturePlayer(loggerFactory, scheduler);
            fixturePlayer.PlaybackActive.Subscribe(_ => UpdateCurrentOperationStatus());
            // Starting or stopping a preview goes through this subject, which is how recording
            // changes reach the published status.
            recordActiveSubject.Subscribe(_ => UpdateCurrentOperationStatus());
            scheduler.StreamSourcesChanged.Subscribe(_ => UpdateCurrentOperationStatus());
            timelinePlayer = new TimelinePlayer(loggerFactory, masterTimerSchedule, fixturePlayer, masterClock);
            // Only the timeline's internal id is used downstream; the instance id is dropped by
            // PlaybackActiveUpdated.
            timelinePlayer.PlaybackActive.Subscribe(v =>
                PlaybackActiveUpdated(v.TimelineInstanceId, v.InternalId, v.Status));

            // Publishes an initial Stopped or Paused status so subscribers have a value before
            // anything plays.
            UpdateCurrentOperationStatus();
        }

        public void SetOutputPeriodMS(Milliseconds periodMS)
        {
            // The timer and the scheduler are set together so the tick rate and the scheduler's
            // own period stay in step.
            masterTimerOutput.PeriodMS = periodMS;
            scheduler.PeriodMS = periodMS;
        }

        private void UpdateOutputType()
        {
            OutputTypes newOutputType;
            // Truth table: scheduler on and audio on gives SoundAndDmx, scheduler on alone gives
            // Dmx, audio on alone gives Sound, both off gives None.
            if (scheduler.OutputActive.Value)
            {
                newOutputType = audioManager.OutputActive.Value ? OutputTypes.SoundAndDmx : OutputTypes.Dmx;
            }
            else
            {
                newOutputType = audioManager.OutputActive.Value ? OutputTypes.Sound : OutputTypes.None;
            }
            outputTypeSubject.OnNext(newOutputType);
        }

        public IDmxRecorder DmxRecorder { get; set; }

        public void SetRecorderActive(bool isActive, bool isLocal)
        {
            isRecorderActive = isActive;
            // Locality only matters while active; clearing it to null on deactivate is what takes
            // the status out of Sending.
            if (isActive)
            {
                isRecorderActiveAndLocal = isLocal;
            }
            else
            {
                isRecorderActiveAndLocal = null;
            }
            UpdateCurrentOperationStatus();
        }

        private void PlaybackActiveUpdated(int timelineInstanceId, int? internalId, PlayerStatuses status)
        {
            // Timelines without an internal id were never registered in the status, so only ones
            // with an id are ended there.
            if (internalId.HasValue && (status == PlayerStatuses.Stopped || status == PlayerStatuses.Ended))
            {
                operationStatus.EndPlaying(PlayingDataTypes.Timeline, internalId.Value);
                UpdateCurrentOperationStatus();
            }
        }

        private void PlaybackActiveUpdated(ICuePlayer player, PlayerStatuses status)
        {
            // Only terminal states take the player out; Paused or Playing updates leave it in the
            // list.
            if (status == PlayerStatuses.Ended || status == PlayerStatuses.Stopped)
            {
                // Removal and the status change happen under the lock so status queries never see
                // a player that is gone from the status but still in the list.
                lock (lockObject)
                {
                    cuePlayers.Remove(player);
                    if (player.InternalCueId.HasValue)
                    {
                        operationStatus.EndPlaying(PlayingDataTypes.Cue, player.InternalCueId.Value);
                    }
                }
                // Unloading and disposal run on the thread pool, outside the lock, and any
                // exception is logged rather than thrown back into the player's status
                // notification.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        (player as FilePlayer)?.InternalUnloadFile();
                        ((IDisposable)player).Dispose();
                    }
                    catch (Exception e)
                    {
                        log.LogError(e, "Exception during UnloadFile in FilePlayer: {Message}", e.Message);
                    }
                });
            }
        }

        public StreamScheduler StreamScheduler => scheduler;

        public void StopOutput(bool blackout)
        {
            // Recording stops first, and the end-of-data mode is set before the players stop so
            // the scheduler knows whether to black out or hold the last frame when their data runs
            // out.
            StopRecord();
            scheduler.EndOfDataOperation = blackout ? EndOfDataOperations.StopWithBlackout : EndOfDataOperations.StopWithHoldAtLast;
            fixturePlayer.StopPlayback();
            lock (lockObject)
            {
                foreach (var cuePlayer in cuePlayers)
                {
                    cuePlayer.StopPlayback();
                }
            }
            timelinePlayer.StopAll();
            audioManager.StopAllPlayers(null);
            // The scheduler and output manager are stopped last, after every source that feeds
            // them.
            scheduler.StopOutput();
            outputManager.StopOutput();
        }

        public void StopAllTimelines()
        {
            timelinePlayer.StopAll();
        }

        public IObservable<(Milliseconds? ReceiveClockMS, long ReceivedItems, int SeqErrors)> InputProgress => recorderProgressSubject.AsObservable();

        public IObservable<bool> RecordTrigger => recordTriggerSubject.AsObservable();

        public FixturePlayer FixturePlayer => fixturePlayer;

        public void RestartFixturePlayer()
        {
            // With no enabled fixtures there is nothing to restart, so the whole output is stopped
            // with hold-at-last rather than blackout.
            if (fixturePlayer.HasAnyEnabledFixtures)
            {
                fixturePlayer.RestartOutput();
            }
            else
            {
                StopOutput(false);
            }
            UpdateCurrentOperationStatus();
        }

        public EndOfDataOperations EndOfDataOperation
        {
            get => scheduler.DefaultEndOfDataOperation;
            set => scheduler.DefaultEndOfDataOperation = value;
        }

        public MergeModes MergeMode
        {
            get => scheduler.MergeMode;
            set => scheduler.MergeMode = value;
        }

        public void Dispose()
        {
            // The recorder is stopped before the scheduler and processor are disposed, so no input
            // arrives at a disposed processor.
            DmxRecorder?.StopRecord();
            timelinePlayer.Dispose();
            scheduler.Dispose();
            outputProcessor?.Dispose();
            GC.SuppressFinalize(this);
        }

        public void PlayFixture(Action<long, double> getDataAction)
        {
            // Cues and timelines are stopped before realtime playback starts; sound players are
            // left running.
            lock (lockObject)
            {
                foreach (var cuePlayer in cuePlayers)
                {
                    cuePlayer.StopPlayback();
                }
            }
            timelinePlayer.StopAll();
            fixturePlayer.PlayRealtime(getDataAction);
        }

        public IObservableWithValue<OperationStatus> OperationStatus => operationStatusSubject.AsObservableWithValue();

        public IObservableWithValue<bool> RecordActive => recordActiveSubject.AsObservableWithValue();

        public IObservableWithValue<OutputTypes> OutputType => outputTypeSubject.AsObservableWithValue();

        private FilePlayer GetNewFilePlayer(int? internalCueId)
        {
            // Ids come from a shared counter incremented atomically, so the first player gets 1
            // and concurrent creation never repeats an id.
            var thisPlayerId = Interlocked.Increment(ref playerId);
            var filePlayer = new FilePlayer(loggerFactory, scheduler, thisPlayerId, internalCueId);
            log.LogDebug("Setting master dimmer to {MasterDimmer:P0} for new FilePlayer {PlayerId}",
                filePlayerDimmer, thisPlayerId);
            filePlayer.MasterDimmer = filePlayerDimmer;
            // The subscription is what eventually removes and disposes the player when it stops or
            // ends.
            filePlayer.PlaybackActive.Subscribe(v => PlaybackActiveUpdated(filePlayer, v));
            filePlayer.SetCueFadeMask(cueFadeMaskCache);
            lock (lockObject)
            {
                // With more than 32 players held, the oldest is asked to stop; it only leaves the
                // list when its stop status arrives, so the count can briefly run higher, for
                // example 33 held plus the new one gives 34.
                if (cuePlayers.Count > 32)
                {
                    var cuePlayerToStop = cuePlayers.First();
                    log.LogInformation("Stopping oldest file cuePlayer {PlayerId}", cuePlayerToStop.Id);
                    cuePlayerToStop.StopPlayback();
                }
                cuePlayers.Add(filePlayer);
            }
            return filePlayer;
        }

        private StaticPlayer GetNewStaticPlayer(int? internalCueId)
        {
            // Same id counter as file players, so ids stay unique across both player kinds.
            var thisPlayerId = Interlocked.Increment(ref playerId);
            var backgroundCue = new StaticPlayer(loggerFactory, scheduler, thisPlayerId, internalCueId);
            log.LogDebug("Setting master dimmer to {MasterDimmer:P0} for new static cuePlayer {PlayerId}",
                filePlayerDimmer,
                thisPlayerId);
            backgroundCue.MasterDimmer = filePlayerDimmer;
            // Static players share the removal and disposal path of file players.
            backgroundCue.PlaybackActive.Subscribe(v => PlaybackActiveUpdated(backgroundCue, v));
            backgroundCue.SetCueFadeMask(cueFadeMaskCache);
            lock (lockObject)
            {
                // Same trimming rule as for file players: over 32 held, the oldest is stopped.
                if (cuePlayers.Count > 32)
                {
                    var cuePlayerToStop = cuePlayers.First();
                    log.LogInformation("Stopping oldest file cuePlayer {PlayerId}", cuePlayerToStop.Id);
                    cuePlayerToStop.StopPlayback();
                }
                cuePlayers.Add(backgroundCue);
            }
            return backgroundCue;
        }

        public (Milliseconds? PositionMS, int? SeekId, PlayerStatuses Status) GetPlayerPositionMS(PlayingDataTypes type, int internalId)
        {
            if (type == PlayingDataTypes.Sound)
            {
                var soundPlayer = audioManager.GetSoundPlayer(internalId);
                // For sound a result is returned even when no player is found; the nulls then give
                // a None status.
                return (soundPlayer?.PositionMS, soundPlayer?.SeekId, soundPlayer?.PlaybackActive.Value ?? PlayerStatuses.None);
            }
            if (type == PlayingDataTypes.Cue)
            {
                var player = GetCuePlayer(internalId);
                // A cue that exists but is stopped, ended or in any other state is reported as if
                // it were absent.
                if (player != null && (player.PlaybackActive.Value == PlayerStatuses.Playing || player.PlaybackActive.Value == PlayerStatuses.Paused))
                {
                    return (player.NonLoopPositionMS, player.SeekId, player.PlaybackActive.Value);
                }
            }
            else if (type == PlayingDataTypes.Timeline)
            {
                return timelinePlayer.GetPositionMSFromInternalId(internalId);
            }
            return (null, null, PlayerStatuses.None);
        }

        private ILinkedFader FadeInFixture(IFader fader)
        {
            // The current dimmer is captured before pausing so the fade starts from where the
            // fixture output actually is.
            var dim = fixturePlayer.PlayerFadeDimmer;
            fixturePlayer.PausePlayback();
            ILinkedFader linkedFader = null;
            if (fader != null)
            {
                // The fixture dimmer follows the given fader from its current value up to full, so
                // the fixtures come back as the cue fades out.
                linkedFader = fixturePlayer.AddLinkedFader(fader, "CUE_INTENSITY", p => fixturePlayer.PlayerFadeDimmer = p, dim, 1.0);
            }
            else
            {
                fixturePlayer.PlayerFadeDimmer = 1.0;
            }
            // Resumes from zero after the dimmer or fader is in place, so output restarts at the
            // new level.
            fixturePlayer.ResumePlayback(new Milliseconds());
            return linkedFader;
        }

        private IFader FadeInFixture(Milliseconds? fadeInDuration)
        {
            // Captures the current dimmer so the fade starts from the level actually on output.
            var dim = fixturePlayer.PlayerFadeDimmer;
            fixturePlayer.PausePlayback();
            IFader fader = null;
            // A null duration compares as false here, so a missing or too short duration skips the
            // fade and jumps the dimmer to full.
            if (fadeInDuration > Consts.MinimumFadeDuration)
            {
                // The dimmer fader is only needed when there is ground to cover and fixtures to
                // drive.
                if (dim != 1.0 && fixturePlayer.HasAnyEnabledFixtures)
                {
                    fader = fixturePlayer.AddFader("CUE_INTENSITY", null, fadeInDuration.Value, p => fixturePlayer.PlayerFadeDimmer = p, dim, 1.0);
                }
                else
                {
                    // The fader is still built so FadeOutCue has a fader to link the cue fade-outs
                    // to, even when the fixture dimmer itself needs no change.
                    fader = fixturePlayer.AddFader("CUE_INTENSITY", null, fadeInDuration.Value, new List<FaderData>());
                }
            }
            else
            {
                fixturePlayer.PlayerFadeDimmer = 1.0;
            }
            fixturePlayer.ResumePlayback(new Milliseconds());
            return fader;
        }

        public async Task<int?> PlayTimeline(int internalTimelineId, string code, string name, Timeline timeline,
            int loop, Milliseconds? startPos = null)
        {
            // Playback is refused while a recorder is active; the caller gets null, the same as
            // for an empty timeline or a failed Play.
            if (isRecorderActive)
            {
                return null;
            }

            // A timeline with zero duration or no events is not loaded at all.
            if (timeline.DurationMS == Milliseconds.Zero || timeline.Events.Count == 0)
            {
                return null;
            }
            log.LogInformation("Play timeline {TimelineCode}, internal id {TimelineId}", code, internalTimelineId);

            // Loading first yields the new instance id, which the stop below excludes so only
            // older instances of the same timeline are stopped.
            var instanceId = await timelinePlayer.Load(timeline, startPos);

            // Stop any other instance of this timeline
            StopTimeline(internalTimelineId, true, instanceId);

            var ok = timelinePlayer.Play(instanceId, loop);
            if (!ok)
            {
                return null;
            }
            // The status entry is labelled with the instance id, for example instance 7 is listed
            // as "TimeL7".
            operationStatus.StartPlaying(PlayingDataTypes.Timeline, internalTimelineId, code, name, timeline.DurationMS, timeline.HasLightEvents,
                timeline.HasSoundEvents, false, $"TimeL{instanceId}");
            return instanceId;
        }

        public async Task<ICuePlayer> LoadPlayer(string fullCueFilename, Milliseconds? filePeriodMS,
            Milliseconds? maxDurationMS, int? internalCueId, CueTypes cueType, bool bounce = false, int channelOffset = 0, Milliseconds? inPoint = null, Milliseconds? outPoint = null)
        {
            ICuePlayer cuePlayer = null;
            // File cues need an index alongside the data file; static cues are a JSON map applied
            // as background DMX.
            if (cueType == CueTypes.File)
            {
                var inputFileReader = FileFormatProber.ProbeAndOpenFile(fullCueFilename);
                if (inputFileReader == null)
                {
                    throw new ArgumentException("Unknown file format");
                }
                var inputReader = new InputReader(loggerFactory.CreateLogger<InputReader>(), inputFileReader,
                    inPoint, outPoint);
                // The index sits next to the cue file with the extension replaced: a cue file
                // "show/a.dat" gives "show/a.idx".
                var indexFilename = Path.Combine(Path.GetDirectoryName(fullCueFilename) ?? string.Empty,
                    Path.GetFileNameWithoutExtension(fullCueFilename) + ".idx");
                if (!File.Exists(indexFilename))
                {
                    log.LogInformation("Build index");
                    inputReader.Rewind(); // Gotta set the position at the beginning for the index to...work
                    var context = new ProcessorContext { Log = log, SourceFilename = fullCueFilename };
                    var buildIndex = new BuildIndex();
                    // The index is built only when missing; an existing file is reused even if
                    // stale.
                    await buildIndex.Execute(context, inputReader);
                }
                // A failing index is logged and loading goes on without it.
                try
                {
                    inputReader.SetIndexFile(indexFilename);
                }
                catch (Exception e)
                {
                    log.LogError(e, "Failed to open index: {Message}", e.Message);
                }
                // Without a given period the file is read as 25 ms frames.
                inputReader.SetFileDetails(filePeriodMS ?? Milliseconds.FromMS(25));
                var filePlayer = GetNewFilePlayer(internalCueId);
                // Bounce plays forward and back, doubling the length: a 10 s file with bounce
                // gives 20 s, and a 15 s cap then trims it to 15 s.
                var maxDurationMSTotal = inputReader.PlayDurationMS + (bounce ? inputReader.PlayDurationMS : Milliseconds.Zero);
                if (maxDurationMS != null && maxDurationMSTotal > maxDurationMS.Value)
                {
                    maxDurationMSTotal = maxDurationMS.Value;
                }
                // The player is created and added to the list before its file is loaded, so it can
                // be trimmed or stopped as soon as it exists.
                filePlayer.LoadFile(inputReader, filePeriodMS, maxDurationMSTotal, channelOffset);
                cuePlayer = filePlayer;
            }
            else if (cueType == CueTypes.Static)
            {
                var staticPlayer = GetNewStaticPlayer(internalCueId);
                // The JSON is a map from integer key to byte array; with Newtonsoft the arrays are
                // read from base64 strings, and a null result leaves the player without data.
                var data = JsonConvert.DeserializeObject<Dictionary<int, byte[]>>(File.ReadAllText(fullCueFilename));
                if (data != null)
                {
                    foreach (var keyValuePair in data)
                    {
                        // Every entry gets the same channel offset and duration limit.
                        staticPlayer.SetBackgroundDmx(keyValuePair.Key, keyValuePair.Value, channelOffset, maxDurationMS);
                    }
                }
                cuePlayer = staticPlayer;
            }
            else
            {
                throw new NotSupportedException();
            }
            return cuePlayer;
        }

        public async Task<ICuePlayer> PlayCue(string fullCueFilename, Milliseconds? filePeriodMS, Milliseconds? fileDurationMS,
            int loop, int? internalCueId, string code, string name, CueTypes cueType, bool cueHasSound, double dimmer,
            Milliseconds? fadeInDuration = null, Milliseconds? fadeOutDuration = null, bool bounce = false,
            int channelOffset = 0, int playbackLayer = 0, ISyncItem syncItem = null, Milliseconds? inPoint = null, Milliseconds? outPoint = null,
            Milliseconds? startPos = null, int? zoneId = null, byte? priorityOverride = null)
        {
            if (isRecorderActive)
            {
                return null;
            }
            if (!internalCueId.HasValue)
            {
                // A cue without an internal id is rejected before anything loads, since the
                // status, lookups and removals all key on it.
                throw new ArgumentNullException(nameof(internalCueId));
            }

            // A zero duration means no limit, so the total is left to the file length and bounce.
            if (fileDurationMS == Milliseconds.Zero)
            {
                fileDurationMS = null;
            }

            log.LogInformation("Play cue {Code}, internal id {CueId} with channel offset {ChannelOffset}", code,
                internalCueId, channelOffset);
            var cuePlayer = await LoadPlayer(fullCueFilename, filePeriodMS, fileDurationMS, internalCueId, cueType, bounce,
                channelOffset, inPoint, outPoint);

            // Zone, layer and offset must be set before StopConflictingPlayers, which matches
            // existing players on these values.
            cuePlayer.ZoneId = zoneId;
            cuePlayer.PlaybackLayer = playbackLayer;
            cuePlayer.PriorityOverride = priorityOverride;
            cuePlayer.CueDimmer = dimmer;

            log.LogDebug("Setting internal cue {CueId}", internalCueId);
            IFader fader = null;
            // Fades at or below the minimum, or none at all, start the cue at full level with no
            // fade.
            if (fadeInDuration.HasValue && fadeInDuration > Consts.MinimumFadeDuration)
            {
                // The sync item starts dark and is faded up through the callback passed to the
                // cue's fade-in.
                syncItem?.SetInitialDimmer(0.0);
                fader = cuePlayer.AddFadeInDimmer(null, fadeInDuration.Value, () => syncItem?.FadeTo(fadeInDuration.Value, 1.0));
                if (fixturePlayer.HasAnyEnabledFixtures)
                {
                    // We have something playing in the background, so fade that in as well. It is
                    // paused once the frames it staged ahead before the fade's end (at most six
                    // periods) have gone out, so its last frame is at the final dimmer; not when a
                    // stop has given the fixtures back their dimmer by then.
                    fixturePlayer.AddLinkedFader(fader, "CUE_INTENSITY", p => fixturePlayer.PlayerFadeDimmer = p, fixturePlayer.PlayerFadeDimmer, 0, null,
                        () => fixturePlayer.AddFader("CUE_INTENSITY", null, scheduler.PeriodMS * 6.0, new List<FaderData>(), null, () =>
                        {
                            if (fixturePlayer.PlayerFadeDimmer == 0)
                                fixturePlayer.PausePlayback();
                        }));
                }
            }
            else
            {
                // With no fade the sync item starts at full and the fixture player is paused at
                // once, handing the output straight to the cue.
                syncItem?.SetInitialDimmer(1.0);
                fixturePlayer.PausePlayback(); // Force background player to not send data
            }
            // Runs after the fade-in fader exists so conflicting players can fade out linked to
            // it, and before playback starts so old and new overlap only during the fade.
            StopConflictingPlayers(cuePlayer, fader, fadeInDuration);
            cuePlayer.SyncItem = syncItem;
            var filePlayer = cuePlayer as FilePlayer;
            if (filePlayer != null)
            {
                // When the cue fades out, the fixture player fades back in linked to that fade
                // through FadeInFixture.
                filePlayer.SetFadeOut(fadeOutDuration, f => FadeInFixture(f));
                filePlayer.RestartPlayback(false, bounce, loop, new Milliseconds(), startPos)
                        ?.Set(); // Cue that the update task can start sending data
            }
            else if (cuePlayer is StaticPlayer staticPlayer)
            {
                staticPlayer.ResumePlayback(false, new Milliseconds());
            }
            // Re-emits the current status so subscribers, including the operation status, see the
            // newly started player.
            cuePlayer.PlaybackActive.OnNextCurrent();
            operationStatus.StartPlaying(PlayingDataTypes.Cue, internalCueId.Value, code, name, cuePlayer.DurationMS,
                true, cueHasSound, false, cuePlayer.Id);
            return cuePlayer;
        }

        /// <summary>
        /// Players conflict when they share channel offset, zone and playback layer with the new
        /// one; only playing or paused ones are acted on.
        /// </summary>
        public void StopConflictingPlayers(ICuePlayer newPlayer, IFader faderIn, Milliseconds? fadeDuration)
        {
            // Go thru existing players and stop any that has the same offset as us
            lock (lockObject)
            {
                // Filters out the new player itself, which is already in the list when this runs.
                var existingPlayers = cuePlayers.Where(x => x != newPlayer && x != null &&
                                                            x.ChannelOffset == newPlayer.ChannelOffset && x.ZoneId == newPlayer.ZoneId && x.PlaybackLayer == newPlayer.PlaybackLayer).ToList();
                foreach (var player in existingPlayers)
                {
                    if (player.PlaybackActive.Value == PlayerStatuses.Playing || player.PlaybackActive.Value == PlayerStatuses.Paused)
                    {
                        // Both a fader and a duration are needed to crossfade; otherwise the old
                        // player is cut at once.
                        if (faderIn != null && fadeDuration.HasValue)
                        {
                            // Fade out fade duration, linked to new player fade in.
                            // We don't need to fade in the new player because it is already linked up to be fading in.
                            player.AddLinkedFader(faderIn, "CUE_INTENSITY", p => player.ControllerFadeDimmer = p, player.ControllerFadeDimmer, 0.0, () => player.SyncItem?.FadeOut(fadeDuration.Value), () => player.StopPlayback());
                        }
                        else
                        {
                            // Stop immediately
                            player.StopPlayback();
                        }
                    }
                }
            }
        }

        public void UpdateActiveTempPresetCodes(IReadOnlyList<string> codes)
        {
            // The same OperationStatus instance is republished, so subscribers get the mutated
            // object rather than a copy made here.
            operationStatus.UpdateActiveTempPresetCodes(codes);
            operationStatusSubject.OnNext(operationStatus);
        }

        public void UpdateActiveAmbientPresetCodes(IReadOnlyList<string> codes)
        {
            operationStatus.UpdateActiveAmbientPresetCodes(codes);
            operationStatusSubject.OnNext(operationStatus);
        }

        /// <summary>
        /// Sets the currently active cue fade masks per universe/cosmos. Key is cosmos id, value is a channel mask (true = channel is cue data and should be faded by the fixture player).
        /// Applied to all currently running and newly loaded cue players.
        /// </summary>
        public void UpdateCueFadeMasks(IDictionary<int, bool[]> input)
        {
            // The cache is cleared and refilled rather than replaced, so the dictionary object
            // given to the players stays the same; keys absent from the input are dropped.
            cueFadeMaskCache.Clear();
            foreach (var kv in input)
            {
                cueFadeMaskCache[kv.Key] = kv.Value;
            }

            // The fixture player receives the masks too, so it knows which channels the cues'
            // fades apply to.
            lock (lockObject)
            {
                foreach (var cuePlayer in cuePlayers)
                {
                    cuePlayer.SetCueFadeMask(cueFadeMaskCache);
                }
                fixturePlayer.SetCueFadeMask(cueFadeMaskCache);
            }
        }

        public void UpdateCurrentOperationStatus()
        {
            // Status, recorder locality and fixture flag are all set before the single publish so
            // subscribers see a consistent object.
            operationStatus.Status = GetCurrentOperationStatus();
            operationStatus.RecorderIsLocal = isRecorderActiveAndLocal;
            // Fixture playback is reported only in the Paused state, meaning scheduler output is
            // on but no cue is active.
            operationStatus.PlayingFixture = operationStatus.Status == Contract.OperationStatuses.Paused &&
                                             fixturePlayer.HasAnyEnabledFixtures;
            operationStatusSubject.OnNext(operationStatus);
        }

        public void UpdateCurrentOperationStatusScheduleData(IEnumerable<ScheduleData> scheduleData)
        {
            // Publishes only when the schedule data reports a change, avoiding redundant
            // notifications.
            if (operationStatus.UpdateScheduleData(scheduleData))
            {
                operationStatusSubject.OnNext(operationStatus);
            }
        }

        /// <summary>
        /// Checks in priority order: an active cue wins, then a running preview, then an active
        /// recorder, then whether the scheduler is outputting.
        /// </summary>
        private OperationStatuses GetCurrentOperationStatus()
        {
            lock (lockObject)
            {
                // Overplaying counts as active here, though position queries and conflict checks
                // only treat Playing and Paused as active.
                if (cuePlayers.Any(x => x.PlaybackActive.Value == PlayerStatuses.Playing || x.PlaybackActive.Value == PlayerStatuses.Overplaying || x.PlaybackActive.Value == PlayerStatuses.Paused))
                {
                    return Contract.OperationStatuses.Cue;
                }
            }

            if (recordActiveSubject.Value)
            {
                // A preview with no data writer is internal recording; once RecordFromPreview sets
                // a writer it becomes file recording.
                return outputProcessor?.DataWriter == null ? Contract.OperationStatuses.RecordingInternal : Contract.OperationStatuses.RecordingFile;
            }
            if (isRecorderActiveAndLocal != null)
            {
                return Contract.OperationStatuses.Sending;
            }
            return scheduler.OutputActive.Value ? Contract.OperationStatuses.Paused : Contract.OperationStatuses.Stopped;
        }

        public IFileWriter CreateDataWriter(FileOutputOptions fileOutputOption, Guid acnSourceId, string acnSourceName)
        {
            // Each call creates a new temp file and forgets the previous name, so only the latest
            // writer's file is handed out by FinishRecord.
            tempRecorderFilename = Path.GetTempFileName();
            return OutputProcessor.CreateDataWriter(fileOutputOption, tempRecorderFilename, acnSourceId, acnSourceName);
        }

        public void RecordFromPreview(FileOutputOptions fileOutputOption, Guid acnSourceId, string acnSourceName)
        {
            // Recording to file needs a running preview; without one this does nothing.
            if (outputProcessor == null)
            {
                return;
            }
            // The clock offset is reset so the received clock, and the progress and duration
            // derived from it, start over with the file.
            DmxRecorder?.ResetClockOffset();
            outputProcessor.DataWriter = CreateDataWriter(fileOutputOption, acnSourceId, acnSourceName);
            outputProcessor.ResetCounters();
            operationStatus.Status = GetCurrentOperationStatus();
            operationStatusSubject.OnNext(operationStatus);
            // Publishes a zeroed progress so listeners clear the preview counts before file data
            // arrives.
            recorderProgressSubject.OnNext((null, 0, 0));
        }

        public IDictionary<int, byte[]> GetSnapshotData(IDictionary<int, IOutputProcessor.UniverseInfo> data)
        {
            // Only valid while a preview is running; outputProcessor is null otherwise.
            return outputProcessor.GetSnapshotData(data);
        }

        public bool HasRecordedData => hasRecordedData;

        public OutputProcessor OutputProcessor => outputProcessor;

        public void StopRecord()
        {
            try
            {
                // A failing recorder stop is ignored so the processor is still torn down.
                DmxRecorder?.StopRecord();
            }
            catch (Exception)
            {
                // Ignore
            }
            // With no processor there is no preview, so RecordActive is left untouched.
            if (outputProcessor == null)
            {
                return;
            }
            outputProcessor?.Dispose();
            outputProcessor = null;
            recordActiveSubject.OnNext(false);
        }

        public void FinishRecord(out string tempFilename, out Milliseconds? durationMS)
        {
            tempFilename = null;
            // The duration is read before the recorder stops, while its receive clock still holds
            // the recorded length.
            durationMS = DmxRecorder?.ReceiveClockMS;
            DmxRecorder?.StopRecord();
            if (outputProcessor == null)
            {
                return;
            }
            outputProcessor?.Dispose();
            outputProcessor = null;
            try
            {
                if (tempRecorderFilename != null)
                {
                    var fileInfo = new FileInfo(tempRecorderFilename);
                    // A file under 100 bytes is treated as empty: it is deleted, the temp name is
                    // not returned and HasRecordedData turns false.
                    if (fileInfo.Length < 100)
                    {
                        try
                        {
                            File.Delete(tempRecorderFilename);
                        }
                        catch (Exception)
                        {
                            // Ignore
                        }
                        hasRecordedData = false;
                        return;
                    }
                }
                hasRecordedData = true;
                tempFilename = tempRecorderFilename;
            }
            finally
            {
                // RecordActive turns false on every path past the processor check, including the
                // early return for a near-empty file.
                recordActiveSubject.OnNext(false);
            }
        }

        public void TriggerRecorder(bool value)
        {
            recordTriggerSubject.OnNext(value);
        }

        public void StartPreview(IDictionary<int, int> universeToCosmosMapping, int? monitorInputTriggerId)
        {
            // Preview needs a recorder; without one nothing starts and RecordActive stays false.
            if (DmxRecorder == null)
            {
                return;
            }
            // Any earlier preview or recording is torn down first, so only one processor is ever
            // live.
            StopRecord();
            hasRecordedData = false;
            outputProcessor = new OutputProcessor(loggerFactory, universeToCosmosMapping);
            outputProcessor.Progress.Subscribe(v =>
            {
                // Progress is only published once the recorder has a receive clock.
                if (DmxRecorder.ReceiveClockMS != null)
                {
                    // The statistics delegate is assigned after this subscription, so the
                    // null-conditional call gives zero sequence errors until it is set.
                    recorderProgressSubject.OnNext((DmxRecorder.ReceiveClockMS.Value, v, outputProcessor.GetStatistics?.Invoke()?.SequenceErrors ?? 0));
                }
            });
            outputProcessor.ReceivedData.Subscribe(ProcessReceivedData);
            outputProcessor.GetStatistics = () => DmxRecorder.GetInputStatistics();
            outputProcessor.StartRecord(DmxRecorder);
            if (DmxRecorder is IDmxInputTrigger inputTrigger)
            {
                inputTrigger.MonitorInputTriggerId = monitorInputTriggerId;
            }
            // Raising RecordActive moves the status to RecordingInternal through the constructor's
            // subscription.
            recordActiveSubject.OnNext(true);
        }

        private void ProcessReceivedData(RawDmxData input)
        {
            // Received data is echoed to the outputs only when live preview is on and the recorder
            // is active and local.
            if (!LivePreview || isRecorderActiveAndLocal != true)
            {
                return;
            }
            // Packets with no data owner are sync packets and are forwarded as a sync.
            if (input.DataOwner == null) // Sync packet
            {
                // The predicate holds for port types other than the one the input arrived on.
                outputManager.SendSync(scheduler.MasterClockMS, pt => input.PortType != pt);
                return;
            }

            // The predicate holds for a port whose type or universe differs from the input's, and
            // the data is stamped with the scheduler's master clock.
            outputManager.SendDmx(scheduler.MasterClockMS, input.CosmosId, input.DataOwner.Memory, input.Priority, (pt, oid) => input.PortType != pt || input.UniverseId != oid);
        }

        public bool LivePreview { get; set; }

        public void SetDmxRecorder(IDmxRecorder dmxRecorder)
        {
            DmxRecorder = dmxRecorder;
        }

        public void FadeOutCue(Milliseconds? fadeOutDuration)
        {
            lock (lockObject)
            {
                // With no cues there is nothing to fade out, and the fixture player is left as it
                // is.
                if (!cuePlayers.Any())
                {
                    return;
                }
            }
            // The returned fader raises the fixture dimmer and also times the cue fade-outs; it is
            // null when the duration is missing or too short.
            var fader = FadeInFixture(fadeOutDuration);
            if (fader != null)
            {
                lock (lockObject)
                {
                    foreach (var player in cuePlayers)
                    {
                        (player as FilePlayer)?.ClearFadeOut();
                        if (fader != null)
                        {
                            // Each cue fades from its current controller dimmer to zero with the
                            // fixture fader, fades its sync item out, then ends: file players end
                            // playback early, static players stop.
                            player.AddLinkedFader(fader, "CUE_INTENSITY", p => player.ControllerFadeDimmer = p, player.ControllerFadeDimmer, 0.0,
                                () => player.SyncItem?.FadeOut(fadeOutDuration.Value), () =>
                                {
                                    (player as FilePlayer)?.EndPlaybackEarly();
                                    (player as StaticPlayer)?.StopPlayback();
                                });
                        }
                        else
                        {
                            player.StopPlayback();
                        }
                    }
                }
                return;
            }
            // Without a usable fade, all cues stop at once with a forced blackout.
            StopFilePlayer(true);
        }

        public double FilePlayerMasterDimmer
        {
            get => filePlayerDimmer;
            set
            {
                // Stored for players created later and pushed to every player already in the list.
                filePlayerDimmer = value;
                lock (lockObject)
                {
                    foreach (var cuePlayer in cuePlayers)
                    {
                        cuePlayer.MasterDimmer = value;
                    }
                }
            }
        }

        public double FixturePlayerMasterDimmer
        {
            get => fixturePlayer.MasterDimmer;
            set => fixturePlayer.MasterDimmer = value;
        }

        public void StopFilePlayer(bool forceSendBlackout, int? cueId = null)
        {
            lock (lockObject)
            {
                // A blackout is forced only when no fixture player will take over the output
                // afterwards.
                if (forceSendBlackout && !fixturePlayer.HasAnyEnabledFixtures)
                {
                    // Only None and StopWithHoldAtLast are upgraded, to Blackout and
                    // StopWithBlackout; any other default leaves the end-of-data mode as it is.
                    switch (scheduler.DefaultEndOfDataOperation)
                    {
                        case EndOfDataOperations.None:
                            scheduler.EndOfDataOperation = EndOfDataOperations.Blackout;
                            break;
                        case EndOfDataOperations.StopWithHoldAtLast:
                            scheduler.EndOfDataOperation = EndOfDataOperations.StopWithBlackout;
                            break;
                    }
                }
                // Iterates over a copy so a player leaving the list while being stopped cannot
                // break the loop.
                foreach (var cuePlayer in cuePlayers.ToList())
                {
                    // A null cue id stops every cue player; with an id, only players for that cue
                    // are stopped.
                    if (cueId != null && cuePlayer.InternalCueId != cueId)
                    {
                        continue;
                    }
                    cuePlayer.StopPlayback();
                }
                // Timelines are stopped in every case, even when only one cue is targeted.
                timelinePlayer.StopAll();
            }
            // Only a full stop hands the output back to the fixture player. It does so at full
            // dimmer, which cancels any fade that is still running; outside the lock, as the
            // fixture player's worker reports its status into it while holding its own lock.
            if (cueId == null && fixturePlayer.HasAnyEnabledFixtures)
            {
                fixturePlayer.PlayerFadeDimmer = 1.0; // Cancel any fading
                fixturePlayer.ResumePlayback(new Milliseconds(), true);
            }
        }

        public void SetBackgroundDmx(int cosmosId, byte[] dmxData)
        {
            fixturePlayer.SetBackgroundDmx(cosmosId, dmxData);
        }

        public bool IsCuePlaying(int internalCueId, int channelOffset, int? zoneId, int playbackLayer)
        {
            lock (lockObject)
            {
                // A match needs all four values equal, the same key StopConflictingPlayers uses,
                // regardless of the player's status.
                return cuePlayers.Any(x => x.InternalCueId == internalCueId && x.ChannelOffset == channelOffset && x.ZoneId == zoneId && x.PlaybackLayer == playbackLayer);
            }
        }

        public void GetCuePlayData(int internalCueId, int channelOffset, int? zoneId, int playbackLayer, out bool isActive, out bool isPaused)
        {
            lock (lockObject)
            {
                // Only the first match is reported; any player still in the list counts as active,
                // whatever its status.
                var cuePlayer = cuePlayers.FirstOrDefault(x => x.InternalCueId == internalCueId && x.ChannelOffset == channelOffset && x.ZoneId == zoneId && x.PlaybackLayer == playbackLayer);
                if (cuePlayer != null)
                {
                    isActive = true;
                    isPaused = cuePlayer.PlaybackActive.Value == PlayerStatuses.Paused;
                }
                else
                {
                    isActive = false;
                    isPaused = false;
                }
            }
        }

        private ICuePlayer GetCuePlayer(int internalId)
        {
            lock (lockObject)
            {
                // Returns the first player for the cue when several instances share the internal
                // id.
                return cuePlayers.FirstOrDefault(x => x.InternalCueId == internalId);
            }
        }

        /// <returns>OK, new seek ID</returns>
        public (bool, int? SoundId) JumpToPosition(PlayingDataTypes type, int internalId, Milliseconds positionMS, bool pause = false)
        {
            log.LogDebug("Jump to position {PosMS:N0} ms for {Type} with id {IntId}, pause {Pause}",
                positionMS.InternalValue, type, internalId, pause);
            int? seekId = null;
            // Only cues and sounds can seek; a timeline, or an id with no player, returns false
            // with no seek id.
            if (type == PlayingDataTypes.Cue)
            {
                var cuePlayer = GetCuePlayer(internalId);
                if (cuePlayer != null)
                {
                    cuePlayer.JumpToPosition(positionMS);
                    // The seek id is read right after the jump so the caller can tell which
                    // position reports come after it.
                    seekId = cuePlayer.SeekId;
                    return (true, seekId);
                }
            }
            else if (type == PlayingDataTypes.Sound)
            {
                var soundPlayer = audioManager.GetSoundPlayer(internalId);
                if (soundPlayer != null)
                {
                    soundPlayer.JumpToPosition(positionMS);
                    seekId = soundPlayer.SeekId;
                    return (true, seekId);
                }
            }

            return (false, seekId);
        }

        public bool Pause(PlayingDataTypes type, int internalId)
        {
            try
            {
                // The finally block refreshes the published status on every path, including the
                // early true returns.
                switch (type)
                {
                    case PlayingDataTypes.Sound:
                        var soundPlayer = audioManager.GetSoundPlayer(internalId);
                        if (soundPlayer != null)
                        {
                            soundPlayer.Pause();
                            return true;
                        }
                        break;
                    case PlayingDataTypes.Cue:
                        var cuePlayer = GetCuePlayer(internalId);
                        if (cuePlayer != null)
                        {
                            cuePlayer.Pause();
                            return true;
                        }
                        break;
                    case PlayingDataTypes.Timeline:
                        // Timelines are paused by their timeline id rather than an instance id.
                        timelinePlayer.PauseByTimelineId(internalId);
                        log.LogDebug("Pause completed for internal id {TimelineId}", internalId);
                        break;
                }
            }
            finally
            {
                UpdateCurrentOperationStatus();
            }
            return false;
        }

        public bool Resume(PlayingDataTypes type, int internalId)
        {
            try
            {
                // As with Pause, status is refreshed in the finally block whatever the outcome.
                switch (type)
                {
                    case PlayingDataTypes.Sound:
                        var soundPlayer = audioManager.GetSoundPlayer(internalId);
                        if (soundPlayer != null)
                        {
                            soundPlayer.Resume();
                            return true;
                        }
                        break;
                    case PlayingDataTypes.Cue:
                        var cuePlayer = GetCuePlayer(internalId);
                        if (cuePlayer != null)
                        {
                            cuePlayer.Resume();
                            return true;
                        }
                        break;
                    case PlayingDataTypes.Timeline:
                        // For timelines the result comes from the timeline player rather than from
                        // finding a player here.
                        return timelinePlayer.ResumeByTimelineId(internalId);
                }
            }
            finally
            {
                UpdateCurrentOperationStatus();
            }
            return false;
        }

        public bool Stop(PlayingDataTypes type, int internalId)
        {
            // Stops the first player found for the id; removal and status follow through the
            // player's own status notification.
            switch (type)
            {
                case PlayingDataTypes.Sound:
                    var soundPlayer = audioManager.GetSoundPlayer(internalId);
                    if (soundPlayer != null)
                    {
                        soundPlayer.StopPlayback();
                        return true;
                    }
                    break;
                case PlayingDataTypes.Cue:
                    var cuePlayer = GetCuePlayer(internalId);
                    if (cuePlayer != null)
                    {
                        cuePlayer.StopPlayback();
                        return true;
                    }
                    break;
                case PlayingDataTypes.Timeline:
                    // For timelines the result comes from the timeline player, which stops by
                    // timeline id.
                    return timelinePlayer.StopByTimelineId(internalId);
            }
            return false;
        }

        public void SetDigitalOutput(byte port, bool value)
        {
            outputManager.SetDigitalOutput(port, value);
        }

        public void UpdateCueDimmer(int cueId, double dimmer)
        {
            // Adjusts only the first player found for the cue id; an unknown id is ignored.
            var cuePlayer = GetCuePlayer(cueId);
            if (cuePlayer != null)
            {
                cuePlayer.CueDimmer = dimmer;
            }
        }

        public void StopTimeline(int timelineId, bool internalStop, int excludeInstanceId)
        {
            // The excluded instance survives; PlayTimeline uses this to stop older instances while
            // keeping the one it just loaded.
            timelinePlayer.StopByTimelineId(timelineId, internalStop, excludeInstanceId);
        }
    }
}

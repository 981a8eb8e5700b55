/*
 * Covers server startup, dispatch of trigger actions to playback, output routing, and
 * minute-by-minute schedule checks. Several properties read and write the shared
 * currentServerState object directly. InitializeServer loads mappings, outputs, triggers, output
 * events and fixtures, fills the zone and fixture caches under lockObject, restores saved settings
 * and returns any saved fixture state. ProcessTriggerAction and ProcessTriggerRelease turn trigger
 * actions into cue, preset, sound, timeline, schedule or control-surface calls. ScheduleNextJob
 * keeps re-arming itself through the scheduler and calls CheckSchedules, which publishes changed
 * schedule info to scheduleInfoSubject; RunSchedule starts a schedule's target and returns a
 * closure that stops it.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Storage;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.WebModel;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using UsefulDotNet;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace JalneTec.RalriTia.Services
{
    public partial class StorageManager : IStorageManager, IAsyncDisposable
    {
        /// <summary>
        /// Holds no value of its own; it reads and writes currentServerState, so the SetMasterMute
        /// trigger below flips the shared flag.
        /// </summary>
        public bool MasterMute
        {
            get { return currentServerState.MasterMute; }
            set { currentServerState.MasterMute = value; }
        }
        /// <summary>
        /// The colour values are stored on currentServerState as given; nothing here clamps or
        /// checks their range.
        /// </summary>
        public double FixtureControlRed
        {
            get { return currentServerState.FixtureControlRed; }
            set { currentServerState.FixtureControlRed = value; }
        }

        public double FixtureControlGreen
        {
            get { return currentServerState.FixtureControlGreen; }
            set { currentServerState.FixtureControlGreen = value; }
        }

        public double FixtureControlBlue
        {
            get { return currentServerState.FixtureControlBlue; }
            set { currentServerState.FixtureControlBlue = value; }
        }

        /// <summary>
        /// Returns the shared state object itself, so writes through MasterMute and the colour
        /// properties show up through this reference too.
        /// </summary>
        public CurrentServerState CurrentServerState => currentServerState;

        /// <summary>
        /// Both loop defaults are set in InitializeServer from saved state and become 1 when the
        /// saved value is missing.
        /// </summary>
        public int DefaultCueLoop { get; set; }
        public int DefaultSoundLoop { get; set; }

        public WebStatusModel WebStatusModel => webStatusModel;
        #region Initialization

        /// <summary>
        /// Each step is awaited in turn, so an exception in any of them stops the rest, including
        /// restoring saved settings. Returns null when there is no saved state or when it has
        /// neither fixture state field.
        /// </summary>
        public async Task<BusinessObject.FixtureState> InitializeServer()
        {
            await UpdateInputMapping();
            await UpdateCueFadeMask();

            var outputs = await serverOperations.ListOutputs();
            // Rebuilds the output map from the freshly listed outputs.
            UpdateOutputManager(outputs);

            var inputTriggers = await serverOperations.ListInputTriggers();
            await extConnManager.UpdateInputTriggerManagers(inputTriggers);

            var outputEvents = await serverOperations.ListOutputEvents();
            await extConnManager.UpdateOutputEventManagers(outputEvents);

            await fixtureManager.UpdateFixtures();

            //cache zones and fixture instances for fixture code lookups
            var zones = await ListZones();
            var instances = await ListFixtureInstances();
            // The caches are keyed by Code and are not cleared first: an item sharing a code with
            // an earlier one replaces it, and codes no longer listed stay in the cache.
            lock (lockObject)
            {
                foreach (var z in zones)
                    zoneCache[z.Code] = z;
                foreach (var i in instances)
                    fixtureInstanceCache[i.Code] = i;
            }

            // When nothing is saved, every setting below keeps its current value.
            SystemStateVersion1 saved = await GetSavedSystemState();

            if (saved != null)
            {
                // Record settings from saved state
                if (saved.DefaultFadeDurationMS != null && saved.DefaultFadeDurationMS > 0)
                    DefaultFadeDurationMS = saved.DefaultFadeDurationMS.Value;
                // The general and effect fade defaults only take positive saved values, while the
                // cue and sound fade durations below take any non-null value. Example: a saved
                // DefaultFadeDurationMS of 0 keeps the current default, but a saved
                // DefaultCueFadeInDurationMS of 0 sets it to 0.
                if (saved.DefaultEffectFadeDurationMS != null && saved.DefaultEffectFadeDurationMS > 0)
                    DefaultEffectFadeDurationMS = saved.DefaultEffectFadeDurationMS.Value;
                if (saved.DefaultCueFadeInDurationMS != null)
                    DefaultCueFadeInDurationMS = saved.DefaultCueFadeInDurationMS.Value;
                if (saved.DefaultCueFadeOutDurationMS != null)
                    DefaultCueFadeOutDurationMS = saved.DefaultCueFadeOutDurationMS.Value;
                if (saved.DefaultSoundFadeInDurationMS != null)
                    DefaultSoundFadeInDurationMS = saved.DefaultSoundFadeInDurationMS.Value;
                if (saved.DefaultSoundFadeOutDurationMS != null)
                    DefaultSoundFadeOutDurationMS = saved.DefaultSoundFadeOutDurationMS.Value;
                // Loop counts and master levels fall back to 1 when absent rather than keeping
                // their current values, as the fade settings do.
                DefaultCueLoop = saved.DefaultLoop ?? 1;
                DefaultSoundLoop = saved.DefaultSoundLoop ?? 1;
                MasterDimmer = saved.MasterDimmer ?? 1;
                MasterVolume = saved.MasterVolume ?? 1;
                // Metronome tempo and latency are changed only when the saved state has them.
                if (saved.MetronomeBpm.HasValue)
                    metronomeManager.SetBpm(saved.MetronomeBpm.Value);
                if (saved.MetronomeLatencyMs.HasValue)
                    metronomeManager.LatencyMs = saved.MetronomeLatencyMs.Value;
                // These two are copied as stored, with no fallback, so a missing value in saved
                // state replaces the current one.
                RecordInputTriggerId = saved.RecordInputTriggerId;
                LivePreview = saved.LivePreview;
                log.LogInformation("Restored record settings from system state saved {SavedAtUtc:o}. Live-preview to output: {LivePreview}",
                    saved.SavedAtUtc, saved.LivePreview);
                // The match is case-insensitive. A null or unknown name makes TryParse fail, and
                // RecordInputType stays unchanged.
                if (System.Enum.TryParse<StreamPortTypes>(saved.RecordInputType, true, out var restoredType))
                    RecordInputType = restoredType;

                // Control surface bank state
                controlSurfaceActiveBanks.Clear();
                // The bank map was emptied just before this, so a saved state without banks leaves
                // no active banks recorded.
                if (saved.ControlSurfaceActiveBanks != null)
                {
                    foreach (var kvp in saved.ControlSurfaceActiveBanks)
                        controlSurfaceActiveBanks[kvp.Key] = kvp.Value;
                }
            }

            // Backup settings to cloud (fire and forget)
            _ = Task.Run(messageServer.BackupSettingsToCloud);

            // The cloud backup started just above is not awaited, so its outcome does not affect
            // this return. FixtureState2 wins when both fixture states are saved.
            if (saved?.FixtureState2 != null)
                return saved.FixtureState2.GetFixtureState();
            if (saved?.FixtureState != null)
                return saved.FixtureState.GetFixtureState();
            return null;
        }
        public bool EmptyDatabase => databaseCache.EmptyDatabase;
        /// <summary>
        /// Runs four awaited queries one after another to set the presence flags on databaseCache,
        /// then loads custom menus. EmptyDatabase above reads from the same cache.
        /// </summary>
        public async Task InitializeCache()
        {
            databaseCache.HasAnyCues = await serverOperations.HasAnyCues();
            databaseCache.HasAnyPresets = await serverOperations.HasAnyPresets();
            databaseCache.HasAnySounds = await serverOperations.HasAnySounds();
            databaseCache.HasAnyTimelines = await serverOperations.HasAnyTimelines();
            await GetCustomMenus();
        }

        #endregion

        /// <summary>
        /// Missing fade durations become 0 ms. Toggle mode is passed on as a toggle flag for cues,
        /// presets and sounds. callerSurfaceId is only used by the control-surface bank actions, as
        /// a fallback target. Any type without a case throws NotSupportedException to the caller.
        /// </summary>
        public async Task ProcessTriggerAction(TriggerActionBase action, int? callerSurfaceId = null)
        {
            Milliseconds actionFadeIn = Milliseconds.FromMS(action.FadeInDurationMS ?? 0);
            Milliseconds actionFadeOut = Milliseconds.FromMS(action.FadeOutDurationMS ?? 0);
            switch (action.Type)
            {
                case TriggerActionTypes.None:
                    break;
                case TriggerActionTypes.PlayCue:
                    // Code lookups that find nothing only log a warning, so an action with a stale
                    // code does nothing.
                    var cue = await serverOperations.GetCueByCode(action.PlayCode);
                    if (cue != null)
                        await this.PlayCue(cue.CueId, action.Loop, actionFadeIn, actionFadeOut, isToggle: action.Mode == TriggerActionMode.Toggle);
                    else
                        log.LogWarning("Cue with code {CueCode} doesn't exist", action.PlayCode);
                    break;
                case TriggerActionTypes.Preset:
                    // Only the fade-in is passed for presets. The fade-out is used by
                    // ProcessTriggerRelease for hold-on-press presets.
                    var preset = await serverOperations.GetPresetByCode(action.PlayCode);
                    if (preset != null)
                        await FadeToPreset(preset.PresetId, actionFadeIn, action.Mode == TriggerActionMode.Toggle);
                    else
                        log.LogWarning("Preset with code {PresetCode} doesn't exist", action.PlayCode);
                    break;
                case TriggerActionTypes.Sound:
                    var sound = await serverOperations.GetSoundByCode(action.PlayCode);
                    if (sound != null)
                        await this.PlaySound(sound.SoundId, action.Loop, actionFadeIn, actionFadeOut, isToggle: action.Mode == TriggerActionMode.Toggle);
                    else
                        log.LogWarning("Sound with code {SoundCode} doesn't exist", action.PlayCode);
                    break;
                case TriggerActionTypes.Timeline:
                    var timeline = await serverOperations.GetTimelineByCode(action.PlayCode);
                    // Timelines are started by id only; the action's loop and fade values are not
                    // passed.
                    if (timeline != null)
                        await PlayTimeline(timeline.TimelineId);
                    else
                        log.LogWarning("Timeline with code {TimelineCode} doesn't exist", action.PlayCode);
                    break;
                case TriggerActionTypes.Clear:
                    // Sound is faded out first, then cues, both over the action's fade-out
                    // duration.
                    await FadeOutSound(actionFadeOut);
                    await FadeOutCue(actionFadeOut);
                    break;
                case TriggerActionTypes.FfmpegStopVideoPlayback:
                    // Stops file playback and then every audio player, with no fade.
                    await StopFilePlayback();
                    audioManager.StopAllPlayers();
                    break;
                case TriggerActionTypes.ScheduleEnable:
                    // Despite the type name, this flips Enabled, so firing it twice restores the
                    // schedule's original state. The change is persisted through SaveSchedule.
                    var schedule = await GetScheduleByCode(action.PlayCode);
                    if (schedule == null)
                    {
                        log.LogWarning("Schedule with code {Code} not found", action.PlayCode);
                        break;
                    }
                    schedule.Enabled = !schedule.Enabled;
                    await SaveSchedule(schedule);
                    break;
                case TriggerActionTypes.SetMasterMute:
                    // Each firing inverts the current mute state rather than setting a fixed
                    // value.
                    MasterMute = !MasterMute;
                    break;
                case TriggerActionTypes.OutputEvent:
                    //find the event by code and send it...
                    var outputEvent = await serverOperations.GetOutputEventByCode(action.PlayCode);
                    // An unknown output event code is skipped without a log entry.
                    if (outputEvent != null)
                        await TestOutputEvent(outputEvent.OutputEventId);
                    break;
                case TriggerActionTypes.FadeAmbientPreset:
                    var ambientPreset = await serverOperations.GetPresetByCode(action.PlayCode);
                    // The preset must exist and be marked ambient. Otherwise one of the two
                    // warnings below says which check failed.
                    if (ambientPreset != null && ambientPreset.IsAmbient)
                    {
                        // Toggling an already active ambient preset clears it
                        if (action.Mode == TriggerActionMode.Toggle && fixtureManager.GetActiveAmbientPresetCodes().Contains(ambientPreset.Code))
                        {
                            // In toggle mode, a preset whose code is already among the active
                            // ambient codes is cleared over the action's fade-in time instead of
                            // being applied again.
                            fixtureManager.ClearAmbientState(actionFadeIn, ambientPreset.Code);
                            break;
                        }
                        // The preset's entries are resolved to a fixture state first, then applied
                        // as ambient over the fade-in.
                        var resolvedState = await fixtureManager.ResolveEntriesAsync(ambientPreset.Entries);
                        await fixtureManager.ApplyAmbientAsync(actionFadeIn, resolvedState, ambientPreset);
                    }
                    else if (ambientPreset == null)
                    {
                        log.LogWarning("Preset with code {PresetCode} doesn't exist", action.PlayCode);
                    }
                    else
                    {
                        log.LogWarning("Preset with code {PresetCode} is not marked as ambient", action.PlayCode);
                    }
                    break;
                case TriggerActionTypes.SwitchControlSurfaceBank:
                    {
                        // An explicit target on the action takes priority over the calling
                        // surface. Example: TargetControlSurfaceId null and callerSurfaceId 3
                        // gives surface 3; TargetControlSurfaceId 5 gives 5 whatever the caller
                        // is.
                        int? targetSurfaceId = action.TargetControlSurfaceId ?? callerSurfaceId;
                        int? targetBankIndex = action.TargetBankIndex;
                        if (targetSurfaceId == null || targetBankIndex == null)
                        {
                            log.LogWarning("SwitchControlSurfaceBank action is missing surface and/or bank index.");
                            break;
                        }

                        // The control surface manager is resolved from the service provider on
                        // each use rather than held in a field.
                        var controlSurfaceManager = serviceProvider.GetRequiredService<IControlSurfaceManager>();
                        await controlSurfaceManager.SetActiveBank(targetSurfaceId.Value, targetBankIndex.Value);
                        break;
                    }
                case TriggerActionTypes.NextControlSurfaceBank:
                    {
                        // Same priority as above; only the surface is needed because the manager
                        // chooses the next bank.
                        int? nextSurfaceId = action.TargetControlSurfaceId ?? callerSurfaceId;
                        if (nextSurfaceId == null)
                        {
                            log.LogWarning("NextControlSurfaceBank action has no surface context.");
                            break;
                        }

                        var controlSurfaceManager = serviceProvider.GetRequiredService<IControlSurfaceManager>();
                        await controlSurfaceManager.AdvanceToNextBank(nextSurfaceId.Value);
                        break;
                    }
                case TriggerActionTypes.MetronomeTap:
                    // Each tap goes to the metronome manager, which works out the tempo from the
                    // taps.
                    metronomeManager.Tap();
                    break;
                default:
                    // Types not handled above reach here and throw, so callers must expect this
                    // exception for such actions.
                    throw new NotSupportedException($"Trigger action type {action.Type} is not supported");
            }
        }

        /// <summary>
        /// Fades to the state resolved from the entries of the preset identified by
        /// <paramref name="presetCode"/>, when that state holds any modifiers.
        /// </summary>
        public async Task StartFlashPresetAsync(string presetCode, int fadeInMs)
        {
            if (string.IsNullOrEmpty(presetCode))
                return;
            var preset = await serverOperations.GetPresetByCode(presetCode);
            if (preset == null)
                return;
            var state = await fixtureManager.ResolveEntriesAsync(preset.Entries);
            // Nothing is faded when the resolved state has no intensity, colour or custom
            // modifiers; a missing code or preset also returns quietly.
            if (state.IntensityModifiers != null || state.ColorModifiers != null || state.CustomModifiers != null)
                await fixtureManager.FadeToStateAsync(Milliseconds.FromMS(fadeInMs), state, preset);
        }

        /// <summary>
        /// Only HoldOnPress actions do anything on release, and of those only presets. The preset
        /// is faded with the toggle flag set, over the action's fade-out duration, so the release
        /// undoes what the press applied.
        /// </summary>
        public async Task ProcessTriggerRelease(TriggerActionBase action)
        {
            if (action.Mode != TriggerActionMode.HoldOnPress)
                return;

            switch (action.Type)
            {
                case TriggerActionTypes.Preset:
                    //for presets with hold on press just fade it out
                    var preset = await serverOperations.GetPresetByCode(action.PlayCode);
                    if (preset != null)
                        await FadeToPreset(preset.PresetId, Milliseconds.FromMS(action.FadeOutDurationMS ?? 0), true);
                    break;
                default:
                    break;
            }
        }
        #region Outputs

        /// <summary>
        /// Clears every mapping and rebuilds it. Outputs that are disabled, whose type name does
        /// not parse as a StreamPortTypes value (case-insensitive), or whose StartCosmosId is below
        /// 1 get no mapping.
        /// </summary>
        private void UpdateOutputManager(IEnumerable<Output> outputs)
        {
            outputManager.ClearMapping();
            foreach (var output in outputs)
            {
                if (output.Enabled)
                {
                    if (Enum.TryParse<StreamPortTypes>(output.OutputType.ToString(), true, out var outputType))
                    {
                        if (output.StartCosmosId >= 1)
                        {
                            var count = output.UniverseCount;
                            var outputSubPort = output.SubPort;
                            int outputStartUniverse;
                            // Example: with SingleUniverse, StartCosmosId 10 and UniverseCount 4
                            // give one mapping, code 10 to universe 1 on the output's own subport.
                            // Without it, StartCosmosId 10, StartUniverseId 5 and count 3 give
                            // codes 10, 11 and 12 to universes 5, 6 and 7, all on subport 1.
                            if (output.SingleUniverse)
                            {
                                //within here the cosmos code start id is for the first ARTNet universe at subport 1
                                count = 1;
                                outputStartUniverse = 1;
                            }
                            else
                            {
                                //within here the cosmos code is mapped individually to ARTNet universe's and subports
                                outputSubPort = 1;
                                outputStartUniverse = output.StartUniverseId;
                            }
                            for (int i = 0; i < count; i++)
                            {
                                var cosmosCode = output.StartCosmosId + i;
                                // An empty Destination maps with a null address. A non-empty one
                                // goes through IPAddress.Parse, which throws FormatException on an
                                // invalid string and ends the rebuild part way, after the mappings
                                // were already cleared.
                                outputManager.AddMapping(cosmosCode, outputType, output.PortId, output.DeviceId, !string.IsNullOrEmpty(output.Destination) ? IPAddress.Parse(output.Destination) : null, outputStartUniverse + i, outputSubPort, output.OutputProtocol, output.ChannelOffset, output.DestinationAddress, outputId: output.OutputId, zoneId: output.ZoneId, sendSync: output.SendSync);
                            }
                        }
                    }
                }
            }
            // Virtual outputs are set up only after all real mappings are added.
            outputManager.SetupVirtualOutputs();
        }

        #endregion

        #region Schedules

        //read all of the schedules, check the last executed times for each one and run any rules
        private async Task CheckSchedules()
        {
            // scheduleInfo stays null when anything below throws, and the finally block then
            // publishes an empty string.
            string? scheduleInfo = null;
            try
            {
                //drop the sub-second part of the current time
                DateTime now;
                // Schedules are checked in the host's display time zone when one is configured,
                // and in UTC otherwise.
                if (configManager.CurrentHostConfig.DisplayTimeZoneInfo != null)
                    now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, configManager.CurrentHostConfig.DisplayTimeZoneInfo);
                else
                    now = DateTime.UtcNow;
                // Drops the sub-second part. Example: 14:03:00.050 becomes 14:03:00, so schedules
                // compare against whole seconds.
                now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                scheduleInfo = await scheduleManager.CheckSchedules(now);
                // Schedule data pushed to the port operation manager is refreshed only when the
                // check itself did not throw.
                portOperationManager.UpdateCurrentOperationStatusScheduleData(scheduleManager.GetScheduleData());
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Failure in CheckSchedules");
            }
            finally
            {
                // Publishes only on change, so subscribers see no repeats. After a failure an
                // empty string is published only if the previous value was non-empty.
                var info = scheduleInfo ?? string.Empty;
                if (info != scheduleInfoSubject.Value)
                    scheduleInfoSubject.OnNext(info);
            }
        }

        /// <summary>
        /// Targets 50 ms past the start of the next UTC minute. Example: at 14:03:20 the next run
        /// is 14:04:00.050; at 14:03:59 that target is under 2 s away, so it moves to 14:05:00.050.
        /// </summary>
        private void ScheduleNextJob()
        {
            var now = DateTime.UtcNow;
            var nextMinute = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, 50, TimeSpan.Zero).AddMinutes(1);
            if ((nextMinute - DateTimeOffset.UtcNow).TotalSeconds < 2)
                nextMinute = nextMinute.AddMinutes(1);
            // The finally block re-arms the job after every run, even a failing one, so the minute
            // chain keeps going. ScheduleAsync's result is not kept, so nothing here cancels the
            // chain.
            scheduler.ScheduleAsync(nextMinute, async (ctrl, ct) =>
            {
                try
                {
                    await CheckSchedules();
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Failure in schedule");
                }
                finally
                {
                    ScheduleNextJob();
                }
            });
        }

        /// <summary>
        /// Starts the schedule's target and returns a closure that stops it later. The players are
        /// captured by the closure. An unsupported type or a missing code logs a warning, and the
        /// closure then does nothing for that target.
        /// </summary>
        private async Task<Func<Task>> RunSchedule(DateTime now, Schedule schedule)
        {
            log.LogInformation("Run schedule {ScheduleId}", schedule.ScheduleId);
            var action = schedule.Action;
            var fadeIn = Milliseconds.FromMS(action.FadeInDurationMS ?? 0);
            // The dimmer scale is only used for cues. The volume is passed to cues, timelines and
            // sounds.
            var dimmerScale = action.DimmerScale;
            var volumeScale = action.Volume;
            var loopCount = action.Loop;
            var runToCompletion = action.RunToCompletion;

            IPlayer? cuePlayer = null;
            ISoundPlayer? soundPlayer = null;
            WelvaLio.Timeline? timelinePlayer = null;

            switch (action.Type)
            {
                case TriggerActionTypes.PlayCue:
                    var cue = await GetCueByCode(action.PlayCode);
                    if (cue != null)
                    {
                        // Uses the PlayCue overload that takes the cue object with volume, loop
                        // count and dimmer scale, and keeps the player for the stop closure.
                        cuePlayer = await PlayCue(cue, volumeScale, loopCount, dimmerScale, fadeIn);
                    }
                    else
                        log.LogWarning("Unable to find cue code {PlayCode} for schedule {ScheduleId}", action.PlayCode, schedule.ScheduleId);
                    break;
                case TriggerActionTypes.Timeline:
                    var timeline = await GetTimelineByCode(action.PlayCode);
                    if (timeline != null)
                    {
                        timelinePlayer = await InternalPlayTimeline(timeline, loopCount, fadeIn, volumeScale);
                    }
                    else
                        log.LogWarning("Unable to find timeline code {PlayCode} for schedule {ScheduleId}", action.PlayCode, schedule.ScheduleId);
                    break;
                case TriggerActionTypes.Preset:
                    var preset = await GetPresetByCode(action.PlayCode);
                    if (preset != null)
                    {
                        var presetState = await fixtureManager.ResolveEntriesAsync(preset.Entries);
                        // Presets go through FadeToState with the resolved state, with no toggle
                        // handling. The stop closure later stops them by code.
                        await FadeToState(fadeIn, presetState);
                    }
                    else
                        log.LogWarning("Unable to find preset code {PlayCode} for schedule {ScheduleId}", action.PlayCode, schedule.ScheduleId);
                    break;
                case TriggerActionTypes.Sound:
                    var sound = await GetSoundByCode(action.PlayCode);
                    if (sound != null)
                    {
                        soundPlayer = await InternalPlaySound(sound, loopCount, fadeIn, volumeScale);
                    }
                    else
                        log.LogWarning("Unable to find sound code {PlayCode} for schedule {ScheduleId}", action.PlayCode, schedule.ScheduleId);
                    break;
                case TriggerActionTypes.FadeAmbientPreset:
                    var ambientPreset = await GetPresetByCode(action.PlayCode);
                    // Unlike the trigger path, there is no toggle check here, so an already active
                    // ambient preset is applied again.
                    if (ambientPreset != null && ambientPreset.IsAmbient)
                    {
                        var ambientState = await fixtureManager.ResolveEntriesAsync(ambientPreset.Entries);
                        await fixtureManager.ApplyAmbientAsync(fadeIn, ambientState, ambientPreset);
                    }
                    else
                        log.LogWarning("Unable to find ambient preset code {PlayCode} for schedule {ScheduleId}",
                            action.PlayCode, schedule.ScheduleId);
                    break;
                default:
                    log.LogWarning("Schedule {ScheduleId} uses action type {Type} which is not supported as a schedule target",
                        schedule.ScheduleId, action.Type);
                    break;
            }
            // The closure runs when the schedule ends. A null-conditional call on a player that
            // never started does nothing.
            return () =>
            {
                switch (action.Type)
                {
                    case TriggerActionTypes.PlayCue:
                        // With runToCompletion the current pass is allowed to finish; otherwise
                        // playback stops at once.
                        if (runToCompletion)
                            cuePlayer?.StopAtCompletion();
                        else
                            cuePlayer?.StopPlayback();
                        break;
                    case TriggerActionTypes.Preset:
                        fixtureManager.StopPreset(action.PlayCode);
                        break;
                    case TriggerActionTypes.Sound:
                        if (runToCompletion) soundPlayer?.StopAtCompletion();
                        else soundPlayer?.StopPlayback();
                        break;
                    case TriggerActionTypes.Timeline:
                        if (runToCompletion)
                            timelinePlayer?.StopAtCompletion();
                        else
                            timelinePlayer?.Stop();
                        break;
                    case TriggerActionTypes.FadeAmbientPreset:
                        // Clear the ambient state over the default fade
                        fixtureManager.ClearAmbientState(Milliseconds.FromMS(DefaultFadeDurationMS), action.PlayCode);
                        break;
                }
                // Every stop call here is synchronous, so the closure returns an already completed
                // task.
                return Task.CompletedTask;
            };
        }

        #endregion

        #region Internal Play

        /// <summary>
        /// Returns null, and nothing plays, when the timeline has no positive duration or no
        /// events.
        /// </summary>
        private async Task<WelvaLio.Timeline?> InternalPlayTimeline(BusinessObject.Timeline timeline, int loop, Milliseconds fadeInTime, double volume = 1)
        {
            if (timeline.DurationMS <= 0 || timeline.Events.Count == 0)
                return null;

            // The instance is built by the message server and started by the port operation
            // manager. It is returned so the schedule's stop closure can stop it.
            var timelineInstance = await messageServer.BuildTimelineInstance(timeline);
            await portOperationManager.PlayTimeline(timeline.TimelineId, timeline.Code, timeline.Name, timelineInstance, timeline.Loop);
            return timelineInstance;
        }

        #endregion
    }
}

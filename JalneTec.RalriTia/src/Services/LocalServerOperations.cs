/*
 * Runs playback, dimmer, preset and effect commands on this host's own engine. Show data is read
 * through the inherited database operations, and the engine's managers are then driven with it.
 * Cues and timelines go to the port operation manager, sounds to the audio manager, and presets
 * and effects to the fixture manager. Several commands are toggles: they first check whether the
 * item is already active, and if so they stop it instead of starting it again. Dimmer fades run as
 * background loops, keyed by dimmer, and a newer fade of the same dimmer cancels the older one.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The server operations of this host: the show database, and playback and fixture control on
/// its own engine (the operations the database alone can't run).
/// </summary>
public class LocalServerOperations : ServerOperations, IServerOperations
{
    private readonly ILogger log;
    private readonly IConfigManager configManager;
    private readonly PortOperationManager portOperationManager;
    private readonly IAudioManager audioManager;
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Maps a dimmer key ("MASTER" or "ZONE" plus the zone id) to the token of its running fade. It
    /// is guarded by a lock because fades can be started from several threads.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> dimmerFades = [];

    public LocalServerOperations(ILoggerFactory loggerFactory, IConfigManager configManager, PortOperationManager portOperationManager,
        IAudioManager audioManager, IServiceProvider serviceProvider) : base(loggerFactory, configManager)
    {
        log = loggerFactory.CreateLogger<LocalServerOperations>();
        this.configManager = configManager;
        this.portOperationManager = portOperationManager;
        this.audioManager = audioManager;
        this.serviceProvider = serviceProvider;
    }

    // Resolved on use: these depend on the server operations themselves
    private StorageManager StorageManager => (StorageManager)serviceProvider.GetRequiredService<IStorageManager>();
    private IFixtureManager FixtureManager => serviceProvider.GetRequiredService<IFixtureManager>();
    /// <summary>
    /// Explicit interface members can only be called through the interface, so data reads go
    /// through this cast of the instance itself.
    /// </summary>
    private IServerOperations Data => this;

    /// <summary>
    /// A toggle of a cue that plays stops it. Static, JSON and snapshot cues play as static
    /// cues, recorded ones as files.
    /// </summary>
    async Task<int?> IServerOperations.PlayCue(int cueId, int loop, Milliseconds fadeInDuration, Milliseconds fadeOutDuration, int channelOffset, Milliseconds? startPos, bool isToggle)
    {
        var cue = await Data.GetCue(cueId);
        // The toggle test checks the cue's own playback layer with the requested channel offset.
        // If the cue is playing, it is stopped and null reports that nothing started.
        if (isToggle && portOperationManager.IsCuePlaying(cueId, channelOffset, null, cue.PlaybackLayer))
        {
            portOperationManager.StopFilePlayer(false, cueId);
            return null;
        }
        // The engine only knows two kinds of players. Static, JSON and snapshot cues all use the
        // static player; every other cue type is played as a file.
        var cueType = cue.CueType is CueTypes.Static or CueTypes.JSON or CueTypes.Snapshot ? CueTypes.Static : CueTypes.File;
        ISoundPlayer? soundPlayer = null;
        // A sound is attached only if audio is available, the cue names a sound and that sound
        // still exists. Otherwise the cue plays without one.
        if (audioManager.Available && cue.SoundId is int soundId && await Data.GetSound(soundId) is Sound sound)
        {
            // The volume is the product of both levels; for example, a sound at 0.8 in a cue at
            // 0.5 plays at 0.4.
            soundPlayer = audioManager.LoadSound(Path.Combine(configManager.CurrentHostConfig.SoundFolder, Sound.GetSoundFileName(sound.SoundId, sound.FileFormat)), sound.SoundId, sound.Code, sound.Name ?? sound.Code,
                0, Milliseconds.FromMS(cue.SoundOffsetMS), sound.Volume * cue.SoundVolume, Speakers.Main, cue.SoundLoop,
                Milliseconds.FromMS(sound.InPointMS), Milliseconds.FromMS(sound.OutPointMS), null, cue.RestartSoundAtLoop);
        }
        var player = await portOperationManager.PlayCue(Path.Combine(configManager.CurrentHostConfig.CueFolder, Cue.GetCueFileName(cue.CueId, cue.CueType)), cue.PeriodMS, cue.FileDurationMS, loop,
            cue.CueId, cue.Code, cue.Name ?? cue.Code, cueType, cue.SoundId.HasValue, cue.Dimmer, fadeInDuration, fadeOutDuration, cue.Bounce,
            channelOffset, cue.PlaybackLayer, soundPlayer, null, null, startPos, null, cue.Priority);
        // The cue id is returned only when the port manager actually gave back a player.
        return player == null ? null : cue.CueId;
    }

    /// <summary>
    /// A toggle of a sound that plays stops it.
    /// </summary>
    async Task<int?> IServerOperations.PlaySound(int soundId, int loop, Milliseconds fadeInDuration, Milliseconds fadeOutDuration, Speakers? speakers, Milliseconds? startPos, bool isToggle)
    {
        // Stopping needs both a loaded player and active playback. A sound that is loaded but idle
        // is started again instead.
        if (isToggle && audioManager.GetSoundPlayer(soundId) is ISoundPlayer playing && audioManager.IsPlaying(soundId))
        {
            playing.StopPlayback();
            return null;
        }
        var player = await StorageManager.InternalPlaySound(await Data.GetSound(soundId), loop, fadeInDuration);
        return player?.PlayerId;
    }

    async Task<int?> IServerOperations.PlayTimeline(int timelineId, Milliseconds? startPos)
    {
        var timeline = await Data.GetTimeline(timelineId);
        // BuildTimelineInstance turns the stored events into runnable ones and drops any it can't
        // resolve, so the timeline can play with fewer events than it stores.
        var instance = await serviceProvider.GetRequiredService<IMessageServer>().BuildTimelineInstance(timeline);
        return await portOperationManager.PlayTimeline(timeline.TimelineId, timeline.Code, timeline.Name ?? timeline.Code, instance, timeline.Loop, startPos);
    }

    Task IServerOperations.StopFilePlayback(bool forceSendBlackout)
    {
        portOperationManager.StopFilePlayer(forceSendBlackout);
        return Task.CompletedTask;
    }

    Task IServerOperations.StopAllTimelines()
    {
        portOperationManager.StopAllTimelines();
        return Task.CompletedTask;
    }

    Task IServerOperations.StopSoundPlayback()
    {
        audioManager.StopAllPlayers();
        return Task.CompletedTask;
    }

    Task IServerOperations.FadeOutCue(Milliseconds fadeOutDuration)
    {
        portOperationManager.FadeOutCue(fadeOutDuration);
        return Task.CompletedTask;
    }

    Task IServerOperations.FadeOutSound(Milliseconds fadeOutDuration)
    {
        audioManager.FadeOutAllPlayers(fadeOutDuration);
        return Task.CompletedTask;
    }

    Task IServerOperations.FadeMasterDimmer(Milliseconds? duration, double destination)
    {
        // The fade starts from the dimmer's current value and writes each step back through the
        // storage manager.
        FadeDimmer("MASTER", duration, StorageManager.MasterDimmer, destination, v => StorageManager.MasterDimmer = v);
        return Task.CompletedTask;
    }

    Task IServerOperations.FadeZoneDimmer(int zoneId, Milliseconds? duration, double destination)
    {
        FadeDimmer($"ZONE{zoneId}", duration, StorageManager.GetZoneDimmer(zoneId), destination, v => StorageManager.SetZoneDimmer(zoneId, v));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fades a dimmer in steps; a new fade of the same dimmer ends the one before.
    /// </summary>
    private void FadeDimmer(string key, Milliseconds? duration, double from, double to, Action<double> set)
    {
        // The old fade is cancelled and the new token registered under one lock, so two fades of
        // the same dimmer can never both keep writing.
        var cts = new CancellationTokenSource();
        lock (dimmerFades)
        {
            if (dimmerFades.Remove(key, out var running))
                running.Cancel();
            dimmerFades[key] = cts;
        }
        // A null duration gives 0 ms. The first pass then sets the start value, and after the 25
        // ms delay the progress is elapsed/0, which is infinite, so the loop ends and the
        // destination is set.
        var ms = duration?.InternalValue ?? 0;
        _ = Task.Run(async () =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Progress is taken from real elapsed time, not from the number of steps, so a slow
            // tick never stretches the fade. For example, fading 0.2 to 1.0 over 1000 ms gives 0.6
            // at 500 ms, with a step about every 25 ms.
            for (var p = 0.0; p < 1 && !cts.IsCancellationRequested; p = clock.Elapsed.TotalMilliseconds / ms)
            {
                set(from + (to - from) * p);
                await Task.Delay(25);
            }
            // A cancelled fade skips the final value, so it never overwrites a value the newer
            // fade has already written.
            if (!cts.IsCancellationRequested)
                set(to);
        });
    }

    /// <summary>
    /// A missing duration means the state is applied at once.
    /// </summary>
    Task IServerOperations.FadeToState(Milliseconds? duration, FixtureState destination) =>
        FixtureManager.FadeToStateAsync(duration ?? Milliseconds.Zero, destination, null!);

    /// <summary>
    /// A toggle of a preset that controls fixtures releases it over the duration. The dimmer
    /// scale scales the preset's intensities.
    /// </summary>
    async Task IServerOperations.FadeToPreset(int presetId, Milliseconds? duration, bool isToggle, double dimmerScale)
    {
        var preset = await Data.GetPreset(presetId);
        var fixtureManager = FixtureManager;
        // The toggle is decided by the preset's code being among the active temporary presets. If
        // it is, the preset is released over the same duration and not applied again.
        if (isToggle && fixtureManager.GetActiveTempPresetCodes().Contains(preset.Code))
        {
            fixtureManager.StopPreset(preset.Code, duration);
            return;
        }
        var state = await fixtureManager.ResolveEntriesAsync(preset.Entries);
        // The scale is skipped when it is exactly 1.0 or the preset sets no intensities. Otherwise
        // each intensity is multiplied, so 0.8 scaled by 0.5 becomes 0.4.
        if (state.IntensityModifiers != null && dimmerScale != 1.0)
            state.IntensityModifiers = state.IntensityModifiers.ToDictionary(x => x.Key, x => new LightIntensityModifier { PresetId = x.Value.PresetId, PresetCode = x.Value.PresetCode, Intensity = x.Value.Intensity * dimmerScale });
        // Ambient presets take a separate apply path from ordinary state fades. Both apply the
        // resolved state together with the preset.
        if (preset.IsAmbient)
            await fixtureManager.ApplyAmbientAsync(duration ?? Milliseconds.Zero, state, preset);
        else
            await fixtureManager.FadeToStateAsync(duration ?? Milliseconds.Zero, state, preset);
    }

    Task<FixtureState?> IServerOperations.GetFixtureState()
    {
        var state = FixtureManager.GetFixtureState();
        // The master dimmer is kept by the storage manager rather than the fixture manager, so it
        // is copied into the returned state.
        state.MasterDimmer = StorageManager.MasterDimmer;
        return Task.FromResult<FixtureState?>(state);
    }

    Task<FixtureControlData> IServerOperations.GetFixtureControlData(int fixtureInstanceId) =>
        Task.FromResult(FixtureManager.GetFixtureControlData(fixtureInstanceId));

    Task IServerOperations.UpdateFixtureControl(int fixtureInstanceId, FixtureModifier modifier)
    {
        FixtureManager.UpdateFixtureModifier(fixtureInstanceId, modifier, nameof(IServerOperations.UpdateFixtureControl), false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// No generator types exist, so only clearing the effects is possible.
    /// </summary>
    Task IServerOperations.SetGlobalEffect(EffectGenerator.GeneratorType? effect) => SetEffect(null, null);

    Task IServerOperations.SetGlobalEffectById(int effectId) => SetEffect(null, effectId);

    Task IServerOperations.SetZoneEffect(int zoneId, EffectGenerator.GeneratorType? effect) => SetEffect(zoneId, null);

    Task IServerOperations.SetZoneEffectById(int zoneId, int effectId) => SetEffect(zoneId, effectId);

    /// <summary>
    /// Selects the effect on all fixtures, or on those of a zone; an unknown effect id is refused.
    /// </summary>
    private async Task SetEffect(int? zoneId, int? effectId)
    {
        // A given effect id that isn't found leaves every fixture unchanged. A null id skips this
        // check and clears the effects.
        if (effectId is int id && await Data.GetEffect(id) == null)
        {
            log.LogWarning("Effect {EffectId} doesn't exist", id);
            return;
        }
        var fixtureManager = FixtureManager;
        // A null zone selects every fixture; otherwise only the fixtures whose instance is in that
        // zone are changed.
        foreach (var (instance, control) in fixtureManager.GetAllFixtureControlDataWithInstances().Where(x => zoneId == null || x.Instance.ZoneId == zoneId))
        {
            control.SelectedEffectId = effectId;
            // Clearing the effect also hands control back to none, while choosing one marks it as
            // manual.
            control.EffectControlledBy = effectId == null ? ControlledBy.None : ControlledBy.Manual;
        }
        // One signal is sent after all fixtures have changed, not one per fixture.
        fixtureManager.SignalFixtureControlChanged();
    }

    async Task IServerOperations.TestOutputEvent(int outputEventId)
    {
        var outputEvent = await Data.GetOutputEvent(outputEventId);
        // The output event is sent through the external connection manager in the same way it
        // would be when triggered for real.
        await serviceProvider.GetRequiredService<IExtConnManager>().ActivateOutputEvent(outputEvent);
    }
}

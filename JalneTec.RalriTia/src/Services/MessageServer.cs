/*
 * Turns stored timelines into runtime timelines for this host's engine. Each stored event is
 * resolved by its play code through the server operations and becomes a runtime event with
 * deferred actions. Those actions load the cue or sound file, or fade to the preset, only when the
 * timeline reaches them. Events that can't be resolved are logged and dropped. The cloud backup
 * does nothing here beyond logging.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Builds runtime timelines from the stored ones, and the cloud backup of the settings
/// </summary>
public class MessageServer : IMessageServer
{
    private readonly ILogger log;
    private readonly IServerOperations serverOperations;
    private readonly PortOperationManager portOperationManager;
    private readonly IAudioManager audioManager;
    private readonly IFixtureManager fixtureManager;
    private readonly IConfigManager configManager;

    public MessageServer(ILoggerFactory loggerFactory, IServerOperations serverOperations, PortOperationManager portOperationManager,
        IAudioManager audioManager, IFixtureManager fixtureManager, IConfigManager configManager)
    {
        log = loggerFactory.CreateLogger<MessageServer>();
        this.serverOperations = serverOperations;
        this.portOperationManager = portOperationManager;
        this.audioManager = audioManager;
        this.fixtureManager = fixtureManager;
        this.configManager = configManager;
    }

    /// <summary>
    /// No cloud host is configured on this machine, so the settings stay local.
    /// </summary>
    public Task BackupSettingsToCloud()
    {
        log.LogInformation("No cloud host configured, settings not backed up to the cloud");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cue events become snapshot cues (static cues only), sound events sounds and preset events
    /// preset fades; other events are left out.
    /// </summary>
    public async Task<WelvaLio.Timeline> BuildTimelineInstance(BusinessObject.Timeline timeline)
    {
        // A timeline without a name uses its code as the display name.
        var instance = new WelvaLio.Timeline
        {
            InternalId = timeline.TimelineId,
            Code = timeline.Code,
            Name = timeline.Name ?? timeline.Code,
            DurationMS = Milliseconds.FromMS(timeline.DurationMS),
        };
        foreach (var entry in timeline.Events)
        {
            // An event without a duration gets null, which sets no maximum for the event.
            Milliseconds? duration = entry.DurationMS is int ms ? Milliseconds.FromMS(ms) : null;
            ITimelineEventHasPreload? timelineEvent = null;
            switch (entry.Type)
            {
                case TimelineEventTypes.Cue:
                    var cue = await serverOperations.GetCueByCode(entry.PlayCode!);
                    // Unknown codes and recorded cues both fail this test and end up logged as
                    // left out.
                    if (cue?.CueType is CueTypes.Static or CueTypes.JSON or CueTypes.Snapshot)
                    {
                        // The file path is fixed when the timeline is built, but the player is
                        // loaded only when the event's callback runs.
                        var file = Path.Combine(configManager.CurrentHostConfig.CueFolder, Cue.GetCueFileName(cue.CueId, cue.CueType));
                        timelineEvent = new TimelineEventSnapshotCue(cue.Name ?? cue.Code, async () =>
                            (StaticPlayer)await portOperationManager.LoadPlayer(file, null, duration, cue.CueId, CueTypes.Static));
                    }
                    break;
                case TimelineEventTypes.Sound:
                    var sound = await serverOperations.GetSoundByCode(entry.PlayCode!);
                    if (sound != null)
                    {
                        var file = Path.Combine(configManager.CurrentHostConfig.SoundFolder, Sound.GetSoundFileName(sound.SoundId, sound.FileFormat));
                        // The callback receives the maximum duration from the timeline. Only the
                        // sound's own volume is used, with zero offset, on the main speakers and
                        // without a loop setting.
                        timelineEvent = new TimelineEventSound(sound.Name ?? sound.Code, maxDuration => Task.FromResult(audioManager.LoadSound(file, sound.SoundId,
                            sound.Code, sound.Name ?? sound.Code, 0, Milliseconds.Zero, sound.Volume, Speakers.Main, null,
                            Milliseconds.FromMS(sound.InPointMS), Milliseconds.FromMS(sound.OutPointMS), maxDuration))!);
                    }
                    break;
                case TimelineEventTypes.Preset:
                    var preset = await serverOperations.GetPresetByCode(entry.PlayCode!);
                    if (preset != null)
                    {
                        // The preset is resolved and applied at once when the event starts. The
                        // stop callback releases it over the fade-out it is given, and the event's
                        // duration caps how long it runs.
                        timelineEvent = new TimelineEventPreset(preset.Name ?? preset.Code, async () =>
                            await fixtureManager.FadeToStateAsync(Milliseconds.Zero, await fixtureManager.ResolveEntriesAsync(preset.Entries), preset),
                            fadeOut => fixtureManager.StopPreset(preset.Code, fadeOut)) { MaxDurationMS = duration };
                    }
                    break;
            }
            // Each event is placed at its start time in milliseconds from the timeline's start.
            if (timelineEvent != null)
                instance.Events.Add((Milliseconds.FromMS(entry.StartMS), timelineEvent));
            else
                log.LogWarning("Timeline {Code}: {Type} event {PlayCode} left out", timeline.Code, entry.Type, entry.PlayCode);
        }
        return instance;
    }
}

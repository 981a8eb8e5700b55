/*
 * Gives the rest of the program access to show state and settings. It exposes an observable
 * current server state whose latest value can also be read directly. It holds default fade and
 * loop settings, master and RGB levels, and operations to look up, play, fade and stop cues,
 * sounds, presets and effects by id or code. It also stores API accounts and plugin settings.
 */
using Haukcode.Reactive.Linq;
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// The show data, files and playback, as the program's other parts use them
/// </summary>
public interface IStorageManager
{
    /// <summary>
    /// A caller can subscribe to changes or read the latest state at once through Value, as
    /// FixtureManager does for zone dimmers on every output frame.
    /// </summary>
    IObservableWithValue<CurrentServerState> CurrentStateChanged { get; }
    IObservable<(string pluginName, string settingsJson, object value)> PluginSettingsUpdated { get; }

    /// <summary>
    /// Defaults are stored as int milliseconds, unlike the Milliseconds values that the play and
    /// fade methods below take.
    /// </summary>
    int DefaultFadeDurationMS { get; set; }
    int DefaultCueFadeInDurationMS { get; set; }
    int DefaultCueFadeOutDurationMS { get; set; }
    int DefaultCueLoop { get; set; }
    int DefaultSoundFadeInDurationMS { get; set; }
    int DefaultSoundFadeOutDurationMS { get; set; }
    int DefaultSoundLoop { get; set; }
    double MasterDimmer { get; set; }
    double MasterVolume { get; set; }
    double FixtureControlRed { get; set; }
    double FixtureControlGreen { get; set; }
    double FixtureControlBlue { get; set; }
    int? RecordInputTriggerId { get; set; }
    string VncPassword { get; }

    Task FadeOutCue(Milliseconds? fadeOutDuration = null);
    Task FadeOutSound(Milliseconds? fadeOutDuration = null);
    Task StopFilePlayback(bool forceSendBlackout = false);
    Task StopSoundPlayback();
    Task SaveSystemState();

    Task<Api?> GetApi(int apiId);
    Task<IList<Api>> ListApis();
    Task<SaveData> SaveApi(Api value);
    void SetAuditInfo(int? userId, AuditSources source, string clientIP);

    Task GetAndPopulatePluginSettings<T>(string pluginName, T value);
    string PopulatePluginSettings(string stringValue, object objectValue);
    Task SavePluginSettings(string pluginName, object value);
    void ReportInputTriggerDebugData(TriggerTypes type, object data);

    Task SetGlobalEffect(EffectGenerator.GeneratorType? effect);
    Task SetGlobalEffect(int effectId);
    Task<Effect?> GetEffectByCode(string code);
    Zone? GetZoneFromCode(string code);
    void SetZoneDimmer(int zoneId, double value);
    Task FadeMasterDimmer(Milliseconds? duration, double destination);
    Task<Preset?> GetPresetByCode(string code);
    /// <summary>
    /// With only a preset id the fade uses dimmerScale 1.0 (unscaled), isToggle false and a null
    /// duration.
    /// </summary>
    Task FadeToPreset(int presetId, Milliseconds? duration = null, bool isToggle = false, double dimmerScale = 1.0);
    Task<Cue?> GetCueByCode(string code);
    Task<int?> PlayCue(int cueId, int? loop = null, Milliseconds? fadeInDuration = null, Milliseconds? fadeOutDuration = null, int channelOffset = 0, bool isToggle = false, Milliseconds? startPos = null);
    FixtureInstance? GetFixtureInstanceFromCode(string code);
    Task ProcessTriggerAction(TriggerActionBase action, int? callerSurfaceId = null);
}

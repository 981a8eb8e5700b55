/*
 * Fills the show-engine part of IServerOperations with explicit implementations that all throw the
 * NotSupportedException built by EngineOnly. They are reachable only through the interface.
 * Because none of them is async, the exception is thrown at the call itself rather than carried by
 * the returned Task, so the caller sees it before any await.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio.Contract;
using UsefulDotNet.Unit;

namespace JalneTec.RalriTia.DataAccess
{
    /// <summary>
    /// Operations that need the show engine (players, fixture control, backups, the cloud host)
    /// rather than the database; the database alone can't run them.
    /// </summary>
    public partial class DataManager : IDataManager
    {
        /// <summary>
        /// Builds the exception without throwing it; each member throws it with its own operation
        /// name, so EngineOnly("PlayCue") gives the message PlayCue runs in the show engine, not in
        /// the database.
        /// </summary>
        private static NotSupportedException EngineOnly(string operation) => new($"{operation} runs in the show engine, not in the database");

        /// <summary>
        /// The playback members return Task&lt;int?&gt;, yet no value is ever produced here; only a
        /// try around the call itself, not around a later await of a stored task, catches the
        /// exception.
        /// </summary>
        Task<int?> IServerOperations.PlayCue(int cueId, int loop, Milliseconds fadeInDuration, Milliseconds fadeOutDuration, int channelOffset, Milliseconds? startPos, bool isToggle) => throw EngineOnly("PlayCue");
        Task<int?> IServerOperations.PlaySound(int soundId, int loop, Milliseconds fadeInDuration, Milliseconds fadeOutDuration, Speakers? speakers, Milliseconds? startPos, bool isToggle) => throw EngineOnly("PlaySound");
        Task<int?> IServerOperations.PlayTimeline(int timelineId, Milliseconds? startPos) => throw EngineOnly("PlayTimeline");
        /// <summary>
        /// Stop and fade operations fail the same way whatever their arguments, even with a null
        /// duration.
        /// </summary>
        Task IServerOperations.StopFilePlayback(bool forceSendBlackout) => throw EngineOnly("StopFilePlayback");
        Task IServerOperations.StopAllTimelines() => throw EngineOnly("StopAllTimelines");
        Task IServerOperations.StopSoundPlayback() => throw EngineOnly("StopSoundPlayback");
        Task IServerOperations.FadeOutCue(Milliseconds fadeOutDuration) => throw EngineOnly("FadeOutCue");
        Task IServerOperations.FadeOutSound(Milliseconds fadeOutDuration) => throw EngineOnly("FadeOutSound");
        Task IServerOperations.FadeMasterDimmer(Milliseconds? duration, double destination) => throw EngineOnly("FadeMasterDimmer");
        Task IServerOperations.FadeZoneDimmer(int zoneId, Milliseconds? duration, double destination) => throw EngineOnly("FadeZoneDimmer");
        Task IServerOperations.FadeToState(Milliseconds? duration, FixtureState destination) => throw EngineOnly("FadeToState");
        Task IServerOperations.FadeToPreset(int presetId, Milliseconds? duration, bool isToggle, double dimmerScale) => throw EngineOnly("FadeToPreset");
        /// <summary>
        /// State reads throw as well, so a null FixtureState never comes back from this class.
        /// </summary>
        Task<FixtureState?> IServerOperations.GetFixtureState() => throw EngineOnly("GetFixtureState");
        Task<FixtureControlData> IServerOperations.GetFixtureControlData(int fixtureInstanceId) => throw EngineOnly("GetFixtureControlData");
        Task IServerOperations.UpdateFixtureControl(int fixtureInstanceId, FixtureModifier modifier) => throw EngineOnly("UpdateFixtureControl");
        /// <summary>
        /// Effect setters, global or per zone, by generator or by id, all throw the same way.
        /// </summary>
        Task IServerOperations.SetGlobalEffect(EffectGenerator.GeneratorType? effect) => throw EngineOnly("SetGlobalEffect");
        Task IServerOperations.SetGlobalEffectById(int effectId) => throw EngineOnly("SetGlobalEffectById");
        Task IServerOperations.SetZoneEffect(int zoneId, EffectGenerator.GeneratorType? effect) => throw EngineOnly("SetZoneEffect");
        Task IServerOperations.SetZoneEffectById(int zoneId, int effectId) => throw EngineOnly("SetZoneEffectById");
        Task IServerOperations.TestOutputEvent(int outputEventId) => throw EngineOnly("TestOutputEvent");
        Task IServerOperations.UpdateSoundDetails(int soundId) => throw EngineOnly("UpdateSoundDetails");
        /// <summary>
        /// Every backup operation, including the size estimate and the cloud backup, throws here
        /// too.
        /// </summary>
        Task<string> IServerOperations.CreateBackup(BackupDestinationTypes destinationType) => throw EngineOnly("CreateBackup");
        Task<BackupInfoFiles> IServerOperations.CreateBackupStream(BackupDestinationTypes destinationType) => throw EngineOnly("CreateBackupStream");
        Task<(long MinBytes, long MaxBytes, int FileCount)> IServerOperations.EstimateBackup() => throw EngineOnly("EstimateBackup");
        Task<string> IServerOperations.CreatePresetBackup(int? presetId) => throw EngineOnly("CreatePresetBackup");
        Task<string> IServerOperations.CreateCueBackup(int? cueId) => throw EngineOnly("CreateCueBackup");
        Task<string> IServerOperations.CreateSoundBackup(int? soundId) => throw EngineOnly("CreateSoundBackup");
        Task<string> IServerOperations.CloudBackup() => throw EngineOnly("CloudBackup");
    }
}

/*
 * Declares the full set of calls the storage layer makes, grouped by area. Most stored kinds
 * follow one pattern: get by numeric id, often also by string code, list, get the next free code,
 * save (returning SaveData), clone from a source id, delete by id, and count or has-any checks.
 * The last group covers playback, fixture control and backups rather than record storage.
 * IDataManager extends this interface and DataManager implements IDataManager. Its users part
 * shows the pattern: reads go through a shared query that also loads related rows, and a save
 * writes the reported id back onto the object passed in.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.WelvaLio.Contract;
using UsefulDotNet.Unit;

namespace JalneTec.RalriTia.Interfaces
{
    /// <summary>
    /// The operations StorageManager runs against the show database (local or on a remote controller).
    /// </summary>
    public interface IServerOperations
    {
        // Users, roles, API keys
        Task<User> AuthenticatePin(string pin);
        Task SetNewPin(int userId, string newPin);
        /// <summary>
        /// In DataManager this returns a user whatever its Deleted value; GetFullUser on the next
        /// line adds Deleted == null, so the two differ only for soft-deleted users.
        /// </summary>
        Task<User> GetUser(int userId);
        Task<User> GetFullUser(int userId);
        /// <summary>
        /// DataManager returns null here when the token is unknown, has no user, its user is
        /// soft-deleted, or its Expires is earlier than the current UTC time. Expiry is tested
        /// after loading, not in the query.
        /// </summary>
        Task<User> GetUserFromToken(string token);
        Task<IList<User>> ListUsers();
        /// <summary>
        /// Returns only users whose Pin is neither null nor empty, a subset of ListUsers.
        /// </summary>
        Task<IList<User>> ListLoginUsers();
        /// <summary>
        /// DataManager copies the Id from the returned SaveData into value.UserId, so the caller's
        /// object holds the key once the save completes; SaveRole does the same with RoleId.
        /// </summary>
        Task<SaveData> SaveUser(User value);
        Task DeleteUser(int userId);
        Task<Role> GetRole(int roleId);
        Task<IList<Role>> ListRoles();
        Task<SaveData> SaveRole(Role value);
        Task DeleteRole(int roleId);
        Task<Api> AuthenticateApi(string apiKey);
        Task<Api> GetApi(int apiId);
        /// <summary>
        /// remoteControl is a nullable bool with a null default, so callers may leave it out
        /// entirely.
        /// </summary>
        Task<IList<Api>> ListApis(bool? remoteControl = null);
        Task<SaveData> SaveApi(Api value);
        Task DeleteApi(int apiId);
        /// <summary>
        /// DataManager returns at most take rows, highest AuditId first; take = 0 yields an empty
        /// list.
        /// </summary>
        Task<IList<Audit>> ListAudits(int take);
        /// <summary>
        /// Counts every audit row regardless of take, so a caller can compare it with the length of
        /// a ListAudits page.
        /// </summary>
        Task<int> GetAuditCount();

        // Cues, sounds, timelines
        Task<Cue> GetCue(int cueId);
        /// <summary>
        /// Looks a cue up by its string code rather than its numeric id; the same id/code pair
        /// recurs for sounds, timelines, effects, presets, outputs, output events and schedules.
        /// </summary>
        Task<Cue> GetCueByCode(string code);
        /// <summary>
        /// searchPattern may be null, while excludeOnlyAdminItems has no default and must always be
        /// passed.
        /// </summary>
        Task<IList<Cue>> ListCues(string? searchPattern, bool excludeOnlyAdminItems);
        Task<string> GetNextCueCode();
        Task<SaveData> SaveCue(Cue value);
        /// <summary>
        /// Clone takes only the source id and returns SaveData like a save, so the caller never
        /// builds the copied object itself.
        /// </summary>
        Task<SaveData> CloneCue(int sourceId);
        Task DeleteCue(int cueId);
        Task<int> GetCueCount();
        /// <summary>
        /// Returns only a bool; GetCueCount on the line before gives the number.
        /// </summary>
        Task<bool> HasAnyCues();
        Task<CueFadeMask> GetCueFadeMask(int cueFadeMaskId);
        Task<IList<CueFadeMask>> ListCueFadeMasks();
        Task<SaveData> SaveCueFadeMask(CueFadeMask value);
        Task<SaveData> CloneCueFadeMask(int sourceId);
        Task DeleteCueFadeMask(int cueFadeMaskId);
        Task<Sound> GetSound(int soundId);
        Task<Sound> GetSoundByCode(string code);
        Task<IList<Sound>> ListSounds(string? searchPattern, bool excludeOnlyAdminItems);
        Task<string> GetNextSoundCode();
        Task<SaveData> SaveSound(Sound value);
        Task<SaveData> CloneSound(int sourceId);
        Task DeleteSound(int soundId);
        Task<int> GetSoundCount();
        Task<bool> HasAnySounds();
        /// <summary>
        /// Returns a list of SoundLink entries for the one sound id.
        /// </summary>
        Task<IList<SoundLink>> GetSoundUsage(int soundId);
        Task UpdateSoundDetails(int soundId);
        Task<Timeline> GetTimeline(int timelineId);
        Task<Timeline> GetTimelineByCode(string code);
        Task<IList<Timeline>> ListTimelines(string? searchPattern, bool excludeOnlyAdminItems);
        Task<string> GetNextTimelineCode();
        Task<SaveData> SaveTimeline(Timeline value);
        Task<SaveData> CloneTimeline(int sourceId);
        Task DeleteTimeline(int timelineId);
        Task<int> GetTimelineCount();
        Task<bool> HasAnyTimelines();

        // Effects, presets, zones, fixtures
        Task<Effect> GetEffect(int effectId);
        Task<Effect> GetEffectByCode(string code);
        Task<IList<Effect>> ListEffects();
        Task<string> GetNextEffectCode();
        Task<SaveData> SaveEffect(Effect value);
        Task DeleteEffect(int effectId);
        Task<Preset> GetPreset(int presetId);
        Task<Preset> GetPresetByCode(string code);
        /// <summary>
        /// Adds an includeContent flag that the cue, sound and timeline listings do not take.
        /// </summary>
        Task<IList<Preset>> ListPresets(string? searchPattern, bool includeContent, bool excludeOnlyAdminItems);
        Task<string> GetNextPresetCode();
        Task<SaveData> SavePreset(Preset value);
        Task<SaveData> ClonePreset(int sourceId);
        Task DeletePreset(int presetId);
        Task<int> GetPresetCount();
        Task<bool> HasAnyPresets();
        Task<bool> HasAnyFavorites();
        Task<Zone> GetZone(int zoneId);
        Task<IList<Zone>> ListZones();
        Task<string> GetNextZoneCode();
        Task<SaveData> SaveZone(Zone value);
        Task DeleteZone(int zoneId);
        Task<FixtureInstance> GetFixtureInstance(int fixtureInstanceId);
        Task<IList<FixtureInstance>> ListFixtureInstances();
        /// <summary>
        /// zoneId is nullable, so null is an accepted argument here, unlike ListFixtureInstances,
        /// which takes none.
        /// </summary>
        Task<IList<FixtureInstance>> ListFixtureInstancesInZone(int? zoneId);
        Task<string> GetNextFixtureInstanceCode();
        Task<SaveData> SaveFixtureInstance(FixtureInstance value);
        Task<SaveData> CloneFixture(int sourceId);
        /// <summary>
        /// Takes one source id and returns an array of ids; CombineFixtures below goes the other
        /// way, from an array of ids to a single int.
        /// </summary>
        Task<int[]> SplitFixture(int sourceId);
        Task<int> CombineFixtures(int[] sourceIds);
        Task DeleteFixtureInstance(int fixtureInstanceId);
        Task<int> GetFixtureCount();
        /// <summary>
        /// Results are HashSet&lt;string&gt;, so no function name appears twice; this one is per
        /// instance, while GetAllFixtureFunctions takes no id but an includeDisabled flag.
        /// </summary>
        Task<HashSet<string>> GetFixtureFunctions(int fixtureInstanceId);
        Task<HashSet<string>> GetAllFixtureFunctions(bool includeDisabled);
        Task<FixtureProfile> GetFixtureProfile(int fixtureProfileId);
        Task<IList<FixtureProfile>> ListFixtureProfiles();
        /// <summary>
        /// Returns int?, so callers must handle a null result.
        /// </summary>
        Task<int?> GetFixtureProfileIdFromExternalId(string externalId);
        Task<SaveData> SaveFixtureProfile(FixtureProfile value);
        /// <summary>
        /// Import takes the profile as a string and returns SaveData; ExportFixtureProfile returns
        /// a string for an id, so profiles move in and out as text.
        /// </summary>
        Task<SaveData> ImportFixtureProfile(string content);
        Task<string> ExportFixtureProfile(int fixtureProfileId);
        Task DeleteFixtureProfile(int fixtureProfileId);

        // Outputs, input triggers, output events, schedules
        Task<Output> GetOutput(int outputId);
        Task<Output> GetOutputByCode(string code);
        Task<IList<Output>> ListOutputs();
        Task<string> GetNextOutputCode();
        Task<SaveData> SaveOutput(Output value);
        Task DeleteOutput(int outputId);
        Task<InputTrigger> GetInputTrigger(int inputTriggerId);
        Task<IList<InputTrigger>> ListInputTriggers();
        Task<string> GetNextInputTriggerCode();
        Task<SaveData> SaveInputTrigger(InputTrigger value);
        Task DeleteInputTrigger(int inputTriggerId);
        Task<int> GetInputTriggerCount();
        Task<bool> HasAnyInputTriggers();
        Task<OutputEvent> GetOutputEvent(int outputEventId);
        Task<OutputEvent> GetOutputEventByCode(string code);
        Task<IList<OutputEvent>> ListOutputEvents();
        Task<string> GetNextOutputEventCode();
        Task<SaveData> SaveOutputEvent(OutputEvent value);
        Task DeleteOutputEvent(int outputEventId);
        Task<int> GetOutputEventCount();
        Task<bool> HasAnyOutputEvents();
        /// <summary>
        /// Takes only an id and returns no value.
        /// </summary>
        Task TestOutputEvent(int outputEventId);
        Task<Schedule> GetSchedule(int scheduleId);
        Task<Schedule> GetScheduleByCode(string code);
        Task<IList<Schedule>> ListSchedules();
        Task<string> GetNextScheduleCode();
        Task<SaveData> SaveSchedule(Schedule value);
        Task<SaveData> CloneSchedule(int sourceId);
        Task DeleteSchedule(int scheduleId);
        /// <summary>
        /// Takes now from the caller rather than reading a clock, and returns a nullable DateTime.
        /// </summary>
        Task<DateTime?> GetScheduleSnooze(DateTime now);
        /// <summary>
        /// Takes the until time as a DateTime; ResumeSnoozedSchedules takes no arguments.
        /// </summary>
        Task AddSnoozedSchedule(DateTime until);
        Task ResumeSnoozedSchedules();

        // Control surfaces, OSC, monitored devices, input mappings, settings
        Task<ControlSurface> GetControlSurface(int controlSurfaceId);
        Task<IList<ControlSurface>> ListControlSurfaces();
        Task<SaveData> SaveControlSurface(ControlSurface value);
        Task DeleteControlSurface(int controlSurfaceId);
        Task<OscClient> GetOscClient(int oscClientId);
        Task<IList<OscClient>> ListOscClients();
        Task<SaveData> SaveOscClient(OscClient value);
        Task DeleteOscClient(int oscClientId);
        Task<MonitoredDeviceInfo> GetMonitoredDevice(int monitoredDeviceId);
        Task<IList<MonitoredDeviceInfo>> ListMonitoredDevices();
        Task<SaveData> SaveMonitoredDevice(MonitoredDeviceInfo value);
        Task DeleteMonitoredDevice(int monitoredDeviceId);
        Task<MonitoredAttributeInfo> GetMonitoredAttribute(int monitoredAttributeId);
        Task<IList<MonitoredAttributeInfo>> ListMonitoredAttributes();
        /// <summary>
        /// Keyed by a string deviceKey, not by the numeric monitoredDeviceId used by
        /// GetMonitoredDevice.
        /// </summary>
        Task<IList<MonitoredAttributeInfo>> ListMonitoredAttributesForDevice(string deviceKey);
        Task<SaveData> SaveMonitoredAttribute(MonitoredAttributeInfo value);
        Task DeleteMonitoredAttribute(int monitoredAttributeId);
        Task<InputMapping> GetInputMapping(int inputMappingId);
        Task<IList<InputMapping>> ListInputMappings();
        Task<SaveData> SaveInputMapping(InputMapping value);
        Task DeleteInputMapping(int inputMappingId);
        /// <summary>
        /// Keyed by plugin name and may return null; SavePluginSetting takes the value as a plain
        /// string.
        /// </summary>
        Task<GenericValueSetting?> GetPluginSetting(string pluginName);
        Task<SaveData> SavePluginSetting(string pluginName, string value);
        Task<IList<CustomMenuSettingData>> ListCustomMenuSettings();
        /// <summary>
        /// Saves a whole list in one call and returns a list of SaveData rather than a single
        /// result.
        /// </summary>
        Task<IList<SaveData>> SaveCustomMenuSettings(IList<CustomMenuSettingData> values);
        /// <summary>
        /// Takes a DateTime cutoff and returns an int.
        /// </summary>
        Task<int> DeleteSoftDeleted(DateTime deleteBefore);

        // Playback, fixture control and backups (run where the show engine is)
        Task<int?> PlayCue(int cueId, int loop, Milliseconds fadeInDuration, Milliseconds fadeOutDuration, int channelOffset, Milliseconds? startPos, bool isToggle);
        Task<int?> PlaySound(int soundId, int loop, Milliseconds fadeInDuration, Milliseconds fadeOutDuration, Speakers? speakers, Milliseconds? startPos, bool isToggle);
        Task<int?> PlayTimeline(int timelineId, Milliseconds? startPos);
        /// <summary>
        /// Its bool flag is named forceSendBlackout; StopAllTimelines and StopSoundPlayback take no
        /// arguments.
        /// </summary>
        Task StopFilePlayback(bool forceSendBlackout);
        Task StopAllTimelines();
        Task StopSoundPlayback();
        Task FadeOutCue(Milliseconds fadeOutDuration);
        Task FadeOutSound(Milliseconds fadeOutDuration);
        /// <summary>
        /// duration is nullable and destination is a double; FadeZoneDimmer takes the same pair
        /// plus a zone id.
        /// </summary>
        Task FadeMasterDimmer(Milliseconds? duration, double destination);
        Task FadeZoneDimmer(int zoneId, Milliseconds? duration, double destination);
        Task FadeToState(Milliseconds? duration, FixtureState destination);
        /// <summary>
        /// Besides the preset id, takes an isToggle flag and a double dimmerScale.
        /// </summary>
        Task FadeToPreset(int presetId, Milliseconds? duration, bool isToggle, double dimmerScale);
        Task<FixtureState?> GetFixtureState();
        Task<FixtureControlData> GetFixtureControlData(int fixtureInstanceId);
        Task UpdateFixtureControl(int fixtureInstanceId, FixtureModifier modifier);
        /// <summary>
        /// Takes a nullable generator type, so null is accepted, while SetGlobalEffectById takes a
        /// stored effect id; the zone versions mirror this pair.
        /// </summary>
        Task SetGlobalEffect(EffectGenerator.GeneratorType? effect);
        Task SetGlobalEffectById(int effectId);
        Task SetZoneEffect(int zoneId, EffectGenerator.GeneratorType? effect);
        Task SetZoneEffectById(int zoneId, int effectId);
        Task<string> CreateBackup(BackupDestinationTypes destinationType);
        /// <summary>
        /// Returns BackupInfoFiles, whereas CreateBackup returns a string for the same destination
        /// type.
        /// </summary>
        Task<BackupInfoFiles> CreateBackupStream(BackupDestinationTypes destinationType);
        /// <summary>
        /// Returns a named tuple: a byte range from MinBytes to MaxBytes plus a FileCount.
        /// </summary>
        Task<(long MinBytes, long MaxBytes, int FileCount)> EstimateBackup();
        /// <summary>
        /// presetId is nullable, as are the cue and sound ids in the two backup calls after it.
        /// </summary>
        Task<string> CreatePresetBackup(int? presetId);
        Task<string> CreateCueBackup(int? cueId);
        Task<string> CreateSoundBackup(int? soundId);
        /// <summary>
        /// Takes no arguments and returns a string.
        /// </summary>
        Task<string> CloudBackup();
    }
}

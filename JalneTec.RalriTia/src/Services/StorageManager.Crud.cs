using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using JalneTec.RalriTia.BusinessLogic;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using Haukcode.Reactive.Linq;
using JalneTec.WelvaLio.Contract;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalneTec.RalriTia.WebModel;

namespace JalneTec.RalriTia.Services
{
    public partial class StorageManager : IStorageManager, IAsyncDisposable
    {
        /// <summary>
        /// Gets the default fade-out duration, in milliseconds, applied to cues.
        /// </summary>
        public int DefaultCueFadeOutDurationMS { get; set; }

        /// <summary>
        /// Gets the default fade-in duration, in milliseconds, applied to sounds.
        /// </summary>
        public int DefaultSoundFadeInDurationMS { get; set; }

        /// <summary>
        /// Gets the default fade-out duration, in milliseconds, applied to sounds.
        /// </summary>
        public int DefaultSoundFadeOutDurationMS { get; set; }

        /// <summary>
        /// Gets the currently set record input trigger id
        /// </summary>
        public int? RecordInputTriggerId { get; set; }

        /// <summary>
        /// Gets or sets whether live preview is enabled
        /// </summary>
        public bool LivePreview { get; set; }

        /// <summary>
        /// Gets or sets the type of recorded input triggers
        /// </summary>
        public StreamPortTypes RecordInputType
        {
            get => recordInputType;
            set
            {
                recordInputType = value;
                // This is forwarded on every set, even when the value has not changed, so the
                // output manager always holds the same type as this property.
                outputManager.SetRecordInputType(value);
            }
        }

        /// <summary>
        /// The folder is read from the current host config on each access, so a config change takes
        /// effect without caching a stale path.
        /// </summary>
        private string CueFolder => configManager.CurrentHostConfig.CueFolder;
        private string SoundFolder => configManager.CurrentHostConfig.SoundFolder;

        /// <summary>
        /// Raised when the current server state has changed
        /// </summary>
        public IObservableWithValue<CurrentServerState> CurrentStateChanged => currentStateChangedSubject.AsObservableWithValue();

        /// <summary>
        /// Deletes a Cue
        /// </summary>
        public async Task DeleteCue(int cueId)
        {
            await serverOperations.DeleteCue(cueId);
            // The flag is read again after the delete, because removing the last cue must turn it
            // false.
            databaseCache.HasAnyCues = await serverOperations.HasAnyCues();
        }

        /// <summary>
        /// Deletes a Sound
        /// </summary>
        public async Task DeleteSound(int soundId)
        {
            await serverOperations.DeleteSound(soundId);
            databaseCache.HasAnySounds = await serverOperations.HasAnySounds();
        }

        /// <summary>
        /// Deletes a Timeline
        /// </summary>
        public async Task DeleteTimeline(int timelineId)
        {
            await serverOperations.DeleteTimeline(timelineId);
            databaseCache.HasAnyTimelines = await serverOperations.HasAnyTimelines();
        }

        /// <summary>
        /// Deletes an input trigger
        /// </summary>
        public async Task DeleteInputTrigger(int inputTriggerId)
        {
            await serverOperations.DeleteInputTrigger(inputTriggerId);
            // The full current trigger list is read again and handed over, so the external
            // connection managers get a set that no longer contains the deleted trigger.
            var inputTriggers = await serverOperations.ListInputTriggers();
            await extConnManager.UpdateInputTriggerManagers(inputTriggers);
        }

        /// <summary>
        /// Deletes an output event
        /// </summary>
        public async Task DeleteOutputEvent(int outputEventId)
        {
            await serverOperations.DeleteOutputEvent(outputEventId);
            // As with input triggers, the managers get the whole current list and not just the
            // removed id.
            var outputEvents = await serverOperations.ListOutputEvents();
            await extConnManager.UpdateOutputEventManagers(outputEvents);
        }

        /// <summary>
        /// Deletes a preset
        /// </summary>
        public async Task DeletePreset(int presetId)
        {
            await serverOperations.DeletePreset(presetId);
            databaseCache.HasAnyPresets = await serverOperations.HasAnyPresets();
        }

        /// <summary>
        /// Deletes a user
        /// </summary>
        public Task DeleteUser(int userId)
        {
            return serverOperations.DeleteUser(userId);
        }

        /// <summary>
        /// Deletes an Api
        /// </summary>
        public Task DeleteApi(int apiId)
        {
            return serverOperations.DeleteApi(apiId);
        }

        /// <summary>
        /// Gets Export data for a fixture profile
        /// </summary>
        public Task<string> ExportFixtureProfile(int fixtureProfileId)
        {
            return serverOperations.ExportFixtureProfile(fixtureProfileId);
        }

        /// <summary>
        /// Gets a Api
        /// </summary>
        public Task<Api?> GetApi(int apiId)
        {
            return serverOperations.GetApi(apiId);
        }

        /// <summary>
        /// Gets a Cue
        /// </summary>
        public Task<Cue?> GetCue(int cueId)
        {
            return serverOperations.GetCue(cueId);
        }

        /// <summary>
        /// Gets all places that use a particular sound
        /// </summary>
        public Task<IList<SoundLink>> GetSoundUsage(int soundId)
        {
            return serverOperations.GetSoundUsage(soundId);
        }

        /// <summary>
        /// Gets a Sound
        /// </summary>
        public Task<Sound?> GetSound(int soundId)
        {
            return serverOperations.GetSound(soundId);
        }

        /// <summary>
        /// Gets a Timeline
        /// </summary>
        public Task<Timeline?> GetTimeline(int timelineId)
        {
            return serverOperations.GetTimeline(timelineId);
        }

        /// <summary>
        /// Gets an input trigger
        /// </summary>
        public Task<InputTrigger?> GetInputTrigger(int inputTriggerId)
        {
            return serverOperations.GetInputTrigger(inputTriggerId);
        }

        /// <summary>
        /// Gets an output event
        /// </summary>
        public Task<OutputEvent?> GetOutputEvent(int outputEventId)
        {
            return serverOperations.GetOutputEvent(outputEventId);
        }

        /// <summary>
        /// Fires a test signal for an output event
        /// </summary>
        public Task TestOutputEvent(int outputEventId)
        {
            return serverOperations.TestOutputEvent(outputEventId);
        }

        /// <summary>
        /// Gets a Cue by its code
        /// </summary>
        public Task<Cue?> GetCueByCode(string code)
        {
            return serverOperations.GetCueByCode(code);
        }

        /// <summary>
        /// Gets a Schedule by its code
        /// </summary>
        public Task<Schedule?> GetScheduleByCode(string code)
        {
            return serverOperations.GetScheduleByCode(code);
        }

        /// <summary>
        /// Gets a Sound by its code
        /// </summary>
        public Task<Sound?> GetSoundByCode(string code)
        {
            return serverOperations.GetSoundByCode(code);
        }

        /// <summary>
        /// Gets a Timeline by its code
        /// </summary>
        public Task<Timeline?> GetTimelineByCode(string code)
        {
            return serverOperations.GetTimelineByCode(code);
        }

        /// <summary>
        /// Gets a FixtureProfile
        /// </summary>
        public Task<FixtureProfile?> GetFixtureProfile(int fixtureProfileId)
        {
            return serverOperations.GetFixtureProfile(fixtureProfileId);
        }

        /// <summary>
        /// Gets the next cue code in the sequence
        /// </summary>
        public Task<string> GetNextCueCode()
        {
            return serverOperations.GetNextCueCode();
        }

        /// <summary>
        /// Gets the next sound code in the sequence
        /// </summary>
        public Task<string> GetNextSoundCode()
        {
            return serverOperations.GetNextSoundCode();
        }

        /// <summary>
        /// Gets the next timeline code in the sequence
        /// </summary>
        public Task<string> GetNextTimelineCode()
        {
            return serverOperations.GetNextTimelineCode();
        }

        /// <summary>
        /// Gets the next fixture instance code in the sequence
        /// </summary>
        public Task<string> GetNextFixtureInstanceCode()
        {
            return serverOperations.GetNextFixtureInstanceCode();
        }

        /// <summary>
        /// Gets the next output code in the sequence
        /// </summary>
        public Task<string> GetNextOutputCode()
        {
            return serverOperations.GetNextOutputCode();
        }

        /// <summary>
        /// Gets the next input trigger code in the sequence
        /// </summary>
        public Task<string> GetNextInputTriggerCode()
        {
            return serverOperations.GetNextInputTriggerCode();
        }

        /// <summary>
        /// Gets the next output event code in the sequence
        /// </summary>
        public Task<string> GetNextOutputEventCode()
        {
            return serverOperations.GetNextOutputEventCode();
        }

        /// <summary>
        /// Gets the next schedule code in the sequence
        /// </summary>
        public Task<string> GetNextScheduleCode()
        {
            return serverOperations.GetNextScheduleCode();
        }

        /// <summary>
        /// Gets the next preset code in the sequence
        /// </summary>
        public Task<string> GetNextPresetCode()
        {
            return serverOperations.GetNextPresetCode();
        }

        /// <summary>
        /// Gets the next zone code in the sequence
        /// </summary>
        public Task<string> GetNextZoneCode()
        {
            return serverOperations.GetNextZoneCode();
        }

        /// <summary>
        /// Gets the next effect code in the sequence
        /// </summary>
        public Task<string> GetNextEffectCode()
        {
            return serverOperations.GetNextEffectCode();
        }

        /// <summary>
        /// Lists available effects
        /// </summary>
        public Task<IList<Effect>> ListEffects()
        {
            return serverOperations.ListEffects();
        }

        /// <summary>
        /// Gets a single effect
        /// </summary>
        public Task<Effect?> GetEffect(int effectId)
        {
            return serverOperations.GetEffect(effectId);
        }

        /// <summary>
        /// Gets a single effect by code
        /// </summary>
        public Task<Effect?> GetEffectByCode(string code)
        {
            return serverOperations.GetEffectByCode(code);
        }

        /// <summary>
        /// Saves an effect
        /// </summary>
        public Task<SaveData> SaveEffect(Effect value)
        {
            return serverOperations.SaveEffect(value);
        }

        /// <summary>
        /// Deletes an effect
        /// </summary>
        public async Task DeleteEffect(int effectId)
        {
            // Unlike other deletes, no database-cache flag or manager list is refreshed after an
            // effect is removed.
            await serverOperations.DeleteEffect(effectId);
        }

        /// <summary>
        /// Gets an Output
        /// </summary>
        public Task<Output?> GetOutput(int outputId)
        {
            return serverOperations.GetOutput(outputId);
        }

        /// <summary>
        /// Gets an Preset
        /// </summary>
        public Task<Preset?> GetPreset(int presetId)
        {
            return serverOperations.GetPreset(presetId);
        }

        /// <summary>
        /// Gets an Output by its code
        /// </summary>
        public Task<Output?> GetOutputByCode(string code)
        {
            return serverOperations.GetOutputByCode(code);
        }

        /// <summary>
        /// Gets an Preset by its code
        /// </summary>
        public Task<Preset?> GetPresetByCode(string code)
        {
            return serverOperations.GetPresetByCode(code);
        }

        /// <summary>
        /// Gets an Schedule
        /// </summary>
        public Task<Schedule?> GetSchedule(int scheduleId)
        {
            return serverOperations.GetSchedule(scheduleId);
        }

        /// <summary>
        /// Gets an User
        /// </summary>
        public Task<User?> GetUser(int userId)
        {
            return serverOperations.GetUser(userId);
        }

        /// <summary>
        /// Gets an User with authentication token matching token
        /// </summary>
        public Task<User?> GetUserFromToken(string token)
        {
            return serverOperations.GetUserFromToken(token);
        }

        /// <summary>
        /// Gets a user with full permissions
        /// </summary>
        public Task<User?> GetFullUser(int userId)
        {
            return serverOperations.GetFullUser(userId);
        }

        /// <summary>
        /// Lists availible zones
        /// </summary>
        public Task<IList<Zone>> ListZones()
        {
            return serverOperations.ListZones();
        }

        /// <summary>
        /// Gets a Zone
        /// </summary>
        public Task<Zone> GetZone(int zoneId)
        {
            return serverOperations.GetZone(zoneId);
        }

        /// <summary>
        /// Imports a fixture profile
        /// </summary>
        public async Task<int> ImportFixtureProfile(string content)
        {
            // Only the new profile's id is returned to the caller. Anything else the import result
            // carries is dropped here.
            return (await serverOperations.ImportFixtureProfile(content)).Id;
        }

        /// <summary>
        /// Lists Cues
        /// </summary>
        public Task<IList<Cue>> ListCues(bool excludeOnlyAdminItems, string? searchPattern = null)
        {
            // The arguments are passed in a different order from this method's parameters: the
            // search pattern comes first here. Keep the order in line with the serverOperations
            // signature when editing.
            return serverOperations.ListCues(searchPattern, excludeOnlyAdminItems);
        }

        /// <summary>
        /// Lists Sounds
        /// </summary>
        public Task<IList<Sound>> ListSounds(bool excludeOnlyAdminItems, string? searchPattern = null)
        {
            return serverOperations.ListSounds(searchPattern, excludeOnlyAdminItems);
        }

        /// <summary>
        /// Lists Timelines
        /// </summary>
        public Task<IList<Timeline>> ListTimelines(bool excludeOnlyAdminItems, string? searchPattern = null)
        {
            return serverOperations.ListTimelines(searchPattern, excludeOnlyAdminItems);
        }

        /// <summary>
        /// Lists input triggers
        /// </summary>
        public Task<IList<InputTrigger>> ListInputTriggers()
        {
            return serverOperations.ListInputTriggers();
        }

        /// <summary>
        /// Lists output events
        /// </summary>
        public Task<IList<OutputEvent>> ListOutputEvents()
        {
            return serverOperations.ListOutputEvents();
        }

        /// <summary>
        /// Lists FixtureInstances
        /// </summary>
        public Task<IList<FixtureInstance>> ListFixtureInstances()
        {
            return serverOperations.ListFixtureInstances();
        }

        /// <summary>
        /// Lists FixtureInstances for a particular zone
        /// If zoneId is set, only the zone's fixture instances are returned
        /// </summary>
        public Task<IList<FixtureInstance>> ListFixtureInstancesInZone(int? zoneId)
        {
            return serverOperations.ListFixtureInstancesInZone(zoneId);
        }

        /// <summary>
        /// Lists FixtureProfiles
        /// </summary>
        public Task<IList<FixtureProfile>> ListFixtureProfiles()
        {
            return serverOperations.ListFixtureProfiles();
        }

        /// <summary>
        /// Lists Outputs
        /// </summary>
        public Task<IList<Output>> ListOutputs()
        {
            return serverOperations.ListOutputs();
        }

        /// <summary>
        /// Lists Presets
        /// </summary>
        public Task<IList<Preset>> ListPresets(bool excludeOnlyAdminItems, string? searchPattern = null, bool includeContent = false)
        {
            // The three arguments are reordered for the serverOperations call: pattern, then
            // includeContent, then excludeOnlyAdminItems.
            return serverOperations.ListPresets(searchPattern, includeContent, excludeOnlyAdminItems);
        }

        /// <summary>
        /// Lists admin-enabled APIs (for remote control button)
        /// </summary>
        public Task<IList<Api>> ListRemoteControlApis()
        {
            return serverOperations.ListApis(true);
        }

        /// <summary>
        /// Lists configured monitored devices
        /// </summary>
        public Task<IList<MonitoredDeviceInfo>> ListMonitoredDevices()
        {
            return serverOperations.ListMonitoredDevices();
        }

        /// <summary>
        /// Gets a monitored device
        /// </summary>
        public Task<MonitoredDeviceInfo?> GetMonitoredDevice(int monitoredDeviceId)
        {
            return serverOperations.GetMonitoredDevice(monitoredDeviceId);
        }

        /// <summary>
        /// Saves a monitored device
        /// </summary>
        public async Task<SaveData> SaveMonitoredDevice(MonitoredDeviceInfo value)
        {
            var ret = await serverOperations.SaveMonitoredDevice(value);
            // The returned id is copied back into the passed object. A new device then carries its
            // id for later saves and deletes.
            value.MonitoredDeviceId = ret.Id;
            return ret;
        }

        /// <summary>
        /// Deletes a monitored device
        /// </summary>
        public Task DeleteMonitoredDevice(int monitoredDeviceId)
        {
            return serverOperations.DeleteMonitoredDevice(monitoredDeviceId);
        }

        /// <summary>
        /// Lists configured monitored attributes
        /// </summary>
        public Task<IList<MonitoredAttributeInfo>> ListMonitoredAttributes()
        {
            return serverOperations.ListMonitoredAttributes();
        }

        /// <summary>
        /// Lists monitored attributes for a given device, by device key.
        /// </summary>
        public Task<IList<MonitoredAttributeInfo>> ListMonitoredAttributesForDevice(string deviceKey)
        {
            return serverOperations.ListMonitoredAttributesForDevice(deviceKey);
        }

        /// <summary>
        /// Gets a monitored attribute by id
        /// </summary>
        public Task<MonitoredAttributeInfo?> GetMonitoredAttribute(int monitoredAttributeId)
        {
            return serverOperations.GetMonitoredAttribute(monitoredAttributeId);
        }

        /// <summary>
        /// Saves a monitored attribute
        /// </summary>
        public async Task<SaveData> SaveMonitoredAttribute(MonitoredAttributeInfo value)
        {
            var ret = await serverOperations.SaveMonitoredAttribute(value);
            // The id is written back just as it is for monitored devices.
            value.MonitoredAttributeId = ret.Id;
            return ret;
        }

        /// <summary>
        /// Deletes a monitored attribute
        /// </summary>
        public Task DeleteMonitoredAttribute(int monitoredAttributeId)
        {
            return serverOperations.DeleteMonitoredAttribute(monitoredAttributeId);
        }

        /// <summary>
        /// Scans for peripheral devices.
        /// Subscribe to be notified of new scanned devices.
        /// </summary>
        public IObservable<PeripheralDevice> ListPeripheralDevices(CancellationToken cancellationToken = default)
        {
            // The StreamDeck scan is not given the cancellation token. Cancelling stops only the
            // scans that receive it.
            var ret = new List<IObservable<PeripheralDevice>>()
            {
                    StreamDeckServer.ScanPeripheralDevices(log),
                    outputManager.ScanDevices(cancellationToken).Select(x => new PeripheralDevice(x))
            };
            foreach (var scanner in peripheralDeviceScanners)
            {
                ret.Add(scanner.ScanDevices(cancellationToken));
            }
            // Merge emits devices from all scanners as they arrive. It completes only after every
            // scanner has completed, and an error from any one scanner ends the whole merged
            // stream.
            return System.Reactive.Linq.Observable.Merge(ret);
        }

        /// <summary>
        /// Lists Api
        /// </summary>
        public Task<IList<Api>> ListApis()
        {
            return serverOperations.ListApis();
        }

        /// <summary>
        /// Lists schedules
        /// </summary>
        public Task<IList<Schedule>> ListSchedules()
        {
            return serverOperations.ListSchedules();
        }

        /// <summary>
        /// Lists users
        /// </summary>
        public Task<IList<User>> ListUsers()
        {
            return serverOperations.ListUsers();
        }

        /// <summary>
        /// Lists users that could be used for login.
        /// </summary>
        public Task<IList<User>> ListLoginUsers()
        {
            return serverOperations.ListLoginUsers();
        }

        /// <summary>
        /// Lists roles
        /// </summary>
        public Task<IList<Role>> ListRoles()
        {
            return serverOperations.ListRoles();
        }

        /// <summary>
        /// Gets a role
        /// </summary>
        public Task<Role?> GetRole(int roleId)
        {
            return serverOperations.GetRole(roleId);
        }

        /// <summary>
        /// Saves a role.
        /// If a role with the same id exists, it is updated. If not, it is created.
        /// The id of the saved item is stored in the Role.RoleId field.
        /// </summary>
        public async Task<SaveData> SaveRole(Role value)
        {
            var ret = await serverOperations.SaveRole(value);
            // The id is written back into the caller's role. Saving the same instance again then
            // updates that role instead of creating a second one.
            value.RoleId = ret.Id;
            return ret;
        }

        /// <summary>
        /// Deletes a role
        /// </summary>
        public Task DeleteRole(int roleId)
        {
            return serverOperations.DeleteRole(roleId);
        }

        /// <summary>
        /// Saves an Api.
        /// If an Api with the same id exists, it is updated. If not, it is created.
        /// The id of the saved Api is stored in the Api.ApiId field.
        /// </summary>
        public async Task<SaveData> SaveApi(Api value)
        {
            var ret = await serverOperations.SaveApi(value);
            // The id is written back into the caller's Api. A repeated save of the same instance
            // then updates it instead of creating a copy.
            value.ApiId = ret.Id;
            return ret;
        }

        #region OSC
        public Task<IList<ControlSurface>> ListControlSurfaces()
            => serverOperations.ListControlSurfaces();

        public Task<ControlSurface?> GetControlSurface(int controlSurfaceId)
            => serverOperations.GetControlSurface(controlSurfaceId);

        public Task<SaveData> SaveControlSurface(ControlSurface value)
            => serverOperations.SaveControlSurface(value);

        public Task DeleteControlSurface(int controlSurfaceId)
            => serverOperations.DeleteControlSurface(controlSurfaceId);

        public Task<IList<OscClient>> ListOscClients()
            => serverOperations.ListOscClients();

        public Task<OscClient?> GetOscClient(int oscClientId)
            => serverOperations.GetOscClient(oscClientId);

        public Task<SaveData> SaveOscClient(OscClient value)
            => serverOperations.SaveOscClient(value);

        public Task DeleteOscClient(int oscClientId)
            => serverOperations.DeleteOscClient(oscClientId);
        #endregion

        /// <summary>
        /// Saves a cue.
        /// If a cue with the same id exists, it is updated. If not, it is created.
        /// The id of the saved cue is stored in the Cue.CueId field.
        /// </summary>
        public async Task<SaveData> SaveCue(Cue value)
        {
            // The server-assigned id and code are written back into the caller's object. After
            // saving a new cue, the same instance can be used for later updates.
            var ret = await serverOperations.SaveCue(value);
            value.CueId = ret.Id;
            value.Code = ret.Code;
            // The flag is read again from the server after every save instead of being set here.
            databaseCache.HasAnyCues = await serverOperations.HasAnyCues();
            // This runs after the write-back, so a cue saved for the first time is registered
            // under its server-assigned id and not the id it was submitted with.
            portOperationManager.UpdateCueDimmer(value.CueId, value.Dimmer);
            return ret;
        }

        /// <summary>
        /// Clones a cue on the server. Returns the new cue's id and code.
        /// </summary>
        public async Task<SaveData> CloneCue(int sourceId)
        {
            // Cloning needs an existing cue, so the HasAnyCues flag cannot change from false here
            // and is not read again.
            return await serverOperations.CloneCue(sourceId);
        }

        /// <summary>
        /// Clones a preset on the server. Returns the new preset's id and code.
        /// </summary>
        public async Task<SaveData> ClonePreset(int sourceId)
        {
            // As with cues, a clone implies an existing preset, so the HasAnyPresets flag is left
            // as it is.
            return await serverOperations.ClonePreset(sourceId);
        }

        /// <summary>
        /// Clones a fixture instance on the server. Returns the new fixture's id and code.
        /// </summary>
        public async Task<SaveData> CloneFixture(int sourceId)
        {
            return await serverOperations.CloneFixture(sourceId);
        }

        /// <summary>
        /// Splits a fixture instance on the server into multiple single-instance fixtures.
        /// Returns the IDs of the created fixtures.
        /// </summary>
        public async Task<int[]> SplitFixture(int sourceId)
        {
            // The server returns the ids of the fixtures it created. Each one is fetched in full
            // so the cache can hold complete objects. If the list is empty, the only cache change
            // left is removing the source.
            var newIds = await serverOperations.SplitFixture(sourceId);

            // Fetch the new fixtures so the cache can be updated without a full reload
            var newInstances = new Dictionary<int, FixtureInstance>();
            foreach (var newId in newIds)
            {
                var fixture = await GetFixtureInstance(newId);
                newInstances[newId] = fixture;
            }

            // The server fetches above are awaited before this lock is taken, because a C# lock
            // block cannot contain an await. The cache is then changed in one locked step, so no
            // reader sees the source gone before the new fixtures are added.
            lock (lockObject)
            {
                // remove source (original) fixtures from cache
                foreach (var removed in fixtureInstanceCache.Values.Where(x => x.FixtureInstanceId == sourceId).ToList())
                {
                    // The cache is keyed by Code, so entries are matched by FixtureInstanceId and
                    // then removed by their code. The ToList snapshot stops the removal from
                    // changing the collection that is being enumerated.
                    fixtureInstanceCache.Remove(removed.Code);
                }

                // add new fixtures
                foreach (var added in newInstances)
                {
                    // Assigning by code adds or overwrites. A new fixture whose code already has
                    // an entry replaces it instead of failing.
                    fixtureInstanceCache[added.Value.Code] = added.Value;
                }
            }

            // This call is awaited, so it runs after the lock is released, once the cache already
            // holds the split result.
            await fixtureManager.UpdateFixtures();

            return newIds;
        }

        /// <summary>
        /// Combines multiple fixture instances on the server into one multi-instance fixture.
        /// The first fixture in the list is kept; all others are deleted.
        /// </summary>
        public async Task<int> CombineFixtures(int[] sourceIds)
        {
            // The keeper is whatever id the server returns. The cache updates below rely only on
            // that value, not on the position of ids in sourceIds.
            var keeperId = await serverOperations.CombineFixtures(sourceIds);

            // The keeper is fetched before the lock for the same reason as in SplitFixture: no
            // await may run inside a lock block.
            var keeper = await GetFixtureInstance(keeperId);

            lock (lockObject)
            {
                // remove source (deleted) fixtures from cache, excluding keeper
                foreach (var removedId in sourceIds.Where(x => x != keeperId))
                {
                    // The keeper id is skipped here, because its entry is overwritten below with
                    // the fresh copy that carries the combined instances. A source id listed twice
                    // does no harm, because the second pass finds nothing left to remove.
                    foreach (var removed in fixtureInstanceCache.Values.Where(x => x.FixtureInstanceId == removedId).ToList())
                    {
                        fixtureInstanceCache.Remove(removed.Code);
                    }
                }

                // Overwrites any cached copy stored under the same code, so the keeper's entry
                // reflects the state after combining.
                fixtureInstanceCache[keeper.Code] = keeper;
            }

            // This is awaited after the lock is released, for the same reason as the update in
            // SplitFixture.
            await fixtureManager.UpdateFixtures();

            return keeperId;
        }

        /// <summary>
        /// Clones a schedule on the server. Returns the new schedule's id and code.
        /// </summary>
        public async Task<SaveData> CloneSchedule(int sourceId)
        {
            // Unlike cues, sounds, timelines and presets, schedules keep no "has any" flag in the
            // database cache, so nothing is refreshed after cloning.
            return await serverOperations.CloneSchedule(sourceId);
        }

        /// <summary>
        /// Clones a timeline on the server. Returns the new timeline's id and code.
        /// </summary>
        public async Task<SaveData> CloneTimeline(int sourceId)
        {
            return await serverOperations.CloneTimeline(sourceId);
        }

        /// <summary>
        /// Clones a sound on the server. Returns the new sound's id and code.
        /// </summary>
        public async Task<SaveData> CloneSound(int sourceId)
        {
            return await serverOperations.CloneSound(sourceId);
        }

        /// <summary>
        /// Clone a CueFadeMask on the server. Returns the new CueFadeMask's id and code.
        /// </summary>
        public async Task<SaveData> CloneCueFadeMask(int sourceId)
        {
            return await serverOperations.CloneCueFadeMask(sourceId);
        }

        /// <summary>
        /// Saves a sound.
        /// If a sound with the same id exists, it is updated. If not, it is created.
        /// The id of the saved sound is stored in the Sound.SoundId field.
        /// </summary>
        public async Task<SaveData> SaveSound(Sound value)
        {
            var ret = await serverOperations.SaveSound(value);
            // The id and code are written back, and the HasAnySounds flag is read again from the
            // server. This follows the same pattern as SaveCue.
            value.SoundId = ret.Id;
            value.Code = ret.Code;
            databaseCache.HasAnySounds = await serverOperations.HasAnySounds();
            return ret;
        }

        /// <summary>
        /// Saves a timeline.
        /// If a timeline with the same id exists, it is updated. If not, it is created.
        /// The id of the saved timeline is stored in the Timeline.TimelineId field.
        /// </summary>
        public async Task<SaveData> SaveTimeline(Timeline value)
        {
            var ret = await serverOperations.SaveTimeline(value);
            // The id and code are written back, and HasAnyTimelines is read again after the save.
            value.TimelineId = ret.Id;
            value.Code = ret.Code;
            databaseCache.HasAnyTimelines = await serverOperations.HasAnyTimelines();
            return ret;
        }

        /// <summary>
        /// Saves an input trigger.
        /// If an input trigger with the same id exists, it is updated. If not, it is created.
        /// The id of the saved input trigger is stored in the InputTrigger.InputTriggerId field.
        /// </summary>
        public async Task<SaveData> SaveInputTrigger(InputTrigger value)
        {
            var ret = await serverOperations.SaveInputTrigger(value);
            value.InputTriggerId = ret.Id;
            value.Code = ret.Code;
            // After a save, the managers get the full trigger list again, so a new or changed
            // trigger takes effect without a restart of the connection managers.
            var inputTriggers = await serverOperations.ListInputTriggers();
            await extConnManager.UpdateInputTriggerManagers(inputTriggers);
            return ret;
        }

        /// <summary>
        /// Saves an output event.
        /// If an output event with the same id exists, it is updated. If not, it is created.
        /// The id of the saved output event is stored in the OutputEvent.OutputEventId field.
        /// </summary>
        public async Task<SaveData> SaveOutputEvent(OutputEvent value)
        {
            var ret = await serverOperations.SaveOutputEvent(value);
            value.OutputEventId = ret.Id;
            value.Code = ret.Code;
            // After a save, the full output event list is handed over again, so the managers see
            // the created or edited event.
            var outputEvents = await serverOperations.ListOutputEvents();
            await extConnManager.UpdateOutputEventManagers(outputEvents);
            return ret;
        }

        /// <summary>
        /// Saves a preset.
        /// If a preset with the same id exists, it is updated. If not, it is created.
        /// The id of the saved preset is stored in the Preset.PresetId field.
        /// </summary>
        public async Task<SaveData> SavePreset(Preset value)
        {
            var ret = await serverOperations.SavePreset(value);
            // The id and code are written back, and HasAnyPresets is read again after the save.
            value.PresetId = ret.Id;
            value.Code = ret.Code;
            databaseCache.HasAnyPresets = await serverOperations.HasAnyPresets();
            return ret;
        }

        /// <summary>
        /// Saves a user.
        /// If a user with the same id exists, it is updated. If not, it is created.
        /// The id of the saved user is stored in the User.UserId field.
        /// </summary>
        public async Task<SaveData> SaveUser(User value)
        {
            var ret = await serverOperations.SaveUser(value);
            value.UserId = ret.Id;
            // The broadcast follows the save, so UserId already holds the assigned id for a new
            // user. It goes to every connected SignalR client, and the method name "UserUpdated"
            // must match the handler name on the client. Only these four fields are sent.
            await hubContext.Clients.All
                .SendAsync("UserUpdated", new UserUpdatedModel()
                {
                    UserId = value.UserId,
                    Name = value.Name,
                    Enabled = value.Enabled,
                    AutoLogOffMinutes = value.AutoLogOffMinutes
                });
            return ret;
        }

        public IObservableWithValue<string> ScheduleInfo => scheduleInfoSubject.AsObservableWithValue();
        public IObservable<bool> CustomMenuUpdated => customMenuUpdatedSubject.AsObservable();

        /// <summary>
        /// Gets the time local to the server.
        /// Might not be the same as the system recived from DateTime.Now on the server,
        /// as there is now an explicit time zone option for the server in the host configuration.
        /// </summary>
        public DateTime LocalNow
        {
            get
            {
                // With a display time zone set, the UTC clock is converted to that zone. For
                // example, 10:00 UTC in a zone at UTC+2 gives 12:00. Without one, it is the
                // machine's local time.
                if (configManager.CurrentHostConfig.DisplayTimeZoneInfo != null)
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, configManager.CurrentHostConfig.DisplayTimeZoneInfo);
                }
                else
                {
                    return DateTime.Now;
                }
            }
        }

        public DateTime? SnoozeSchedulesUntil => scheduleManager.SnoozeUntil;

        public IObservable<FixtureInstance> FixtureInstanceUpdated => fixtureInstanceUpdated.AsObservable();
        /// <summary>
        /// Notified when plugin settings have been updated. Only sent for plugins with ExposeSettingsToUI == true.
        /// </summary>
        public IObservable<(string pluginName, string settingsJson, object value)> PluginSettingsUpdated
            => pluginSettingsUpdated.AsObservable();

        /// <summary>
        /// Gets or sets the master dimmer (0–1). Driven by the dimmer encoder.
        /// Forwarded to clients in ServerStateEvent.
        /// </summary>
        public double MasterDimmer
        {
            get => currentServerState.MasterDimmer;
            // The value is stored as given, with no clamping. Callers keep it within 0–1.
            set => currentServerState.MasterDimmer = value;
        }

        /// <summary>
        /// Gets or sets the master volume (0–1). Driven by the volume encoder.
        /// Forwarded to clients in ServerStateEvent.
        /// </summary>
        public double MasterVolume
        {
            get => currentServerState.MasterVolume;
            // This is stored unclamped, like MasterDimmer.
            set => currentServerState.MasterVolume = value;
        }

        /// <summary>
        /// Gets the per-control-surface active bank state.
        /// Key = control surface ID, Value = active bank (0 or 1).
        /// </summary>
        public IDictionary<int, int> ControlSurfaceActiveBanks => controlSurfaceActiveBanks;
    }
}

/*
 * Pairs each entity kind with a reader that returns a business object and a ToDb writer that fills
 * an entity, and all of them share one set of JSON settings. The readers for JSON-backed records
 * deserialize Value first and assign the column fields afterwards, and that order is what lets a
 * column beat its JSON copy. Writers never set primary keys and leave them to EF Core on save. The
 * writers that accept a null entity create one and return it. Trigger actions and timeline events
 * are mapped as rows of their own.
 */
using JalneTec.RalriTia.BusinessObject;
using Newtonsoft.Json;
using UsefulDotNet.Unit;

namespace JalneTec.RalriTia.DataAccess
{
    /// <summary>
    /// Maps entities to business objects and back. Columns hold what queries need; the rest of a
    /// show record travels as JSON in its Value column, and the columns win on reading.
    /// </summary>
    internal static class Transform
    {
        /// <summary>
        /// Every JSON read and write here goes through these settings, so the MillisecondsConverter
        /// used when a Value is written is also used when it is read back. Changing them changes
        /// the stored format for every record kind at once.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new() { Converters = { new MillisecondsConverter() } };

        /// <summary>
        /// A null column, or JSON that deserializes to null such as the literal null, falls through
        /// to new T(), so readers always get an object to fill. Malformed JSON is not caught here,
        /// and the exception from JsonConvert reaches the caller.
        /// </summary>
        private static T FromJson<T>(string? value) where T : new() => (value == null ? default : JsonConvert.DeserializeObject<T>(value, jsonSettings)) ?? new T();

        private static string ToJson(object value) => JsonConvert.SerializeObject(value, jsonSettings);

        /// <summary>
        /// ignoreCase lets the upper-case names from TriggerActionToDb parse back. A null or
        /// unrecognised string yields default(TEnum), which is zero, instead of throwing.
        /// Enum.TryParse also accepts numeric strings, even for values that no member defines.
        /// </summary>
        private static TEnum ParseEnum<TEnum>(string? value) where TEnum : struct, Enum => Enum.TryParse(value, true, out TEnum result) ? result : default;

        /// <summary>
        /// A null Permissions column gives an empty set, and duplicates in the stored array
        /// collapse into one entry.
        /// </summary>
        public static Role Role(DataModel.Role dm) => new() { RoleId = dm.RoleId, Name = dm.Name, Permissions = FromJson<HashSet<UserPermissions>>(dm.Permissions) };

        public static void RoleToDb(Role bo, DataModel.Role dm)
        {
            dm.Name = bo.Name;
            dm.Permissions = ToJson(bo.Permissions);
        }

        public static User User(DataModel.User dm)
        {
            // The JSON supplies the fields that have no column, and the assignments below then
            // replace the column-backed ones, so an old Name or Pin inside the JSON never shows.
            var bo = FromJson<User>(dm.Value);
            bo.UserId = dm.UserId;
            bo.Name = dm.Name;
            bo.Pin = dm.Pin;
            bo.RoleId = dm.RoleId;
            // Role is filled only when the query loaded the navigation. Otherwise it stays null,
            // while RoleId still holds the key.
            bo.Role = dm.Role == null ? null : Role(dm.Role);
            return bo;
        }

        public static void UserToDb(User bo, DataModel.User dm)
        {
            dm.Name = bo.Name;
            dm.Pin = bo.Pin;
            dm.RoleId = bo.RoleId;
            // Value is built from a new User that holds only FriendlyName and AutoLogOffMinutes,
            // so the Pin, Name and role on bo are not copied into the JSON.
            dm.Value = ToJson(new User { FriendlyName = bo.FriendlyName, AutoLogOffMinutes = bo.AutoLogOffMinutes });
        }

        /// <summary>
        /// Plain column mapping with no JSON. LastConnect is read here but, like the keys, is not
        /// written by ApiToDb.
        /// </summary>
        public static Api Api(DataModel.Api dm) => new()
        {
            ApiId = dm.ApiId,
            Name = dm.Name,
            ApiKey = dm.ApiKey,
            ClientKey = dm.ClientKey,
            Approved = dm.Approved,
            RemoteControl = dm.RemoteControl,
            LastConnect = dm.LastConnect,
        };

        /// <summary>
        /// The keys are made by DataManager and never taken from the caller.
        /// </summary>
        public static void ApiToDb(Api bo, DataModel.Api dm)
        {
            dm.Name = bo.Name;
            dm.Approved = bo.Approved;
            dm.RemoteControl = bo.RemoteControl;
        }

        /// <summary>
        /// A null row yields a default-constructed action. For a row that exists, a null Loop reads
        /// as 0 and a null DimmerScale or Volume reads as 1.0, while the fades and targets keep
        /// their nulls. For example, Volume null and DimmerScale 0.5 give 1.0 and 0.5.
        /// </summary>
        public static TriggerActionBase TriggerAction(DataModel.TriggerAction? dm) => dm == null ? new() : new()
        {
            Type = ParseEnum<TriggerActionTypes>(dm.Type),
            Mode = ParseEnum<TriggerActionMode>(dm.Mode),
            PlayCode = dm.PlayCode,
            Loop = dm.Loop ?? 0,
            FadeInDurationMS = dm.FadeInDurationMS,
            FadeOutDurationMS = dm.FadeOutDurationMS,
            DimmerScale = dm.DimmerScale ?? 1.0,
            Volume = dm.Volume ?? 1.0,
            RunToCompletion = dm.RunToCompletion,
            TargetControlSurfaceId = dm.TargetControlSurfaceId,
            TargetBankIndex = dm.TargetBankIndex,
        };

        /// <summary>
        /// Type and Mode are stored in upper case, as the satellite-button migration writes them.
        /// </summary>
        public static DataModel.TriggerAction TriggerActionToDb(TriggerActionBase bo, DataModel.TriggerAction? dm)
        {
            // When there is no row yet, a new one is made. Callers must assign the returned entity
            // to their navigation so that EF Core inserts it, as InputTriggerToDb and ScheduleToDb
            // do.
            dm ??= new DataModel.TriggerAction();
            // Case does not matter on the way back because ParseEnum ignores it, so the
            // upper-cased name parses to the same member.
            dm.Type = bo.Type.ToString().ToUpperInvariant();
            dm.Mode = bo.Mode.ToString().ToUpperInvariant();
            dm.PlayCode = bo.PlayCode;
            // Loop, DimmerScale and Volume are always written as numbers, so once a row is saved
            // through here the reader's 0 and 1.0 fallbacks no longer apply to it.
            dm.Loop = bo.Loop;
            dm.FadeInDurationMS = bo.FadeInDurationMS;
            dm.FadeOutDurationMS = bo.FadeOutDurationMS;
            dm.DimmerScale = bo.DimmerScale;
            dm.Volume = bo.Volume;
            dm.RunToCompletion = bo.RunToCompletion;
            dm.TargetControlSurfaceId = bo.TargetControlSurfaceId;
            dm.TargetBankIndex = bo.TargetBankIndex;
            return dm;
        }

        /// <summary>
        /// Read-only mapping of the id, name, OSC client id and banks. Type, SettingsValue,
        /// sections and assignments stay on the entity.
        /// </summary>
        public static ControlSurface ControlSurface(DataModel.ControlSurface dm) => new()
        {
            ControlSurfaceId = dm.ControlSurfaceId,
            Name = dm.Name,
            OscClientId = dm.OscClientId,
            Banks = dm.Banks.OrderBy(x => x.BankIndex).Select(x => new ControlSurfaceBank
            {
                ControlSurfaceBankId = x.ControlSurfaceBankId,
                Name = x.Name,
                DefaultIndicatorColorActive = x.DefaultIndicatorColorOn,
                DefaultIndicatorColorInactive = x.DefaultIndicatorColorOff,
            }).ToList(),
        };

        public static OscClient OscClient(DataModel.OscClient dm)
        {
            var bo = FromJson<OscClient>(dm.Value);
            bo.OscClientId = dm.OscClientId;
            bo.Name = dm.Name;
            return bo;
        }

        public static void OscClientToDb(OscClient bo, DataModel.OscClient dm)
        {
            dm.Name = bo.Name;
            // The whole client goes into Value, Name included. The Name column is the copy the
            // reader keeps.
            dm.Value = ToJson(bo);
        }

        public static MonitoredDeviceInfo MonitoredDevice(DataModel.MonitoredDevice dm)
        {
            var bo = FromJson<MonitoredDeviceInfo>(dm.Value);
            bo.MonitoredDeviceId = dm.MonitoredDeviceId;
            // The ! only suppresses the nullable-reference warning. A null column still gives a
            // null DeviceKey.
            bo.DeviceKey = dm.DeviceKey!;
            bo.Name = dm.Name;
            return bo;
        }

        public static DataModel.MonitoredDevice MonitoredDeviceToDb(MonitoredDeviceInfo bo, DataModel.MonitoredDevice? dm)
        {
            // A null entity means a new record. The returned entity is untracked until it is added
            // to a context.
            dm ??= new DataModel.MonitoredDevice();
            dm.DeviceKey = bo.DeviceKey;
            dm.Name = bo.Name;
            dm.Value = ToJson(bo);
            return dm;
        }

        public static MonitoredAttributeInfo MonitoredAttribute(DataModel.MonitoredAttribute dm)
        {
            var bo = FromJson<MonitoredAttributeInfo>(dm.Value);
            bo.MonitoredAttributeId = dm.MonitoredAttributeId;
            bo.DeviceKey = dm.DeviceKey!;
            bo.Name = dm.Name;
            return bo;
        }

        public static DataModel.MonitoredAttribute MonitoredAttributeToDb(MonitoredAttributeInfo bo, DataModel.MonitoredAttribute? dm)
        {
            dm ??= new DataModel.MonitoredAttribute();
            dm.DeviceKey = bo.DeviceKey;
            dm.Name = bo.Name;
            dm.Value = ToJson(bo);
            return dm;
        }

        /// <summary>
        /// Value passes through as a raw string in both directions and is not parsed here.
        /// </summary>
        public static InputMapping InputMapping(DataModel.InputMapping dm) => new() { InputMappingId = dm.InputMappingId, Name = dm.Name, Value = dm.Value };

        public static void InputMappingToDb(InputMapping bo, DataModel.InputMapping dm)
        {
            dm.Name = bo.Name;
            dm.Value = bo.Value;
        }

        // --- Show records ---

        public static Cue Cue(DataModel.Cue dm)
        {
            var bo = FromJson<Cue>(dm.Value);
            bo.CueId = dm.CueId;
            // Only id, code and name come from columns. OnlyAdmin, SoundId and ContentHash are
            // read from the JSON, even though CueToDb also writes them as columns.
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            return bo;
        }

        public static void CueToDb(Cue bo, DataModel.Cue dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            // These columns mirror values that also land in Value on the last line. The reader
            // ignores them, so the two copies agree only while every save goes through here.
            dm.OnlyAdmin = bo.OnlyAdmin;
            dm.SoundId = bo.SoundId;
            dm.ContentHash = bo.ContentHash;
            dm.Value = ToJson(bo);
        }

        public static CueFadeMask CueFadeMask(DataModel.CueFadeMask dm)
        {
            var bo = FromJson<CueFadeMask>(dm.Value);
            // Only the id comes from a column. The entity's Name column is neither read nor
            // written by these two methods.
            bo.CueFadeMaskId = dm.CueFadeMaskId;
            return bo;
        }

        public static void CueFadeMaskToDb(CueFadeMask bo, DataModel.CueFadeMask dm) => dm.Value = ToJson(bo);

        public static Sound Sound(DataModel.Sound dm)
        {
            var bo = FromJson<Sound>(dm.Value);
            bo.SoundId = dm.SoundId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            return bo;
        }

        public static void SoundToDb(Sound bo, DataModel.Sound dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            dm.OnlyAdmin = bo.OnlyAdmin;
            dm.ContentHash = bo.ContentHash;
            dm.Value = ToJson(bo);
        }

        /// <summary>
        /// Builds a link from a Cue row's columns alone, so the row's JSON is not parsed for it.
        /// </summary>
        public static SoundLink SoundLink(DataModel.Cue dm) => new() { CueId = dm.CueId, Code = dm.Code, Name = dm.Name };

        public static Timeline Timeline(DataModel.Timeline dm)
        {
            var bo = FromJson<Timeline>(dm.Value);
            bo.TimelineId = dm.TimelineId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            // Events come from their own rows, sorted by TimelineEventId, which follows insertion
            // order because ids autoincrement. Each row's Value becomes one TimelineEntry, and any
            // events inside the timeline JSON are replaced.
            bo.Events = dm.Events.OrderBy(x => x.TimelineEventId).Select(x => FromJson<TimelineEntry>(x.Value)).ToList();
            return bo;
        }

        /// <summary>
        /// The events go to their own rows, not into the timeline's JSON.
        /// </summary>
        public static void TimelineToDb(Timeline bo, DataModel.Timeline dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            var events = bo.Events;
            // Events are emptied only while the timeline is serialized and are put back straight
            // after. As a result Value carries no events and the caller's object ends unchanged.
            bo.Events = new();
            dm.Value = ToJson(bo);
            bo.Events = events;
            // Each save builds fresh event rows without ids, so they receive new TimelineEventIds
            // in list order, and the reader's sort by id reproduces that order.
            dm.Events = events.Select(x => new DataModel.TimelineEvent { Value = ToJson(x) }).ToList();
        }

        public static Effect Effect(DataModel.Effect dm)
        {
            var bo = FromJson<Effect>(dm.Value);
            bo.EffectId = dm.EffectId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            return bo;
        }

        public static void EffectToDb(Effect bo, DataModel.Effect dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            dm.Value = ToJson(bo);
        }

        public static Preset Preset(DataModel.Preset dm, bool includeContent)
        {
            var bo = FromJson<Preset>(dm.Value);
            bo.PresetId = dm.PresetId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            bo.IsAmbient = dm.IsAmbient;
            // With includeContent false, the parsed Entries are dropped to give callers a lighter
            // object. The JSON is still read in full.
            if (!includeContent) bo.Entries = null;
            return bo;
        }

        public static void PresetToDb(Preset bo, DataModel.Preset dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            dm.IsAmbient = bo.IsAmbient;
            dm.Value = ToJson(bo);
        }

        public static Zone Zone(DataModel.Zone dm)
        {
            var bo = FromJson<Zone>(dm.Value);
            bo.ZoneId = dm.ZoneId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            return bo;
        }

        public static void ZoneToDb(Zone bo, DataModel.Zone dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            dm.Value = ToJson(bo);
        }

        public static FixtureInstance FixtureInstance(DataModel.FixtureInstance dm)
        {
            var bo = FromJson<FixtureInstance>(dm.Value);
            bo.FixtureInstanceId = dm.FixtureInstanceId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            // Both foreign keys come from their columns, so moving an instance to another profile
            // or zone goes through the columns, not the JSON.
            bo.FixtureProfileId = dm.FixtureProfileId;
            bo.ZoneId = dm.ZoneId;
            return bo;
        }

        public static void FixtureInstanceToDb(FixtureInstance bo, DataModel.FixtureInstance dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            dm.FixtureProfileId = bo.FixtureProfileId;
            dm.ZoneId = bo.ZoneId;
            dm.Value = ToJson(bo);
        }

        public static FixtureProfile FixtureProfile(DataModel.FixtureProfile dm)
        {
            var bo = FromJson<FixtureProfile>(dm.Value);
            bo.FixtureProfileId = dm.FixtureProfileId;
            bo.Name = dm.Name;
            bo.ExternalId = dm.ExternalId;
            return bo;
        }

        public static void FixtureProfileToDb(FixtureProfile bo, DataModel.FixtureProfile dm)
        {
            dm.Name = bo.Name;
            dm.ExternalId = bo.ExternalId;
            dm.Value = ToJson(bo);
        }

        public static Output Output(DataModel.Output dm)
        {
            var bo = FromJson<Output>(dm.Value);
            bo.OutputId = dm.OutputId;
            bo.Code = dm.Code!;
            return bo;
        }

        public static void OutputToDb(Output bo, DataModel.Output dm)
        {
            dm.Code = bo.Code;
            dm.Value = ToJson(bo);
        }

        public static OutputEvent OutputEvent(DataModel.OutputEvent dm)
        {
            var bo = FromJson<OutputEvent>(dm.Value);
            bo.OutputEventId = dm.OutputEventId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            return bo;
        }

        public static void OutputEventToDb(OutputEvent bo, DataModel.OutputEvent dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            dm.Value = ToJson(bo);
        }

        public static InputTrigger InputTrigger(DataModel.InputTrigger dm)
        {
            var bo = FromJson<InputTrigger>(dm.Value);
            bo.InputTriggerId = dm.InputTriggerId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            // Action comes from the TriggerAction row. When that row was not loaded,
            // TriggerAction(null) gives a default action, even though the JSON holds a copy.
            bo.Action = TriggerAction(dm.TriggerAction);
            return bo;
        }

        public static void InputTriggerToDb(InputTrigger bo, DataModel.InputTrigger dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            // A loaded action row is updated in place. Otherwise a new one is created and assigned
            // here, so that EF Core inserts it and fills TriggerActionId.
            dm.TriggerAction = TriggerActionToDb(bo.Action, dm.TriggerAction);
            // ToJson(bo) includes Action too, so Value carries a second copy of it, which the
            // reader discards.
            dm.Value = ToJson(bo);
        }

        public static Schedule Schedule(DataModel.Schedule dm)
        {
            var bo = FromJson<Schedule>(dm.Value);
            bo.ScheduleId = dm.ScheduleId;
            bo.Code = dm.Code!;
            bo.Name = dm.Name;
            bo.Enabled = dm.Enabled;
            bo.Action = TriggerAction(dm.TriggerAction);
            return bo;
        }

        public static void ScheduleToDb(Schedule bo, DataModel.Schedule dm)
        {
            dm.Code = bo.Code;
            dm.Name = bo.Name;
            dm.Enabled = bo.Enabled;
            dm.TriggerAction = TriggerActionToDb(bo.Action, dm.TriggerAction);
            dm.Value = ToJson(bo);
        }

        /// <summary>
        /// Read-only mapping. Type and Source parse case-insensitively, with unknown strings
        /// falling back to zero, and Details is the raw Value text.
        /// </summary>
        public static Audit Audit(DataModel.Audit dm) => new()
        {
            AuditId = dm.AuditId,
            Created = dm.Created,
            Type = ParseEnum<AuditTypes>(dm.Type),
            Source = ParseEnum<AuditSources>(dm.Source),
            UserId = dm.UserId,
            ClientIP = dm.ClientIP,
            Details = dm.Value,
        };
    }
}

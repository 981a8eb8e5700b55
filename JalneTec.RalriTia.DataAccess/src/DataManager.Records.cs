/*
 * Implements DataManager's record storage on a set of generic helpers: GetRecord and ListRecords
 * read and transform rows, SaveRecord inserts or updates, DeleteRecord soft-deletes by stamping
 * Deleted, and DeleteSoftDeleted later removes stamped rows for good. Each entity section wires
 * those helpers to its DbSet, key and Transform functions, and writes the saved id back into the
 * object passed in. Every helper opens and disposes its own context, so separate calls share no
 * tracked entities.
 */
using System.Linq.Expressions;
using JalneTec.RalriTia.BusinessObject;
using ICodeRecord = JalneTec.RalriTia.DataModel.ICodeRecord;
using IRecord = JalneTec.RalriTia.DataModel.IRecord;
using MainDbContext = JalneTec.RalriTia.DataModel.MainDbContext;
using Microsoft.EntityFrameworkCore;

namespace JalneTec.RalriTia.DataAccess
{
    public partial class DataManager : IDataManager
    {
        // --- Shared record helpers ---

        private async Task<TBo?> GetRecord<T, TBo>(Func<MainDbContext, IQueryable<T>> query, Expression<Func<T, bool>> where, Func<T, TBo> transform) where T : class
        {
            using var db = GetDbContext();
            // SingleOrDefaultAsync throws if more than one row matches and gives null for none, in
            // which case default is returned without calling transform. The where clause alone
            // decides whether soft-deleted rows count: the by-id getters accept them, the by-code
            // ones add Deleted == null.
            var dbItem = await query(db).Where(where).SingleOrDefaultAsync();
            return dbItem == null ? default : transform(dbItem);
        }

        private async Task<IList<TBo>> ListRecords<T, TBo>(Func<MainDbContext, IQueryable<T>> query, Func<T, TBo> transform) where T : class, IRecord
        {
            using var db = GetDbContext();
            // The caller's query, with any filters and Includes, runs first; soft-deleted rows are
            // removed in SQL, and the transform runs in memory after ToListAsync.
            return (await query(db).Where(x => x.Deleted == null).ToListAsync()).Select(transform).ToList();
        }

        private static IQueryable<T> FilterRecords<T>(IQueryable<T> q, string? searchPattern, bool excludeOnlyAdminItems, Expression<Func<T, bool>> onlyAdmin) where T : class, ICodeRecord
        {
            // The onlyAdmin lambda is negated by building a new expression from its body and
            // parameters, so the filter stays translatable to SQL where calling it as a delegate
            // would not be; x => x.OnlyAdmin becomes x => !x.OnlyAdmin.
            if (excludeOnlyAdminItems) q = q.Where(Expression.Lambda<Func<T, bool>>(Expression.Not(onlyAdmin.Body), onlyAdmin.Parameters));
            // A non-empty pattern keeps rows whose name or code contains it; a null or empty
            // pattern skips the search.
            if (!string.IsNullOrEmpty(searchPattern)) q = q.Where(x => x.Name!.Contains(searchPattern) || x.Code!.Contains(searchPattern));
            return q;
        }

        /// <summary>
        /// The next free numeric code, counting soft-deleted rows so a code is never handed out twice.
        /// </summary>
        private async Task<string> GetNextCode<T>() where T : class, ICodeRecord
        {
            using var db = GetDbContext();
            var codes = await db.Set<T>().Select(x => x.Code).ToListAsync();
            // Codes that aren't integers count as 0, so codes 3, 7 and X give a maximum of 7 and a
            // result of 8, and an empty table gives 1.
            return (codes.Select(x => int.TryParse(x, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
        }

        private async Task<SaveData> SaveRecord<T>(int id, Func<MainDbContext, IQueryable<T>> query, Expression<Func<T, bool>> where, Action<MainDbContext, T> toDb, Func<T, int> key) where T : class, IRecord, new()
        {
            using var db = GetDbContext();
            T dbItem;
            // A nonzero id means update: the row must exist, since SingleAsync throws otherwise,
            // and it is found even when soft-deleted.
            if (id != 0)
            {
                dbItem = await query(db).Where(where).SingleAsync();
                // Only updates set LastModified, so a new row's SaveData has it null.
                dbItem.LastModified = DateTimeOffset.UtcNow;
            }
            else
            {
                // New rows record the creation time and the audit user set through SetAuditInfo,
                // which may be null.
                dbItem = new T { Created = DateTimeOffset.UtcNow, CreatedUserId = AuditUserId };
                db.Add(dbItem);
            }
            // toDb runs after the row is tracked, so it can also add or remove child rows through
            // db.
            toDb(db, dbItem);
            await db.SaveChangesAsync();
            // The key is read after SaveChangesAsync, once the database has assigned it; Code is
            // null for records that aren't ICodeRecord.
            return new SaveData { Id = key(dbItem), Code = (dbItem as ICodeRecord)?.Code, Created = dbItem.Created, LastModified = dbItem.LastModified };
        }

        private async Task DeleteRecord<T>(int id) where T : class, IRecord
        {
            using var db = GetDbContext();
            // FindAsync looks up by primary key only; a missing id throws, while a soft-deleted
            // one is still found.
            var item = await db.Set<T>().FindAsync(id) ?? throw new InvalidOperationException($"{typeof(T).Name} {id} not found");
            // A second delete keeps the first timestamp and so changes nothing.
            if (item.Deleted == null) item.Deleted = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// deleteBefore is converted implicitly to DateTimeOffset for the comparison: a UTC
        /// DateTime means that instant, and any other kind takes the machine's local offset.
        /// </summary>
        private async Task<int> PurgeDeleted<T>(MainDbContext db, DateTime deleteBefore) where T : class, IRecord
        {
            // Deleted is a DateTimeOffset, which SQLite can't compare, so the cut-off is applied in memory
            var rows = (await db.Set<T>().Where(x => x.Deleted != null).ToListAsync()).Where(x => x.Deleted < deleteBefore).ToList();
            // Rows are only staged for removal; the caller's SaveChanges commits them.
            db.RemoveRange(rows);
            return rows.Count;
        }

        public async Task<int> DeleteSoftDeleted(DateTime deleteBefore)
        {
            using var db = GetDbContext();
            // The purges are awaited one after another on this one context, and the count is the
            // total of rows staged across all these tables.
            int count = await PurgeDeleted<DataModel.User>(db, deleteBefore) + await PurgeDeleted<DataModel.Role>(db, deleteBefore)
                + await PurgeDeleted<DataModel.Api>(db, deleteBefore) + await PurgeDeleted<DataModel.Cue>(db, deleteBefore)
                + await PurgeDeleted<DataModel.CueFadeMask>(db, deleteBefore) + await PurgeDeleted<DataModel.Sound>(db, deleteBefore)
                + await PurgeDeleted<DataModel.Timeline>(db, deleteBefore) + await PurgeDeleted<DataModel.Effect>(db, deleteBefore)
                + await PurgeDeleted<DataModel.Preset>(db, deleteBefore) + await PurgeDeleted<DataModel.FixtureInstance>(db, deleteBefore)
                + await PurgeDeleted<DataModel.Zone>(db, deleteBefore) + await PurgeDeleted<DataModel.FixtureProfile>(db, deleteBefore)
                + await PurgeDeleted<DataModel.Output>(db, deleteBefore) + await PurgeDeleted<DataModel.InputTrigger>(db, deleteBefore)
                + await PurgeDeleted<DataModel.OutputEvent>(db, deleteBefore) + await PurgeDeleted<DataModel.Schedule>(db, deleteBefore)
                + await PurgeDeleted<DataModel.ControlSurface>(db, deleteBefore) + await PurgeDeleted<DataModel.OscClient>(db, deleteBefore)
                + await PurgeDeleted<DataModel.MonitoredDevice>(db, deleteBefore) + await PurgeDeleted<DataModel.MonitoredAttribute>(db, deleteBefore)
                + await PurgeDeleted<DataModel.InputMapping>(db, deleteBefore) + await PurgeDeleted<DataModel.Satellite>(db, deleteBefore);
            // One SaveChanges commits every staged removal together, so if it fails none of them
            // is applied.
            await db.SaveChangesAsync();
            return count;
        }

        // --- Cues ---

        public Task<Cue?> GetCue(int cueId) => GetRecord(db => db.Cue, x => x.CueId == cueId, Transform.Cue);
        /// <summary>
        /// Code lookups see live cues only, so a soft-deleted cue can't be fetched by its code,
        /// though GetNextCode still counts that code.
        /// </summary>
        public Task<Cue?> GetCueByCode(string code) => GetRecord(db => db.Cue, x => x.Code == code && x.Deleted == null, Transform.Cue);
        /// <summary>
        /// Lists live cues, optionally without admin-only ones and narrowed by a name or code
        /// search.
        /// </summary>
        public Task<IList<Cue>> ListCues(string? searchPattern, bool excludeOnlyAdminItems) => ListRecords(db => FilterRecords(db.Cue, searchPattern, excludeOnlyAdminItems, x => x.OnlyAdmin), Transform.Cue);
        public Task<string> GetNextCueCode() => GetNextCode<DataModel.Cue>();
        /// <summary>
        /// Soft-deletes only; the cue can still be read by id.
        /// </summary>
        public Task DeleteCue(int cueId) => DeleteRecord<DataModel.Cue>(cueId);

        public async Task<SaveData> SaveCue(Cue value)
        {
            // The new or kept id is written back into value, so a second save of the same object
            // updates rather than inserts.
            var result = await SaveRecord(value.CueId, db => db.Cue, x => x.CueId == value.CueId, (db, dm) => Transform.CueToDb(value, dm), x => x.CueId);
            value.CueId = result.Id;
            return result;
        }

        public async Task<SaveData> CloneCue(int sourceId)
        {
            var value = await GetCue(sourceId) ?? throw new InvalidOperationException($"Cue {sourceId} not found");
            // Id 0 and a fresh code make the save insert a separate copy.
            value.CueId = 0;
            value.Code = await GetNextCueCode();
            return await SaveCue(value);
        }

        public Task<CueFadeMask?> GetCueFadeMask(int cueFadeMaskId) => GetRecord(db => db.CueFadeMask, x => x.CueFadeMaskId == cueFadeMaskId, Transform.CueFadeMask);
        public Task<IList<CueFadeMask>> ListCueFadeMasks() => ListRecords(db => db.CueFadeMask, Transform.CueFadeMask);
        public Task DeleteCueFadeMask(int cueFadeMaskId) => DeleteRecord<DataModel.CueFadeMask>(cueFadeMaskId);

        public async Task<SaveData> SaveCueFadeMask(CueFadeMask value)
        {
            var result = await SaveRecord(value.CueFadeMaskId, db => db.CueFadeMask, x => x.CueFadeMaskId == value.CueFadeMaskId, (db, dm) => Transform.CueFadeMaskToDb(value, dm), x => x.CueFadeMaskId);
            value.CueFadeMaskId = result.Id;
            return result;
        }

        public async Task<SaveData> CloneCueFadeMask(int sourceId)
        {
            var value = await GetCueFadeMask(sourceId) ?? throw new InvalidOperationException($"Cue fade mask {sourceId} not found");
            // Fade masks are copied without a new code; only the id is cleared.
            value.CueFadeMaskId = 0;
            return await SaveCueFadeMask(value);
        }

        // --- Sounds ---

        public Task<Sound?> GetSound(int soundId) => GetRecord(db => db.Sound, x => x.SoundId == soundId, Transform.Sound);
        public Task<Sound?> GetSoundByCode(string code) => GetRecord(db => db.Sound, x => x.Code == code && x.Deleted == null, Transform.Sound);
        public Task<IList<Sound>> ListSounds(string? searchPattern, bool excludeOnlyAdminItems) => ListRecords(db => FilterRecords(db.Sound, searchPattern, excludeOnlyAdminItems, x => x.OnlyAdmin), Transform.Sound);
        public Task<string> GetNextSoundCode() => GetNextCode<DataModel.Sound>();
        public Task DeleteSound(int soundId) => DeleteRecord<DataModel.Sound>(soundId);
        /// <summary>
        /// True when any live preset is marked as a favourite.
        /// </summary>
        public async Task<bool> HasAnyFavorites() { using var db = GetDbContext(); return await db.Preset.Where(x => x.Deleted == null && x.Favorite).AnyAsync(); }

        public async Task<SaveData> SaveSound(Sound value)
        {
            var result = await SaveRecord(value.SoundId, db => db.Sound, x => x.SoundId == value.SoundId, (db, dm) => Transform.SoundToDb(value, dm), x => x.SoundId);
            value.SoundId = result.Id;
            return result;
        }

        public async Task<SaveData> CloneSound(int sourceId)
        {
            var value = await GetSound(sourceId) ?? throw new InvalidOperationException($"Sound {sourceId} not found");
            value.SoundId = 0;
            value.Code = await GetNextSoundCode();
            return await SaveSound(value);
        }

        /// <summary>
        /// The live cues that play this sound along with them.
        /// </summary>
        public async Task<IList<SoundLink>> GetSoundUsage(int soundId)
        {
            using var db = GetDbContext();
            var cues = await db.Cue.Where(x => x.SoundId == soundId && x.Deleted == null).ToListAsync();
            // Each matching cue is turned into a SoundLink in memory after the query.
            return cues.Select(x => Transform.SoundLink(x)).ToList();
        }

        // --- Timelines ---

        private static IQueryable<DataModel.Timeline> TimelineQuery(MainDbContext db) => db.Timeline.Include(x => x.Events);

        /// <summary>
        /// All timeline reads and the save go through TimelineQuery, which loads Events with the
        /// timeline so the transform and the save see them.
        /// </summary>
        public Task<Timeline?> GetTimeline(int timelineId) => GetRecord(TimelineQuery, x => x.TimelineId == timelineId, Transform.Timeline);
        public Task<Timeline?> GetTimelineByCode(string code) => GetRecord(TimelineQuery, x => x.Code == code && x.Deleted == null, Transform.Timeline);
        /// <summary>
        /// Timeline lists load the events of every row, as the search and admin filter sit on top
        /// of TimelineQuery.
        /// </summary>
        public Task<IList<Timeline>> ListTimelines(string? searchPattern, bool excludeOnlyAdminItems) => ListRecords(db => FilterRecords(TimelineQuery(db), searchPattern, excludeOnlyAdminItems, x => x.OnlyAdmin), Transform.Timeline);
        public Task<string> GetNextTimelineCode() => GetNextCode<DataModel.Timeline>();
        public Task DeleteTimeline(int timelineId) => DeleteRecord<DataModel.Timeline>(timelineId);

        public async Task<SaveData> SaveTimeline(Timeline value)
        {
            // Removing the loaded events before TimelineToDb leaves no old rows behind when it
            // adds the new set; this relies on TimelineQuery having loaded them.
            var result = await SaveRecord(value.TimelineId, TimelineQuery, x => x.TimelineId == value.TimelineId, (db, dm) =>
            {
                // The events are rewritten on every save
                db.TimelineEvent.RemoveRange(dm.Events);
                Transform.TimelineToDb(value, dm);
            }, x => x.TimelineId);
            value.TimelineId = result.Id;
            return result;
        }

        public async Task<SaveData> CloneTimeline(int sourceId)
        {
            var value = await GetTimeline(sourceId) ?? throw new InvalidOperationException($"Timeline {sourceId} not found");
            value.TimelineId = 0;
            value.Code = await GetNextTimelineCode();
            return await SaveTimeline(value);
        }

        // --- Effects ---

        public Task<Effect?> GetEffect(int effectId) => GetRecord(db => db.Effect, x => x.EffectId == effectId, Transform.Effect);
        public Task<Effect?> GetEffectByCode(string code) => GetRecord(db => db.Effect, x => x.Code == code && x.Deleted == null, Transform.Effect);
        /// <summary>
        /// Lists all live effects, with no search or admin filter.
        /// </summary>
        public Task<IList<Effect>> ListEffects() => ListRecords(db => db.Effect, Transform.Effect);
        public Task<string> GetNextEffectCode() => GetNextCode<DataModel.Effect>();
        public Task DeleteEffect(int effectId) => DeleteRecord<DataModel.Effect>(effectId);

        public async Task<SaveData> SaveEffect(Effect value)
        {
            var result = await SaveRecord(value.EffectId, db => db.Effect, x => x.EffectId == value.EffectId, (db, dm) => Transform.EffectToDb(value, dm), x => x.EffectId);
            value.EffectId = result.Id;
            return result;
        }

        // --- Presets ---

        public Task<Preset?> GetPreset(int presetId) => GetRecord(db => db.Preset, x => x.PresetId == presetId, x => Transform.Preset(x, true));
        public Task<Preset?> GetPresetByCode(string code) => GetRecord(db => db.Preset, x => x.Code == code && x.Deleted == null, x => Transform.Preset(x, true));
        /// <summary>
        /// Single presets are always transformed with their content; lists include it only when
        /// includeContent is set.
        /// </summary>
        public Task<IList<Preset>> ListPresets(string? searchPattern, bool includeContent, bool excludeOnlyAdminItems) => ListRecords(db => FilterRecords(db.Preset, searchPattern, excludeOnlyAdminItems, x => x.OnlyAdmin), x => Transform.Preset(x, includeContent));
        public Task<string> GetNextPresetCode() => GetNextCode<DataModel.Preset>();
        public Task DeletePreset(int presetId) => DeleteRecord<DataModel.Preset>(presetId);

        public async Task<SaveData> SavePreset(Preset value)
        {
            var result = await SaveRecord(value.PresetId, db => db.Preset, x => x.PresetId == value.PresetId, (db, dm) => Transform.PresetToDb(value, dm), x => x.PresetId);
            value.PresetId = result.Id;
            return result;
        }

        public async Task<SaveData> ClonePreset(int sourceId)
        {
            var value = await GetPreset(sourceId) ?? throw new InvalidOperationException($"Preset {sourceId} not found");
            value.PresetId = 0;
            value.Code = await GetNextPresetCode();
            return await SavePreset(value);
        }

        // --- Zones ---

        public Task<Zone?> GetZone(int zoneId) => GetRecord(db => db.Zone, x => x.ZoneId == zoneId, Transform.Zone);
        public Task<IList<Zone>> ListZones() => ListRecords(db => db.Zone, Transform.Zone);
        public Task<string> GetNextZoneCode() => GetNextCode<DataModel.Zone>();

        public async Task<SaveData> SaveZone(Zone value)
        {
            var result = await SaveRecord(value.ZoneId, db => db.Zone, x => x.ZoneId == value.ZoneId, (db, dm) => Transform.ZoneToDb(value, dm), x => x.ZoneId);
            value.ZoneId = result.Id;
            return result;
        }

        public async Task DeleteZone(int zoneId)
        {
            // The zone is cleared from its fixtures by a direct ExecuteUpdateAsync that commits at
            // once, soft-deleted fixtures included, before the zone itself is soft-deleted in a
            // separate context.
            using var db = GetDbContext();
            // Fixtures in the zone stay, without a zone
            await db.FixtureInstance.Where(x => x.ZoneId == zoneId).ExecuteUpdateAsync(s => s.SetProperty(x => x.ZoneId, (int?)null));
            // If the zone id doesn't exist, DeleteRecord throws here, after the fixture update has
            // already been applied.
            await DeleteRecord<DataModel.Zone>(zoneId);
        }

        // --- Outputs ---

        public Task<Output?> GetOutput(int outputId) => GetRecord(db => db.Output, x => x.OutputId == outputId, Transform.Output);
        public Task<Output?> GetOutputByCode(string code) => GetRecord(db => db.Output, x => x.Code == code && x.Deleted == null, Transform.Output);
        public Task<IList<Output>> ListOutputs() => ListRecords(db => db.Output, Transform.Output);
        public Task<string> GetNextOutputCode() => GetNextCode<DataModel.Output>();
        public Task DeleteOutput(int outputId) => DeleteRecord<DataModel.Output>(outputId);

        public async Task<SaveData> SaveOutput(Output value)
        {
            var result = await SaveRecord(value.OutputId, db => db.Output, x => x.OutputId == value.OutputId, (db, dm) => Transform.OutputToDb(value, dm), x => x.OutputId);
            value.OutputId = result.Id;
            return result;
        }

        // --- Input triggers ---

        private static IQueryable<DataModel.InputTrigger> InputTriggerQuery(MainDbContext db) => db.InputTrigger.Include(x => x.TriggerAction);

        /// <summary>
        /// Trigger reads and saves load the linked TriggerAction through InputTriggerQuery, so the
        /// transforms can use it.
        /// </summary>
        public Task<InputTrigger?> GetInputTrigger(int inputTriggerId) => GetRecord(InputTriggerQuery, x => x.InputTriggerId == inputTriggerId, Transform.InputTrigger);
        public Task<IList<InputTrigger>> ListInputTriggers() => ListRecords(InputTriggerQuery, Transform.InputTrigger);
        public Task<string> GetNextInputTriggerCode() => GetNextCode<DataModel.InputTrigger>();
        public Task DeleteInputTrigger(int inputTriggerId) => DeleteRecord<DataModel.InputTrigger>(inputTriggerId);
        /// <summary>
        /// True when at least one live input trigger exists.
        /// </summary>
        public async Task<bool> HasAnyInputTriggers() { using var db = GetDbContext(); return await db.InputTrigger.Where(x => x.Deleted == null).AnyAsync(); }

        public async Task<SaveData> SaveInputTrigger(InputTrigger value)
        {
            var result = await SaveRecord(value.InputTriggerId, InputTriggerQuery, x => x.InputTriggerId == value.InputTriggerId,
                (db, dm) => Transform.InputTriggerToDb(value, dm), x => x.InputTriggerId);
            value.InputTriggerId = result.Id;
            return result;
        }

        // --- Output events ---

        public Task<OutputEvent?> GetOutputEvent(int outputEventId) => GetRecord(db => db.OutputEvent, x => x.OutputEventId == outputEventId, Transform.OutputEvent);
        public Task<OutputEvent?> GetOutputEventByCode(string code) => GetRecord(db => db.OutputEvent, x => x.Code == code && x.Deleted == null, Transform.OutputEvent);
        public Task<IList<OutputEvent>> ListOutputEvents() => ListRecords(db => db.OutputEvent, Transform.OutputEvent);
        public Task<string> GetNextOutputEventCode() => GetNextCode<DataModel.OutputEvent>();
        public Task DeleteOutputEvent(int outputEventId) => DeleteRecord<DataModel.OutputEvent>(outputEventId);
        public async Task<bool> HasAnyOutputEvents() { using var db = GetDbContext(); return await db.OutputEvent.Where(x => x.Deleted == null).AnyAsync(); }

        public async Task<SaveData> SaveOutputEvent(OutputEvent value)
        {
            var result = await SaveRecord(value.OutputEventId, db => db.OutputEvent, x => x.OutputEventId == value.OutputEventId, (db, dm) => Transform.OutputEventToDb(value, dm), x => x.OutputEventId);
            value.OutputEventId = result.Id;
            return result;
        }

        // --- Schedules ---

        private static IQueryable<DataModel.Schedule> ScheduleQuery(MainDbContext db) => db.Schedule.Include(x => x.TriggerAction);

        /// <summary>
        /// Schedules also load their TriggerAction, for reads and saves alike.
        /// </summary>
        public Task<Schedule?> GetSchedule(int scheduleId) => GetRecord(ScheduleQuery, x => x.ScheduleId == scheduleId, Transform.Schedule);
        public Task<Schedule?> GetScheduleByCode(string code) => GetRecord(ScheduleQuery, x => x.Code == code && x.Deleted == null, Transform.Schedule);
        public Task<IList<Schedule>> ListSchedules() => ListRecords(ScheduleQuery, Transform.Schedule);
        public Task<string> GetNextScheduleCode() => GetNextCode<DataModel.Schedule>();
        public Task DeleteSchedule(int scheduleId) => DeleteRecord<DataModel.Schedule>(scheduleId);

        public async Task<SaveData> SaveSchedule(Schedule value)
        {
            var result = await SaveRecord(value.ScheduleId, ScheduleQuery, x => x.ScheduleId == value.ScheduleId, (db, dm) => Transform.ScheduleToDb(value, dm), x => x.ScheduleId);
            value.ScheduleId = result.Id;
            return result;
        }

        public async Task<SaveData> CloneSchedule(int sourceId)
        {
            var value = await GetSchedule(sourceId) ?? throw new InvalidOperationException($"Schedule {sourceId} not found");
            value.ScheduleId = 0;
            value.Code = await GetNextScheduleCode();
            return await SaveSchedule(value);
        }

        // --- Control surfaces ---

        public async Task<SaveData> SaveControlSurface(ControlSurface value)
        {
            // Banks are loaded with the surface so the update can match and remove them; only the
            // name, OSC client and banks are written.
            var result = await SaveRecord(value.ControlSurfaceId, db => db.ControlSurface.Include(x => x.Banks), x => x.ControlSurfaceId == value.ControlSurfaceId, (db, dm) =>
            {
                dm.Name = value.Name;
                dm.OscClientId = value.OscClientId;
                // Banks are matched by id and take their order from the list; banks left out are removed
                db.ControlSurfaceBank.RemoveRange(dm.Banks.Where(x => !value.Banks.Any(b => b.ControlSurfaceBankId == x.ControlSurfaceBankId)));
                for (int i = 0; i < value.Banks.Count; i++)
                {
                    var bank = value.Banks[i];
                    // A bank whose id is 0 is always treated as new, and so is one whose id is not
                    // among the loaded banks.
                    var dbBank = dm.Banks.FirstOrDefault(x => bank.ControlSurfaceBankId != 0 && x.ControlSurfaceBankId == bank.ControlSurfaceBankId);
                    if (dbBank == null) dm.Banks.Add(dbBank = new DataModel.ControlSurfaceBank());
                    // Position in the list becomes BankIndex: banks sent as id 5, a new one and id
                    // 2 get indexes 0, 1 and 2, while a stored bank 3 missing from the list was
                    // removed above.
                    dbBank.BankIndex = i;
                    dbBank.Name = bank.Name;
                    // The active and inactive colours map to the stored On and Off colours.
                    dbBank.DefaultIndicatorColorOn = bank.DefaultIndicatorColorActive;
                    dbBank.DefaultIndicatorColorOff = bank.DefaultIndicatorColorInactive;
                }
            }, x => x.ControlSurfaceId);
            value.ControlSurfaceId = result.Id;
            return result;
        }

        // --- Input mappings ---

        public Task<BusinessObject.InputMapping?> GetInputMapping(int inputMappingId) => GetRecord(db => db.InputMapping, x => x.InputMappingId == inputMappingId, Transform.InputMapping);
        /// <summary>
        /// Mapping reads follow the shared pattern: by id whether deleted or not, and a list of
        /// live rows.
        /// </summary>
        public Task<IList<BusinessObject.InputMapping>> ListInputMappings() => ListRecords(db => db.InputMapping, Transform.InputMapping);
    }
}

/*
 * Stores and queries fixture instances and fixture profiles through the shared record helpers, and
 * derives each fixture's function ids from its profile's personality. Profiles can be moved as
 * JSON: export writes indented JSON, and import matches on ExternalId so that it updates a live
 * profile instead of adding a second one. A profile that a live fixture still uses can't be
 * deleted.
 */
using JalneTec.RalriTia.BusinessObject;
using ICodeRecord = JalneTec.RalriTia.DataModel.ICodeRecord;
using IRecord = JalneTec.RalriTia.DataModel.IRecord;
using MainDbContext = JalneTec.RalriTia.DataModel.MainDbContext;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.DataAccess
{
    public partial class DataManager : IDataManager
    {
        // --- Fixture instances ---

        public Task<FixtureInstance?> GetFixtureInstance(int fixtureInstanceId) => GetRecord(db => db.FixtureInstance, x => x.FixtureInstanceId == fixtureInstanceId, Transform.FixtureInstance);
        /// <summary>
        /// Lists live fixtures only; the lookup by id does not filter out soft-deleted rows.
        /// </summary>
        public Task<IList<FixtureInstance>> ListFixtureInstances() => ListRecords(db => db.FixtureInstance, Transform.FixtureInstance);
        /// <summary>
        /// EF Core compares the nullable ZoneId with C# null semantics, so a null zoneId lists the
        /// fixtures that have no zone.
        /// </summary>
        public Task<IList<FixtureInstance>> ListFixtureInstancesInZone(int? zoneId) => ListRecords(db => db.FixtureInstance.Where(x => x.ZoneId == zoneId), Transform.FixtureInstance);
        public Task<string> GetNextFixtureInstanceCode() => GetNextCode<DataModel.FixtureInstance>();
        public Task DeleteFixtureInstance(int fixtureInstanceId) => DeleteRecord<DataModel.FixtureInstance>(fixtureInstanceId);

        public async Task<SaveData> SaveFixtureInstance(FixtureInstance value)
        {
            // An id of 0 inserts; any other id must exist or SaveRecord throws. The new or kept id
            // is written back into value.
            var result = await SaveRecord(value.FixtureInstanceId, db => db.FixtureInstance, x => x.FixtureInstanceId == value.FixtureInstanceId, (db, dm) => Transform.FixtureInstanceToDb(value, dm), x => x.FixtureInstanceId);
            value.FixtureInstanceId = result.Id;
            return result;
        }

        public async Task<SaveData> CloneFixture(int sourceId)
        {
            var value = await GetFixtureInstance(sourceId) ?? throw new InvalidOperationException($"Fixture {sourceId} not found");
            // Zeroing the id makes SaveFixtureInstance insert a new row rather than overwrite the
            // source.
            value.FixtureInstanceId = 0;
            value.Code = await GetNextFixtureInstanceCode();
            var result = await SaveFixtureInstance(value);
            // Returned so the caller sees the code given to the copy.
            result.Code = value.Code;
            return result;
        }

        /// <summary>
        /// The functions of the fixture's personality; hidden ones only when asked for.
        /// </summary>
        private static IEnumerable<string> FixtureFunctions(DataModel.FixtureInstance dm, bool includeHidden)
        {
            var instance = Transform.FixtureInstance(dm);
            // The personality is looked up by the instance's PersonalityName on the transformed
            // profile; a missing profile or name yields no functions.
            var personality = dm.FixtureProfile == null ? null : Transform.FixtureProfile(dm.FixtureProfile).GetPersonality(instance.PersonalityName!);
            if (personality == null) return [];
            // Single function ids come first, then multi function ids; the personality builds both
            // lists on first use.
            var functions = personality.GetSingleFunctions().Select(x => x.Id).Concat(personality.GetMultiFunctions().Select(x => x.Id));
            // Except also drops duplicates, so only the unfiltered branch can repeat an id;
            // callers collapse both into a HashSet.
            return includeHidden ? functions : functions.Except(instance.HiddenFunctions);
        }

        public async Task<HashSet<string>> GetFixtureFunctions(int fixtureInstanceId)
        {
            using var db = GetDbContext();
            // SingleAsync throws when no fixture has that id; soft-deleted fixtures are not
            // excluded.
            var dbItem = await db.FixtureInstance.Include(x => x.FixtureProfile).Where(x => x.FixtureInstanceId == fixtureInstanceId).SingleAsync();
            return FixtureFunctions(dbItem, false).ToHashSet();
        }

        public async Task<HashSet<string>> GetAllFixtureFunctions(bool includeDisabled)
        {
            using var db = GetDbContext();
            // Only live fixtures count, and includeDisabled is passed on as the include-hidden
            // switch.
            var dbItems = await db.FixtureInstance.Include(x => x.FixtureProfile).Where(x => x.Deleted == null).ToListAsync();
            return dbItems.SelectMany(x => FixtureFunctions(x, includeDisabled)).ToHashSet();
        }

        // FixtureInstance holds one address only, so there is nothing to split or combine yet
        public Task<int[]> SplitFixture(int sourceId) => throw new NotSupportedException("A fixture instance holds no multi-instance data");
        public Task<int> CombineFixtures(int[] sourceIds) => throw new NotSupportedException("A fixture instance holds no multi-instance data");

        // --- Fixture profiles ---

        public Task<FixtureProfile?> GetFixtureProfile(int fixtureProfileId) => GetRecord(db => db.FixtureProfile, x => x.FixtureProfileId == fixtureProfileId, Transform.FixtureProfile);
        public Task<IList<FixtureProfile>> ListFixtureProfiles() => ListRecords(db => db.FixtureProfile, Transform.FixtureProfile);

        public async Task<int?> GetFixtureProfileIdFromExternalId(string externalId)
        {
            using var db = GetDbContext();
            // The first live profile with that ExternalId, or null; the int? cast lets
            // FirstOrDefault return null instead of 0.
            return await db.FixtureProfile.Where(x => x.ExternalId == externalId && x.Deleted == null).Select(x => (int?)x.FixtureProfileId).FirstOrDefaultAsync();
        }

        public async Task<SaveData> SaveFixtureProfile(FixtureProfile value)
        {
            var result = await SaveRecord(value.FixtureProfileId, db => db.FixtureProfile, x => x.FixtureProfileId == value.FixtureProfileId, (db, dm) => Transform.FixtureProfileToDb(value, dm), x => x.FixtureProfileId);
            value.FixtureProfileId = result.Id;
            return result;
        }

        /// <summary>
        /// Takes a profile as exported by ExportFixtureProfile; one with a known ExternalId replaces the stored one.
        /// </summary>
        public async Task<SaveData> ImportFixtureProfile(string content)
        {
            var value = JsonConvert.DeserializeObject<FixtureProfile>(content) ?? throw new ArgumentException("No fixture profile", nameof(content));
            // A known ExternalId yields that profile's id, so SaveRecord updates it; otherwise id
            // 0 makes a new row. Any id carried in the JSON is overwritten either way.
            value.FixtureProfileId = (value.ExternalId == null ? null : await GetFixtureProfileIdFromExternalId(value.ExternalId)) ?? 0;
            return await SaveFixtureProfile(value);
        }

        public async Task<string> ExportFixtureProfile(int fixtureProfileId)
        {
            var value = await GetFixtureProfile(fixtureProfileId) ?? throw new InvalidOperationException($"Fixture profile {fixtureProfileId} not found");
            // The export carries the profile's own id, which import ignores as described above.
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        public async Task DeleteFixtureProfile(int fixtureProfileId)
        {
            // This check's context is disposed before DeleteRecord opens its own; soft-deleted
            // fixtures don't block the delete.
            using (var db = GetDbContext())
            {
                if (await db.FixtureInstance.AnyAsync(x => x.FixtureProfileId == fixtureProfileId && x.Deleted == null))
                    throw new InvalidOperationException("Cannot delete fixture profile while fixtures use it");
            }
            await DeleteRecord<DataModel.FixtureProfile>(fixtureProfileId);
        }
    }
}

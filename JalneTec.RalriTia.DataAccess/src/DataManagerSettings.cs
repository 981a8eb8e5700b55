/*
 * Persists settings-style records through short-lived EF Core contexts: input mappings are
 * upserted and soft-deleted, plugin settings are stored as append-only versions where the newest
 * row wins, and custom menu items are kept as one row per item. Each public method opens its own
 * context from GetDbContext and disposes it on return, so no tracked entities carry over between
 * calls. Custom menu reads and saves first run private migration helpers that rewrite older
 * storage shapes in the database. SHA-256 content hashes of each value are filled in lazily and
 * later compared by SetGenericValueSettingBackup to record which content was backed up. The
 * remaining methods count or test for rows whose Deleted is null.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.DataModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace JalneTec.RalriTia.DataAccess
{
    public partial class DataManager : IDataManager
    {
        /// <summary>
        /// A nonzero id loads the existing row, and SingleAsync throws if no row matches; an id of
        /// 0 inserts a new row stamped with Created. Transform then copies the business fields onto
        /// whichever entity was chosen.
        /// </summary>
        public async Task<SaveData> SaveInputMapping(BusinessObject.InputMapping value)
        {
            using MainDbContext db = this.GetDbContext();
            Debug.Assert(db != null);

            DataModel.InputMapping? dbItem;
            if (value.InputMappingId != 0)
            {
                dbItem = await db.InputMapping.Where(x => x.InputMappingId == value.InputMappingId).SingleAsync();
            }
            else
            {
                dbItem = new DataModel.InputMapping() { Created = DateTimeOffset.UtcNow };
                db.InputMapping.Add(dbItem);
            }
            Transform.InputMappingToDb(value, dbItem);

            await db.SaveChangesAsync();

            // The generated key is written back into the caller's object, so saving the same
            // object again updates that row instead of inserting a second one.
            value.InputMappingId = dbItem.InputMappingId;

            return new SaveData(dbItem.InputMappingId, dbItem.Created, null);
        }

        public async Task DeleteInputMapping(int inputMappingId)
        {
            using MainDbContext db = this.GetDbContext();
            Debug.Assert(db != null);

            DataModel.InputMapping dbItem = await db.InputMapping.Where(x => x.InputMappingId == inputMappingId).SingleAsync();
            // Only the first deletion is stamped, so repeating the call keeps the original
            // timestamp and leaves SaveChangesAsync with nothing to write.
            if (dbItem.Deleted == null)
            {
                dbItem.Deleted = DateTime.UtcNow;
            }

            await db.SaveChangesAsync();
        }

        public async Task<GenericValueSetting?> GetPluginSetting(string pluginName)
        {
            using MainDbContext db = this.GetDbContext();
            Debug.Assert(db != null);

            // SavePluginSetting appends a new row on every save, so the highest PluginSettingId is
            // the current version; returns null when the plugin has no rows.
            PluginSetting? dbItem = await db.PluginSetting.Where(x => x.PluginName == pluginName).OrderByDescending(x => x.PluginSettingId).FirstOrDefaultAsync();
            if (dbItem == null)
            {
                return null;
            }

            GenericValueSetting result = new(dbItem.PluginSettingId, dbItem.Value, dbItem.ContentHash);
            // Rows saved without a hash are backfilled here, with a null value hashed as an empty
            // string. The hash is set on both the result and the tracked row, so it is persisted
            // and later reads skip this step.
            if (result.MissingContentHash)
            {
                result.ContentHash = dbItem.ContentHash = FileUtility.CalculateSHA256FromString(dbItem.Value ?? string.Empty);
                await db.SaveChangesAsync();
            }
            return result;
        }

        /// <summary>
        /// Always inserts; earlier rows for the same plugin stay in the table as history.
        /// </summary>
        public async Task<SaveData> SavePluginSetting(string pluginName, string value)
        {
            using MainDbContext db = this.GetDbContext();
            Debug.Assert(db != null);

            PluginSetting dbItem = new()
            {
                PluginName = pluginName,
                Value = value,
                Created = DateTimeOffset.UtcNow,
                ContentHash = FileUtility.CalculateSHA256FromString(value ?? string.Empty)
            };
            db.PluginSetting.Add(dbItem);

            await db.SaveChangesAsync();

            return new SaveData(dbItem.PluginSettingId, dbItem.Created, null);
        }

        public async Task<IList<CustomMenuSettingData>> ListCustomMenuSettings()
        {
            using MainDbContext db = this.GetDbContext();
            Debug.Assert(db != null);

            // Splitting must run first because the collapse step returns early while any
            // JSON-array row remains. If the array fails to parse, that row stays and no collapse
            // happens.
            await this.SplitLegacyCustomMenuRows(db);
            await this.CollapseLegacyCustomMenuAppendHistory(db);

            var dbItems = await db.CustomMenuSetting.OrderBy(x => x.CustomMenuSettingId).ToListAsync();

            bool updated = false;
            var result = new List<CustomMenuSettingData>();
            foreach (var dbItem in dbItems)
            {
                // Missing hashes are backfilled in memory, and the updated flag defers persisting
                // them to a single SaveChangesAsync after the loop.
                if (dbItem.ContentHash == null)
                {
                    dbItem.ContentHash = FileUtility.CalculateSHA256FromString(dbItem.Value ?? string.Empty);
                    updated = true;
                }

                result.Add(new CustomMenuSettingData()
                {
                    Id = dbItem.CustomMenuSettingId,
                    Value = dbItem.Value,
                    Enabled = dbItem.Enabled,
                    OnlyAdmin = dbItem.OnlyAdmin,
                    ContentHash = dbItem.ContentHash,
                    Created = dbItem.Created,
                    LastModified = dbItem.LastModified,
                    CreatedUserId = dbItem.CreatedUserId
                });
            }
            if (updated)
            {
                await db.SaveChangesAsync();
            }

            return result;
        }

        public async Task<IList<SaveData>> SaveCustomMenuSettings(IList<CustomMenuSettingData> values)
        {
            // A null list is treated as empty, which matches no rows and so deletes every stored
            // menu item.
            values ??= [];

            using MainDbContext db = this.GetDbContext();
            Debug.Assert(db != null);

            // Make sure any legacy JSON-encoded rows are split into one row per menu item before we
            // start the load/diff/upsert below. Otherwise the diff would see the legacy parent row as
            // a single group and not match any incoming menu item, deleting it and leaving the
            // freshly-saved per-item rows orphaned with the same Created timestamp.
            await this.SplitLegacyCustomMenuRows(db);

            // Every row is loaded so the diff below can match incoming Ids and find rows to
            // delete.
            var dbItems = await db.CustomMenuSetting.ToListAsync();
            var byId = dbItems.ToDictionary(x => x.CustomMenuSettingId);
            var seenIds = new HashSet<int>();
            // One timestamp is shared by all rows created or modified in this call.
            var now = DateTimeOffset.UtcNow;

            var ordered = new List<CustomMenuSetting>();
            foreach (var item in values)
            {
                var newValue = item.Value;
                var newHash = FileUtility.CalculateSHA256FromString(newValue ?? string.Empty);

                // An Id of 0, or one with no stored row, becomes an insert with a new key. If the
                // same Id appears twice, both entries update the one entity, the later values win,
                // and it is returned twice.
                if (item.Id != 0 && byId.TryGetValue(item.Id, out var existing))
                {
                    seenIds.Add(existing.CustomMenuSettingId);
                    // Skip the LastModified bump when nothing about this item actually changed.
                    if (existing.Value != newValue || existing.Enabled != item.Enabled || existing.OnlyAdmin != item.OnlyAdmin)
                    {
                        existing.Value = newValue;
                        existing.Enabled = item.Enabled;
                        existing.OnlyAdmin = item.OnlyAdmin;
                        existing.ContentHash = newHash;
                        existing.LastModified = now;
                    }
                    ordered.Add(existing);
                }
                else
                {
                    // Created is set here rather than taken from the item, while CreatedUserId
                    // comes from the client.
                    var dbItem = new CustomMenuSetting
                    {
                        Created = now,
                        LastModified = null,
                        CreatedUserId = item.CreatedUserId,
                        Enabled = item.Enabled,
                        OnlyAdmin = item.OnlyAdmin,
                        Value = newValue,
                        ContentHash = newHash
                    };
                    db.CustomMenuSetting.Add(dbItem);
                    ordered.Add(dbItem);
                }
            }

            // Drop items the client no longer knows about.
            foreach (var removed in dbItems.Where(x => !seenIds.Contains(x.CustomMenuSettingId)))
            {
                // Rows are removed outright here, unlike the Deleted stamp that input mappings
                // use.
                db.CustomMenuSetting.Remove(removed);
            }

            await db.SaveChangesAsync();

            // Keys are read after SaveChangesAsync so inserted rows report their generated Ids.
            // Results follow the order of the incoming list, not key order.
            return ordered.Select(x => new SaveData { Id = x.CustomMenuSettingId, Created = x.Created, LastModified = x.LastModified }).ToList();
        }

        /// <summary>
        /// Migration: older saves stored every menu item in a single JSON array row. The newest
        /// such row is expanded into one row per menu item, keeping its Created timestamp and
        /// CreatedUserId, with Enabled set and OnlyAdmin cleared; all array rows are removed.
        /// </summary>
        private async Task SplitLegacyCustomMenuRows(MainDbContext db)
        {
            // Null and empty values are filtered in the database. The leading-bracket test runs in
            // memory after ToListAsync, so rows are ordered newest-first by id; with array rows 3,
            // 7 and 9, row 9 is expanded and rows 3 and 7 are removed.
            var legacyRows = (await db.CustomMenuSetting
                .Where(x => x.Value != null && x.Value != "")
                .ToListAsync())
                .Where(x => x.Value!.TrimStart().StartsWith('['))
                .OrderByDescending(x => x.CustomMenuSettingId)
                .ToList();

            if (legacyRows.Count == 0)
            {
                return;
            }

            bool changed = false;

            // Only the most recent legacy row contributes menu items; older ones are removed.
            var latest = legacyRows[0];
            foreach (var stale in legacyRows.Skip(1))
            {
                db.CustomMenuSetting.Remove(stale);
                changed = true;
            }

            JArray? menuItems;
            try
            {
                menuItems = JArray.Parse(latest.Value!);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // When the newest array cannot be parsed, the older array rows are still deleted
                // but that row is kept, so the next call tries it again.
                if (changed) await db.SaveChangesAsync();
                return;
            }

            foreach (var element in menuItems)
            {
                // Strings, numbers and nested arrays in the array are dropped; only objects become
                // rows.
                if (element is not JObject item)
                {
                    continue;
                }
                // Each item is stored as compact JSON, and its hash is computed over that compact
                // text.
                var itemJson = item.ToString(Newtonsoft.Json.Formatting.None);
                db.CustomMenuSetting.Add(new CustomMenuSetting
                {
                    Created = latest.Created,
                    LastModified = null,
                    CreatedUserId = latest.CreatedUserId,
                    Enabled = true,
                    OnlyAdmin = false,
                    Value = itemJson,
                    ContentHash = FileUtility.CalculateSHA256FromString(itemJson)
                });
            }

            db.CustomMenuSetting.Remove(latest);
            changed = true;

            if (changed)
            {
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Earlier append-shaped storage wrote one row per save, each containing a single JSON
        /// object and each with its own Created timestamp. When all rows predate the cutoff,
        /// only the newest row is kept so the editor stops seeing duplicates.
        /// </summary>
        private async Task CollapseLegacyCustomMenuAppendHistory(MainDbContext db)
        {
            // Rows are sorted by id, so the last one is the newest. Nothing changes unless there
            // are at least two rows, none still holds an array, every row was created before
            // MultiMenuCutoffUtc, and all Created values are distinct.
            var rows = await db.CustomMenuSetting
                .Where(x => x.Value != null && x.Value != "")
                .OrderBy(x => x.CustomMenuSettingId)
                .ToListAsync();

            if (rows.Count < 2)
                return;

            if (rows.Any(x => x.Value.TrimStart().StartsWith('[')))
                return;

            if (rows.Any(x => x.Created >= MultiMenuCutoffUtc))
                return;

            // The split and save methods give every row they create in one call the same Created
            // value, so a repeated timestamp marks rows that belong together, and the method
            // leaves the table unchanged.
            if (rows.Select(x => x.Created).Distinct().Count() != rows.Count)
                return;

            // With rows 2, 5 and 8, row 8 is kept, rows 2 and 5 are removed, and the log reports 2
            // removed.
            var keep = rows[rows.Count - 1];
            foreach (var row in rows)
            {
                if (row.CustomMenuSettingId != keep.CustomMenuSettingId)
                    db.CustomMenuSetting.Remove(row);
            }

            log.LogInformation(
                "Collapsed legacy custom-menu append history: kept row {KeptId}, removed {Removed} older single-object history rows",
                keep.CustomMenuSettingId,
                rows.Count - 1);

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// The backup hash is recorded only when it still equals the row's current ContentHash. If
        /// the content changed after the backup was taken, nothing is written, so the row still
        /// differs from its last backup. The type is either the exact CustomMenuSetting name or a
        /// PluginSetting_ prefix; any other type throws, and an unknown id makes SingleAsync throw.
        /// </summary>
        public async Task SetGenericValueSettingBackup(string type, int id, string contentHash)
        {
            using MainDbContext db = this.GetDbContext();
            Debug.Assert(db != null);

            if (type == nameof(CustomMenuSetting))
            {
                var customMenuSetting = await db.CustomMenuSetting.Where(x => x.CustomMenuSettingId == id).SingleAsync();
                if (customMenuSetting.ContentHash == contentHash)
                {
                    customMenuSetting.LastBackupContentHash = contentHash;
                    await db.SaveChangesAsync();

                    return;
                }
            }
            else if (type.StartsWith($"{nameof(PluginSetting)}_"))
            {
                var pluginSetting = await db.PluginSetting.Where(x => x.PluginSettingId == id).SingleAsync();
                if (pluginSetting.ContentHash == contentHash)
                {
                    pluginSetting.LastBackupContentHash = contentHash;
                    await db.SaveChangesAsync();
                    return;
                }
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Soft-deleted rows are excluded from this count and from each count below.
        /// </summary>
        public async Task<int> GetPresetCount()
        {
            using var db = this.GetDbContext();
            return await db.Preset.Where(x => x.Deleted == null).CountAsync();
        }

        public async Task<int> GetCueCount()
        {
            using var db = this.GetDbContext();
            return await db.Cue.Where(x => x.Deleted == null).CountAsync();
        }

        public async Task<int> GetSoundCount()
        {
            using var db = this.GetDbContext();
            return await db.Sound.Where(x => x.Deleted == null).CountAsync();
        }

        public async Task<int> GetTimelineCount()
        {
            using var db = this.GetDbContext();
            return await db.Timeline.Where(x => x.Deleted == null).CountAsync();
        }

        public async Task<int> GetInputTriggerCount()
        {
            using var db = this.GetDbContext();
            return await db.InputTrigger.Where(x => x.Deleted == null).CountAsync();
        }

        public async Task<int> GetOutputEventCount()
        {
            using var db = this.GetDbContext();
            return await db.OutputEvent.Where(x => x.Deleted == null).CountAsync();
        }

        public async Task<int> GetFixtureCount()
        {
            using var db = this.GetDbContext();
            return await db.FixtureInstance.Where(x => x.Deleted == null).CountAsync();
        }

        /// <summary>
        /// AnyAsync stops at the first live row, so this is cheaper than testing whether a count is
        /// above zero.
        /// </summary>
        public async Task<bool> HasAnyCues()
        {
            using var db = this.GetDbContext();
            return await db.Cue.Where(x => x.Deleted == null).AnyAsync();
        }

        public async Task<bool> HasAnySounds()
        {
            using var db = this.GetDbContext();
            return await db.Sound.Where(x => x.Deleted == null).AnyAsync();
        }

        public async Task<bool> HasAnyTimelines()
        {
            using var db = this.GetDbContext();
            return await db.Timeline.Where(x => x.Deleted == null).AnyAsync();
        }

        public async Task<bool> HasAnyPresets()
        {
            using var db = this.GetDbContext();
            return await db.Preset.Where(x => x.Deleted == null).AnyAsync();
        }
    }
}

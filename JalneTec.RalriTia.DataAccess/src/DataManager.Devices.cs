/*
 * Reads and writes control surfaces, OSC clients, monitored devices and monitored attributes, and
 * moves satellite button settings out of a JSON column into rows of their own. Each public method
 * opens its own context through GetDbContext and disposes it on return, so no tracked entities
 * carry over between calls. Deletes are soft: they stamp Deleted once, list methods skip stamped
 * rows, and Get methods still return them by id. The migration entry point sends each satellite to
 * a per-type helper that adds TriggerAction, ButtonAppearance and SatelliteButton rows to the
 * shared context, and a single SaveChangesAsync at the end commits them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.DataModel;
using ButtonAppearance = JalneTec.RalriTia.DataModel.ButtonAppearance;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace JalneTec.RalriTia.DataAccess
{
    public partial class DataManager : IDataManager
    {
        // --- Control Surface ---

        public async Task DeleteControlSurface(int controlSurfaceId)
        {
            using var db = GetDbContext();
            // SingleAsync throws when no row or more than one row has this id. Deleting again
            // keeps the first Deleted time.
            var item = await db.ControlSurface.Where(x => x.ControlSurfaceId == controlSurfaceId).SingleAsync();
            if (item.Deleted == null) item.Deleted = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
        }

        // -------------------------------------------------------------------------
        // OSC Clients
        // -------------------------------------------------------------------------

        public async Task<IList<BusinessObject.OscClient>> ListOscClients()
        {
            using var db = GetDbContext();
            // The Deleted filter runs in the database, and the loaded list is then mapped in
            // memory through Transform.OscClient.
            return (await db.OscClient.Where(x => x.Deleted == null).ToListAsync()).Select(x => Transform.OscClient(x)).ToList();
        }

        public async Task<BusinessObject.OscClient> GetOscClient(int oscClientId)
        {
            using var db = GetDbContext();
            // There is no Deleted filter here, so a soft-deleted client is still returned by its
            // id.
            return Transform.OscClient(await db.OscClient.Where(x => x.OscClientId == oscClientId).SingleAsync());
        }

        public async Task<SaveData> SaveOscClient(BusinessObject.OscClient value)
        {
            using var db = GetDbContext();
            DataModel.OscClient dbItem;
            // An id of 0 means a new row. A non-zero id with no matching row throws from
            // SingleAsync instead of inserting.
            if (value.OscClientId != 0)
            {
                dbItem = await db.OscClient.Where(x => x.OscClientId == value.OscClientId).SingleAsync();
                // LastModified is stamped only on update. An insert sets only Created and
                // CreatedUserId.
                dbItem.LastModified = DateTimeOffset.UtcNow;
            }
            else
            {
                dbItem = new DataModel.OscClient { Created = DateTimeOffset.UtcNow, CreatedUserId = AuditUserId };
                db.OscClient.Add(dbItem);
            }
            // Both branches copy the incoming values onto a row that is already tracked, so one
            // mapping call serves insert and update.
            Transform.OscClientToDb(value, dbItem);
            await db.SaveChangesAsync();
            // The database assigns the key on insert, so it can be read and written back to the
            // caller's object only after SaveChangesAsync.
            value.OscClientId = dbItem.OscClientId;
            return new SaveData { Id = dbItem.OscClientId, Created = dbItem.Created, LastModified = dbItem.LastModified };
        }

        public async Task DeleteOscClient(int oscClientId)
        {
            using var db = GetDbContext();
            var item = await db.OscClient.Where(x => x.OscClientId == oscClientId).SingleAsync();
            if (item.Deleted == null) item.Deleted = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
        }

        public async Task MigrateSatelliteButtonsFromJson()
        {
            using var db = GetDbContext();
            // Buttons is included so the Count check below sees rows that already exist.
            // Satellites with null or empty settings are never loaded.
            var satellites = await db.Satellite
                .Include(s => s.Buttons)
                .Where(s => s.Deleted == null && s.SettingsValue != null && s.SettingsValue != "")
                .ToListAsync();

            foreach (var sat in satellites)
            {
                // Any satellite that already has a button row is skipped, which makes a repeat run
                // add nothing twice. Stream Deck satellites keep a reduced settings string, and
                // this check is what stops them being migrated again.
                if (sat.Buttons.Count > 0) continue; // Already migrated

                // A parse or mapping failure is logged per satellite and the loop goes on. Rows
                // already added for a satellite that failed partway are detached, so it keeps its
                // settings and the next run tries it again.
                try
                {
                    var root = JObject.Parse(sat.SettingsValue);
                    var migrated = false;

                    // Type is compared ignoring case. Any other type leaves migrated false, adds
                    // no rows and keeps its settings.
                    if (string.Equals(sat.Type, "KeyDigital8", StringComparison.OrdinalIgnoreCase))
                    {
                        migrated = MigrateKeyDigital8Buttons(db, sat, root);
                    }
                    else if (string.Equals(sat.Type, "StreamDeckMK2", StringComparison.OrdinalIgnoreCase))
                    {
                        migrated = MigrateStreamDeckButtons(db, sat, root);
                    }

                    if (migrated)
                    {
                        // The count includes the rows this run just added.
                        log.LogInformation("Migrated {Count} buttons for satellite {SatelliteId} ({Type})",
                            sat.Buttons.Count, sat.SatelliteId, sat.Type);
                    }
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Failed to migrate buttons for satellite {SatelliteId}: {Message}",
                        sat.SatelliteId, ex.Message);
                    // The collection is copied before Clear, so the detach loop still has the new
                    // rows to walk. Detaching all three entities for each button keeps the final
                    // SaveChangesAsync from inserting them. SettingsValue is only changed after a
                    // helper's loop, so a failure inside the loop leaves it as it was.
                    var added = sat.Buttons.ToList();
                    sat.Buttons.Clear();
                    foreach (var button in added)
                    {
                        db.Entry(button).State = EntityState.Detached;
                        db.Entry(button.TriggerAction!).State = EntityState.Detached;
                        db.Entry(button.ButtonAppearance!).State = EntityState.Detached;
                    }
                }
            }

            // One save covers every satellite in this run. A failure here loses the whole batch,
            // not just one satellite.
            await db.SaveChangesAsync();
        }

        private bool MigrateKeyDigital8Buttons(MainDbContext db, Satellite sat, JObject json)
        {
            foreach (var buttonId in KeyDigital8ButtonIds)
            {
                // For example, id 3 gives "Button3". If that key is missing or is not an object,
                // btnJson is null and the defaults apply: NONE, no play code, NORMAL mode and LED
                // Off.
                var key = $"Button{buttonId}";
                var btnJson = json[key] as JObject;

                // These explicit JToken casts throw when a value can't be converted, and the
                // caller's catch handles that.
                var actionType = (string?)btnJson?["ActionType"] ?? "NONE";
                var playCode = (string?)btnJson?["PlayCode"] ?? string.Empty;
                var isToggle = (bool?)btnJson?["IsToggle"] ?? false;
                var ledState = (string?)btnJson?["LedState"] ?? "Off";

                // Create TriggerAction
                var trigger = new TriggerAction
                {
                    Type = actionType.ToUpper(),
                    PlayCode = string.IsNullOrEmpty(playCode) ? null : playCode,
                    Mode = isToggle ? "TOGGLE" : "NORMAL",
                };
                // The join row refers to the trigger and appearance through navigation properties,
                // so EF Core orders the inserts and fills in the foreign keys at save time.
                db.TriggerAction.Add(trigger);

                // Create ButtonAppearance
                var indicatorColor = ledState switch
                {
                    "Blue" or "1" => "Blue",
                    "Red" or "2" => "Red",
                    _ => "Off",
                };
                // Key Digital 8 buttons all get the same fixed appearance. Only IndicatorColorOn
                // comes from the stored LED state.
                var appearance = new ButtonAppearance
                {
                    Icon = string.Empty,
                    FontSize = 12,
                    BackgroundColorOn = "Blue",
                    BackgroundColorOff = "Black",
                    IndicatorColorOn = indicatorColor,
                    IndicatorColorOff = string.Empty,
                };
                db.ButtonAppearance.Add(appearance);

                // Create SatelliteButton join row
                var satelliteButton = new SatelliteButton
                {
                    SatelliteId = sat.SatelliteId,
                    ButtonIndex = buttonId,
                    TriggerAction = trigger,
                    ButtonAppearance = appearance,
                };
                db.SatelliteButton.Add(satelliteButton);
                // Adding the row to sat.Buttons as well lets the caller log the count and detach
                // these rows if the satellite fails.
                sat.Buttons.Add(satelliteButton);
            }

            // Clear left-over settings
            sat.SettingsValue = null;
            // The method reaches this return only after every id in KeyDigital8ButtonIds has been
            // handled. A throw part way through goes to the caller and leaves SettingsValue in
            // place.
            return true;
        }

        private bool MigrateStreamDeckButtons(MainDbContext db, Satellite sat, JObject json)
        {
            foreach (var buttonId in StreamDeckButtonIds)
            {
                // For example, buttonId 23 gives row 2, column 3 and the key "Button2x3".
                var row = buttonId / 10;
                var col = buttonId % 10;
                var key = $"Button{row}x{col}";
                var btnJson = json[key] as JObject;

                var actionType = (string?)btnJson?["ActionType"] ?? "NONE";
                var playCode = (string?)btnJson?["PlayCode"] ?? string.Empty;
                var isToggle = (bool?)btnJson?["IsToggle"] ?? false;
                var label = (string?)btnJson?["Label"] ?? string.Empty;
                var backColorOn = (string?)btnJson?["BackColorOn"] ?? "Blue";
                var backColorOff = (string?)btnJson?["BackColorOff"] ?? "Black";
                // FontSize defaults to 12 only when it is missing. A stored 0 is kept unless the
                // label is an icon reference.
                var fontSize = (double?)btnJson?["FontSize"] ?? 12;

                // Create TriggerAction
                var trigger = new TriggerAction
                {
                    Type = actionType.ToUpper(),
                    PlayCode = string.IsNullOrEmpty(playCode) ? null : playCode,
                    Mode = isToggle ? "TOGGLE" : "NORMAL",
                };
                db.TriggerAction.Add(trigger);

                // Parse label: @icon name or direct text
                var icon = label;
                // A leading '@' is treated as an icon reference: the name after '@' goes into Icon
                // and a stored font size of 0 falls back to 12. Any other label is carried into
                // Icon as it is.
                if (label.StartsWith('@'))
                {
                    // For example, "@play" becomes Icon "play", and a FontSize of 0 becomes 12. A
                    // label such as "Stop" goes into Icon unchanged, with its stored font size.
                    icon = label.Substring(1);
                    if (fontSize == 0) fontSize = 12;
                }

                // Create ButtonAppearance — colors and FontSize stored here now
                var appearance = new ButtonAppearance
                {
                    Icon = icon,
                    FontSize = fontSize,
                    BackgroundColorOn = backColorOn,
                    BackgroundColorOff = backColorOff,
                    IndicatorColorOn = "Blue",
                    IndicatorColorOff = string.Empty,
                };
                db.ButtonAppearance.Add(appearance);

                // Create SatelliteButton join row
                var satelliteButton = new SatelliteButton
                {
                    SatelliteId = sat.SatelliteId,
                    ButtonIndex = buttonId,
                    TriggerAction = trigger,
                    ButtonAppearance = appearance,
                };
                db.SatelliteButton.Add(satelliteButton);
                sat.Buttons.Add(satelliteButton);
            }

            // Keep only the controller settings
            var brightness = (byte?)json["Brightness"] ?? 30;
            // Brightness and SleepTimeoutS are read from the root object, with defaults of 30 and
            // 60. The rewritten settings hold only these two keys, so the button data leaves the
            // JSON in the same save that creates the rows.
            var sleepTimeoutS = (int?)json["SleepTimeoutS"] ?? 60;
            // Do NOT clear SettingsValue for Stream Deck — controller needs Brightness/SleepTimeoutS
            sat.SettingsValue = $"{{\"Brightness\":{brightness},\"SleepTimeoutS\":{sleepTimeoutS}}}";

            return true;
        }

        // -------------------------------------------------------------------------
        // Monitored Devices
        // -------------------------------------------------------------------------

        public async Task<IList<MonitoredDeviceInfo>> ListMonitoredDevices()
        {
            using var db = GetDbContext();
            // This follows the same pattern as the OSC client list: filter in the database, then
            // map in memory.
            return (await db.MonitoredDevice.Where(x => x.Deleted == null).ToListAsync()).Select(x => Transform.MonitoredDevice(x)).ToList();
        }

        public async Task<MonitoredDeviceInfo> GetMonitoredDevice(int monitoredDeviceId)
        {
            using var db = GetDbContext();
            return Transform.MonitoredDevice(await db.MonitoredDevice.Where(x => x.MonitoredDeviceId == monitoredDeviceId).SingleAsync());
        }

        public async Task<SaveData> SaveMonitoredDevice(MonitoredDeviceInfo value)
        {
            using var db = GetDbContext();
            MonitoredDevice dbItem;
            // Unlike SaveOscClient, this method sets no LastModified or CreatedUserId. Only
            // Created is set, and only on insert.
            if (value.MonitoredDeviceId != 0)
            {
                dbItem = await db.MonitoredDevice.Where(x => x.MonitoredDeviceId == value.MonitoredDeviceId).SingleAsync();
                Transform.MonitoredDeviceToDb(value, dbItem);
            }
            else
            {
                // With a null target, the return value of MonitoredDeviceToDb is used as the new
                // row.
                dbItem = Transform.MonitoredDeviceToDb(value, null!);
                dbItem.Created = DateTimeOffset.UtcNow;
                db.MonitoredDevice.Add(dbItem);
            }
            await db.SaveChangesAsync();
            value.MonitoredDeviceId = dbItem.MonitoredDeviceId;
            // Only the id is returned. SaveData's Created and LastModified are left unset.
            return new SaveData { Id = dbItem.MonitoredDeviceId };
        }

        public async Task DeleteMonitoredDevice(int monitoredDeviceId)
        {
            using var db = GetDbContext();
            var existing = await db.MonitoredDevice.Where(x => x.MonitoredDeviceId == monitoredDeviceId).SingleAsync();
            if (existing.Deleted == null) existing.Deleted = DateTimeOffset.UtcNow;

            // Also soft-delete all monitored attributes for this device
            var now = DateTime.UtcNow;
            // Attributes are matched by DeviceKey, not by device id. Attributes that are already
            // deleted are left out, so their earlier Deleted times stay as they are. The device
            // and its attributes are stamped in one SaveChangesAsync.
            var attrs = await db.MonitoredAttribute.Where(a => a.DeviceKey == existing.DeviceKey && a.Deleted == null).ToListAsync();
            foreach (var attr in attrs)
            {
                attr.Deleted = now;
            }
            await db.SaveChangesAsync();
        }

        // -------------------------------------------------------------------------
        // Monitored Attributes
        // -------------------------------------------------------------------------

        public async Task<IList<MonitoredAttributeInfo>> ListMonitoredAttributes()
        {
            using var db = GetDbContext();
            return (await db.MonitoredAttribute.Where(x => x.Deleted == null).ToListAsync()).Select(x => Transform.MonitoredAttribute(x)).ToList();
        }

        public async Task<IList<MonitoredAttributeInfo>> ListMonitoredAttributesForDevice(string deviceKey)
        {
            using var db = GetDbContext();
            // DeviceKey must match exactly in the query. An unknown key gives an empty list.
            return (await db.MonitoredAttribute.Where(x => x.Deleted == null && x.DeviceKey == deviceKey).ToListAsync()).Select(x => Transform.MonitoredAttribute(x)).ToList();
        }

        public async Task<MonitoredAttributeInfo> GetMonitoredAttribute(int monitoredAttributeId)
        {
            using var db = GetDbContext();
            // As with GetOscClient, soft-deleted attributes are still returned by id.
            return Transform.MonitoredAttribute(await db.MonitoredAttribute.Where(x => x.MonitoredAttributeId == monitoredAttributeId).SingleAsync());
        }

        public async Task<SaveData> SaveMonitoredAttribute(MonitoredAttributeInfo value)
        {
            using var db = GetDbContext();
            MonitoredAttribute dbItem;
            if (value.MonitoredAttributeId != 0)
            {
                dbItem = await db.MonitoredAttribute.Where(x => x.MonitoredAttributeId == value.MonitoredAttributeId).SingleAsync();
                Transform.MonitoredAttributeToDb(value, dbItem);
            }
            else
            {
                dbItem = Transform.MonitoredAttributeToDb(value, null!);
                dbItem.Created = DateTimeOffset.UtcNow;
                db.MonitoredAttribute.Add(dbItem);
            }
            await db.SaveChangesAsync();
            value.MonitoredAttributeId = dbItem.MonitoredAttributeId;
            return new SaveData { Id = dbItem.MonitoredAttributeId };
        }

        public async Task DeleteMonitoredAttribute(int monitoredAttributeId)
        {
            using var db = GetDbContext();
            var item = await db.MonitoredAttribute.Where(x => x.MonitoredAttributeId == monitoredAttributeId).SingleAsync();
            if (item.Deleted == null) item.Deleted = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
        }

        // -------------------------------------------------------------------------
        // Fixtures — helpers
        // -------------------------------------------------------------------------

        public async Task<bool> AnyFixtureInstances()
        {
            using var db = GetDbContext();
            // With no Deleted filter, this returns true if the table holds any row, including
            // soft-deleted ones.
            return await db.FixtureInstance.AnyAsync();
        }

        public async Task<bool> AnyInputMappings()
        {
            using var db = GetDbContext();
            // Like the fixture check, this counts every row, deleted or not.
            return await db.InputMapping.AnyAsync();
        }
    }
}

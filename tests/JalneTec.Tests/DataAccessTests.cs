/*
 * Tests DataManager against a SQLite database in a temporary folder created for each test.
 * InitializeAsync migrates the schema with DatabaseMigrator before building the manager.
 * DisposeAsync clears the SQLite connection pools before deleting the folder, so no pooled
 * connection keeps the file open. Some tests open MainDbContext directly to insert legacy rows or
 * to read columns the manager does not expose.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.DataAccess;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio.Contract;
using Microsoft.EntityFrameworkCore;
using UsefulDotNet.Unit;
using CustomMenuSetting = JalneTec.RalriTia.DataModel.CustomMenuSetting;
using Satellite = JalneTec.RalriTia.DataModel.Satellite;
using MainDbContext = JalneTec.RalriTia.DataModel.MainDbContext;

namespace JalneTec.Tests;

public class DataAccessTests : IAsyncLifetime
{
    /// <summary>
    /// A GUID suffix in "N" format gives each test instance its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "DataAccessTests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, hence null! here.
    /// </summary>
    private DataManager dm = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(folder);
        // The schema has to exist before DataManager is built on the folder.
        await Migrate();
        dm = new DataManager(NullLoggerFactory.Instance, folder);
    }

    public Task DisposeAsync()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
        return Task.CompletedTask;
    }

    private async Task Migrate()
    {
        using var db = new MainDbContext { DatabaseFolder = folder };
        // The migration is given a HostConfig built on the same folder.
        await new DatabaseMigrator(NullLoggerFactory.Instance, db).MigrateAsync(new HostConfig(folder));
    }

    [Fact]
    public async Task Migrate_BacksUpABrokenFileAndStartsAFreshDatabase()
    {
        // Uses the database once before the file is overwritten.
        Assert.Equal(0, await dm.GetCueCount());

        // Clears the pools so no pooled connection holds the file while it is overwritten.
        SqliteConnection.ClearAllPools();
        string file = Path.Combine(folder, "MainDb.sqlite");
        // Plain text in place of the database file.
        File.WriteAllText(file, "not a database, just text that is long enough to be read as a header");
        await Migrate();

        // Exactly one subfolder is expected: the backup holding the old file, while the migrated
        // database starts empty.
        string backup = Assert.Single(Directory.GetDirectories(folder));
        Assert.StartsWith("not a database", File.ReadAllText(Path.Combine(backup, "MainDb.sqlite")));
        Assert.Equal(0, await dm.GetCueCount());
    }

    [Fact]
    public async Task Users_PinLoginRefusesWrongPin_PinChangeIsAudited_RoleInUseCantBeDeleted()
    {
        // The role is saved first so its RoleId exists before the user refers to it.
        var role = new Role { Name = "Operator", Permissions = { UserPermissions.ViewAuditLog } };
        await dm.SaveRole(role);
        var user = new User { Name = "Ann", FriendlyName = "Ann B", Pin = "1234", RoleId = role.RoleId };
        await dm.SaveUser(user);

        // Logs in by PIN alone; the result carries the friendly name and the role with its
        // permissions.
        var loggedIn = await dm.AuthenticatePin("1234");
        Assert.Equal(user.UserId, loggedIn!.UserId);
        Assert.Equal("Ann B", loggedIn.FriendlyName);
        Assert.Contains(UserPermissions.ViewAuditLog, loggedIn.Role!.Permissions);
        Assert.Null(await dm.AuthenticatePin("9999"));

        await dm.SetNewPin(user.UserId, "4321");
        Assert.Null(await dm.AuthenticatePin("1234"));
        Assert.NotNull(await dm.AuthenticatePin("4321"));
        // The PIN change is expected to be the only audit entry, so saving the role and the user
        // records none.
        Assert.Equal(AuditTypes.PinChanged, Assert.Single(await dm.ListAudits(10)).Type);

        // A role still assigned to a user cannot be deleted; once the user is gone it can be.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dm.DeleteRole(role.RoleId));
        await dm.DeleteUser(user.UserId);
        Assert.Null(await dm.AuthenticatePin("4321"));
        await dm.DeleteRole(role.RoleId);
        Assert.Empty(await dm.ListRoles());
    }

    [Fact]
    public async Task ApiKeys_AndRemoteControlClients()
    {
        var api = new Api { Name = "Web" };
        await dm.SaveApi(api);
        var stored = await dm.GetApi(api.ApiId);
        // The key read back after saving authenticates to the same record.
        Assert.Equal(api.ApiId, (await dm.AuthenticateApi(stored.ApiKey!)).ApiId);

        // An unknown host and key pair is expected to create a record that is not yet approved
        // (null); the same pair then returns the same ApiId.
        var remote = await dm.AuthenticateRemoteControl("host1", "client-key");
        Assert.Null(remote.Approved);
        Assert.Equal(remote.ApiId, (await dm.AuthenticateRemoteControl("host1", "client-key")).ApiId);

        // Two APIs in total, and ListApis(true) returns only the remote-control one.
        Assert.Equal(2, (await dm.ListApis()).Count);
        Assert.Equal(remote.ApiId, Assert.Single(await dm.ListApis(true)).ApiId);

        await dm.DeleteApi(api.ApiId);
        // After deletion the old key throws rather than returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dm.AuthenticateApi(stored.ApiKey!));
    }

    [Fact]
    public async Task ScheduleSnooze_LastsUntilItsEndOrResume()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0);
        // A snooze ending at 13:00 is reported at 12:00 and gone by 14:00; ResumeSnoozedSchedules
        // ends it early.
        await dm.AddSnoozedSchedule(now.AddHours(1));
        Assert.Equal(now.AddHours(1), await dm.GetScheduleSnooze(now));
        Assert.Null(await dm.GetScheduleSnooze(now.AddHours(2)));

        await dm.ResumeSnoozedSchedules();
        Assert.Null(await dm.GetScheduleSnooze(now));
    }

    [Fact]
    public async Task SoftDeletedRows_StayOutOfListsAndCounts_UntilPurged()
    {
        var kept = new Preset { Code = await dm.GetNextPresetCode(), Name = "Kept" };
        await dm.SavePreset(kept);
        var gone = new Preset { Code = await dm.GetNextPresetCode(), Name = "Gone" };
        await dm.SavePreset(gone);
        // Soft delete: GetPreset by id still finds the row, but lists, counts and lookup by code
        // skip it.
        await dm.DeletePreset(gone.PresetId);

        Assert.Equal(kept.PresetId, Assert.Single(await dm.ListPresets(null, false, false)).PresetId);
        Assert.Equal(1, await dm.GetPresetCount());
        Assert.Null(await dm.GetPresetByCode(gone.Code));
        Assert.NotNull(await dm.GetPreset(gone.PresetId));

        // Purges soft-deleted rows older than the cutoff. A cutoff one minute ahead covers the row
        // just deleted, and the return value is the count, here 1.
        Assert.Equal(1, await dm.DeleteSoftDeleted(DateTime.UtcNow.AddMinutes(1)));
        Assert.Null(await dm.GetPreset(gone.PresetId));
    }

    [Fact]
    public async Task CustomMenus_AreDiffed_AndLegacyArrayRowsSplit()
    {
        using (var db = new MainDbContext { DatabaseFolder = folder })
        {
            // A legacy row whose Value holds a JSON array of two items.
            db.CustomMenuSetting.Add(new CustomMenuSetting { Created = DateTimeOffset.UtcNow, Value = "[{\"a\":1},{\"b\":2}]" });
            db.SaveChanges();
        }
        var items = await dm.ListCustomMenuSettings();
        // Listing is expected to split the legacy row into one item per array element.
        Assert.Equal(["{\"a\":1}", "{\"b\":2}"], items.Select(x => x.Value));

        items[1].Value = "{\"b\":3}";
        // The unchanged item keeps its id and gets no LastModified, the edited one gets a
        // LastModified, and the third is added as new.
        var saved = await dm.SaveCustomMenuSettings([items[0], items[1], new CustomMenuSettingData { Value = "{\"c\":4}" }]);
        Assert.Equal(items[0].Id, saved[0].Id);
        Assert.Null(saved[0].LastModified);
        Assert.NotNull(saved[1].LastModified);

        // Saving only one item is expected to remove every item not in the list.
        await dm.SaveCustomMenuSettings([items[1]]);
        Assert.Equal("{\"b\":3}", Assert.Single(await dm.ListCustomMenuSettings()).Value);
    }

    [Fact]
    public async Task ShowRecords_SaveReadCloneAndNextCode()
    {
        var schedule = new Schedule
        {
            Code = await dm.GetNextScheduleCode(), Name = "Morning", Enabled = true, StartTime = TimeSpan.FromHours(8),
            Action = new TriggerActionBase { Type = TriggerActionTypes.Preset, Mode = TriggerActionMode.Toggle, PlayCode = "7", DimmerScale = 0.5 },
        };
        await dm.SaveSchedule(schedule);
        schedule.Name = "Early";
        // The second save updates the same row; ListSchedules later counts only the original and
        // the clone.
        await dm.SaveSchedule(schedule);

        var read = await dm.GetScheduleByCode(schedule.Code);
        Assert.Equal(("Early", TimeSpan.FromHours(8), TriggerActionTypes.Preset, TriggerActionMode.Toggle, 0.5),
            (read!.Name, read.StartTime, read.Action.Type, read.Action.Mode, read.Action.DimmerScale));

        var clone = await dm.CloneSchedule(schedule.ScheduleId);
        var cloned = await dm.GetSchedule(clone.Id);
        // The clone takes the next code, one above the original, and copies the action.
        Assert.Equal((int.Parse(schedule.Code) + 1).ToString(), cloned!.Code);
        Assert.Equal("7", cloned.Action.PlayCode);
        Assert.Equal(2, (await dm.ListSchedules()).Count);

        var timeline = new Timeline { Code = await dm.GetNextTimelineCode(), Events = { new TimelineEntry { PlayCode = "1" }, new TimelineEntry { PlayCode = "2", StartMS = 500 } } };
        await dm.SaveTimeline(timeline);
        // Removing the first event and saving is expected to delete it, leaving only the 500 ms
        // event.
        timeline.Events.RemoveAt(0);
        await dm.SaveTimeline(timeline);
        Assert.Equal(500, Assert.Single((await dm.GetTimeline(timeline.TimelineId))!.Events).StartMS);
    }

    [Fact]
    public async Task CuesAndSounds_ThroughServerOperations()
    {
        // Exercises DataManager through its IServerOperations interface.
        IServerOperations so = dm;
        var sound = new Sound { Code = await so.GetNextSoundCode(), Name = "Rain", FileFormat = SoundFileFormats.Flac, Volume = 0.5 };
        await so.SaveSound(sound);
        var cue = new Cue
        {
            Code = await so.GetNextCueCode(), Name = "Storm", CueType = CueTypes.File, SoundId = sound.SoundId,
            FileDurationMS = Milliseconds.FromMS(1500), PeriodMS = Milliseconds.FromMS(25), UsedCosmosIds = [1, 2], OnlyAdmin = true,
        };
        await so.SaveCue(cue);

        var read = await so.GetCueByCode(cue.Code);
        // The Milliseconds values are compared as doubles, and both UsedCosmosIds entries are
        // kept.
        Assert.Equal((1500.0, 25.0, 2, sound.SoundId), ((double)read.FileDurationMS, (double)read.PeriodMS, read.UsedCosmosIds.Count, read.SoundId));
        Assert.Equal((SoundFileFormats.Flac, 0.5), ((await so.GetSound(sound.SoundId)).FileFormat, (await so.GetSound(sound.SoundId)).Volume));
        Assert.Equal(cue.CueId, Assert.Single(await so.GetSoundUsage(sound.SoundId)).CueId);
        // For this admin-only cue, ListCues(null, true) is expected to return nothing.
        Assert.Empty(await so.ListCues(null, true));

        var clone = await so.CloneCue(cue.CueId);
        // The clone's code is "2". After deleting the original, the next code is still "3",
        // following the highest code.
        Assert.Equal("2", (await so.GetCue(clone.Id)).Code);
        await so.DeleteCue(cue.CueId);
        Assert.Equal(1, await so.GetCueCount());
        Assert.Equal("3", await so.GetNextCueCode());
    }

    [Fact]
    public async Task ControlSurfaces_AndOscClients()
    {
        var osc = new OscClient { Name = "Desk", Address = "127.0.0.1", Port = 9000 };
        await dm.SaveOscClient(osc);
        Assert.Equal(9000, (await dm.GetOscClient(osc.OscClientId)).Port);

        // The surface refers to the OSC client, and its two banks are saved along with it.
        var surface = new ControlSurface { Name = "Wing", OscClientId = osc.OscClientId, Banks = [new() { Name = "A" }, new() { Name = "B" }] };
        await dm.SaveControlSurface(surface);
        var read = Assert.Single(await dm.ListControlSurfaces());
        Assert.Equal(["A", "B"], read.Banks.Select(x => x.Name));

        // Removing bank A and saving is expected to delete that bank.
        read.Banks.RemoveAt(0);
        await dm.SaveControlSurface(read);
        Assert.Equal("B", Assert.Single((await dm.GetControlSurface(surface.ControlSurfaceId)).Banks).Name);

        // The surface is deleted before the OSC client it refers to.
        await dm.DeleteControlSurface(surface.ControlSurfaceId);
        await dm.DeleteOscClient(osc.OscClientId);
        Assert.Empty(await dm.ListControlSurfaces());
        Assert.Empty(await dm.ListOscClients());
    }

    [Fact]
    public async Task MonitoredDevice_DeleteTakesItsAttributes()
    {
        var device = new MonitoredDeviceInfo { DeviceKey = "dev1", Name = "Amp", Enabled = true };
        await dm.SaveMonitoredDevice(device);
        await dm.SaveMonitoredAttribute(new MonitoredAttributeInfo { DeviceKey = "dev1", Name = "Temp" });
        // This attribute's "dev2" key has no device row, so deleting "dev1" must leave it alone.
        await dm.SaveMonitoredAttribute(new MonitoredAttributeInfo { DeviceKey = "dev2", Name = "Fan" });
        Assert.True((await dm.GetMonitoredDevice(device.MonitoredDeviceId)).Enabled);
        Assert.Equal("Temp", Assert.Single(await dm.ListMonitoredAttributesForDevice("dev1")).Name);

        // Deleting the device is expected to take the attributes with its "dev1" key, leaving only
        // "Fan".
        await dm.DeleteMonitoredDevice(device.MonitoredDeviceId);
        Assert.Empty(await dm.ListMonitoredDevices());
        Assert.Equal("Fan", Assert.Single(await dm.ListMonitoredAttributes()).Name);
    }

    [Fact]
    public async Task InputMappings_PluginSettings_AndBackupHash()
    {
        var mapping = new InputMapping { Name = "Midi", Value = "{}" };
        await dm.SaveInputMapping(mapping);
        Assert.True(await dm.AnyInputMappings());
        await dm.DeleteInputMapping(mapping.InputMappingId);
        Assert.Empty(await dm.ListInputMappings());

        Assert.Null(await dm.GetPluginSetting("p"));
        await dm.SavePluginSetting("p", "one");
        // A second save under the same key replaces the value rather than adding a row.
        await dm.SavePluginSetting("p", "two");
        var setting = await dm.GetPluginSetting("p");
        Assert.Equal("two", setting!.Value);

        // Writes a stale hash and then the current ContentHash; the row is expected to hold the
        // last one written.
        await dm.SetGenericValueSettingBackup("PluginSetting_p", setting.Id, "stale");
        await dm.SetGenericValueSettingBackup("PluginSetting_p", setting.Id, setting.ContentHash!);
        using var db = new MainDbContext { DatabaseFolder = folder };
        Assert.Equal(setting.ContentHash, db.PluginSetting.Single(x => x.PluginSettingId == setting.Id).LastBackupContentHash);
    }

    [Fact]
    public async Task SatelliteButtons_MigrateFromJsonOnce()
    {
        using (var db = new MainDbContext { DatabaseFolder = folder })
        {
            // A KeyDigital8 row with one button stored in its JSON.
            db.Satellite.Add(new Satellite { Created = DateTimeOffset.UtcNow, Type = "KeyDigital8", SettingsValue = "{\"Button3\":{\"ActionType\":\"cue\",\"PlayCode\":\"5\",\"IsToggle\":true}}" });
            // Brightness plus three buttons, with "@" labels and font sizes.
            db.Satellite.Add(new Satellite { Created = DateTimeOffset.UtcNow, Type = "StreamDeckMK2", SettingsValue = "{\"Brightness\":50,\"Button1x1\":{\"Label\":\"Go\"},\"Button1x2\":{\"Label\":\"@stop\",\"FontSize\":14},\"Button2x3\":{\"Label\":\"@star\",\"FontSize\":0}}" });
            // IsToggle holds "maybe", not a boolean; the test expects this row to end up with no
            // buttons at all.
            db.Satellite.Add(new Satellite { Created = DateTimeOffset.UtcNow, Type = "StreamDeckMK2", SettingsValue = "{\"Button1x1\":{\"PlayCode\":\"1\"},\"Button3x1\":{\"IsToggle\":\"maybe\"}}" });
            db.SaveChanges();
        }
        await dm.MigrateSatelliteButtonsFromJson();
        // The second call must add nothing, so the migration runs only once per row.
        await dm.MigrateSatelliteButtonsFromJson();

        using (var db = new MainDbContext { DatabaseFolder = folder })
        {
            var sats = db.Satellite.Include(x => x.Buttons).ThenInclude(x => x.TriggerAction).Include(x => x.Buttons).ThenInclude(x => x.ButtonAppearance).OrderBy(x => x.SatelliteId).ToList();
            // 8 and 15 buttons for the two types, 0 for the row that fails, and 23 trigger actions
            // in all, one per created button.
            Assert.Equal((8, 15, 0, 23), (sats[0].Buttons.Count, sats[1].Buttons.Count, sats[2].Buttons.Count, db.TriggerAction.Count()));
            var key3 = sats[0].Buttons.Single(x => x.ButtonIndex == 3).TriggerAction!;
            // "cue" and IsToggle true come out as upper-case "CUE" and "TOGGLE".
            Assert.Equal(("CUE", "5", "TOGGLE"), (key3.Type, key3.PlayCode, key3.Mode));
            // SettingsValue is cleared once its buttons have been moved into rows.
            Assert.Null(sats[0].SettingsValue);
            // The asserts pair Button1x1, 1x2 and 2x3 with indexes 11, 12 and 23, and drop the "@"
            // prefix from the icon names.
            Assert.Equal(["Go", "stop", "star"], new[] { 11, 12, 23 }.Select(i => sats[1].Buttons.Single(x => x.ButtonIndex == i).ButtonAppearance!.Icon));
            // The remaining settings keep Brightness and gain SleepTimeoutS of 60, with the button
            // keys removed.
            Assert.Equal("{\"Brightness\":50,\"SleepTimeoutS\":60}", sats[1].SettingsValue);
        }
    }
}

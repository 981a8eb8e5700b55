/*
 * Runs the storage manager through a full program build and checks its behaviour from outside:
 * show records, cue and sound files, fixture profiles, schedules, user files, backups, the web
 * recorder, plugin settings and saved system state. Each test gets its own temporary data folder,
 * which is created through the app and deleted afterwards. Helpers build the app on that folder,
 * restart it when a test must see what was written to disk, and write small Art-Net capture files
 * for import. Tests run their steps in order and check state after each step.
 */
using System.IO.Compression;
using System.Net;
using System.Reactive.Linq;
using System.Text;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;
using JalneTec.RalriTia.BusinessObject.Storage;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.Process;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using UsefulDotNet.Unit;
using Timeline = JalneTec.RalriTia.BusinessObject.Timeline;

namespace JalneTec.Tests;

/// <summary>
/// StorageManager as the program builds and starts it (WebStartup), each test on its own fresh data folder.
/// </summary>
public class StorageManagerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a separate random folder
    /// and tests cannot see each other's files.
    /// </summary>
    private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "StorageManagerTests-" + Guid.NewGuid().ToString("n"));
    private WebApplication app = null!;
    private StorageManager sm = null!;
    /// <summary>
    /// Read anew on every use, so after Restart it returns the config of the new app rather than
    /// the disposed one.
    /// </summary>
    private HostConfig Host => app.Services.GetRequiredService<IConfigManager>().CurrentHostConfig;

    private void Start()
    {
        // Passes the test folder as a command-line option, so the app keeps all its data there;
        // the StorageManager is then taken from that app's services.
        app = WebStartup.Build([$"--DataFolder={dataFolder}"]);
        sm = app.Services.GetRequiredService<StorageManager>();
    }

    /// <summary>
    /// Disposes the current app before building another on the same folder, so later asserts read
    /// only what the first app stored on disk. Fields sm and Host then point at the new instance.
    /// </summary>
    private async Task Restart()
    {
        await app.DisposeAsync();
        Start();
    }

    public Task InitializeAsync()
    {
        Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
        // Runs after the app is disposed and deletes the folder recursively, including everything
        // the test and the app wrote.
        Directory.Delete(dataFolder, true);
    }

    /// <summary>
    /// Writes a pcap file with the program's own PcapArtNet writer. Each tuple becomes one full
    /// frame at that timestamp and universe, with channel values [value, 0]. For example, (40, 3,
    /// 50) is a frame at 40 ms on universe 3 whose first channel is 50.
    /// </summary>
    internal static string ArtNetCapture(string folder, params (int TimestampMS, int Universe, byte Value)[] frames)
    {
        // A random name lets several captures share one folder without clashing.
        var path = Path.Combine(folder, Guid.NewGuid().ToString("n") + ".pcap");
        var writer = OutputProcessor.CreateDataWriter(FileOutputOptions.PcapArtNet, path, Guid.NewGuid(), "test");
        foreach (var (ts, universe, value) in frames)
            writer.Output(DmxDataOutputPacket.CreateFullFrame(0, ts, 0, universe, IPAddress.Loopback, [value, 0], 0));
        ((IDisposable)writer).Dispose();
        return path;
    }

    [Fact]
    public async Task ShowRecordsAreCreatedFoundByCodeClonedAndDeleted_NextCodeMovesOn()
    {
        // Takes a code before the first save, then checks that saving uses up that code: the next
        // code handed out must differ.
        var cue = new Cue { Code = await sm.GetNextCueCode(), Name = "Intro" };
        await sm.SaveCue(cue);
        Assert.NotEqual(cue.Code, await sm.GetNextCueCode());
        Assert.Equal("Intro", (await sm.GetCueByCode(cue.Code))!.Name);
        // The clone gets a new code, and it outlives the deletion of its source; after the delete,
        // it is the only cue listed.
        var clone = await sm.CloneCue(cue.CueId);
        Assert.NotEqual(cue.Code, clone.Code);
        await sm.DeleteCue(cue.CueId);
        Assert.Null(await sm.GetCueByCode(cue.Code));
        Assert.Equal(clone.Id, Assert.Single(await sm.ListCues(false)).CueId);

        var sound = new Sound { Code = await sm.GetNextSoundCode(), Name = "Rain" };
        await sm.SaveSound(sound);
        await sm.CloneSound(sound.SoundId);
        // One saved sound plus its clone gives a count of exactly 2, because the data folder
        // starts empty.
        Assert.Equal(2, (await sm.ListSounds(false)).Count);
        var timeline = new Timeline { Code = await sm.GetNextTimelineCode(), Name = "Show" };
        await sm.SaveTimeline(timeline);
        Assert.Equal("Show", (await sm.GetTimelineByCode(timeline.Code))!.Name);
        var effect = new Effect { Code = await sm.GetNextEffectCode(), Name = "Chase" };
        await sm.SaveEffect(effect);
        Assert.Equal("Chase", (await sm.GetEffectByCode(effect.Code))!.Name);
        var preset = new Preset { Code = await sm.GetNextPresetCode(), Name = "Warm" };
        await sm.SavePreset(preset);
        await sm.ClonePreset(preset.PresetId);
        await sm.DeletePreset(preset.PresetId);
        // The clone survives deletion of the original, so the single remaining preset must have a
        // different id.
        Assert.NotEqual(preset.PresetId, Assert.Single(await sm.ListPresets(false)).PresetId);

        // Zones and fixtures are also found by code from the cache
        var zone = new Zone { Code = await sm.GetNextZoneCode(), Name = "Stage" };
        await sm.SaveZone(zone);
        var fixture = new FixtureInstance { Code = await sm.GetNextFixtureInstanceCode(), Name = "Par 1", ZoneId = zone.ZoneId, Universe = 1, StartChannel = 1 };
        await sm.SaveFixtureInstance(fixture);
        Assert.Equal(zone.ZoneId, sm.GetZoneFromCode(zone.Code)!.ZoneId);
        Assert.Equal(fixture.FixtureInstanceId, sm.GetFixtureInstanceFromCode(fixture.Code)!.FixtureInstanceId);
        await sm.CloneFixture(fixture.FixtureInstanceId);
        Assert.Equal(2, (await sm.ListFixtureInstancesInZone(zone.ZoneId)).Count);
        await sm.DeleteFixtureInstance(fixture.FixtureInstanceId);
        await sm.DeleteZone(zone.ZoneId);
        // After deletion, the synchronous code lookups return null, so the cache drops deleted
        // zones and fixtures as well as adding new ones.
        Assert.Null(sm.GetZoneFromCode(zone.Code));
        Assert.Null(sm.GetFixtureInstanceFromCode(fixture.Code));

        var profile = new FixtureProfile { Name = "Dimmer", Manufacturer = "Acme" };
        // Profiles have no code; they are addressed by the id that SaveFixtureProfile returns.
        var profileId = (await sm.SaveFixtureProfile(profile)).Id;
        Assert.Equal("Dimmer", (await sm.GetFixtureProfile(profileId))!.Name);
        await sm.DeleteFixtureProfile(profileId);
        Assert.Empty(await sm.ListFixtureProfiles());
    }

    [Fact]
    public async Task CueFilesAreImportedProcessedAndStored_AJsonCueIsNormalized()
    {
        // Five frames: four on universe 3 and one on universe 4 at 80 ms. The expected set of used
        // ids is therefore {3, 4}.
        var pcap = ArtNetCapture(dataFolder, (0, 3, 0), (40, 3, 50), (80, 4, 60), (120, 3, 0), (160, 3, 0));
        var cue = await sm.ImportCue(pcap, "Capture");
        var stored = sm.GetCueFullFileName(cue.CueId, cue.CueType);
        Assert.True(File.Exists(stored));
        // Sorted before comparing, since the order of the used ids is not part of what is checked.
        Assert.Equal([3, 4], (await sm.GetCue(cue.CueId))!.UsedCosmosIds.Order());
        var analysis = Assert.IsType<AnalyzeCueResult>(await sm.ProcessCue(cue, CueProcessTypes.Analyze));
        Assert.Equal([3, 4], analysis.UsedUniverseIds);

        // Renumbering turns {3, 4} into {1, 2} and keeps the earlier file next to the stored one
        // as stored + ".1.archive".
        await sm.ProcessCue(cue, CueProcessTypes.NormalizeCosmosIds);
        Assert.Equal([1, 2], (await sm.GetCue(cue.CueId))!.UsedCosmosIds.Order());
        Assert.True(File.Exists(stored + ".1.archive"));

        // Builds a pdrec file by hand: a 22-byte ASCII header padded with zero bytes, followed by
        // a gzip-compressed tar that holds a metadata entry and one recording entry.
        var pdrec = Path.Combine(dataFolder, "a.pdrec");
        using (var file = File.Create(pdrec))
        {
            file.Write(Encoding.ASCII.GetBytes("Cage".PadRight(22, '\0')));
            // The using declarations end at the closing brace in reverse order: tar, then gzip,
            // then file. This writes the tar trailer and the gzip footer before the file is closed
            // and imported.
            using var gzip = new GZipStream(file, CompressionLevel.Fastest);
            using var tar = new System.Formats.Tar.TarWriter(gzip, System.Formats.Tar.TarEntryFormat.Ustar);
            foreach (var (name, text) in new[] { ("metadata", "{}"), ("recording/0", "0\n0A\n40000000\n0C\n") })
                tar.WriteEntry(new System.Formats.Tar.UstarTarEntry(System.Formats.Tar.TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.ASCII.GetBytes(text)) });
        }
        var splay = Path.Combine(dataFolder, "b.splay");
        // Two records, each 7 leading bytes followed by 511 zero bytes (518 bytes per record). The
        // import is expected to report universes 1 and 2 from them.
        File.WriteAllBytes(splay, [.. new byte[] { 0, 0, 0, 0, 0, 0, 7 }.Concat(new byte[511]), .. new byte[] { 1, 0, 25, 0, 0, 0, 9 }.Concat(new byte[511])]);
        foreach (var (path, universes) in new[] { (pdrec, new[] { 1 }), (splay, new[] { 1, 2 }) })
        {
            var imported = await sm.ImportCue(path);
            Assert.Equal(universes, imported.UsedCosmosIds.Order());
            Assert.True(File.Exists(sm.GetCueFullFileName(imported.CueId, imported.CueType)));
        }

        var jsonCue = new Cue { Code = await sm.GetNextCueCode(), CueType = CueTypes.JSON };
        await sm.SaveCue(jsonCue);
        // The JSON cue's content is written straight to its stored path. Keys 5 and 7 map to the
        // byte arrays [1] and [0, 2].
        File.WriteAllText(sm.GetCueFullFileName(jsonCue.CueId, CueTypes.JSON), JsonConvert.SerializeObject(new Dictionary<int, byte[]> { [5] = [1], [7] = [0, 2] }));
        var masks = Assert.IsType<Dictionary<int, bool[]>>(await sm.ProcessCue(jsonCue, CueProcessTypes.BuildCueFadeMask));
        // For key 7 the mask is false at the 0 value and true at the 2 value.
        Assert.True(masks[7][1] && !masks[7][0]);
        await sm.ProcessCue(jsonCue, CueProcessTypes.NormalizeCosmosIds);
        var normalized = JsonConvert.DeserializeObject<Dictionary<int, byte[]>>(File.ReadAllText(sm.GetCueFullFileName(jsonCue.CueId, CueTypes.JSON)))!;
        // Keys {5, 7} become {1, 3}, not {1, 2}: the lowest key moves to 1 and the distance of 2
        // between the keys stays.
        Assert.Equal([1, 3], normalized.Keys.Order());
    }

    [Fact]
    public async Task SoundContentIsStoredWithItsHash_ReadingAFileNeedsTheAudioManager()
    {
        var wav = Path.Combine(dataFolder, "beep.wav");
        // 1000 zero bytes, not a real WAV file, so nothing here can decode it.
        File.WriteAllBytes(wav, new byte[1000]);
        // No audio output here: the audio manager can't read a sound file
        await Assert.ThrowsAsync<NotSupportedException>(() => sm.ImportSound(wav, "Beep"));

        var sound = new Sound { Code = await sm.GetNextSoundCode(), Name = "Beep", FileFormat = SoundFileFormats.Wav };
        await sm.SaveSound(sound);
        // The duration comes from the supplied SoundData, so storing the content needs no audio
        // decoding. The byte count comes from the 1000-byte file.
        await sm.SaveSoundContent(sound, wav, new SoundData { Duration = Milliseconds.FromMS(500) });
        var stored = await sm.GetSound(sound.SoundId);
        Assert.True(File.Exists(sm.GetSoundFullFileName(sound.SoundId, SoundFileFormats.Wav)));
        Assert.Equal((1000L, 500.0), (stored!.Bytes, stored.FileDurationMS.InternalValue));
        // Only the hash length is checked, so the test holds for any file content.
        Assert.Equal(64, stored.ContentHash!.Length);
    }

    [Fact]
    public async Task FixtureProfileIsImportedFromDaslight_ExportedAndReimportedUnderItsId()
    {
        var file = Path.Combine(dataFolder, "spot.ssl");
        // A minimal library with one manufacturer, one name and a single channel. The UID u1
        // reappears later in the external id DL_u1.
        File.WriteAllText(file, """
            <DLMFILE VERSION="1" TYPE="LIBRARY">
              <SSLLIBRARY SSLLIBRARYUID="u1" SSLLIBRARYNAME="Spot" SSLLIBRARYMANUFACTURER="Acme">
                <SSLGCHANNELS SSLNBCHANNEL="1"><SSLCHANNEL SSLCHANNELNAME="Dimmer" /></SSLGCHANNELS>
              </SSLLIBRARY>
            </DLMFILE>
            """);
        var id = await sm.ImportDaslightProfile(file);
        Assert.Equal(id, await sm.ImportDaslightProfile(file));
        Assert.Equal("Spot", Assert.Single(await sm.ListFixtureProfiles()).Name);

        var exported = await sm.ExportFixtureProfile(id);
        await sm.DeleteFixtureProfile(id);
        // The exported data restores the profile after deletion with its name and external id
        // unchanged.
        var reimported = await sm.ImportFixtureProfile(exported);
        Assert.Equal(("Spot", "DL_u1"), ((await sm.GetFixtureProfile(reimported))!.Name, (await sm.GetFixtureProfile(reimported))!.ExternalId));
    }

    [Fact]
    public async Task SchedulesAreSavedSnoozedAndResumed_WithoutLicenceNoneRuns()
    {
        // An enabled schedule starting today at midnight, saved and then found again by its code.
        var schedule = new Schedule { Code = await sm.GetNextScheduleCode(), Enabled = true, StartDate = DateTime.Today, StartTime = TimeSpan.Zero };
        await sm.SaveSchedule(schedule);
        Assert.Equal(schedule.ScheduleId, (await sm.GetScheduleByCode(schedule.Code))!.ScheduleId);

        // with no display time zone set the server's local time is the machine's
        Assert.Equal(DateTimeKind.Local, sm.LocalNow.Kind);
        // The five-second margin allows for the time between the two clock reads.
        Assert.True((DateTime.Now - sm.LocalNow).Duration() < TimeSpan.FromSeconds(5));
        await sm.SnoozeSchedules(TimeSpan.FromHours(1));
        var serverOperations = app.Services.GetRequiredService<JalneTec.RalriTia.Interfaces.IServerOperations>();
        // A one-hour snooze is active at the current local time, and resuming clears it.
        Assert.NotNull(await serverOperations.GetScheduleSnooze(sm.LocalNow));
        await sm.ResumeSchedules();
        Assert.Null(await serverOperations.GetScheduleSnooze(sm.LocalNow));

        // The lighting licence gates the scheduler: nothing reports a schedule
        Assert.False(app.Services.GetRequiredService<IConfigManager>().HasLightingLicense);
        // Without the licence the schedule info stays empty even though an enabled schedule
        // exists.
        Assert.Equal(string.Empty, sm.ScheduleInfo.Value);
    }

    [Fact]
    public async Task UserFilesAreUploadedRenamedMovedAndDeleted_PathsMayNotLeaveTheFolder()
    {
        await sm.SaveUserFile(UserFolders.Transfer, "", "a.txt", new MemoryStream([1, 2]));
        // Saving a second file under the same name does not overwrite the first: two files are
        // listed.
        await sm.SaveUserFile(UserFolders.Transfer, "", "a.txt", new MemoryStream([3]));
        Assert.Equal(2, (await sm.ListUserFiles(UserFolders.Transfer, "")).Count);

        await sm.RenameUserFile(UserFolders.Transfer, "", "a.txt", "b.png");
        await sm.MoveUserFile(UserFolders.Transfer, "", "b.png", UserFolders.Images);
        // The moved file holds [1, 2], the first upload, so the rename acted on the original a.txt
        // and the second upload was stored under another name.
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(Host.ImageFolder, "b.png")));
        await sm.DeleteUserFile(UserFolders.Images, "", "b.png");
        Assert.Empty(await sm.ListUserFiles(UserFolders.Images, ""));

        await Assert.ThrowsAsync<ArgumentException>(() => sm.SaveUserFile(UserFolders.Transfer, "", "../x.txt", new MemoryStream([1])));
        await Assert.ThrowsAsync<ArgumentException>(() => sm.ListUserFiles(UserFolders.Images, ".."));
        await Assert.ThrowsAsync<ArgumentException>(() => sm.DeleteUserFile(UserFolders.Images, "", "../config/host-config.json"));
        Assert.True(File.Exists(Path.Combine(Host.ConfigFolder, "host-config.json")));
    }

    [Fact]
    public async Task FullBackupIsRestored_OneCueIsImportedFromACueBackup_OldDeletedFilesAreCleanedUp()
    {
        // A cue from a two-frame capture on universe 1, plus an image file, so the full backup has
        // content of both kinds.
        var cue = await sm.ImportCue(ArtNetCapture(dataFolder, (0, 1, 10), (40, 1, 20)), "Keep");
        File.WriteAllBytes(Path.Combine(Host.ImageFolder, "logo.png"), [9]);
        var full = await sm.CreateBackup(BackupDestinationTypes.Local);
        var cueBackup = await sm.CreateCueBackup(cue.CueId);

        var details = await sm.GetBackupDetails(full);
        Assert.Equal(BackupTypes.Full, details.BackupType);
        var info = await sm.GetBackupRestoreInfo(cueBackup);
        var item = Assert.Single(info.Items).SubItem!;
        Assert.Equal(cue.Code, item.Code);

        await sm.DeleteCue(cue.CueId);
        File.Delete(Path.Combine(Host.ImageFolder, "logo.png"));
        // The restore happens first and the checks come after a restart, so they read the restored
        // data through a fresh instance.
        Assert.True(await sm.RestoreBackup(full));
        await Restart();
        Assert.Equal("Keep", (await sm.GetCueByCode(cue.Code))!.Name);
        Assert.True(File.Exists(sm.GetCueFullFileName(cue.CueId, cue.CueType)));
        Assert.True(File.Exists(Path.Combine(Host.ImageFolder, "logo.png")));

        var imported = await sm.ImportBackupCue(cueBackup, item.FileName, item.Folder!);
        Assert.NotEqual(cue.Code, imported.Code);
        // An imported cue gets a new code but keeps the content hash of its source, and its .idx
        // file sits next to its data file.
        Assert.Equal(cue.ContentHash, imported.ContentHash);
        var importedFile = sm.GetCueFullFileName(imported.CueId, imported.CueType);
        Assert.True(File.Exists(importedFile) && File.Exists(Path.ChangeExtension(importedFile, ".idx")));

        // restoring a cue backup adds its cue and keeps the other content, also with a content folder not there yet
        Directory.Delete(Host.SoundFolder, true);
        Assert.True(await sm.RestoreBackup(cueBackup));
        Assert.True(File.Exists(Path.Combine(Host.ImageFolder, "logo.png")) && File.Exists(importedFile));

        var deleted = Path.Combine(Host.CueFolder, "9.cap.deleted");
        File.WriteAllBytes(deleted, [1]);
        // Dated two days back, against a cutoff of one day, so it is old enough to be removed.
        File.SetLastWriteTime(deleted, DateTime.Now.AddDays(-2));
        Assert.Equal((1, 1L), sm.DeleteOldDeletedFiles(DateTime.Now.AddDays(-1)));
        Assert.True(File.Exists(sm.GetCueFullFileName(cue.CueId, cue.CueType)));
    }

    [Fact]
    public async Task FullBackupIsEstimated_PresetsAreBackedUpOneOrAll()
    {
        await sm.ImportCue(ArtNetCapture(dataFolder, (0, 1, 10), (40, 1, 20)), "Keep");
        // The estimate is taken before the backup, so both describe the same content.
        var estimate = await sm.EstimateBackup();
        using (var full = ZipFile.OpenRead(await sm.CreateBackup(BackupDestinationTypes.Local)))
        {
            Assert.Equal(full.Entries.Count - 1, estimate.FileCount);
            // ZipArchiveEntry.Length is the uncompressed size, so the estimate's range is checked
            // against the original file sizes.
            Assert.InRange(full.Entries.Where(x => x.Name != "backup.json").Sum(x => x.Length), estimate.MinBytes, estimate.MaxBytes);
        }

        var warm = new Preset { Code = "P1", Name = "Warm", Entries = new FixtureState { IntensityModifiers = new() { [""] = new() { Intensity = 0.5 } } } };
        await sm.SavePreset(warm);
        await sm.SavePreset(new Preset { Code = "P2", Name = "Cold" });
        // A one-preset backup holds an entry named from the code and the id, as P1-{id}.json.
        var one = await sm.CreatePresetBackup(warm.PresetId);
        var details = await sm.GetBackupDetails(one);
        Assert.Equal((BackupTypes.Preset, "P1"), (details.BackupType, Assert.Single(details.Presets!).Code));
        using (var zip = ZipFile.OpenRead(one))
        using (var reader = new StreamReader(zip.GetEntry($"P1-{warm.PresetId}.json")!.Open()))
            Assert.Equal(0.5, JsonConvert.DeserializeObject<Preset>(reader.ReadToEnd())!.Entries!.IntensityModifiers[""].Intensity);
        // Passing null backs up every preset, here P1 and P2.
        Assert.Equal(["P1", "P2"], (await sm.GetBackupDetails(await sm.CreatePresetBackup(null))).Presets!.Select(x => x.Code).Order());
    }

    [Fact]
    public async Task AWebRecorderSessionTakesCallsWithItsTokenOnly()
    {
        // Called with a null token before any session exists, this must not throw.
        sm.SetRecorderMonitorUniverseId(null, 1);
        Assert.False(sm.IsWebRecorderActive(null!));
        var token = await sm.ActivateWebRecorder("c1");
        sm.SetRecorderMonitorUniverseId(null, 1);
        sm.SetRecorderMonitorUniverseId(token, 2);
        // The last call, made with the session token, decides the monitored universe.
        Assert.Equal(2, sm.MonitorUniverseId);
        sm.ReleaseWebRecorder(token);
        // After release the token no longer counts as active.
        Assert.False(sm.IsWebRecorderActive(token));
    }

    [Fact]
    public async Task PluginSettingsAndCustomMenusAreSavedReadBackAndAnnounced()
    {
        var updates = new List<string>();
        // Collects the plugin name of each announcement until the test ends.
        using var _ = sm.PluginSettingsUpdated.Subscribe(x => updates.Add(x.pluginName));
        await sm.SavePluginSettings("QSYS", new Settings { Pages = { new Page { Title = "Main" } } });
        var read = new Settings();
        await sm.GetAndPopulatePluginSettings("QSYS", read);
        Assert.Equal("Main", Assert.Single(read.Pages).Title);
        // Exactly one announcement for one save.
        Assert.Equal(["QSYS"], updates);
        // A plugin's live settings take each saved value as it is
        var qsys = app.Services.GetRequiredService<QSysManager>();
        await sm.SavePluginSettings("QSYS", new Settings { Pages = { new Page { Title = "Stage" }, new Page { Title = "Lobby" } } });
        await sm.SavePluginSettings("QSYS", new Settings { Pages = { new Page { Title = "Stage" }, new Page { Title = "Lobby" }, new Page { Title = "Bar" } } });
        // After two more saves the live settings hold exactly the three pages of the last save,
        // with nothing left over from the save before it.
        Assert.Equal(["Stage", "Lobby", "Bar"], qsys.Settings.Pages.Select(x => x.Title));

        var menuUpdated = false;
        using var __ = sm.CustomMenuUpdated.Subscribe(_ => menuUpdated = true);
        await sm.SaveCustomMenus([new CustomMenu { Enabled = true }]);
        Assert.True(menuUpdated);
        // The restart shows that the menus were written to disk, not only announced.
        await Restart();
        Assert.True(Assert.Single(await sm.GetCustomMenus()).Enabled);
    }

    [Fact]
    public async Task SystemStateIsRestoredOnTheNextStart_ALegacyFixtureStateIsConverted_UnlicensedShutdownSavesNothing()
    {
        var statePath = Path.Combine(Host.ConfigFolder, "system_state.json");
        // Without a licence, shutdown writes no state file.
        await sm.Shutdown();
        Assert.False(File.Exists(statePath));

        sm.MasterDimmer = 0.25;
        sm.DefaultCueLoop = 3;
        // An explicit save writes the state file, and the next start reads the values back.
        await sm.SaveSystemState();
        await Restart();
        Assert.Equal((0.25, 3), (sm.MasterDimmer, sm.DefaultCueLoop));

        File.Delete(statePath);
        var legacyPath = Path.Combine(Host.ConfigFolder, "fixture_state.json");
        // With only the legacy file present, the next start removes it and writes the current
        // state file in its place.
        File.WriteAllText(legacyPath, "{}");
        await Restart();
        Assert.False(File.Exists(legacyPath));
        Assert.True(File.Exists(statePath));
    }
}

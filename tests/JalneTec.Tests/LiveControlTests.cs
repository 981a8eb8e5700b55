using System.Net;
using System.Net.Sockets;
using JalneTec.PresetData.Types.Fixture;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.StreamIO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using UsefulDotNet.Unit;
using MainDbContext = JalneTec.RalriTia.DataModel.MainDbContext;

namespace JalneTec.Tests;

/// <summary>
/// Live control: fixtures under control written to an Art-Net listener on 127.0.0.1, presets,
/// ambient presets and timelines.
/// </summary>
public class LiveControlTests : IAsyncLifetime
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "LiveControlTests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Port 0 lets the system pick a free port; InitializeAsync points the Art-Net output at that
    /// port.
    /// </summary>
    private readonly UdpClient listener = new(new IPEndPoint(IPAddress.Loopback, 0));
    private LocalServerOperations data = null!;
    private IServerOperations server = null!;
    private HostConfig host = null!;
    private PortOperationManager operations = null!;
    private FixtureManager fixtures = null!;
    /// <summary>
    /// Maps each fixture code to the id the database assigned on save.
    /// </summary>
    private readonly Dictionary<string, int> ids = [];
    private ServiceProvider services = null!;

    public async Task InitializeAsync()
    {
        var output = new OutputManager(NullLogger<OutputManager>.Instance);
        // The Art-Net stream sends to the listener's port.
        output.SetOutput(new ArtNetStream(NullLoggerFactory.Instance, ((IPEndPoint)listener.Client.LocalEndPoint!).Port));
        output.AddMapping(1, StreamPortTypes.ArtNet, null, null, IPAddress.Loopback, 1, 1, null, 0, null);
        var config = new ConfigManager(NullLogger<ConfigManager>.Instance, NullLoggerFactory.Instance, output,
            new ConfigurationBuilder().AddInMemoryCollection([new("DataFolder", folder)]).Build());
        host = config.CurrentHostConfig;
        // Both folders must exist before the migration runs and before any cue file is written.
        Directory.CreateDirectory(host.DatabaseFolder);
        Directory.CreateDirectory(host.CueFolder);
        // The context is disposed as soon as the migration ends.
        await using (var db = new MainDbContext { DatabaseFolder = host.DatabaseFolder })
            await new DatabaseMigrator(NullLoggerFactory.Instance, db).MigrateAsync(host);
        var audio = new NullAudioManager(NullLoggerFactory.Instance);
        operations = new PortOperationManager(NullLoggerFactory.Instance, output, audio,
            [new HighAccuracyTimer("OUTPUT", 25), new HighAccuracyTimer("SCHEDULE", 5)], new MasterClock());
        // The engine side of the server operations and the fixtures, joined as the program joins them
        services = new ServiceCollection()
            .AddSingleton<IServerOperations>(sp => new LocalServerOperations(NullLoggerFactory.Instance, config, operations, audio, sp))
            .AddSingleton<IFixtureManager>(sp => new FixtureManager(NullLoggerFactory.Instance, sp.GetRequiredService<IServerOperations>(), operations, sp))
            .AddSingleton<IMessageServer>(sp => new MessageServer(NullLoggerFactory.Instance, sp.GetRequiredService<IServerOperations>(), operations, audio, sp.GetRequiredService<IFixtureManager>(), config))
            .BuildServiceProvider();
        // The factories resolve through the provider, so the fixture manager and the message
        // server get the same server operations instance that data and server refer to.
        data = (LocalServerOperations)(server = services.GetRequiredService<IServerOperations>());
        fixtures = (FixtureManager)services.GetRequiredService<IFixtureManager>();

        // Fixtures of 4 channels (dimmer, red, green, blue): F1 and F2 in zone Z1, F3 without a zone
        var channels = new[] { FixtureFunctions.Dimmer, FixtureFunctions.Red, FixtureFunctions.Green, FixtureFunctions.Blue }
            .Select((f, i) => new FixtureChannel { Channel = i + 1, Ranges = [new FixtureChannelRangeInt(f, new FixtureRange(), false)] }).ToList();
        var profile = new FixtureProfile { Name = "RGBD", Personalities = [new Personality { Name = "4ch", Channels = channels }] };
        // Saving fills in FixtureProfileId and, below, ZoneId, which the instances then refer to.
        await data.SaveFixtureProfile(profile);
        var zone = new Zone { Code = "Z1" };
        await data.SaveZone(zone);
        // Start channels 1, 5 and 9 put the fixtures side by side on universe 1: F1 on channels
        // 1–4, F2 on 5–8, F3 on 9–12.
        foreach (var (code, zoneId, start) in new[] { ("F1", (int?)zone.ZoneId, 1), ("F2", zone.ZoneId, 5), ("F3", null, 9) })
        {
            var instance = new FixtureInstance { Code = code, ZoneId = zoneId, FixtureProfileId = profile.FixtureProfileId, PersonalityName = "4ch", Universe = 1, StartChannel = start };
            await data.SaveFixtureInstance(instance);
            ids[code] = instance.FixtureInstanceId;
        }
        // The fixtures are saved first, so this call has them to load.
        await fixtures.UpdateFixtures();
    }

    public Task DisposeAsync()
    {
        // Stops the engine's timers before the folder is deleted.
        operations.Dispose();
        listener.Dispose();
        // Pooled SQLite connections keep the database file open; clearing the pools lets the
        // folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
        return Task.CompletedTask;
    }

    /// <summary>The first ArtDmx data of universe 1 whose channels from 1 start with the expected bytes, within 3 s.</summary>
    private byte[] WaitForDmx(params byte[] expected)
    {
        // 600 bytes covers the 18-byte ArtDmx header plus 512 channels.
        var buffer = new byte[600];
        var last = Array.Empty<byte>();
        // A Receive that gets no packet for 3 s throws.
        listener.Client.ReceiveTimeout = 3000;
        var until = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < until)
        {
            var length = listener.Client.Receive(buffer);
            // Channel data starts after the 18-byte ArtDmx header.
            last = buffer[18..length];
            // Frames keep arriving, so older ones are skipped until one starts with the expected
            // bytes.
            if (last.Take(expected.Length).SequenceEqual(expected))
                return last;
        }
        // Fails with the last frame seen, so the message shows what was output instead.
        Assert.Equal(expected, last.Take(expected.Length).ToArray());
        return last;
    }

    /// <summary>
    /// The key is "" for all fixtures, a zone code, or a fixture code, as ResolveEntriesAsync reads
    /// it.
    /// </summary>
    private static FixtureState Color(string key, double red, double green, double blue) =>
        new() { ColorModifiers = new() { [key] = new ColorModifier { Red = red, Green = green, Blue = blue } } };

    [Fact]
    public async Task FixtureControlByIdIsWrittenToTheOutputAndReported()
    {
        // F2 starts at channel 5, and intensity 1, red 1 and green 0.5 are expected as 255, 255
        // and 127. Channels 1–4 (F1) and channel 9 (F3) stay at 0.
        fixtures.UpdateFixtureModifier(ids["F2"], new FixtureModifier { Intensity = 1, Red = 1, Green = 0.5 }, "test", false);
        WaitForDmx(0, 0, 0, 0, 255, 255, 127, 0, 0);

        // A fixture's live modifier, as OSC changes it, is output too
        fixtures.GetFixtureControlData(ids["F2"]).Modifier.Blue = 1;
        // Blue on channel 8 now reads 255 without any further call.
        WaitForDmx(0, 0, 0, 0, 255, 255, 127, 255);
        var status = fixtures.GetAllFixtureControlDataWithInstances().Single(x => x.Instance.Code == "F2").ControlData;
        Assert.Equal((ControlledBy.Manual, ControlledBy.Manual), (status.IntensityControlledBy, status.ColorControlledBy));
        Assert.True(fixtures.HasActiveFixtureControl());
        // WaitOne(0) checks that the handle is set, without blocking.
        Assert.True(fixtures.FixtureControlChangedHandle.WaitOne(0));
    }

    [Fact]
    public async Task PresetEntriesResolvePerFixtureWithFixtureOverZoneOverAll()
    {
        var entries = new FixtureState
        {
            IntensityModifiers = new()
            {
                [""] = new() { Intensity = 0.2 },
                ["Z1"] = new() { Intensity = 0.5 },
                ["F2"] = new() { Intensity = 0.9 },
                ["UNKNOWN"] = new() { Intensity = 1 },
            },
        };
        // F1 takes its zone's 0.5 and F2 its own 0.9 over the zone's, while F3, which has no zone,
        // takes the "" value 0.2. UNKNOWN matches no fixture and yields no entry.
        var resolved = await fixtures.ResolveEntriesAsync(entries);
        Assert.Equal([("F1", 0.5), ("F2", 0.9), ("F3", 0.2)], resolved.IntensityModifiers!.Select(x => (x.Key, x.Value.Intensity)).OrderBy(x => x.Key));
        // With no colour entries given, none come out.
        Assert.Null(resolved.ColorModifiers);
        // Null entries resolve to a state with no intensity entries.
        Assert.Null((await fixtures.ResolveEntriesAsync(null)).IntensityModifiers);
    }

    [Fact]
    public async Task APresetOverAnAmbientPresetFallsBackToItWhenStoppedAndClearingTheAmbientTurnsOff()
    {
        var ambient = new Preset { Code = "AMB", IsAmbient = true };
        // With a zero fade, the red is applied at once.
        await fixtures.ApplyAmbientAsync(Milliseconds.Zero, await fixtures.ResolveEntriesAsync(Color("", 1, 0, 0)), ambient);
        var preset = new Preset { Code = "BLUE" };
        // This fade runs over 300 ms, so the next check waits on the output.
        await fixtures.FadeToStateAsync(Milliseconds.FromMS(300), await fixtures.ResolveEntriesAsync(Color("F1", 0, 0, 1)), preset);

        // The preset fades in over the ambient red: F1 goes from red to blue
        var control = fixtures.GetFixtureControlData(ids["F1"]);
        // F1, on channels 1–4, ends with blue at 255 and red gone.
        WaitForDmx(0, 0, 0, 255);
        Assert.Equal((ControlledBy.Preset, "BLUE"), (control.ColorControlledBy, control.ColorPresetCode));
        // F3 is outside the preset, so it stays under the first ambient preset.
        Assert.Equal((ControlledBy.Ambient, "AMB"), (fixtures.GetFixtureControlData(ids["F3"]).ColorControlledBy, fixtures.GetFixtureControlData(ids["F3"]).ColorPresetCode));
        Assert.Equal(["BLUE"], fixtures.GetActiveTempPresetCodes());
        Assert.Equal(["AMB"], fixtures.GetActiveAmbientPresetCodes());

        // An ambient preset applied while the preset holds F1 leaves F1 alone
        await fixtures.ApplyAmbientAsync(Milliseconds.Zero, await fixtures.ResolveEntriesAsync(Color("", 0, 1, 0)), new Preset { Code = "AMB2", IsAmbient = true });
        Assert.Equal(1, control.Modifier.Blue);

        fixtures.StopPreset("BLUE");
        // Stopping the preset returns F1 to the latest ambient preset, AMB2's green.
        Assert.Equal((0.0, 1.0, 0.0, ControlledBy.Ambient, "AMB2"), (control.Modifier.Red, control.Modifier.Green, control.Modifier.Blue, control.ColorControlledBy, control.ColorPresetCode));
        Assert.Empty(fixtures.GetActiveTempPresetCodes());

        fixtures.ClearAmbientState(Milliseconds.Zero, "AMB2");
        // Clearing AMB2 falls back to AMB's red.
        Assert.Equal((1.0, ControlledBy.Ambient, "AMB"), (control.Modifier.Red, control.ColorControlledBy, control.ColorPresetCode));
        fixtures.ClearAmbientState(Milliseconds.Zero, "AMB");
        // With no ambient preset left, F1 goes off and nothing holds any fixture.
        Assert.Equal((0.0, ControlledBy.None), (control.Modifier.Red, control.ColorControlledBy));
        Assert.False(fixtures.HasActiveFixtureControl());
    }

    /// <summary>
    /// Saves a snapshot cue and writes its file under the cue folder as JSON mapping universe
    /// number to channel bytes.
    /// </summary>
    private async Task<Cue> SnapshotCue(string code, params byte[] universe1)
    {
        var cue = new Cue { Code = code, CueType = CueTypes.Snapshot };
        await data.SaveCue(cue);
        // The file name is built by Cue.GetCueFileName from the cue's id and type, after SaveCue
        // has given the cue its id.
        File.WriteAllText(Path.Combine(host.CueFolder, Cue.GetCueFileName(cue.CueId, cue.CueType)), Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<int, byte[]> { [1] = universe1 }));
        return cue;
    }

    [Fact]
    public async Task ACueAndATimelinePlayToTheOutputAndAToggleStopsThePlayingCue()
    {
        var cue = await SnapshotCue("C1", 10, 20, 30);
        // Playing the cue returns the cue's id.
        Assert.Equal(cue.CueId, await server.PlayCue(cue.CueId, 1, Milliseconds.Zero, Milliseconds.Zero, 0, null, false));
        WaitForDmx(10, 20, 30);
        // The same call with the last argument true is expected to stop the playing cue and return
        // null.
        Assert.Null(await server.PlayCue(cue.CueId, 1, Milliseconds.Zero, Milliseconds.Zero, 0, null, true));
        Assert.False(operations.IsCuePlaying(cue.CueId, 0, null, 0));

        // Cue events of a timeline play as snapshot cues; a comment is left out
        await SnapshotCue("C2", 40, 50);
        var timeline = new JalneTec.RalriTia.BusinessObject.Timeline { Code = "T1", DurationMS = 5000, Loop = 1, Events = [new() { Type = TimelineEventTypes.Cue, PlayCode = "C2" }, new() { Type = TimelineEventTypes.Comment, StartMS = 100 }] };
        await data.SaveTimeline(timeline);
        // The comment event is left out, leaving only the cue event.
        Assert.Single((await services.GetRequiredService<IMessageServer>().BuildTimelineInstance(timeline)).Events);
        Assert.NotNull(await server.PlayTimeline(timeline.TimelineId, null));
        WaitForDmx(40, 50);
        // Stops every running timeline, including the one started here.
        await server.StopAllTimelines();
    }

    [Fact]
    public async Task APresetScaledByTheDimmerIsReleasedByAToggleOrAHoldRelease()
    {
        var preset = new Preset { Code = "P1", Entries = new FixtureState { IntensityModifiers = new() { [""] = new() { Intensity = 1 } } } };
        await data.SavePreset(preset);
        var control = fixtures.GetFixtureControlData(ids["F1"]);

        // The last argument scales the preset: intensity 1 × 0.5 gives 0.5.
        await server.FadeToPreset(preset.PresetId, Milliseconds.Zero, false, 0.5);
        Assert.Equal((0.5, ControlledBy.Preset), (control.Modifier.Intensity, control.IntensityControlledBy));
        // The 0.5 is output as 127 on channel 1 (F1) and on channel 5 (F2).
        WaitForDmx(127, 0, 0, 0, 127);

        // A toggle, or the release of a hold, of the active preset releases it; a toggle of an inactive one applies it
        await server.FadeToPreset(preset.PresetId, Milliseconds.Zero, true, 1);
        // Toggling the active preset releases it: intensity 0, with no control left.
        Assert.Equal((0.0, ControlledBy.None), (control.Modifier.Intensity, control.IntensityControlledBy));
        await server.FadeToPreset(preset.PresetId, Milliseconds.Zero, true, 1);
        // The same toggle, now with the preset inactive, applies it at scale 1.
        Assert.Equal(1.0, control.Modifier.Intensity);
    }

    [Fact]
    public async Task GlobalAndZoneEffectsSelectTheEffectOnTheirFixtures()
    {
        Effect chase = new() { Code = "E1" }, pulse = new() { Code = "E2" };
        await data.SaveEffect(chase);
        await data.SaveEffect(pulse);
        await server.SetGlobalEffectById(chase.EffectId);
        // The zone is taken from the first fixture listed, which must have one.
        await server.SetZoneEffectById(fixtures.GetAllFixtureControlDataWithInstances().First().Instance.ZoneId!.Value, pulse.EffectId);
        // F1 and F2, both in Z1, take the zone effect over the global one, and F3 takes the global
        // one.
        Assert.Equal([pulse.EffectId, pulse.EffectId, chase.EffectId], ids.Values.Select(id => fixtures.GetFixtureControlData(id).SelectedEffectId));
        // An id with no saved effect leaves the global effect unchanged.
        await server.SetGlobalEffectById(999);
        Assert.Equal(chase.EffectId, fixtures.GetFixtureControlData(ids["F3"]).SelectedEffectId);
        // Null clears every fixture's effect, zone effects included.
        await server.SetGlobalEffect(null);
        Assert.All(ids.Values, id => Assert.Equal((null, ControlledBy.None), (fixtures.GetFixtureControlData(id).SelectedEffectId, fixtures.GetFixtureControlData(id).EffectControlledBy)));
    }
}

/*
 * Exercises the running program's StorageManager end to end. Each test gets a fresh data folder,
 * an Art-Net output to loopback, a fixture profile and two fixtures, and reads the program's
 * Art-Net frames from a UDP socket bound to port 6454. Tests act through StorageManager with
 * trigger actions, cues, presets, timelines and fixture control. They then wait for the expected
 * bytes on the wire with WaitForDmx, count frames with CountDmx, or record a level trace with
 * Levels. The broker fixture gives the program an MQTT server for the Shelly check.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using JalneTec.PresetData.Types.Fixture;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using UsefulDotNet.Unit;
using Timeline = JalneTec.RalriTia.BusinessObject.Timeline;

namespace JalneTec.Tests;

/// <summary>
/// Tests in this collection run one at a time, since each one binds UDP port 6454.
/// </summary>
[CollectionDefinition(nameof(ArtNetPort), DisableParallelization = true)]
public class ArtNetPort;

/// <summary>
/// Live control as the program builds and starts it (WebStartup): the program's Art-Net output
/// (to UDP 6454) goes to a listener on 127.0.0.1; cosmos 1 and 2 are Art-Net universes 11 and 12.
/// Fixtures of 4 channels (dimmer, red, green, blue) on cosmos 1: F1 in zone Z1 at channel 1, F2 without a zone at 5.
/// The program's MQTT broker is a mosquitto on 127.0.0.1.
/// </summary>
[Collection(nameof(ArtNetPort))]
public class StorageManagerLiveTests(MosquittoBroker broker) : IAsyncLifetime, IClassFixture<MosquittoBroker>
{
    private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "StorageManagerLiveTests-" + Guid.NewGuid().ToString("n"));
    /// <summary>
    /// Receives the program's Art-Net output; ReuseAddress is set before binding the fixed port.
    /// </summary>
    private readonly Socket listener = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private WebApplication app = null!;
    private StorageManager sm = null!;
    private Zone zone = null!;
    /// <summary>
    /// FixtureInstanceId by fixture code, filled in InitializeAsync and read by Control.
    /// </summary>
    private readonly Dictionary<string, int> ids = [];

    public async Task InitializeAsync()
    {
        listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 6454));
        app = WebStartup.Build([$"--DataFolder={dataFolder}", "--Mqtt:Server=127.0.0.1", $"--Mqtt:Port={broker.Port}"]);
        sm = app.Services.GetRequiredService<StorageManager>();
        // StartCosmosId 1, StartUniverseId 11 and UniverseCount 2 set the cosmos-to-universe
        // mapping that the WaitForDmx(11) and WaitForDmx(12) calls rely on.
        await sm.SaveOutput(new Output { Code = "A", Enabled = true, OutputType = StreamPortTypes.ArtNet, Destination = "127.0.0.1", StartCosmosId = 1, StartUniverseId = 11, UniverseCount = 2 });

        // Channel i + 1 gets the i-th function, so a fixture at start channel s has its dimmer at
        // s and red, green and blue at s + 1 to s + 3.
        var channels = new[] { FixtureFunctions.Dimmer, FixtureFunctions.Red, FixtureFunctions.Green, FixtureFunctions.Blue }
            .Select((f, i) => new FixtureChannel { Channel = i + 1, Ranges = [new FixtureChannelRangeInt(f, new FixtureRange(), false)] }).ToList();
        var profile = new FixtureProfile { Name = "RGBD", Personalities = [new Personality { Name = "4ch", Channels = channels }] };
        await sm.SaveFixtureProfile(profile);
        await sm.SaveZone(zone = new Zone { Code = "Z1" });
        // F1 (zone Z1) covers channels 1 to 4 and F2 (no zone) covers 5 to 8, so an expectation of
        // eight bytes spans both fixtures.
        foreach (var (code, zoneId, start) in new[] { ("F1", (int?)zone.ZoneId, 1), ("F2", null, 5) })
        {
            var instance = new FixtureInstance { Code = code, ZoneId = zoneId, FixtureProfileId = profile.FixtureProfileId, PersonalityName = "4ch", Universe = 1, StartChannel = start };
            await sm.SaveFixtureInstance(instance);
            ids[code] = instance.FixtureInstanceId;
        }
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
        listener.Dispose();
        // Closes pooled SQLite connections so the data folder can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dataFolder, true);
    }

    /// <summary>The first ArtDmx data of the Art-Net universe whose channels from 1 start with the expected bytes, within 3 s.</summary>
    private void WaitForDmx(int universe, params byte[] expected)
    {
        var buffer = new byte[600];
        var last = Array.Empty<byte>();
        // Each Receive blocks for up to 3 s; if no packet comes it throws SocketException and the
        // test fails.
        listener.ReceiveTimeout = 3000;
        var until = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < until)
        {
            var length = listener.Receive(buffer);
            // An ArtDmx frame carries its data from byte 18 and its universe at byte 14, compared
            // here with universe − 1, so universe 12 matches 11; shorter packets and other
            // universes are skipped.
            if (length < 18 || buffer[14] != universe - 1)
                continue;
            last = buffer[18..length];
            // Frames are checked by prefix only, so later channels may hold anything.
            if (last.Take(expected.Length).SequenceEqual(expected))
                return;
        }
        // Reached only on timeout, to report the last frame seen against the expected bytes.
        Assert.Equal(expected, last.Take(expected.Length).ToArray());
    }

    /// <summary>The ArtDmx packets of the Art-Net universe that arrive within 2 s from now.</summary>
    private int CountDmx(int universe)
    {
        var buffer = new byte[600];
        // Drops queued packets, so only frames sent from now on are counted.
        while (listener.Available > 0)
            listener.Receive(buffer);
        var count = 0;
        for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 2000;)
        {
            // Poll waits up to 100 ms (100_000 µs), so the 2 s window still ends when no packet
            // comes.
            if (listener.Poll(100_000, SelectMode.SelectRead) && listener.Receive(buffer) >= 18 && buffer[14] == universe - 1)
                count++;
        }
        return count;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms for about 3 s, then asserts once more, so a timeout fails the test.
        for (var i = 0; i < 60 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>Channel 1 of the ArtDmx frames of Art-Net universe 12 from the action on, until the cue has stopped playing (at most 8 s).</summary>
    private async Task<List<byte>> Levels(Cue cue, Func<Task> action)
    {
        var operations = app.Services.GetRequiredService<PortOperationManager>();
        var buffer = new byte[600];
        // Drops frames sent before the action, so the trace starts with it.
        while (listener.Available > 0)
            listener.Receive(buffer);
        await action();
        var levels = new List<byte>();
        var until = DateTime.UtcNow.AddSeconds(8);
        // Keeps reading while packets are still queued after the cue has stopped, so the final
        // frames, including the last fade step, are recorded.
        while ((operations.IsCuePlaying(cue.CueId, 0, null, 0) && DateTime.UtcNow < until) || listener.Available > 0)
        {
            if (listener.Available == 0)
                await Task.Delay(10);
            else if (listener.Receive(buffer) > 18 && buffer[14] == 11)
                levels.Add(buffer[18]);
        }
        return levels;
    }

    /// <summary>An Art-Net capture of cosmos 2 with a frame each period (channel 1 at the levels), imported as a cue.</summary>
    private Task<Cue> CaptureCue(byte[] levels, int periodMS = 25) =>
        sm.ImportCue(StorageManagerTests.ArtNetCapture(dataFolder, [.. levels.Select((level, i) => (i * periodMS, 2, level))]));

    private async Task<Cue> SnapshotCue(string code, params byte[] cosmos2)
    {
        var cue = new Cue { Code = code, CueType = CueTypes.Snapshot };
        await sm.SaveCue(cue);
        // Written after SaveCue, so the cue's new id gives the file name; the JSON maps cosmos 2
        // to its channel bytes, starting at channel 1.
        File.WriteAllText(sm.GetCueFullFileName(cue.CueId, cue.CueType), Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<int, byte[]> { [2] = cosmos2 }));
        return cue;
    }

    /// <summary>
    /// Reads a fixture's current control state through the fixture manager.
    /// </summary>
    private FixtureControlData Control(string code) => app.Services.GetRequiredService<IFixtureManager>().GetFixtureControlData(ids[code]);

    /// <summary>
    /// Zero fades, so levels change at once.
    /// </summary>
    private static TriggerActionBase Action(TriggerActionTypes type, string? code = null, TriggerActionMode mode = TriggerActionMode.Normal) =>
        new() { Type = type, PlayCode = code, Mode = mode, FadeInDurationMS = 0, FadeOutDurationMS = 0 };

    [Fact]
    public async Task ATriggerPlaysACue_ATogglePressOrAClearStopsIt()
    {
        var cue = await SnapshotCue("C1", 10, 20, 30);
        var operations = app.Services.GetRequiredService<PortOperationManager>();
        bool Playing() => operations.IsCuePlaying(cue.CueId, 0, null, 0);

        await sm.ProcessTriggerAction(Action(TriggerActionTypes.PlayCue, "C1"));
        WaitForDmx(12, 10, 20, 30);
        // Toggle stops a cue that is playing; the toggle below starts it again.
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.PlayCue, "C1", TriggerActionMode.Toggle));
        await Until(() => !Playing());

        await sm.ProcessTriggerAction(Action(TriggerActionTypes.PlayCue, "C1", TriggerActionMode.Toggle));
        await Until(Playing);
        // Clear stops the cue that the toggle started.
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.Clear));
        await Until(() => !Playing());
    }

    [Fact]
    public async Task ASnapshotCueIsSavedWithItsContent_ItPlaysToArtNetAndToAShellyOutput()
    {
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var shelly = new MqttClientFactory().CreateMqttClient();
        shelly.ApplicationMessageReceivedAsync += e =>
        {
            received.TrySetResult(e.ApplicationMessage.ConvertPayloadToString());
            return Task.CompletedTask;
        };
        await shelly.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", broker.Port).Build());
        await shelly.SubscribeAsync("shellies/kitchen/color/0/set");
        // The Shelly output reads cosmos 2, which output A also sends as universe 12, so one cue
        // feeds both.
        await sm.SaveOutput(new Output { Code = "S", Enabled = true, OutputType = StreamPortTypes.VirtualOutput, OutputProtocol = OutputProtocols.ShellyRGB, DestinationAddress = "kitchen", StartCosmosId = 2 });

        // SaveCueSnapshot writes the cue's file as well as the cue, which the next line checks.
        var cue = (await sm.SaveCueSnapshot(new Dictionary<int, byte[]> { [2] = [10, 20, 30, 40] }, "Look", null))!;
        Assert.True(File.Exists(sm.GetCueFullFileName(cue.CueId, cue.CueType)));
        await sm.PlayCue(cue.CueId, fadeInDuration: Milliseconds.Zero);
        WaitForDmx(12, 10, 20, 30, 40);
        // Channels 1 to 4 of cosmos 2 come out as red, green, blue and white.
        Assert.Contains("\"red\":10,\"green\":20,\"blue\":30,\"white\":40", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task TheOutputConfigsEndOfDataAndFrequencyReachTheOutput()
    {
        // RepeatLastFrame keeps sending after the cue's two frames end; at 20 Hz about 40 frames
        // fall into CountDmx's 2 s window, and the range 25 to 55 allows for timing.
        app.Services.GetRequiredService<IConfigManager>().UpdateOutputConfig(new OutputConfig { EndOfDataOperation = EndOfDataOperations.RepeatLastFrame, OutputFrequencyInt = 20 });
        var cue = await sm.ImportCue(StorageManagerTests.ArtNetCapture(dataFolder, (0, 2, 10), (40, 2, 20)), "Short");
        var operations = app.Services.GetRequiredService<PortOperationManager>();
        await sm.PlayCue(cue.CueId, loop: 1);
        await Until(() => !operations.IsCuePlaying(cue.CueId, 0, null, 0));

        // After the end of data the last frame repeats, 20 times a second
        Assert.InRange(CountDmx(12), 25, 55);
    }

    [Fact]
    public async Task AProcessedCuePlaysFromAPositionThroughItsNewIndex()
    {
        // Black for 400 ms, then 1, 2, 3, ... every 40 ms: trimmed, 8 is the first after 250 ms
        var capture = StorageManagerTests.ArtNetCapture(dataFolder, Enumerable.Range(0, 30).Select(i => (i * 40, 2, (byte)Math.Max(0, i - 9))).ToArray());
        var cue = await sm.ImportCue(capture, "Capture");
        // TrimBlack drops the dark start, so level k sits at (k − 1) × 40 ms: 7 at 240 ms and 8 at
        // 280 ms, which makes the start position of 250 ms begin at 8.
        await sm.ProcessCue(cue, CueProcessTypes.TrimBlack);
        await sm.PlayCue(cue.CueId, loop: 1, fadeInDuration: Milliseconds.Zero, startPos: Milliseconds.FromMS(250));
        WaitForDmx(12, 8);
    }

    [Fact]
    public async Task CuesFadeInAndOut_ASecondCueOnTheLayerTakesOver_AFadeOutEndsAtZero_EachLoopPlaysItsLastFrame()
    {
        // Frames every 25 ms unless given: low and high hold 100 and 200 for 1.2 s, ramp climbs
        // from 100 to 163 over 1.6 s, slowRamp climbs from 100 to 176 in steps of 4 every 100 ms,
        // and loop has five rising frames ending at 190.
        var low = await CaptureCue([.. Enumerable.Repeat((byte)100, 48)]);
        var high = await CaptureCue([.. Enumerable.Repeat((byte)200, 48)]);
        var ramp = await CaptureCue([.. Enumerable.Range(100, 64).Select(x => (byte)x)]);
        var slowRamp = await CaptureCue([.. Enumerable.Range(25, 20).Select(x => (byte)(x * 4))], 100);
        var still = await SnapshotCue("S", 200);
        var loop = await CaptureCue([150, 160, 170, 180, 190]);

        // A fade-in starts dark, for a recorded cue and for a static one (which then fades out by hand)
        var fadeIn = await Levels(high, () => sm.PlayCue(high.CueId, 1, Milliseconds.FromMS(600), Milliseconds.Zero));
        var staticFadeIn = await Levels(still, async () =>
        {
            await sm.PlayCue(still.CueId, 1, Milliseconds.FromMS(600), Milliseconds.Zero);
            await Task.Delay(900);
            await sm.FadeOutCue(Milliseconds.FromMS(100));
        });
        // A fade-in shows as a first non-zero level below 100 that is later followed by the full
        // 200.
        Assert.All([fadeIn, staticFadeIn], x => Assert.True(x.First(l => l != 0) < 100 && x.Contains(200), string.Join(",", x)));

        // A second cue on the layer takes over from the playing one
        await sm.PlayCue(low.CueId, 1, Milliseconds.Zero, Milliseconds.Zero);
        WaitForDmx(12, 100);
        await sm.PlayCue(high.CueId, 1, Milliseconds.Zero, Milliseconds.Zero);
        WaitForDmx(12, 200);

        // The ramps from 100 (1.6 s at 40 Hz, 2 s at 10 Hz) fade out over their last 400 ms: at full well past their first
        // second, dark at their end; the fixtures, faded out by their fade-in, fade back in with the fade-out
        sm.UpdateFixtureControl("F2", new FixtureModifier { Intensity = 1 }, "test");
        foreach (var cue in new[] { ramp, slowRamp })
        {
            var fadeOut = await Levels(cue, () => sm.PlayCue(cue.CueId, 1, Milliseconds.FromMS(200), Milliseconds.FromMS(400)));
            // A level from 130 to 163 shows the ramp played at full past its start, and the last
            // recorded level must be 0 after the fade-out.
            Assert.True(fadeOut.Any(x => x is >= 130 and < 164) && fadeOut[^1] == 0, string.Join(",", fadeOut));
            WaitForDmx(11, 0, 0, 0, 0, 255);
        }

        // A fade-in over the lit fixtures takes them to 0 while the cue plays; a stop, after the fade or in its middle, gives them back
        foreach (var stopAfter in new[] { 0, 300 })
        {
            await sm.PlayCue(still.CueId, 1, Milliseconds.FromMS(1000), Milliseconds.Zero);
            if (stopAfter == 0)
                WaitForDmx(11, 0, 0, 0, 0, 0);
            await Task.Delay(stopAfter);
            await sm.StopFilePlayback();
            WaitForDmx(11, 0, 0, 0, 0, 255);
        }

        // A fade-out by hand ends at 0, also while the thread pool is busy (which ran the cue's stop before its last step was sent)
        using var busy = new CancellationTokenSource();
        // Keeps thread-pool threads busy yielding until cancelled.
        var spinner = Task.Run(async () => { while (!busy.IsCancellationRequested) await Task.Yield(); });
        for (var i = 0; i < 3; i++)
        {
            await sm.PlayCue(still.CueId, 1, Milliseconds.Zero, Milliseconds.Zero);
            WaitForDmx(12, 200);
            // The last level recorded after the fade-out by hand must be 0.
            Assert.Equal(0, (await Levels(still, () => sm.FadeOutCue(Milliseconds.FromMS(100))))[^1]);
        }
        await busy.CancelAsync();
        await spinner;

        // Each of three loops ends on the cue's last frame, not only the last loop
        var loops = await Levels(loop, () => sm.PlayCue(loop.CueId, 3, Milliseconds.Zero, Milliseconds.Zero));
        // Counts the runs that start at 190, the cue's last frame; at least two of them show that
        // the earlier loops ended on it too.
        Assert.True(loops.Where((x, i) => x == 190 && (i == 0 || loops[i - 1] != 190)).Count() >= 2, string.Join(",", loops));
    }

    [Fact]
    public async Task TimelinePresetEventsReachTheFixtures_FixturesPlayAgainAfterATimelineOfCues()
    {
        await SnapshotCue("C1", 77);
        // The key "" applies the entry to every fixture: WARM sets full intensity and COOL half.
        await sm.SavePreset(new Preset { Code = "WARM", Entries = new FixtureState { IntensityModifiers = new() { [""] = new() { Intensity = 1 } } } });
        await sm.SavePreset(new Preset { Code = "COOL", Entries = new FixtureState { IntensityModifiers = new() { [""] = new() { Intensity = 0.5 } } } });
        // C1 starts with the timeline, and WARM at 300 ms and COOL at 900 ms follow within its 1.5
        // s.
        var withPresets = new Timeline { Code = "T1", DurationMS = 1500, Loop = 1, Events = [new() { Type = TimelineEventTypes.Cue, PlayCode = "C1" },
            new() { Type = TimelineEventTypes.Preset, PlayCode = "WARM", StartMS = 300 }, new() { Type = TimelineEventTypes.Preset, PlayCode = "COOL", StartMS = 900 }] };
        var cuesOnly = new Timeline { Code = "T2", DurationMS = 300, Loop = 1, Events = [new() { Type = TimelineEventTypes.Cue, PlayCode = "C1" }] };
        await sm.SaveTimeline(withPresets);
        await sm.SaveTimeline(cuesOnly);
        var status = app.Services.GetRequiredService<PortOperationManager>().OperationStatus;

        await sm.PlayTimeline(withPresets.TimelineId);
        // WARM puts both dimmers, channels 1 and 5, at 255; COOL's 0.5 is expected as 127.
        WaitForDmx(11, 255, 0, 0, 0, 255);
        WaitForDmx(11, 127, 0, 0, 0, 127);
        WaitForDmx(12, 77);
        await Until(() => !status.Value.IsPlaying(PlayingDataTypes.Timeline, withPresets.TimelineId));

        await sm.PlayTimeline(cuesOnly.TimelineId);
        await Until(() => !status.Value.IsPlaying(PlayingDataTypes.Timeline, cuesOnly.TimelineId));
        // After a timeline of cues only, a manual change must still reach F2.
        sm.UpdateFixtureControl("F2", new FixtureModifier { Intensity = 1 }, "test");
        WaitForDmx(11, 0, 0, 0, 0, 255);
    }

    [Fact]
    public async Task PresetsResolvePerFixture_NormalHolds_ToggleFlips_FlashLastsWhilePressed()
    {
        // An entry for a fixture wins over its zone's, which wins over the one for all ("")
        var preset = new Preset { Code = "P1", Entries = new FixtureState { IntensityModifiers = new() { [""] = new() { Intensity = 0.2 }, ["Z1"] = new() { Intensity = 1 } } } };
        await sm.SavePreset(preset);
        var normal = Action(TriggerActionTypes.Preset, "P1");
        await sm.ProcessTriggerAction(normal);
        // F1 in Z1 takes its zone's 1 (255); F2 has no zone and takes the "" entry, 0.2 × 255 =
        // 51.
        WaitForDmx(11, 255, 0, 0, 0, 51);
        Assert.Equal((ControlledBy.Preset, "P1"), (Control("F2").IntensityControlledBy, Control("F2").IntensityPresetCode));
        // In Normal mode the release changes nothing, and a second press keeps the preset in
        // control.
        await sm.ProcessTriggerRelease(normal);
        await sm.ProcessTriggerAction(normal);
        Assert.Equal(ControlledBy.Preset, Control("F1").IntensityControlledBy);

        var toggle = Action(TriggerActionTypes.Preset, "P1", TriggerActionMode.Toggle);
        // The preset is still active from the Normal presses, so this toggle clears it.
        await sm.ProcessTriggerAction(toggle);
        Assert.Equal((0.0, ControlledBy.None), (Control("F1").Modifier.Intensity, Control("F1").IntensityControlledBy));
        await sm.ProcessTriggerRelease(toggle);
        await sm.ProcessTriggerAction(toggle);
        Assert.Equal(1.0, Control("F1").Modifier.Intensity);
        // Clears it again, so the flash starts with nothing applied.
        await sm.ProcessTriggerAction(toggle);

        var flash = Action(TriggerActionTypes.Preset, "P1", TriggerActionMode.Flash);
        // A second press while held keeps the flash; only the release ends it, and the fixtures
        // then fade back to 0.
        await sm.ProcessTriggerAction(flash);
        await sm.ProcessTriggerAction(flash);
        Assert.Equal(ControlledBy.Preset, Control("F1").IntensityControlledBy);
        await sm.ProcessTriggerRelease(flash);
        await Until(() => Control("F1").IntensityControlledBy == ControlledBy.None);
        WaitForDmx(11, 0, 0, 0, 0, 0);

        // An ambient preset by toggle: a second press clears it; a preset not marked ambient is not applied
        await sm.SavePreset(new Preset { Code = "AMB", IsAmbient = true, Entries = new FixtureState { ColorModifiers = new() { [""] = new() { Red = 1 } } } });
        var ambient = Action(TriggerActionTypes.FadeAmbientPreset, "AMB", TriggerActionMode.Toggle);
        await sm.ProcessTriggerAction(ambient);
        Assert.Equal((1.0, ControlledBy.Ambient), (Control("F2").Modifier.Red, Control("F2").ColorControlledBy));
        await sm.ProcessTriggerAction(ambient);
        await Until(() => Control("F2").ColorControlledBy == ControlledBy.None);
        // P1 is not marked ambient, so F1 stays uncontrolled.
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.FadeAmbientPreset, "P1"));
        Assert.Equal(ControlledBy.None, Control("F1").IntensityControlledBy);
    }

    [Fact]
    public async Task APresetReachesTheWireAfterBackToBackFixturePlayerRestarts()
    {
        await sm.SavePreset(new Preset { Code = "ON", Entries = new FixtureState { IntensityModifiers = new() { [""] = new() { Intensity = 1 } } } });
        await sm.SavePreset(new Preset { Code = "OFF", Entries = new FixtureState { IntensityModifiers = new() { [""] = new() { Intensity = 0 } } } });
        var operations = app.Services.GetRequiredService<PortOperationManager>();
        for (var i = 0; i < 4; i++)
        {
            // As two fixture saves close together restart it
            operations.RestartFixturePlayer();
            operations.RestartFixturePlayer();
            await sm.ProcessTriggerAction(Action(TriggerActionTypes.Preset, i % 2 == 0 ? "ON" : "OFF"));
            // ON and OFF alternate, giving 255 or 0 on both dimmers, channels 1 and 5.
            var level = (byte)(i % 2 == 0 ? 255 : 0);
            WaitForDmx(11, level, 0, 0, 0, level);
        }
    }

    [Fact]
    public async Task TriggersFlipMuteAndSchedules_SwitchBanks_TapTheTempo_PlaySoundsWithoutAudio()
    {
        // Each SetMasterMute action flips the mute.
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.SetMasterMute));
        Assert.True(sm.MasterMute);
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.SetMasterMute));
        Assert.False(sm.MasterMute);

        var schedule = new Schedule { Code = "S1", Enabled = true, StartDate = DateTime.Today };
        await sm.SaveSchedule(schedule);
        // ScheduleEnable flips Enabled, here from true to false.
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.ScheduleEnable, "S1"));
        Assert.False((await sm.GetScheduleByCode("S1"))!.Enabled);

        // An explicit surface wins over the caller's; the next bank wraps around; a bank the surface lacks is refused
        var surface = new ControlSurface { Name = "Desk", Banks = [new(), new(), new()] };
        await sm.SaveControlSurface(surface);
        var id = surface.ControlSurfaceId;
        // TargetControlSurfaceId wins over callerSurfaceId 999.
        await sm.ProcessTriggerAction(new() { Type = TriggerActionTypes.SwitchControlSurfaceBank, TargetControlSurfaceId = id, TargetBankIndex = 2 }, callerSurfaceId: 999);
        Assert.Equal(2, sm.ControlSurfaceActiveBanks[id]);
        // With no target, the caller's surface moves on from bank 2; with three banks this wraps
        // to 0.
        await sm.ProcessTriggerAction(new() { Type = TriggerActionTypes.NextControlSurfaceBank }, callerSurfaceId: id);
        Assert.Equal(0, sm.ControlSurfaceActiveBanks[id]);
        // Index 3 lies beyond banks 0 to 2, so the active bank stays 0.
        await sm.ProcessTriggerAction(new() { Type = TriggerActionTypes.SwitchControlSurfaceBank, TargetBankIndex = 3 }, callerSurfaceId: id);
        Assert.Equal(0, sm.ControlSurfaceActiveBanks[id]);

        // Two taps 300 ms apart set 200 BPM (a delay can end a little early against the tap clock)
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.MetronomeTap));
        await Task.Delay(300);
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.MetronomeTap));
        Assert.InRange(app.Services.GetRequiredService<IMetronomeManager>().CurrentBpm, 170, 205);

        // No audio output: the sound is found, nothing plays
        var sound = new Sound { Code = "SND", Name = "Rain", FileFormat = SoundFileFormats.Wav };
        await sm.SaveSound(sound);
        await sm.ProcessTriggerAction(Action(TriggerActionTypes.Sound, "SND", TriggerActionMode.Toggle));
        Assert.Null(await sm.PlaySound(sound.SoundId));
        Assert.IsType<NullAudioManager>(app.Services.GetRequiredService<IAudioManager>());

        // An undefined action type throws NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => sm.ProcessTriggerAction(new() { Type = (TriggerActionTypes)99 }));
    }

    [Fact]
    public async Task FixturesControlledByCodeAreOutputAndReported_MasterAndZoneDimmersFadeThem()
    {
        sm.UpdateFixtureControl("F1", new FixtureModifier { Intensity = 1, Red = 1 }, "test");
        sm.UpdateFixtureControl("F2", new FixtureModifier { Intensity = 1, Green = 1, Blue = 0.5 }, "test");
        // An unknown fixture code changes nothing on the wire.
        sm.UpdateFixtureControl("NONE", new FixtureModifier { Intensity = 1 }, "test");
        // F1 is dimmer 255, red 255, green 0, blue 0; F2 is dimmer 255, red 0, green 255, and blue
        // 0.5, expected as 127.
        WaitForDmx(11, 255, 255, 0, 0, 255, 0, 255, 127);
        var status = await sm.GetFixtureControlData(ids["F2"]);
        Assert.Equal((1.0, ControlledBy.Manual, ControlledBy.Manual), (status.Modifier.Green, status.IntensityControlledBy, status.ColorControlledBy));

        await sm.FadeMasterDimmer(Milliseconds.FromMS(200), 0.5);
        // A master of 0.5 takes both dimmers to 127 and leaves the colours alone.
        WaitForDmx(11, 127, 255, 0, 0, 127);
        Assert.Equal(0.5, sm.MasterDimmer);
        await sm.FadeZoneDimmer(zone.ZoneId, Milliseconds.Zero, 0);
        // Zone Z1 at 0 darkens only F1; F2 has no zone and stays at 127.
        WaitForDmx(11, 0, 255, 0, 0, 127);
        Assert.Equal(0.0, sm.GetZoneDimmer(zone.ZoneId));

        // Master volume and mute are part of the state sent to clients
        sm.MasterVolume = 0.3;
        sm.MasterMute = true;
        await Until(() => sm.CurrentStateChanged.Value is { MasterVolume: 0.3, MasterMute: true });
    }
}

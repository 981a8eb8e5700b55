/*
 * Tests the fixture-profile importers and the schedule manager. A hand-built keyed archive and a
 * library XML file are written into a temporary folder, which Dispose deletes. Each file is
 * imported, and the resulting profile's names, channels and DMX output are checked. The
 * ScheduleManager tests call CheckSchedules at fixed times with a callback that either logs or
 * throws. They then inspect that log and the states GetScheduleData reports.
 */
using Claunia.PropertyList;
using JalneTec.PresetData.Types.Fixture;
using JalneTec.RalriTia.BusinessLogic;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging.Abstractions;

namespace JalneTec.Tests;

public class BusinessLogicTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own "bl-tests" folder and
    /// never sees another test's files.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("bl-tests").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Builds a keyed archive: objects are appended to "$objects" and referenced by UID.
    /// </summary>
    private sealed class Archive
    {
        /// <summary>
        /// Slot 0 holds "$null", so UID 0 stands for nil and the first real object gets UID 1.
        /// </summary>
        public readonly NSArray Objects = new(new NSString("$null"));

        /// <summary>
        /// Returns the index of the appended object as its UID; with only "$null" present, the
        /// first Add returns UID 1.
        /// </summary>
        public UID Add(NSObject o)
        {
            Objects.Add(o);
            return new UID((ulong)(Objects.Count - 1));
        }

        /// <summary>
        /// The class description is added before the dictionary, so it gets the lower UID. On a
        /// fresh archive, Obj("X") stores the class at UID 1 and returns UID 2.
        /// </summary>
        public UID Obj(string className, params (string key, NSObject value)[] members)
        {
            var d = new NSDictionary { { "$class", Add(new NSDictionary { { "$classname", className } }) } };
            foreach (var (key, value) in members)
                d.Add(key, value);
            return Add(d);
        }

        /// <summary>
        /// An array is archived as an "NSArray" object whose "NS.objects" holds the UIDs of its
        /// items.
        /// </summary>
        public UID Array(params NSObject[] items) => Obj("NSArray", ("NS.objects", new NSArray(items)));
    }

    private static (string, NSObject) M(string key, NSObject value) => (key, value);

    [Fact]
    public void ImportLightkeyProfile_FromKeyedArchive()
    {
        var a = new Archive();
        var guid = Guid.NewGuid();
        // A setting whose "$0" is a two-element old-style array holding the range start and end.
        // It gets an empty params dictionary unless one is passed.
        UID Setting(int start, int end, UID? parameters = null)
        {
            var range = a.Obj("_NSKeyedCoderOldStyleArray", M("NS.count", new NSNumber(2)), M("$0", new NSNumber(start)), M("$1", new NSNumber(end)));
            var p = parameters ?? a.Obj("NSDictionary", M("NS.keys", new NSArray()), M("NS.objects", new NSArray()));
            return a.Obj("LXSetting", M("params", p), M("$0", range));
        }
        UID Capability(string cls, int channel, UID setting) =>
            a.Obj(cls, M("channel", new NSNumber(channel)), M("settings", a.Array(setting)));

        // Maps "componentName" to "Red"; the test expects this to give the third channel the Red
        // function.
        var redParams = a.Obj("NSDictionary", M("NS.keys", new NSArray(a.Add(new NSString("componentName")))), M("NS.objects", new NSArray(a.Add(new NSString("Red")))));
        // customName points at UID 0, the "$null" slot, so the personality has no stored name; the
        // test expects the imported name to be "3Ch".
        var personality = a.Obj("LXPersonality", M("customName", new UID(0UL)), M("capabilities", a.Array(
            Capability("LXIntensityCapability", 1, Setting(0, 255)),
            Capability("LXIntensityFineCapability", 2, Setting(0, 255)),
            Capability("LXColorComponentCapability", 3, Setting(0, 255, redParams)))));
        var profile = a.Obj("LXFixtureProfile",
            M("name", a.Add(new NSString("Par"))),
            M("manufacturer", a.Add(new NSString("Acme"))),
            M("UUID", a.Obj("NSUUID", M("NS.uuidbytes", new NSData(guid.ToByteArray())))),
            M("panTime", new NSNumber(1.5)),
            M("personalities", a.Array(personality)));
        // "$top" names the root object, and "$objects" is the one table that every UID indexes.
        var root = new NSDictionary
        {
            { "$archiver", "NSKeyedArchiver" }, { "$version", 100000 },
            { "$top", new NSDictionary { { "fixtureProfile", profile } } }, { "$objects", a.Objects },
        };
        var file = Path.Combine(folder, "par.lxfixture");
        PropertyListParser.SaveAsBinary(root, new FileInfo(file));

        // The importer's result is nullable, hence the "!".
        var result = LightkeyImporter.ImportFixtureProfile(NullLogger.Instance, file)!;

        // ExternalId is the archived UUID with an "LK_" prefix, and the 1.5 pan time comes back as
        // a decimal.
        Assert.Equal(("Par", "Acme", $"LK_{guid}", 1.5m), (result.Name, result.Manufacturer, result.ExternalId, result.PanTime));
        var p = Assert.Single(result.Personalities);
        Assert.Equal("3Ch", p.Name);
        // Intensity and IntensityFine both import as Dimmer and differ only in IsFine.
        Assert.Equal(new[] { (1, FixtureFunctions.Dimmer, false), (2, FixtureFunctions.Dimmer, true), (3, FixtureFunctions.Red, false) },
            p.Channels.Select(c => (c.Channel, c.Ranges.Single().Function, c.Ranges.Single().IsFine)));

        var dmx = new byte[512];
        // Start address 1 writes to dmx[0..2]. Full intensity fills coarse and fine with 255, and
        // Red 0.5 is expected as 127.
        result.PopulateDmxData(dmx, 1, p, new FixtureModifier { Intensity = 1.0, Red = 0.5 }, 1.0, new FixtureInstance());
        Assert.Equal(new byte[] { 255, 255, 127 }, dmx.Take(3));
    }

    [Fact]
    public void ImportDaslightProfile_FromLibraryXml()
    {
        var file = Path.Combine(folder, "spot.ssl");
        // Pan with a fine partner (SSLCHANNELLSB="1", 16-bit index 0), plus a Gobo channel with
        // two presets, the second of which runs to 300.
        File.WriteAllText(file, """
            <DLMFILE VERSION="1" TYPE="LIBRARY">
              <SSLLIBRARY SSLLIBRARYUID="u1" SSLLIBRARYNAME="Spot" SSLLIBRARYMANUFACTURER="Acme">
                <SSLGCHANNELS SSLNBCHANNEL="3">
                  <SSLCHANNEL SSLCHANNELNAME="Pan" />
                  <SSLCHANNEL SSLCHANNELNAME="Pan fine" SSLCHANNELLSB="1" SSLCHANNEL16BITSINDEX="0" />
                  <SSLCHANNEL SSLCHANNELNAME="Gobo">
                    <SSLPRESETS SSLNBPRESET="2">
                      <SSLPRESET SSLPRESETNAME="Open" SSLPRESETMIN="0" SSLPRESETMAX="9" />
                      <SSLPRESET SSLPRESETNAME="Star" SSLPRESETMIN="10" SSLPRESETMAX="300" />
                    </SSLPRESETS>
                  </SSLCHANNEL>
                </SSLGCHANNELS>
              </SSLLIBRARY>
            </DLMFILE>
            """);

        var result = DaslightImporter.ImportFixtureProfile(NullLogger.Instance, file);

        // ExternalId is the library UID with a "DL_" prefix.
        Assert.Equal(("Spot", "Acme", "DL_u1"), (result.Name, result.Manufacturer, result.ExternalId));
        var p = result.GetPersonality("3Ch")!;
        var pan = Assert.Single(p.GetSingleFunctions());
        // Pan and Pan fine merge into one single function, with the coarse byte on channel 1 and
        // the fine byte on channel 2.
        Assert.Equal((FixtureFunctions.PanNormal, 1, 2), (pan.Function, pan.ChannelRange!.Channel, pan.ChannelRangeFine!.Channel));
        var gobo = Assert.Single(p.GetMultiFunctions());
        // The Star preset's 300 is expected to come back as 255, the top of a DMX byte.
        Assert.Equal(new[] { ("Open", 0, 9), ("Star", 10, 255) }, gobo.ChannelRanges.Select(r => (r.Range.Name!, (int)r.Range.Start, (int)r.Range.End)));
    }

    /// <summary>
    /// A daily schedule starting 1 Jan 2030, with code and name "S" plus the id; start and end
    /// times are parsed from "hh:mm".
    /// </summary>
    private static Schedule Daily(int id, int priority, string start, string end) => new()
    {
        ScheduleId = id, Code = $"S{id}", Name = $"S{id}", Enabled = true, Priority = priority,
        StartDate = new DateTime(2030, 1, 1), StartTime = TimeSpan.Parse(start), EndTime = TimeSpan.Parse(end),
    };

    [Fact]
    public async Task ScheduleManager_RunsHighestPriorityDueSchedule_EndsOthersAndHonoursSnooze()
    {
        var log = new List<string>();
        // The start callback logs the start and returns an end action that logs "end" when the
        // manager invokes it.
        var manager = new ScheduleManager(NullLoggerFactory.Instance, (now, s) =>
        {
            log.Add($"start {s.Code}");
            return Task.FromResult<Func<Task>>(() => { log.Add($"end {s.Code}"); return Task.CompletedTask; });
        });
        // S1 runs 09:00–12:00 at priority 1 and S2 runs 09:30–10:30 at priority 5; the test
        // expects the larger number to win.
        manager.RefreshScheduler(new List<Schedule> { Daily(1, 1, "09:00", "12:00"), Daily(2, 5, "09:30", "10:30") });
        var day = new DateTime(2030, 1, 2);

        // At 10:00 both schedules are due, but only S2 is started.
        var info = await manager.CheckSchedules(day.AddHours(10));
        Assert.Equal(new[] { "start S2" }, log);
        Assert.StartsWith("Running schedule 'S2'", info);
        Assert.Equal(ScheduleStates.Running, manager.GetScheduleData().Single(x => x.ScheduleId == 2).State);

        // S2's window is over: it ends and the lower-priority S1, still due, takes over.
        await manager.CheckSchedules(day.AddHours(10.75));
        // At 10:45 the log shows S1 starting before S2's end action runs.
        Assert.Equal(new[] { "start S2", "start S1", "end S2" }, log);

        // Past S1's end nothing runs; while snoozed nothing starts.
        await manager.CheckSchedules(day.AddHours(12.5));
        Assert.Equal("end S1", log.Last());
        // Snooze until 11:00 the next day. The 10:00 check that day, when both schedules are due
        // again, must leave the log at four entries.
        manager.SnoozeUntil = day.AddDays(1).AddHours(11);
        info = await manager.CheckSchedules(day.AddDays(1).AddHours(10));
        Assert.Equal(4, log.Count);
        Assert.StartsWith("Schedules snoozed until", info);
        Assert.All(manager.GetScheduleData(), x => Assert.Equal(ScheduleStates.Snoozed, x.State));
    }

    [Fact]
    public async Task ScheduleManager_FailedStartIsHeldBack_DisabledAndEditedAreSkipped()
    {
        int starts = 0;
        // Every start attempt throws; the counter records how many attempts were made.
        var manager = new ScheduleManager(NullLoggerFactory.Instance, (now, s) => { starts++; throw new InvalidOperationException(); });
        var disabled = Daily(3, 9, "09:00", "12:00");
        disabled.Enabled = false;
        // S1 is due at 10:00. S3 is due but disabled. S4 (20:00–21:00) is then put into edit mode.
        manager.RefreshScheduler(new List<Schedule> { Daily(1, 1, "09:00", "12:00"), disabled, Daily(4, 2, "20:00", "21:00") });
        manager.SetScheduleInEditMode(4);
        var now = new DateTime(2030, 1, 2, 10, 0, 0);

        await manager.CheckSchedules(now);
        // A second check one minute later; the single start recorded below shows the failed S1 was
        // not retried.
        await manager.CheckSchedules(now.AddMinutes(1));

        Assert.Equal(1, starts);
        var data = manager.GetScheduleData().ToDictionary(x => x.ScheduleId, x => x.State);
        Assert.Equal((ScheduleStates.ErrorSnooze, ScheduleStates.Disabled, ScheduleStates.InEdit), (data[1], data[3], data[4]));
    }
}

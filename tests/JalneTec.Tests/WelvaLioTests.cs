/*
 * Integration tests that run the WelvaLio DMX code over loopback UDP sockets and temporary files.
 * Rig connects the output manager to an Art-Net stream aimed at a local listener, with either a
 * bare stream scheduler or a full port operation manager behind it. Its Receive method reads back
 * the ArtDmx payloads and counts ArtSync packets. Other helpers write Art-Net captures, .pdrec
 * archives and .splay cues to temp paths recorded in tempFiles, and Dispose deletes those files
 * with their index files. File tests open each file through FileFormatProber and InputReader, turn
 * the frames into compact strings with Describe, and compare the strings.
 */
using System.Buffers;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.DeviceIO;
using JalneTec.WelvaLio.FileIO;
using JalneTec.WelvaLio.Process;
using JalneTec.WelvaLio.Processor.Transform;
using JalneTec.WelvaLio.StreamIO;
using Microsoft.Extensions.Logging.Abstractions;
using UsefulDotNet.Unit;

namespace JalneTec.Tests;

public class WelvaLioTests : IDisposable
{
    /// <summary>
    /// Paths made by TempFile, or recorded files added by tests. Dispose deletes each one together
    /// with the index file name IndexBuilder derives from it.
    /// </summary>
    private readonly List<string> tempFiles = [];

    public void Dispose()
    {
        // File.Delete does not throw for a missing file, so this also works for the many paths
        // that never got an index file.
        foreach (var path in tempFiles.SelectMany(x => new[] { x, IndexBuilder.GetIndexFilename(x) }))
            File.Delete(path);
    }

    /// <summary>
    /// The output path as the program joins it: OutputManager with the Art-Net output mapped to a
    /// listener on 127.0.0.1, a 25 ms timer and the scheduler.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// Stands in for the Art-Net node. It is bound to an OS-chosen loopback port, and that port
        /// is handed to ArtNetStream as its send port.
        /// </summary>
        public readonly UdpClient Listener = new(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly OutputManager Output = new(NullLogger<OutputManager>.Instance);
        /// <summary>
        /// Only one of Scheduler and Operations is built, depending on the constructor flag. The
        /// other stays null, and Dispose skips it through the null-conditional calls.
        /// </summary>
        public readonly StreamScheduler Scheduler = null!;
        public readonly PortOperationManager Operations = null!;
        public readonly UdpClient Input = new(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Output ticks every 25 ms. This matches the 25 ms frame spacing that StageFrames and the
        /// capture helpers use.
        /// </summary>
        private readonly HighAccuracyTimer timer = new("OUTPUT", 25);
        private readonly HighAccuracyTimer scheduleTimer = new("SCHEDULE", 5);
        /// <summary>
        /// Accumulates across all Receive calls on this rig, so tests can only check that it has
        /// grown.
        /// </summary>
        public int Syncs;

        /// <summary>With operations, PortOperationManager is built as the program builds it (it makes its own scheduler).</summary>
        public Rig(bool operations = false)
        {
            // The client was bound just to claim a free loopback end point. It is released so that
            // the end point can be passed to ArtNetStream as its input address.
            var inputEndPoint = (IPEndPoint)Input.Client.LocalEndPoint!;
            Input.Dispose();
            var artNet = new ArtNetStream(NullLoggerFactory.Instance, ((IPEndPoint)Listener.Client.LocalEndPoint!).Port, inputEndPoint);
            Output.SetOutput(artNet);
            // Maps universe 1 to Art-Net on loopback with sync enabled. Receive's port-address 0
            // filter relies on this mapping.
            Output.AddMapping(1, StreamPortTypes.ArtNet, null, null, IPAddress.Loopback, 1, 1, null, 0, null, sendSync: true);
            Output.SetRecordInputType(StreamPortTypes.ArtNet);
            if (operations)
            {
                // Takes both timers and its own MasterClock. The operation tests reach its
                // scheduler through Operations.StreamScheduler.
                Operations = new PortOperationManager(NullLoggerFactory.Instance, Output, new NullAudioManager(NullLoggerFactory.Instance), [timer, scheduleTimer], new MasterClock());
                Operations.SetDmxRecorder(artNet);
                // A fresh unbound client connected to the released input end point. Tests use it
                // to inject ArtDmx and ArtSync packets as if from a console.
                Input = new UdpClient();
                Input.Connect(inputEndPoint);
            }
            else
                Scheduler = new StreamScheduler(NullLogger.Instance, timer, new MasterClock(), Output) { MergeMode = MergeModes.Htp };
        }

        /// <summary>ArtDmx data of universe 1 until max frames or a silence; ArtSync is counted.</summary>
        public List<byte[]> Receive(int max, int silenceMS = 500)
        {
            var frames = new List<byte[]>();
            // Each blocking Receive gives up after silenceMS. The SocketException that follows
            // ends the loop, so "until silence" is how tests detect that output has stopped.
            Listener.Client.ReceiveTimeout = silenceMS;
            var buffer = new byte[600];
            try
            {
                // An ArtSync packet does not add to frames, so max counts data frames only.
                while (frames.Count < max)
                {
                    var len = Listener.Client.Receive(buffer);
                    // Every packet must carry the Art-Net ID. The opcode is little-endian in bytes
                    // 8–9, so byte 9 is 0x52 for OpSync and 0x50 for OpDmx.
                    Assert.Equal("Art-Net\0"u8.ToArray(), buffer[..8]);
                    // ArtDmx is kept only when SubUni (byte 14) and Net (byte 15) are both zero.
                    // Its channel data starts at byte 18 after the two-byte length field.
                    if (buffer[9] == 0x52)
                        Syncs++;
                    else if (buffer[9] == 0x50 && buffer[14] == 0 && buffer[15] == 0)
                        frames.Add(buffer[18..len]);
                }
            }
            catch (SocketException)
            {
            }

            return frames;
        }

        public void Dispose()
        {
            // The players and scheduler are disposed before the timers that drive them and the
            // outputs they write to. The listener goes last.
            Operations?.Dispose();
            Scheduler?.Dispose();
            Input.Dispose();
            timer.Dispose();
            scheduleTimer.Dispose();
            Output.DisposeAllOutputs();
            Listener.Dispose();
        }
    }

    private static IMemoryOwner<byte> Dmx(params byte[] values)
    {
        // Pool rentals can be longer than 512 bytes and may hold old contents. Only the first 512
        // bytes are cleared, which is one DMX universe.
        var owner = MemoryPool<byte>.Shared.Rent(512);
        owner.Memory.Span[..512].Clear();
        // The values fill the leading channels. A call with no values leaves an all-black frame.
        values.CopyTo(owner.Memory.Span);
        return owner;
    }

    private static IStreamStager StageFrames(StreamScheduler scheduler, IPlayer player, int count, Func<int, byte[]> values, byte? mergePriority = null)
    {
        // Tests clear the returned stager's Disabled flag after staging. That way all queued data
        // is in place before playback starts.
        var stager = scheduler.GetStreamStager(NullLogger.Instance, player, false);
        for (var i = 0; i < count; i++)
        {
            // Frame i is stamped at i × 25 ms on universe 1. Each frame is queued right after it
            // is staged, so frames reach the scheduler one at a time in order.
            stager.StageData(i * 25, 1, Dmx(values(i)), FrameDataOperations.Normal, null, mergePriority: mergePriority);
            stager.QueueStagedData();
        }

        // Marks the end of the stream, which makes the scheduler's end-of-data operation apply
        // after the last frame.
        stager.QueueEndOfData();
        return stager;
    }

    /// <summary>
    /// With no priority on B, HTP takes the higher level per channel: max(100, 50) = 100 and
    /// max(10, 200) = 200. When B has merge priority 150, B's levels 50 and 200 win outright.
    /// </summary>
    [Theory]
    [InlineData(null, new byte[] { 100, 200 })]
    [InlineData((byte)150, new byte[] { 50, 200 })]
    public void SchedulerMergesTwoSourcesByPriorityThenHtpAndSendsArtNet(byte? priorityOfB, byte[] expected)
    {
        using var rig = new Rig();
        using var player = new FixturePlayer(NullLoggerFactory.Instance, rig.Scheduler);
        // Both sources play through the same FixturePlayer and are enabled one after the other
        // below.
        var a = StageFrames(rig.Scheduler, player, 20, _ => [100, 10]);
        var b = StageFrames(rig.Scheduler, player, 20, _ => [50, 200], priorityOfB);
        a.Disabled = false;
        b.Disabled = false;

        var frames = rig.Receive(10);

        Assert.Equal(10, frames.Count);
        // Only the first frame is excluded from the check. Every later frame must show the merged
        // result on both channels.
        Assert.All(frames.Skip(1), f => Assert.Equal(expected, f[..2]));
        Assert.True(rig.Syncs > 0);
    }

    /// <summary>
    /// Each case gives the expected count of frames holding the last value 8 and of frames holding
    /// 0. For example, StopWithBlackout sends 8 once, then four black frames, then stops, and
    /// Receive returns on the silence.
    /// </summary>
    [Theory]
    [InlineData(EndOfDataOperations.RepeatLastFrame, -1, 0)]
    [InlineData(EndOfDataOperations.Blackout, 1, -1)]
    [InlineData(EndOfDataOperations.StopWithHoldAtLast, 4, 0)]
    [InlineData(EndOfDataOperations.StopWithBlackout, 1, 4)]
    public void EndOfDataRepeatsBlacksOutOrStops(EndOfDataOperations operation, int lastFrames, int zeroFrames)
    {
        using var rig = new Rig();
        using var player = new FixturePlayer(NullLoggerFactory.Instance, rig.Scheduler);
        // Set before staging, so the eight frames and their end of data use this operation.
        rig.Scheduler.DefaultEndOfDataOperation = operation;
        StageFrames(rig.Scheduler, player, 8, i => [(byte)(i + 1)]).Disabled = false;

        var frames = rig.Receive(30);

        // A late tick sends only the newest due frame, so values may be skipped but keep their order
        var played = frames.Select(f => f[0]).Where(v => v != 0).Distinct().ToList();
        // Values are checked after removing zeros and duplicates. This tolerates repeats and
        // skipped values while still requiring an ascending order that ends on 8.
        Assert.Equal(played.Order(), played);
        Assert.Equal(8, played[^1]);
        // -1: the operation goes on for as long as the test listens
        foreach (var (expected, actual) in new[] { (lastFrames, frames.Count(f => f[0] == 8)), (zeroFrames, frames.Count(f => f[0] == 0)) })
        {
            // For an operation that never stops, ten matching frames out of the 30 received is
            // taken as proof that it continues.
            if (expected < 0)
                Assert.True(actual >= 10, $"{actual} frames");
            else
                Assert.Equal(expected, actual);
        }
    }

    [Fact]
    public void TimedFadersAddedBeforeTheFirstFrameRunToTheirEnd()
    {
        using var rig = new Rig();
        using var player = new FixturePlayer(NullLoggerFactory.Instance, rig.Scheduler);
        var stager = StageFrames(rig.Scheduler, player, 10, _ => [100]);
        var dimmer = 1.0;
        // The stager has played nothing yet, so it has no clock reading
        var faders = new[] { stager.AddFader("A", Milliseconds.Zero, 100, v => dimmer = v, 1, 0), stager.AddFader("B", Milliseconds.Zero, 100, [new FaderData(1, 0, _ => { })]) };
        stager.Disabled = false;

        // Ten frames span 250 ms, which is more than the faders' 100 ms. Both must therefore have
        // completed, and dimmer must end exactly at 0.
        Assert.Equal(10, rig.Receive(10).Count);
        Assert.All(faders, f => Assert.True(f.Completed));
        Assert.Equal(0, dimmer);
    }

    [Fact]
    public void FixturePlayerPlaysRealtimeWithMasterAndFaderDimming()
    {
        using var rig = new Rig();
        // HasAnyEnabledFixtures is set so the player outputs at all. MasterDimmer 0.5 halves
        // everything it sends.
        using var player = new FixturePlayer(NullLoggerFactory.Instance, rig.Scheduler) { HasAnyEnabledFixtures = true, MasterDimmer = 0.5 };
        player.SetBackgroundDmx(1, [0, 0, 200]);
        // The realtime callback writes 255 × dimmer to channel 1. At master 0.5 that is 127.5,
        // which the byte cast truncates to 127.
        player.PlayRealtime((_, dimmer) => player.GetWriteBuffer(1)[0] = (byte)(255 * dimmer));

        // Channel 3 comes from the background DMX: 200 × 0.5 = 100.
        Assert.Contains(rig.Receive(10), f => f[0] == 127 && f[2] == 100);

        // Fades PlayerFadeDimmer from 1 to 0 over 100 ms. Within the next 20 frames both the
        // realtime channel and the background channel must reach 0.
        player.AddFader("FADE", null, 100, v => player.PlayerFadeDimmer = v, 1.0, 0.0);

        Assert.Contains(rig.Receive(20), f => f[0] == 0 && f[2] == 0);
    }

    [Fact]
    public async Task OutputAddedAgainKeepsSendingAndOptimizedSyncReachesEveryDestination()
    {
        using var first = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)first.Client.LocalEndPoint!).Port;
        using var second = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));
        // OptimizeSend is on. The test checks that each destination still gets both its data and
        // the sync.
        var output = new OutputManager(NullLogger<OutputManager>.Instance) { OptimizeSend = true };
        var artNet = new ArtNetStream(NullLoggerFactory.Instance, port);
        output.SetOutput(artNet);
        foreach (var listener in new[] { first, second })
            output.AddMapping(1, StreamPortTypes.ArtNet, null, null, ((IPEndPoint)listener.Client.LocalEndPoint!).Address, 1, 1, null, 0, null, sendSync: true);
        // Setting the same output a second time must keep the existing mappings working.
        output.SetOutput(artNet);

        await output.SendDmx(Milliseconds.Zero, 1, new byte[] { 5, 0 });
        await output.SendSync(Milliseconds.Zero);

        foreach (var listener in new[] { first, second })
        {
            // A one-second timeout makes a missing packet fail the test instead of hanging it.
            listener.Client.ReceiveTimeout = 1000;
            var buffer = new byte[600];
            // ArtDmx, then ArtSync
            Assert.Equal([0x50, 0x52], Enumerable.Range(0, 2).Select(_ => listener.Client.Receive(buffer) > 0 ? buffer[9] : (byte)0));
        }
        // Not in a using block, so it is called explicitly after the assertions.
        output.DisposeAllOutputs();
    }

    [Fact]
    public void UniverseMapperRemapsWithWildcards()
    {
        var mapper = new UniverseMapper();
        var nodeA = IPAddress.Parse("10.0.0.1");
        // Universe 1 from nodeA becomes universe 5 and keeps its destination.
        mapper.AddUniverseMapping(nodeA, 1, null, false, 5);
        // Universe 2 from any source is sent to loopback and keeps its number.
        mapper.AddUniverseMapping(null, 2, IPAddress.Loopback, false, null);
        // Any universe from nodeA becomes universe 9 with a null destination. The first two rules
        // still take precedence for universes 1 and 2.
        mapper.AddUniverseMapping(nodeA, null, null, true, 9);

        Assert.Equal((nodeA, 5), mapper.TransformData(DmxDataFrame.CreateFrame(1, 0, [1], nodeA, 1)).Select(f => (f.Destination, f.UniverseId)).Single());
        Assert.Equal((IPAddress.Loopback, 2), mapper.TransformData(DmxDataFrame.CreateFrame(2, 0, [1], nodeA, 1)).Select(f => (f.Destination, f.UniverseId)).Single());
        Assert.Equal(((IPAddress?)null, 9), mapper.TransformData(DmxDataFrame.CreateFrame(3, 0, [1], nodeA, 1)).Select(f => (f.Destination, f.UniverseId)).Single());
        // Universe 3 sent to loopback matches no rule, so the frame is dropped rather than passed
        // through.
        Assert.Empty(mapper.TransformData(DmxDataFrame.CreateFrame(3, 0, [1], IPAddress.Loopback, 1)));
    }

    [Fact]
    public void ImageGeneratorMakesPngGraphAndAnimatedGif()
    {
        var generator = new ImageGenerator();
        // One all-zero frame and one all-255 frame. This makes the full-level pixels easy to
        // locate.
        var frames = new List<byte[]> { new byte[512], Enumerable.Repeat((byte)255, 512).ToArray() };

        using var png = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(generator.GenerateImageFromDmxDataStatic(frames));
        // The static graph for these two frames is 68 × 40 pixels. The two checked pixels at
        // opposite corners must be full red.
        Assert.Equal((68, 40), (png.Width, png.Height));
        Assert.Equal(255, png[0, 38].R);
        Assert.Equal(255, png[67, 0].R);

        using var gif = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(generator.GenerateImageFromDmxDataPixels(frames, 10));
        // The animated GIF has one image per DMX frame, and the all-255 frame starts with a
        // full-red pixel.
        Assert.Equal(2, gif.Frames.Count);
        Assert.Equal(255, gif.Frames[1][0, 0].R);
    }

    [Fact]
    public void DmxPacketManagerParsesSerialFrames()
    {
        var manager = new DmxPacketManager();
        var received = new List<(byte Label, byte[] Data)>();
        manager.PacketReceived += (_, e) => received.Add((e.Label, e.PacketData));

        // Packets follow the 0x7E start, label, little-endian length, data and 0xE7 end layout.
        // The leading 0x00 is skipped. The label-5 packet, whose data byte is followed by 0x00
        // instead of 0xE7, is not reported. The label-8 packet has a length of 0.
        manager.AddData([0x00, 0x7E, 0x06, 0x03, 0x00, 1, 2, 3, 0xE7, 0x7E, 0x05, 0x01, 0x00, 9, 0x00, 0x7E, 0x08, 0x00, 0x00, 0xE7]);

        Assert.Equal(["6:1,2,3", "8:"], received.Select(r => $"{r.Label}:{string.Join(",", r.Data)}"));
    }

    private string TempFile(string extension)
    {
        // A GUID in the name keeps parallel tests from colliding. The path is registered before it
        // is returned, so it is cleaned up even if the test fails.
        tempFiles.Add(Path.Combine(Path.GetTempPath(), $"welvalio-{Guid.NewGuid():n}{extension}"));
        return tempFiles[^1];
    }

    /// <summary>Writes frames (timestamp, universe, data; universe 0 = sync) with the writer CreateDataWriter makes.</summary>
    private string WriteArtNetCapture(params (int TimestampMS, int Universe, byte[] Data)[] frames)
    {
        var path = TempFile(".pcap");
        // Uses the program's own writer factory, so the reader tests check that its output can be
        // read back.
        var writer = OutputProcessor.CreateDataWriter(FileOutputOptions.PcapArtNet, path, Guid.NewGuid(), "test");
        foreach (var (ts, universe, data) in frames)
            writer.Output(universe == 0 ? DmxDataOutputPacket.CreateSync(0, ts, 0, 0, null) : DmxDataOutputPacket.CreateFullFrame(0, ts, 0, universe, IPAddress.Loopback, data, 0));
        ((IDisposable)writer).Dispose();
        return path;
    }

    /// <summary>A .pdrec: "Cage" header, then gzip tar with metadata and recording/n (n = universe - 1).</summary>
    private string WritePdRec(params (int Universe, string Lines)[] recordings)
    {
        var path = TempFile(".pdrec");
        using var file = File.Create(path);
        // The "Cage" magic is padded with NULs to a 22-byte header. The gzip stream follows
        // directly after it.
        file.Write(Encoding.ASCII.GetBytes("Cage".PadRight(22, '\0')));
        // The using declarations dispose in reverse order: tar, then gzip, then file. The tar is
        // finished before gzip flushes and before the file closes.
        using var gzip = new GZipStream(file, CompressionLevel.Fastest);
        using var tar = new TarWriter(gzip, TarEntryFormat.Ustar);
        // The metadata entry is prepended so it comes first. Recordings are named recording/n with
        // n = universe − 1.
        foreach (var (name, text) in recordings.Select(r => ($"recording/{r.Universe - 1}", r.Lines)).Prepend(("metadata", "{\"description\":\"test\"}")))
            tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.ASCII.GetBytes(text)) });
        return path;
    }

    private static async Task<List<InputFrame>> ReadAll(IInputReader reader)
    {
        var frames = new List<InputFrame>();
        // GetFrame returns null at the end of the data, which ends the loop.
        while (await reader.GetFrame() is { } frame)
            frames.Add(frame);
        return frames;
    }

    /// <summary>
    /// Turns frames into text of the form "timestamp:universe=first byte". Universes within a frame
    /// are joined with "+" and frames with spaces.
    /// </summary>
    private static string Describe(IEnumerable<InputFrame> frames) =>
        string.Join(" ", frames.Select(f => $"{f.TimestampMS.InternalValue}:" + string.Join("+", f.DmxData.Select(d => $"{d.UniverseId}={d.Data[0]}"))));

    [Fact]
    public async Task ArtNetCaptureWrittenByTheWriterIsReadBackThroughTheProber()
    {
        // Two universes per timestamp, each group closed by a sync packet (universe 0).
        var path = WriteArtNetCapture((0, 1, [10, 0]), (0, 2, [20, 0]), (0, 0, []), (40, 1, [11, 0]), (40, 2, [21, 0]), (40, 0, []));

        // The prober must recognise the capture as Art-Net from the file itself.
        var file = FileFormatProber.ProbeAndOpenFile(path);
        Assert.Equal(FileFormats.ArtNet, file!.FileFormat);
        using var reader = new InputReader(NullLogger.Instance, file);
        reader.Rewind();
        var frames = await ReadAll(reader);

        // Each sync closes a group, so the four data packets read back as two frames with two
        // universes each. The syncs themselves do not show up as frames.
        Assert.Equal("0:1=10+2=20 40:1=11+2=21", Describe(frames));
        Assert.True(reader.HasSyncFrames);
        Assert.Equal(IPAddress.Loopback, frames[0].DmxData[0].Destination);
    }

    [Fact]
    public async Task PdRecAndSPlayCuesAreReadToTheirEnd()
    {
        // Timestamps are in nanoseconds and data is hex. For example, 40000000 becomes 40 ms and
        // 0C becomes 12. Universe 2's frame at 20 ms is placed between universe 1's frames at 0
        // and 40.
        var pdrec = WritePdRec((1, "0\n0A0B\n40000000\n0C0D\n"), (2, "20000000\nFF\n"));
        using (var reader = new InputReader(NullLogger.Instance, FileFormatProber.ProbeAndOpenFile(pdrec)!))
        {
            reader.Rewind();
            Assert.Equal("0:1=10 20:2=255 40:1=12", Describe(await ReadAll(reader)));
        }

        var splay = TempFile(".splay");
        // Each 518-byte record holds a little-endian two-byte universe index (0 means universe 1),
        // a little-endian four-byte timestamp in ms, then 512 channels. The second record is
        // universe 2 at 25 ms with level 9.
        File.WriteAllBytes(splay, [.. new byte[] { 0, 0, 0, 0, 0, 0, 7 }.Concat(new byte[511]), .. new byte[] { 1, 0, 25, 0, 0, 0, 9 }.Concat(new byte[511])]);
        var file = FileFormatProber.ProbeAndOpenFile(splay);
        Assert.IsType<SPlayCueFileReader>(file);
        using (var reader = new InputReader(NullLogger.Instance, file))
        {
            reader.Rewind();
            Assert.Equal("0:1=7 25:2=9", Describe(await ReadAll(reader)));
        }

        // The same .splay extension with other content must make the prober return null instead of
        // a reader.
        File.WriteAllText(splay, "not a cue");
        Assert.Null(FileFormatProber.ProbeAndOpenFile(splay));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task BuildIndexThenJumpSeeksThroughTheIndex(bool pdrec)
    {
        // Both formats hold ten frames of level i at i × 25 ms. For pdrec that is i × 25,000,000
        // ns, with i written as two hex digits.
        var path = pdrec
            ? WritePdRec((1, string.Concat(Enumerable.Range(0, 10).Select(i => $"{i * 25_000_000}\n{i:X2}\n"))))
            : WriteArtNetCapture(Enumerable.Range(0, 10).Select(i => (i * 25, 1, new byte[] { (byte)i, 0 })).ToArray());
        // The indexing reader is closed before the file and its index are opened again.
        using (var reader = new InputReader(NullLogger.Instance, FileFormatProber.ProbeAndOpenFile(path)!))
        {
            reader.Rewind();
            await new BuildIndex().Execute(new ProcessorContext { Log = NullLogger.Instance, SourceFilename = path }, reader);
        }

        using var indexed = new InputReader(NullLogger.Instance, FileFormatProber.ProbeAndOpenFile(path)!);
        // The index is attached before Rewind and JumpToPosition, so the jump can seek through it.
        indexed.SetIndexFile(IndexBuilder.GetIndexFilename(path));
        indexed.Rewind();
        Assert.True(indexed.JumpToPosition(150));
        var frame = await indexed.GetFrame();

        // 150 ms is frame i = 6. The first frame after a jump is marked with the Jump operation.
        Assert.Equal((150.0, (byte)6, FrameDataOperations.Jump), (frame!.TimestampMS.InternalValue, frame.DmxData[0].Data[0], frame.Operation));
        // The index stores 16 bytes per frame, so ten frames give 160 bytes.
        Assert.Equal(16L * 10, new FileInfo(IndexBuilder.GetIndexFilename(path)).Length);
    }

    [Fact]
    public async Task CueProcessingCommandsRunThroughTheProcessorContext()
    {
        // Black, then 25 ms steps with jitter, back to the first lit level, then black again
        var path = WriteArtNetCapture((0, 1, [0, 0]), (27, 1, [5, 0]), (48, 1, [6, 0]), (76, 1, [5, 0]), (100, 1, [0, 0]));
        // Each command gets a freshly opened and rewound reader of the same capture.
        IInputReader Open()
        {
            var reader = new InputReader(NullLogger.Instance, FileFormatProber.ProbeAndOpenFile(path)!);
            reader.Rewind();
            return reader;
        }

        var analyzer = new Analyzer(NullLoggerFactory.Instance);
        await analyzer.Analyze(Open());
        // The interval is adjusted to 25 ms. The length is 125 ms, which is the last timestamp 100
        // plus one interval. Only universe 1 is present, and no sync was written.
        Assert.Equal((25.0, 125.0, 1, false), (analyzer.AdjustedIntervalMS!.Value.InternalValue, analyzer.Length.InternalValue, analyzer.Universes.Single().UniverseId, analyzer.SyncFrameDetected));
        Assert.Equal(2, analyzer.MisalignedTimestamps);

        // Commands that produce output write through an OutputWriter into a new capture, which is
        // then read back and described. Commands that only read leave a ResultObject, which is
        // returned as JSON instead.
        async Task<string> Run(IProcessCommand command, IDictionary<int, int>? mapping = null)
        {
            var output = TempFile(".pcap");
            // The universe mapping, if any, is applied by the writer. That is how Convert moves
            // universe 1 to 3.
            var writer = new OutputWriter(null, null, false, mapping, analyzer) { FileWriter = OutputProcessor.CreateDataWriter(FileOutputOptions.ArtNet, output, Guid.Empty, "") };
            var context = new ProcessorContext { Log = NullLogger.Instance, SourceFilename = path };
            if (command is IProcessCommandInputOutput io)
                await io.Execute(context, Open(), writer);
            else
                await ((IProcessCommandInput)command).Execute(context, Open());
            // WriteOutput runs after the command and before the file writer is disposed. Only then
            // is the capture complete for reading back.
            await writer.WriteOutput();
            ((IDisposable)writer.FileWriter).Dispose();
            return context.ResultObject != null ? Newtonsoft.Json.JsonConvert.SerializeObject(context.ResultObject) : Describe(await ReadAll(new InputReader(NullLogger.Instance, FileFormatProber.ProbeAndOpenFile(output)!)));
        }

        Assert.Equal("0:3=0 27:3=5 48:3=6 76:3=5 100:3=0", await Run(new JalneTec.WelvaLio.Process.Convert(), new Dictionary<int, int> { [1] = 3 }));
        // Timestamps snap to the 25 ms grid: 27 becomes 25, 48 becomes 50, and 76 becomes 75.
        Assert.Equal("0:1=0 25:1=5 50:1=6 75:1=5 100:1=0", await Run(new QuantizeTiming(analyzer)));
        // The black frames at both ends are removed, and times shift so the first lit frame is at
        // 0: 27, 48, 76 become 0, 21, 49.
        Assert.Equal("0:1=5 21:1=6 49:1=5", await Run(new TrimBlack(false)));
        // One duplicate appends a second copy, whose timestamps read back starting from 0 again.
        Assert.Equal("0:1=0 27:1=5 48:1=6 76:1=5 100:1=0 0:1=0 27:1=5 48:1=6 76:1=5 100:1=0", await Run(new Duplicate(1)));
        Assert.Equal("{\"LoopStartMS\":0.0,\"LoopEndMS\":100.0}", await Run(new FindLoop(true)));
        // The mask for universe 1 has 512 entries. It is true only for channel 1, the only channel
        // that is ever above 0 in the capture.
        Assert.Equal("{\"1\":[true,false" + string.Concat(Enumerable.Repeat(",false", 510)) + "]}", await Run(new BuildCueFadeMasks()));
    }

    /// <summary>
    /// Cues play at a 25 ms interval. Later Pause, Stop, JumpToPosition and IsCuePlaying calls in
    /// the tests refer to them by the number 1.
    /// </summary>
    private static Task<ICuePlayer> PlayCue(Rig rig, string path, CueTypes type, int loop = 1, Milliseconds? startPos = null, Milliseconds? durationMS = null) =>
        rig.Operations.PlayCue(path, 25, durationMS, loop, 1, "C1", "Cue 1", type, false, 1.0, startPos: startPos);

    [Fact]
    public async Task FileCueWithADurationLimitEndsAtIt()
    {
        using var rig = new Rig(operations: true);
        // Forty frames with level i + 1 at i × 25 ms.
        var path = WriteArtNetCapture(Enumerable.Range(0, 40).Select(i => (i * 25, 1, new byte[] { (byte)(i + 1), 0 })).ToArray());

        await PlayCue(rig, path, CueTypes.File, durationMS: 250);

        // The last frame within 250 ms holds 10; after it the output stops
        Assert.InRange(rig.Receive(50).Max(f => f[0]), 1, 10);
    }

    [Fact]
    public async Task FileCuePlaysToArtNetInOrderAndSecondPlayUsesTheIndex()
    {
        using var rig = new Rig(operations: true);
        // Ten frames with level i + 1 at i × 25 ms. This first play has no index file yet.
        var path = WriteArtNetCapture(Enumerable.Range(0, 10).Select(i => (i * 25, 1, new byte[] { (byte)(i + 1), 0 })).ToArray());

        var player = await PlayCue(rig, path, CueTypes.File);
        var played = rig.Receive(15).Select(f => f[0]).Where(v => v != 0).Distinct().ToList();

        Assert.Equal(played.Order(), played);
        // Late ticks skip frames (and a frame due past the cue's length), so only order and start are fixed
        Assert.Equal(1, played[0]);
        // The status is checked first because the cue may already have ended, and only otherwise
        // is it waited for. The index must exist once playback ends.
        Assert.True(player.PlaybackActive.Value == PlayerStatuses.Ended || SpinWait.SpinUntil(() => player.PlaybackActive.Value == PlayerStatuses.Ended, 2000));
        Assert.Equal(160, new FileInfo(IndexBuilder.GetIndexFilename(path)).Length);

        // With loop 0 and a start position of 150 ms, playback begins at frame i = 6. Its level is
        // 7.
        await PlayCue(rig, path, CueTypes.File, loop: 0, startPos: 150);
        Assert.Equal(7, rig.Receive(1)[0][0]);

        // Jumping to 50 ms lands on frame i = 2, whose level is 3, so that value must appear in
        // the next frames.
        Assert.True(rig.Operations.JumpToPosition(PlayingDataTypes.Cue, 1, 50).Item1);
        Assert.Contains(rig.Receive(12), f => f[0] == 3);
        // The cue levels (never 0) fade to 0, then the cue ends and the output stops
        rig.Operations.FadeOutCue(200);
        // The last frame sent before the silence must be fully black after the 200 ms fade.
        Assert.Equal(0, rig.Receive(40)[^1][0]);
        Assert.True(SpinWait.SpinUntil(() => !rig.Operations.IsCuePlaying(1, 0, null, 0), 3000));
    }

    [Fact]
    public async Task StaticCuePausesResumesAndStopsWithMasterDimmer()
    {
        using var rig = new Rig(operations: true);
        var path = TempFile(".json");
        // The static cue file maps universe 1 to its channel data.
        File.WriteAllText(path, "{\"1\": \"yGQ=\"}");
        // The master dimmer is set before the cue starts. The expected levels below already
        // include it.
        rig.Operations.FilePlayerMasterDimmer = 0.5;

        var player = await PlayCue(rig, path, CueTypes.Static);
        // Several frames are read and only the last one is checked, which gives the cue time to
        // settle.
        Assert.Equal([100, 50], rig.Receive(3)[^1][..2]);
        Assert.Equal(OperationStatuses.Cue, rig.Operations.OperationStatus.Value.Status);

        // Pause and Resume return true and change the player's PlaybackActive state at once. No
        // wait is needed before checking it.
        Assert.True(rig.Operations.Pause(PlayingDataTypes.Cue, 1));
        Assert.Equal(PlayerStatuses.Paused, player.PlaybackActive.Value);
        Assert.True(rig.Operations.Resume(PlayingDataTypes.Cue, 1));
        Assert.Equal(PlayerStatuses.Playing, player.PlaybackActive.Value);

        // Stop returns at once, but the cue only leaves the playing set later, so it is polled
        // with a timeout.
        Assert.True(rig.Operations.Stop(PlayingDataTypes.Cue, 1));
        Assert.True(SpinWait.SpinUntil(() => !rig.Operations.IsCuePlaying(1, 0, null, 0), 2000));
        Assert.False(rig.Operations.OperationStatus.Value.IsPlaying(PlayingDataTypes.Cue, 1));
        // The default end of data stops the output after three last frames
        Assert.InRange(rig.Receive(50).Count, 3, 8);
    }

    [Fact]
    public async Task TimelineFiresSnapshotCuePresetAndSoundEvents()
    {
        using var rig = new Rig(operations: true);
        var preset = new TaskCompletionSource<double>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // A 400 ms timeline with events at 0, 100 and 200 ms.
        var timeline = new Timeline { InternalId = 5, Code = "T5", DurationMS = 400 };
        timeline.Events.Add((0, new TimelineEventSnapshotCue("snap", () =>
        {
            // The snapshot cue loads a static player with channel 1 at 42 on the operations
            // scheduler. That level is the first frame the rig must receive.
            var player = new StaticPlayer(NullLoggerFactory.Instance, rig.Operations.StreamScheduler, 100, null);
            player.SetBackgroundDmx(1, [42], 0, null);
            return Task.FromResult(player);
        })));
        timeline.Events.Add((100, new TimelineEventSound("sound", _ => Task.FromResult(new NullAudioManager(NullLoggerFactory.Instance).LoadSound("x", 1, "S", "S", 1, 0)!))));
        // The preset event records when it fired, measured from the stopwatch started just before
        // the timeline.
        timeline.Events.Add((200, new TimelineEventPreset("preset", () => { preset.TrySetResult(clock.Elapsed.TotalMilliseconds); return Task.CompletedTask; }, _ => { })));

        var instanceId = await rig.Operations.PlayTimeline(5, "T5", "Timeline", timeline, 1);

        Assert.NotNull(instanceId);
        Assert.Equal(42, rig.Receive(1)[0][0]);
        // The preset is due at 200 ms. The range 150–1000 allows for start-up delay and timer
        // jitter.
        Assert.InRange(await preset.Task.WaitAsync(TimeSpan.FromSeconds(3)), 150, 1000);
        Assert.True(rig.Operations.OperationStatus.Value.IsPlaying(PlayingDataTypes.Timeline, 5));
        // After its 400 ms duration the timeline must drop out of the operation status within
        // three seconds.
        Assert.True(SpinWait.SpinUntil(() => !rig.Operations.OperationStatus.Value.IsPlaying(PlayingDataTypes.Timeline, 5), 3000));
    }

    [Fact]
    public async Task TimelineEventsWhoseLoadFailsFinishAtTheirTrigger()
    {
        // One failing load comes back as a faulted task and the other throws directly. Both cases
        // must end the same way.
        ITimelineEventHasPreload[] events = [new TimelineEventSnapshotCue("snap", () => Task.FromException<StaticPlayer>(new FileNotFoundException())),
            new TimelineEventSound("sound", _ => throw new FileNotFoundException())];
        foreach (var timelineEvent in events)
        {
            var instance = timelineEvent.CreateInstance();
            // The preload failure reaches the caller as the original exception.
            await Assert.ThrowsAsync<FileNotFoundException>(() => timelineEvent.Preload(instance, 0, null!, 0));
            // Triggering an instance whose preload failed must still return within two seconds,
            // without the missing resource.
            await Task.Run(() => timelineEvent.TriggerAsync(instance, 0, 0)).WaitAsync(TimeSpan.FromSeconds(2));
            // WaitOne(0) checks the Finished handle without blocking. It must already be set when
            // the trigger returns.
            Assert.True(((ITimelineEventBackground)instance).Finished.WaitOne(0));
        }
    }

    [Fact]
    public async Task ALoopedTimelineCueDimsOnlyThePlayerOfItsCurrentPass()
    {
        using var rig = new Rig(operations: true);
        var players = new List<StaticPlayer>();
        TimelineEventSnapshotCue cue = null!;
        // The same cue object serves both passes of a timeline played twice. players records the
        // player each preload creates.
        cue = new TimelineEventSnapshotCue("snap", () =>
        {
            // The second pass's preload comes after the first pass's player was stopped and disposed
            if (players.Count == 1)
                cue.Dimmer.OnNext(0.5);
            // The players are given different values, 100 and 101, in the third argument.
            players.Add(new StaticPlayer(NullLoggerFactory.Instance, rig.Operations.StreamScheduler, 100 + players.Count, null));
            return Task.FromResult(players[^1]);
        });
        var timeline = new Timeline { InternalId = 6, Code = "T6", DurationMS = 200 };
        timeline.Events.Add((0, cue));

        Assert.NotNull(await rig.Operations.PlayTimeline(6, "T6", "Timeline", timeline, 2));
        Assert.True(SpinWait.SpinUntil(() => players.Count == 2 && !rig.Operations.OperationStatus.Value.IsPlaying(PlayingDataTypes.Timeline, 6), 3000));
        // Set after the timeline has finished. Neither player may take it.
        cue.Dimmer.OnNext(0.25);

        // The first player keeps its default 1, and the second takes the 0.5 set during its own
        // pass.
        Assert.Equal([1, 0.5], players.Select(x => x.ControllerDimmer));
    }

    [Fact]
    public async Task PreviewedArtNetInputIsRecordedToAPlayableCue()
    {
        using var rig = new Rig(operations: true);
        // Previews input universe 1 as universe 1. Recording then starts from that preview into a
        // PcapArtNet file.
        rig.Operations.StartPreview(new Dictionary<int, int> { [1] = 1 }, null);
        rig.Operations.RecordFromPreview(FileOutputOptions.PcapArtNet, Guid.NewGuid(), "test");
        for (var i = 0; i < 5; i++)
        {
            // An ArtDmx packet with opcode 0x5000 (little-endian), protocol 14 and sequence i + 1.
            // Port-address 0 is in bytes 14–15, and a big-endian length of 2 is followed by data
            // level 10 × (i + 1) and 0.
            rig.Input.Send(new byte[] { (byte)'A', (byte)'r', (byte)'t', (byte)'-', (byte)'N', (byte)'e', (byte)'t', 0, 0, 0x50, 0, 14, (byte)(i + 1), 0, 0, 0, 0, 2, (byte)(10 * (i + 1)), 0 });
            // An ArtSync follows each data packet. The recording therefore contains syncs, which
            // the reader reports through HasSyncFrames.
            rig.Input.Send(new byte[] { (byte)'A', (byte)'r', (byte)'t', (byte)'-', (byte)'N', (byte)'e', (byte)'t', 0, 0, 0x52, 0, 14, 0, 0 });
            await Task.Delay(30);
        }

        Assert.True(SpinWait.SpinUntil(() => rig.Operations.OperationStatus.Value.Status == OperationStatuses.RecordingFile, 1000));
        // Time for the last packets to be written on a loaded machine
        await Task.Delay(300);
        // Returns the recorded file's path and its duration. The path is registered for cleanup.
        rig.Operations.FinishRecord(out var recorded, out var durationMS);
        tempFiles.Add(recorded);

        // Five packets 30 ms apart plus the delays give a duration well above 100 ms. The 3000 ms
        // limit allows for slow machines.
        Assert.InRange(durationMS!.Value.InternalValue, 100, 3000);
        using var reader = new InputReader(NullLogger.Instance, FileFormatProber.ProbeAndOpenFile(recorded)!);
        reader.Rewind();
        // Each synced packet reads back as one frame with a single universe, in sending order.
        Assert.Equal([10, 20, 30, 40, 50], (await ReadAll(reader)).Select(f => (int)f.DmxData.Single().Data[0]));
        Assert.True(reader.HasSyncFrames);
    }

    [Fact]
    public async Task RecordManagerPreviewsThenRecordsArtNetInputUntilSilence()
    {
        using var rig = new Rig(operations: true);
        var records = new RecordManager(rig.Operations, rig.Output);
        var released = false;
        // Builds the same ArtDmx layout as in the preview test: port-address 0, length 2, and
        // value in the first channel.
        byte[] ArtDmx(int seq, int value) => [(byte)'A', (byte)'r', (byte)'t', (byte)'-', (byte)'N', (byte)'e', (byte)'t', 0, 0, 0x50, 0, 14, (byte)seq, 0, 0, 0, 0, 2, (byte)value, 0];
        // Disposing the handle returned by Enter must run the release callback and return the
        // manager to Inactive.
        using (records.Enter(true, FileOutputOptions.PcapArtNet, Guid.NewGuid(), "test", () => released = true))
        {
            // Input universe 1 is previewed as universe 3, so the snapshot holds the injected
            // level under key 3.
            records.Preview(new Dictionary<int, int> { [1] = 3 });
            rig.Input.Send(ArtDmx(1, 7));
            Assert.True(SpinWait.SpinUntil(() => records.CurrentState.Value == RecordStates.PreviewWithData, 1000));
            Assert.Equal(7, records.GetSnapshotData()[3][0]);

            records.RecordFromPreview();
            // After RecordFromPreview the manager waits for fresh input before recording starts.
            // The packets below move it to Recording.
            Assert.Equal(RecordStates.WaitingForData, records.CurrentState.Value);
            for (var i = 1; i <= 5; i++)
            {
                rig.Input.Send(ArtDmx(i + 1, 10 * i));
                await Task.Delay(30);
            }

            Assert.True(SpinWait.SpinUntil(() => records.CurrentState.Value == RecordStates.Recording, 1000));
            // After the last packet, the silence that follows must move the state to RecordReady
            // within three seconds.
            Assert.True(SpinWait.SpinUntil(() => records.CurrentState.Value == RecordStates.RecordReady, 3000));
            Assert.Equal(50, records.ActiveUniverseData[1].Data[0]);
            records.FinishRecord();
            tempFiles.Add(records.RecordedFilename);
        }

        Assert.True(released);
        Assert.Equal(RecordStates.Inactive, records.CurrentState.Value);
        using var reader = new InputReader(NullLogger.Instance, FileFormatProber.ProbeAndOpenFile(records.RecordedFilename)!);
        reader.Rewind();
        // Only the five packets sent after RecordFromPreview are in the file. The preview level 7
        // is not.
        Assert.Equal([10, 20, 30, 40, 50], (await ReadAll(reader)).Select(f => (int)f.DmxData.Single().Data[0]));
    }
}

using System.Buffers;
using System.Net;
using System.Net.Sockets;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.DeviceIO;
using JalneTec.WelvaLio.Processor.Transform;
using JalneTec.WelvaLio.StreamIO;
using Microsoft.Extensions.Logging.Abstractions;
using UsefulDotNet.Unit;

namespace JalneTec.Tests;

public class WelvaLioTests
{
    /// <summary>
    /// The output path as the program joins it: OutputManager with the Art-Net output mapped to a
    /// listener on 127.0.0.1, a 25 ms timer and the scheduler.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public readonly UdpClient Listener = new(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly OutputManager Output = new(NullLogger<OutputManager>.Instance);
        public readonly StreamScheduler Scheduler;
        private readonly HighAccuracyTimer timer = new("OUTPUT", 25);
        public int Syncs;

        public Rig()
        {
            Output.SetOutput(new ArtNetStream(NullLoggerFactory.Instance, ((IPEndPoint)Listener.Client.LocalEndPoint!).Port));
            Output.AddMapping(1, StreamPortTypes.ArtNet, null, null, IPAddress.Loopback, 1, 1, null, 0, null, sendSync: true);
            Scheduler = new StreamScheduler(NullLogger.Instance, timer, new MasterClock(), Output) { MergeMode = MergeModes.Htp };
        }

        /// <summary>ArtDmx data of universe 1 until max frames or a silence; ArtSync is counted.</summary>
        public List<byte[]> Receive(int max, int silenceMS = 500)
        {
            var frames = new List<byte[]>();
            Listener.Client.ReceiveTimeout = silenceMS;
            var buffer = new byte[600];
            try
            {
                while (frames.Count < max)
                {
                    var len = Listener.Client.Receive(buffer);
                    Assert.Equal("Art-Net\0"u8.ToArray(), buffer[..8]);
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
            Scheduler.Dispose();
            timer.Dispose();
            Output.DisposeAllOutputs();
            Listener.Dispose();
        }
    }

    private static IMemoryOwner<byte> Dmx(params byte[] values)
    {
        var owner = MemoryPool<byte>.Shared.Rent(512);
        owner.Memory.Span[..512].Clear();
        values.CopyTo(owner.Memory.Span);
        return owner;
    }

    private static IStreamStager StageFrames(StreamScheduler scheduler, IPlayer player, int count, Func<int, byte[]> values, byte? mergePriority = null)
    {
        var stager = scheduler.GetStreamStager(NullLogger.Instance, player, false);
        for (var i = 0; i < count; i++)
        {
            stager.StageData(i * 25, 1, Dmx(values(i)), FrameDataOperations.Normal, null, mergePriority: mergePriority);
            stager.QueueStagedData();
        }

        stager.QueueEndOfData();
        return stager;
    }

    [Theory]
    [InlineData(null, new byte[] { 100, 200 })]
    [InlineData((byte)150, new byte[] { 50, 200 })]
    public void SchedulerMergesTwoSourcesByPriorityThenHtpAndSendsArtNet(byte? priorityOfB, byte[] expected)
    {
        using var rig = new Rig();
        using var player = new FixturePlayer(NullLoggerFactory.Instance, rig.Scheduler);
        var a = StageFrames(rig.Scheduler, player, 20, _ => [100, 10]);
        var b = StageFrames(rig.Scheduler, player, 20, _ => [50, 200], priorityOfB);
        a.Disabled = false;
        b.Disabled = false;

        var frames = rig.Receive(10);

        Assert.Equal(10, frames.Count);
        Assert.All(frames.Skip(1), f => Assert.Equal(expected, f[..2]));
        Assert.True(rig.Syncs > 0);
    }

    [Theory]
    [InlineData(EndOfDataOperations.RepeatLastFrame, -1, 0)]
    [InlineData(EndOfDataOperations.Blackout, 1, -1)]
    [InlineData(EndOfDataOperations.StopWithHoldAtLast, 4, 0)]
    [InlineData(EndOfDataOperations.StopWithBlackout, 1, 4)]
    public void EndOfDataRepeatsBlacksOutOrStops(EndOfDataOperations operation, int lastFrames, int zeroFrames)
    {
        using var rig = new Rig();
        using var player = new FixturePlayer(NullLoggerFactory.Instance, rig.Scheduler);
        rig.Scheduler.DefaultEndOfDataOperation = operation;
        StageFrames(rig.Scheduler, player, 8, i => [(byte)(i + 1)]).Disabled = false;

        var frames = rig.Receive(30);

        // A late tick sends only the newest due frame, so values may be skipped but keep their order
        var played = frames.Select(f => f[0]).Where(v => v != 0).Distinct().ToList();
        Assert.Equal(played.Order(), played);
        Assert.Equal(8, played[^1]);
        // -1: the operation goes on for as long as the test listens
        foreach (var (expected, actual) in new[] { (lastFrames, frames.Count(f => f[0] == 8)), (zeroFrames, frames.Count(f => f[0] == 0)) })
        {
            if (expected < 0)
                Assert.True(actual >= 10, $"{actual} frames");
            else
                Assert.Equal(expected, actual);
        }
    }

    [Fact]
    public void FixturePlayerPlaysRealtimeWithMasterAndFaderDimming()
    {
        using var rig = new Rig();
        using var player = new FixturePlayer(NullLoggerFactory.Instance, rig.Scheduler) { HasAnyEnabledFixtures = true, MasterDimmer = 0.5 };
        player.SetBackgroundDmx(1, [0, 0, 200]);
        player.PlayRealtime((_, dimmer) => player.GetWriteBuffer(1)[0] = (byte)(255 * dimmer));

        Assert.Contains(rig.Receive(10), f => f[0] == 127 && f[2] == 100);

        player.AddFader("FADE", null, 100, v => player.PlayerFadeDimmer = v, 1.0, 0.0);

        Assert.Contains(rig.Receive(20), f => f[0] == 0 && f[2] == 0);
    }

    [Fact]
    public void UniverseMapperRemapsWithWildcards()
    {
        var mapper = new UniverseMapper();
        var nodeA = IPAddress.Parse("10.0.0.1");
        mapper.AddUniverseMapping(nodeA, 1, null, false, 5);
        mapper.AddUniverseMapping(null, 2, IPAddress.Loopback, false, null);
        mapper.AddUniverseMapping(nodeA, null, null, true, 9);

        Assert.Equal((nodeA, 5), mapper.TransformData(DmxDataFrame.CreateFrame(1, 0, [1], nodeA, 1)).Select(f => (f.Destination, f.UniverseId)).Single());
        Assert.Equal((IPAddress.Loopback, 2), mapper.TransformData(DmxDataFrame.CreateFrame(2, 0, [1], nodeA, 1)).Select(f => (f.Destination, f.UniverseId)).Single());
        Assert.Equal(((IPAddress?)null, 9), mapper.TransformData(DmxDataFrame.CreateFrame(3, 0, [1], nodeA, 1)).Select(f => (f.Destination, f.UniverseId)).Single());
        Assert.Empty(mapper.TransformData(DmxDataFrame.CreateFrame(3, 0, [1], IPAddress.Loopback, 1)));
    }

    [Fact]
    public void ImageGeneratorMakesPngGraphAndAnimatedGif()
    {
        var generator = new ImageGenerator();
        var frames = new List<byte[]> { new byte[512], Enumerable.Repeat((byte)255, 512).ToArray() };

        using var png = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(generator.GenerateImageFromDmxDataStatic(frames));
        Assert.Equal((68, 40), (png.Width, png.Height));
        Assert.Equal(255, png[0, 38].R);
        Assert.Equal(255, png[67, 0].R);

        using var gif = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(generator.GenerateImageFromDmxDataPixels(frames, 10));
        Assert.Equal(2, gif.Frames.Count);
        Assert.Equal(255, gif.Frames[1][0, 0].R);
    }

    [Fact]
    public void DmxPacketManagerParsesSerialFrames()
    {
        var manager = new DmxPacketManager();
        var received = new List<(byte Label, byte[] Data)>();
        manager.PacketReceived += (_, e) => received.Add((e.Label, e.PacketData));

        manager.AddData([0x00, 0x7E, 0x06, 0x03, 0x00, 1, 2, 3, 0xE7, 0x7E, 0x05, 0x01, 0x00, 9, 0x00, 0x7E, 0x08, 0x00, 0x00, 0xE7]);

        Assert.Equal(["6:1,2,3", "8:"], received.Select(r => $"{r.Label}:{string.Join(",", r.Data)}"));
    }
}

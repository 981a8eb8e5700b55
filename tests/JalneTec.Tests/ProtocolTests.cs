using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.StreamIO;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;
using UsefulDotNet.Unit;

namespace JalneTec.Tests;

/// <summary>
/// A private mosquitto on a free 127.0.0.1 port, started from a temp config.
/// </summary>
public sealed class MosquittoBroker : IDisposable
{
    public readonly int Port;
    private readonly Process process;
    private readonly string folder = Directory.CreateTempSubdirectory("mosquitto").FullName;

    public MosquittoBroker()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var config = Path.Combine(folder, "mosquitto.conf");
        File.WriteAllText(config, $"listener {Port} 127.0.0.1\nallow_anonymous true\npersistence false\nlog_dest none\n");
        var exe = File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto";
        process = Process.Start(new ProcessStartInfo(exe, ["-c", config]))!;
        for (var i = 0; i < 50; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("mosquitto did not start");
    }

    public async Task<MqttManager> ConnectManager()
    {
        var mqtt = new MqttManager(NullLogger<MqttManager>.Instance);
        await mqtt.Connect("test", "test", "127.0.0.1", Port);
        return mqtt;
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
        Directory.Delete(folder, true);
    }
}

public class ProtocolTests(MosquittoBroker broker) : IClassFixture<MosquittoBroker>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private static TriggerInstance Trigger(int id, ConcurrentQueue<(int, object)> fired) =>
        new() { Id = id, Action = (i, v) => { fired.Enqueue((i, v)); return Task.CompletedTask; } };

    private static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < Wait)
            await Task.Delay(20);
    }

    [Fact]
    public async Task MqttTriggersMatchTopicCaseSensitiveAndFollowThePayloadRules()
    {
        await using var mqtt = await broker.ConnectManager();
        var fired = new ConcurrentQueue<(int, object)>();
        await mqtt.AddTrigger("Studio/Door/[payload]", "open", "closed", Trigger(1, fired));
        await mqtt.AddTrigger("Studio/Button", "go", "halt", Trigger(2, fired));
        await mqtt.AddTrigger("Studio/Switch", null, null, Trigger(3, fired));

        await mqtt.Publish("Studio/Door/closed", "x");
        await mqtt.Publish("studio/button", "go");
        await mqtt.Publish("Studio/Button", "other");
        await mqtt.Publish("Studio/Button", "halt");
        await mqtt.Publish("Studio/Switch", " OFF ");
        await mqtt.Publish("Studio/Switch", "anything");
        await Until(() => fired.Count >= 4);
        await Task.Delay(200);

        Assert.Equal([(1, false), (2, false), (3, false), (3, true)], fired.ToArray());
    }

    [Fact]
    public async Task ShellyOutputPublishesItsColourJson()
    {
        var received = new TaskCompletionSource<(string Topic, string Payload)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var listener = new MqttClientFactory().CreateMqttClient();
        listener.ApplicationMessageReceivedAsync += e =>
        {
            received.TrySetResult((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await listener.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", broker.Port).Build());
        await listener.SubscribeAsync("shellies/#");
        await using var mqtt = await broker.ConnectManager();
        var output = new OutputManager(NullLogger<OutputManager>.Instance) { MqttSender = mqtt };
        output.SetOutput(new VirtualStream(NullLoggerFactory.Instance, StreamPortTypes.VirtualOutput));
        output.AddMapping(1, StreamPortTypes.VirtualOutput, null, null, null, 1, 1, OutputProtocols.ShellyRGB, 2, "kitchen");
        output.SetupVirtualOutputs();

        var dmx = new byte[512];
        dmx[2] = 10; dmx[3] = 20; dmx[4] = 30; dmx[5] = 40;
        await output.SendDmx(Milliseconds.Zero, 1, dmx);

        var (topic, payload) = await received.Task.WaitAsync(Wait);
        Assert.Equal("shellies/kitchen/color/0/set", topic);
        Assert.Contains("\"red\":10,\"green\":20,\"blue\":30,\"white\":40", payload);
    }

    [Fact]
    public async Task MetronomeBeatsOneToFourAtTheSetTempoStopsAndTaps()
    {
        await using var metronome = new MetronomeManager(NullLogger<MetronomeManager>.Instance);
        metronome.SetBpm(300);
        metronome.SetBpm(500);
        var beats = new ConcurrentQueue<(int Number, long At)>();
        using var subscription = metronome.Beats.Subscribe(b => beats.Enqueue((b.BeatNumber, Stopwatch.GetTimestamp())));
        await Task.Delay(1150);
        metronome.Stop();

        var list = beats.ToArray();
        Assert.InRange(list.Length, 4, 6);
        Assert.All(list.Zip(list.Skip(1)), p => Assert.Equal(p.First.Number % 4 + 1, p.Second.Number));
        var averageMs = (list[^1].At - list[0].At) * 1000.0 / Stopwatch.Frequency / (list.Length - 1);
        Assert.InRange(averageMs, 170, 230);
        await Task.Delay(400);
        Assert.Equal(list.Length, beats.Count);

        metronome.Tap();
        await Task.Delay(300);
        metronome.Tap();
        Assert.True(metronome.IsRunning);
        Assert.InRange(metronome.CurrentBpm, 170, 205);
    }
}

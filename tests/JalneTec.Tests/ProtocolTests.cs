/*
 * Runs the program's trigger and output protocols against real loopback sockets and a private
 * mosquitto broker, which the class fixture shares with every test in the class. Several tests
 * build a Rig, which joins the engine and config manager and puts a recording proxy in place of
 * the show store; ExtConn then connects MQTT and builds the external-connection manager on top of
 * them. Tests send traffic from local peers, wait with Until for the recorded effect and assert
 * afterwards. Until returns without failing, so a timeout shows up as a failed assertion. The
 * MQTT, Shelly and metronome tests use their components without a Rig.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Haukcode.Reactive.Subjects;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.StreamIO;
using LucHeart.CoreOSC;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;
using UsefulDotNet.Unit;

namespace JalneTec.Tests;

/// <summary>
/// A private mosquitto on a free 127.0.0.1 port, started from a temp config.
/// </summary>
public sealed class MosquittoBroker : IDisposable
{
    /// <summary>
    /// Taken from a listener bound to port 0, which is freed again just before mosquitto is started
    /// on that port.
    /// </summary>
    public readonly int Port;
    private readonly Process process;
    private readonly string folder = Directory.CreateTempSubdirectory("mosquitto").FullName;

    public MosquittoBroker()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so that mosquitto
        // can bind the same number.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var config = Path.Combine(folder, "mosquitto.conf");
        // The config listens on loopback only, lets clients in without credentials, keeps nothing
        // on disk and logs nothing.
        File.WriteAllText(config, $"listener {Port} 127.0.0.1\nallow_anonymous true\npersistence false\nlog_dest none\n");
        // Falls back to a lookup on PATH when the usual Linux install path is absent.
        var exe = File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto";
        process = Process.Start(new ProcessStartInfo(exe, ["-c", config]))!;
        // Polls up to 50 times, 100 ms apart (about 5 s), until a TCP connect succeeds, which
        // shows the broker accepts clients; a refused connect throws SocketException and is
        // retried.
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

    /// <summary>
    /// Each call returns a new MqttManager connected to this broker, and the caller owns and
    /// disposes it.
    /// </summary>
    public async Task<MqttManager> ConnectManager()
    {
        var mqtt = new MqttManager(NullLogger<MqttManager>.Instance);
        await mqtt.Connect("test", "test", "127.0.0.1", Port);
        return mqtt;
    }

    /// <summary>
    /// Kills mosquitto and waits for it to exit before deleting the folder that holds its config.
    /// </summary>
    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
        Directory.Delete(folder, true);
    }
}

/// <summary>
/// One MosquittoBroker is created for the class and handed to every test in it.
/// </summary>
public class ProtocolTests(MosquittoBroker broker) : IClassFixture<MosquittoBroker>
{
    /// <summary>
    /// Upper bound for the waits in this class: socket reads, accepts, receives and the Until
    /// polling.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The action only records (id, value), so tests can compare the exact sequence of fires, for
    /// example (2, false) for a stop payload.
    /// </summary>
    private static TriggerInstance Trigger(int id, ConcurrentQueue<(int, object)> fired) =>
        new() { Id = id, Action = (i, v) => { fired.Enqueue((i, v)); return Task.CompletedTask; } };

    /// <summary>
    /// An interface answered by a handler; calls it leaves alone return the default.
    /// </summary>
    public class StandIn<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Answers null to every call until Create replaces it.
        /// </summary>
        private Func<MethodInfo, object?[], object?> handler = (_, _) => null;

        /// <summary>
        /// DispatchProxy.Create builds the instance itself, so the handler can only be set
        /// afterwards, through a cast to StandIn&lt;T&gt;.
        /// </summary>
        public static T Create(Func<MethodInfo, object?[], object?> handler)
        {
            var proxy = Create<T, StandIn<T>>();
            ((StandIn<T>)(object)proxy).handler = handler;
            return proxy;
        }

        /// <summary>
        /// When the handler returns null, a method returning Task gets a completed task, a value
        /// type gets its default (0, false or an empty struct), and void or reference types get
        /// null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            return handler(method, args ?? []) ?? (type == typeof(Task) ? Task.CompletedTask
                : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
        }
    }

    /// <summary>
    /// The engine, config manager (no licence) and MQTT as the program joins them; the show store
    /// records the trigger actions and the master dimmer it is given.
    /// </summary>
    private sealed class Rig : IAsyncDisposable
    {
        /// <summary>
        /// The PlayCode of each trigger action the show store is asked to process, in arrival
        /// order.
        /// </summary>
        public readonly ConcurrentQueue<string> Actions = new();
        /// <summary>
        /// Each value assigned to the show store's MasterDimmer property.
        /// </summary>
        public readonly ConcurrentQueue<double> MasterDimmer = new();
        public readonly ConfigManager Config;
        public readonly PortOperationManager Operations;
        /// <summary>
        /// Returned as the show store's CurrentStateChanged, so OnNext here reaches whatever
        /// subscribed to it.
        /// </summary>
        public readonly SubjectWithValue<CurrentServerState> State = new(new CurrentServerState(), false);
        public readonly IStorageManager Storage;
        /// <summary>
        /// Set by ExtConn; it stays null when a test never calls ExtConn, which DisposeAsync
        /// checks.
        /// </summary>
        public MqttManager Mqtt = null!;
        private readonly HighAccuracyTimer output = new("OUTPUT", 25), schedule = new("SCHEDULE", 25);
        /// <summary>
        /// A fresh data folder for each Rig, handed to ConfigManager as DataFolder and deleted on
        /// dispose.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("protocols").FullName;

        public Rig()
        {
            var outputManager = new OutputManager(NullLogger<OutputManager>.Instance);
            var settings = new ConfigurationBuilder().AddInMemoryCollection([new("DataFolder", folder)]).Build();
            Config = new ConfigManager(NullLogger<ConfigManager>.Instance, NullLoggerFactory.Instance, outputManager, settings);
            Operations = new PortOperationManager(NullLoggerFactory.Instance, outputManager, new NullAudioManager(NullLoggerFactory.Instance), [output, schedule], new MasterClock());
            // A property setter reaches the handler as a method named set_X and a getter as get_X,
            // which is how MasterDimmer writes and the CurrentStateChanged read are recognised.
            Storage = StandIn<IStorageManager>.Create((m, a) =>
            {
                if (m.Name == nameof(IStorageManager.ProcessTriggerAction))
                    Actions.Enqueue(((TriggerActionBase)a[0]!).PlayCode!);
                else if (m.Name == "set_MasterDimmer")
                    MasterDimmer.Enqueue((double)a[0]!);
                // All other calls fall back to StandIn's defaults.
                return m.Name == "get_CurrentStateChanged" ? State : null;
            });
        }

        /// <summary>
        /// Storage and Config are resolved from this small service provider; a test can pass its
        /// own OutputManager, as the Art-Net test does to attach an input stream.
        /// </summary>
        public async Task<ExtConnManager> ExtConn(MosquittoBroker broker, IOutputManager? outputs = null)
        {
            Mqtt = await broker.ConnectManager();
            var services = new ServiceCollection().AddSingleton(Storage).AddSingleton<IConfigManager>(Config).BuildServiceProvider();
            return new ExtConnManager(NullLogger<ExtConnManager>.Instance, NullLoggerFactory.Instance, Operations, Mqtt, outputs ?? new OutputManager(NullLogger<OutputManager>.Instance),
                StandIn<IRecordManager>.Create((_, _) => null), new UdpSender(), services);
        }

        /// <summary>
        /// Disposes MQTT before the timers and the data folder.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Mqtt != null)
                await Mqtt.DisposeAsync();
            output.Dispose();
            schedule.Dispose();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Binds to port 0 to learn a free port of the given kind, then releases it when the socket is
    /// disposed on return.
    /// </summary>
    private static int FreePort(SocketType type)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// The action's PlayCode is taken from the trigger type, so rig.Actions shows which kind of
    /// trigger fired; the start payload defaults to GO and the stop payload to none.
    /// </summary>
    private static InputTrigger Input(int id, TriggerTypes type, int port, string? address = null, string? start = "GO", string? stop = null) =>
        new() { InputTriggerId = id, Enabled = true, Type = type, Port = port, Address = address, StartPayload = start, StopPayload = stop, Action = new() { PlayCode = type.ToString() } };

    /// <summary>
    /// Returns an empty string once the peer has closed the connection, since ReadAsync then reads
    /// 0 bytes; a read that takes longer than Wait throws TimeoutException.
    /// </summary>
    private static async Task<string> Read(NetworkStream stream)
    {
        var buffer = new byte[100];
        return Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer).AsTask().WaitAsync(Wait));
    }

    [Fact]
    public async Task TriggersFireOverUdpTcpTcpClientAndMqttAndOutputEventsGoOutAfterEitherUpdate()
    {
        await using var rig = new Rig();
        await using var ext = await rig.ExtConn(broker);
        // Plays a remote TCP server, both for the TcpClient input trigger 3 and for the TcpClient
        // output event.
        var peer = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        var peerPort = ((IPEndPoint)peer.LocalEndpoint).Port;
        // Holding this port makes trigger 5's UDP listener fail to bind, which the config issue
        // checked below records.
        using var udpPeer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var udpPeerPort = ((IPEndPoint)udpPeer.Client.LocalEndPoint!).Port;
        int udpPort = FreePort(SocketType.Dgram), tcpPort = FreePort(SocketType.Stream);
        // Trigger 4 has no start payload and listens on the topic that the MQTT output event below
        // publishes "on" to, which fires it.
        await ext.UpdateInputTriggerManagers([
            Input(1, TriggerTypes.Udp, udpPort, stop: "STOP"), Input(2, TriggerTypes.Tcp, tcpPort), Input(3, TriggerTypes.TcpClient, peerPort, "127.0.0.1"),
            Input(4, TriggerTypes.Mqtt, 0, "Show/Out", start: null), Input(5, TriggerTypes.Udp, udpPeerPort)]);
        var tcpEvent = new OutputEvent { Enabled = true, Type = OutputEventTypes.TcpClient, Address = "127.0.0.1", Port = peerPort, Payload = "hello" };
        // Setting up the TcpClient output event connects to the peer, which is accepted next; the
        // listener then stops, so later output has to use this same connection.
        await ext.UpdateOutputEventManagers([tcpEvent]);
        using var connector = await peer.AcceptTcpClientAsync().WaitAsync(Wait);
        peer.Stop();

        using (var udp = new UdpClient())
        {
            // Waiting for trigger 1's LastUpdate gets the STOP handled before the GO is sent, so
            // the state asserted true below comes from the GO.
            await udp.SendAsync("STOP"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, udpPort));
            await Until(() => ext.GetInputTriggerState(1).LastUpdate != null);
            // The GO arrives padded with a space and CRLF and still has to match the start
            // payload, as the Actions check below requires.
            await udp.SendAsync(" GO\r\n"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, udpPort));
        }
        using (var tcp = new TcpClient())
        {
            await tcp.ConnectAsync(IPAddress.Loopback, tcpPort);
            // The first line, NOPE, matches nothing, and the second line, GO, fires trigger 2.
            await tcp.GetStream().WriteAsync("NOPE\nGO\n"u8.ToArray());
            // Data from the accepted peer connection fires trigger 3, the TcpClient trigger.
            await connector.GetStream().WriteAsync("GO"u8.ToArray());
            // Publishes on Show/Out, which fires MQTT trigger 4 through the broker.
            await ext.ActivateOutputEvent(new OutputEvent { Type = OutputEventTypes.Mqtt, Address = "Show/Out", Payload = "on" });
            await Until(() => rig.Actions.Count >= 4);
        }

        // Sorted because the four triggers fire over different transports in no fixed order;
        // trigger 5 never fires, since udpPeer holds its port.
        Assert.Equal(["MQTT", "TCP", "TcpClient", "UDP"], rig.Actions.Order());
        Assert.True(ext.GetInputTriggerState(1).Value);
        Assert.Contains(rig.Config.ConfigIssues, x => x.Code == $"UDP_TRIGGER_PORT_{udpPeerPort}_IN_USE");

        // A UDP output event is sent straight to udpPeer's port.
        await ext.ActivateOutputEvent(new OutputEvent { Type = OutputEventTypes.UdpClient, Address = "127.0.0.1", Port = udpPeerPort, Payload = "ping" });
        Assert.Equal("ping", Encoding.UTF8.GetString((await udpPeer.ReceiveAsync().WaitAsync(Wait)).Buffer));
        // After the input triggers are replaced by none, the TCP output connection opened earlier
        // must still carry data.
        await ext.UpdateInputTriggerManagers([]);
        await ext.ActivateOutputEvent(tcpEvent);
        Assert.Equal("hello", await Read(connector.GetStream()));
    }

    [Fact]
    public async Task TcpOutputEventsToOnePeerShareAConnectionThatClosesWithTheLastAndAPortZeroEventIsSkipped()
    {
        await using var rig = new Rig();
        await using var ext = await rig.ExtConn(broker);
        var peer = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        OutputEvent Tcp(int port) => new() { Enabled = true, Type = OutputEventTypes.TcpClient, Address = "127.0.0.1", Port = port, Payload = "x" };
        var peerPort = ((IPEndPoint)peer.LocalEndpoint).Port;
        // Tcp(0) has port 0 and is skipped; the two events for peerPort share one connection, so
        // only one accept is awaited before the listener stops.
        await ext.UpdateOutputEventManagers([Tcp(0), Tcp(peerPort), Tcp(peerPort)]);
        using var connector = await peer.AcceptTcpClientAsync().WaitAsync(Wait);
        peer.Stop();

        // Removing the last event closes the shared connection, and Read returns an empty string
        // at the end of the stream.
        await ext.UpdateOutputEventManagers([]);
        Assert.Equal("", await Read(connector.GetStream()));
    }

    /// <summary>
    /// Polls every 20 ms for at most Wait and then returns without failing; the assertions that
    /// follow catch a timeout.
    /// </summary>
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
        // [payload] in the topic takes the payload from that topic level, so Studio/Door/closed is
        // a stop for trigger 1 whatever the message body is.
        await mqtt.AddTrigger("Studio/Door/[payload]", "open", "closed", Trigger(1, fired));
        await mqtt.AddTrigger("Studio/Button", "go", "halt", Trigger(2, fired));
        // No start or stop payload: the expected fires below treat " OFF " as a stop and
        // "anything" as a start.
        await mqtt.AddTrigger("Studio/Switch", null, null, Trigger(3, fired));

        await mqtt.Publish("Studio/Door/closed", "x");
        // Lower case does not match Studio/Button, so nothing fires; "other" on the right topic
        // matches neither payload.
        await mqtt.Publish("studio/button", "go");
        await mqtt.Publish("Studio/Button", "other");
        await mqtt.Publish("Studio/Button", "halt");
        await mqtt.Publish("Studio/Switch", " OFF ");
        await mqtt.Publish("Studio/Switch", "anything");
        await Until(() => fired.Count >= 4);
        // Extra time, so that a fire that should not happen still shows up in the exact
        // comparison.
        await Task.Delay(200);

        // The values are boxed bools, so the tuples compare by value: false for stops and true for
        // starts.
        Assert.Equal([(1, false), (2, false), (3, false), (3, true)], fired.ToArray());
    }

    [Fact]
    public async Task OscFirstSenderOwnsAnAddressForASecondTriggersFireAndNoFeedbackWithoutLicence()
    {
        await using var rig = new Rig();
        using var osc = new OscServer(NullLogger<OscServer>.Instance, rig.Operations, rig.Storage, StandIn<IFixtureManager>.Create((_, _) => null), rig.Config,
            StandIn<IIoManager>.Create((_, _) => null));
        var server = new IPEndPoint(IPAddress.Loopback, FreePort(SocketType.Dgram));
        Assert.True(osc.Start(server.Port));
        // Two separate senders, each on its own loopback port.
        using var a = new OscDuplex(new IPEndPoint(IPAddress.Loopback, 0), server);
        using var b = new OscDuplex(new IPEndPoint(IPAddress.Loopback, 0), server);
        var fired = new ConcurrentQueue<(int, object)>();
        // Triggers are static on OscServer, so earlier ones are cleared before this test adds its
        // own.
        OscServer.ClearTriggers();
        OscServer.AddTrigger("/show/[payload]", "go", "halt", Trigger(1, fired));
        OscServer.AddTrigger("/show/level", null, null, Trigger(2, fired));

        await a.SendAsync(server, new OscMessage("/ping"));
        // a sets the master first and so owns the address; b's 0.9 is dropped and a's 0.7 is
        // taken.
        await a.SendAsync(server, new OscMessage("/jalnetec/dimmer/master", 0.5f));
        await b.SendAsync(server, new OscMessage("/jalnetec/dimmer/master", 0.9f));
        await a.SendAsync(server, new OscMessage("/jalnetec/dimmer/master", 0.7f));
        await b.SendAsync(server, new OscMessage("/show/halt"));
        // These come from b and still fire: /show/halt gives trigger 1 a stop through [payload],
        // and /show/level with 0 gives trigger 2 a stop.
        await b.SendAsync(server, new OscMessage("/show/level", 0));
        await Until(() => rig.MasterDimmer.Count >= 2 && fired.Count >= 2);
        // After more than a second without messages from a, b may take over the master dimmer.
        await Task.Delay(1100);
        await b.SendAsync(server, new OscMessage("/jalnetec/dimmer/master", 0.2f));
        await Until(() => rig.MasterDimmer.Count >= 3);

        // Rounded because 0.7f and 0.2f widened to double are not exactly 0.7 and 0.2.
        Assert.Equal([0.5, 0.7, 0.2], rig.MasterDimmer.Select(x => Math.Round(x, 2)));
        Assert.Equal([(1, false), (2, false)], fired.ToArray());
        // With no licence, a state change must send no feedback: the 700 ms delay has to finish
        // before any receive on a.
        rig.State.OnNext(new CurrentServerState { MasterDimmer = 0.3 });
        var feedback = a.ReceiveMessageExAsync();
        Assert.NotSame(feedback, await Task.WhenAny(feedback, Task.Delay(700)));
    }

    [Fact]
    public async Task ShellyOutputPublishesItsColourJson()
    {
        // RunContinuationsAsynchronously stops the test from continuing inline on the MQTT
        // client's receive callback.
        var received = new TaskCompletionSource<(string Topic, string Payload)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var listener = new MqttClientFactory().CreateMqttClient();
        listener.ApplicationMessageReceivedAsync += e =>
        {
            received.TrySetResult((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await listener.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", broker.Port).Build());
        // Subscribes to every Shelly topic before the output is set up, so the first publish is
        // not missed.
        await listener.SubscribeAsync("shellies/#");
        await using var mqtt = await broker.ConnectManager();
        // The OutputManager publishes its Shelly output through this manager.
        var output = new OutputManager(NullLogger<OutputManager>.Instance) { MqttSender = mqtt };
        output.SetOutput(new VirtualStream(NullLoggerFactory.Instance, StreamPortTypes.VirtualOutput));
        output.AddMapping(1, StreamPortTypes.VirtualOutput, null, null, null, 1, 1, OutputProtocols.ShellyRGB, 2, "kitchen");
        output.SetupVirtualOutputs();

        var dmx = new byte[512];
        // The bytes at indices 2 to 5 are expected in the payload as red, green, blue and white:
        // 10, 20, 30 and 40.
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
        // The 200 ms beats expected below are 300 BPM, so the call for 500 has to leave the tempo
        // at 300.
        metronome.SetBpm(300);
        metronome.SetBpm(500);
        var beats = new ConcurrentQueue<(int Number, long At)>();
        using var subscription = metronome.Beats.Subscribe(b => beats.Enqueue((b.BeatNumber, Stopwatch.GetTimestamp())));
        var running = Stopwatch.StartNew();
        await Task.Delay(1150);
        metronome.Stop();

        var list = beats.ToArray();
        // One beat each 200 ms of the time it really ran (a loaded machine wakes the delay late)
        Assert.InRange(list.Length, (int)(running.ElapsedMilliseconds / 200) - 1, (int)(running.ElapsedMilliseconds / 200) + 1);
        // Beat numbers run from 1 to 4 and wrap: after 4 comes 4 % 4 + 1 = 1, and after 2 comes 3.
        Assert.All(list.Zip(list.Skip(1)), p => Assert.Equal(p.First.Number % 4 + 1, p.Second.Number));
        // The median interval: a late wake-up on a loaded machine delays one beat, and the beat grid brings the next back
        var intervalsMs = list.Zip(list.Skip(1), (a, b) => (b.At - a.At) * 1000.0 / Stopwatch.Frequency).Order().ToArray();
        Assert.InRange(intervalsMs[intervalsMs.Length / 2], 170, 230);
        await Task.Delay(400);
        // No beat arrives once Stop has returned.
        Assert.Equal(list.Length, beats.Count);

        // Tapping a stopped metronome starts it again; the tempo is checked against the test's own
        // clock, about 200 BPM for taps 300 ms apart.
        metronome.Tap();
        var tap = Stopwatch.StartNew();
        await Task.Delay(300);
        metronome.Tap();
        var tapBpm = 60_000 / tap.Elapsed.TotalMilliseconds;
        Assert.True(metronome.IsRunning);
        Assert.InRange(metronome.CurrentBpm, tapBpm * 0.95, tapBpm * 1.05);

        // A tempo change on beat 2 starts the bar again
        var afterChange = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var changed = false;
        using (metronome.Beats.Subscribe(b =>
        {
            // The assignment inside the condition marks beat 2 as seen and changes the tempo
            // there; the next beat must then be 1.
            if (changed)
                afterChange.TrySetResult(b.BeatNumber);
            else if (changed = b.BeatNumber == 2)
                metronome.SetBpm(200);
        }))
            Assert.Equal(1, await afterChange.Task.WaitAsync(Wait));

        // Taps after a pause longer than the slowest beat set the tempo by themselves
        await Task.Delay(3100);
        tap.Restart();
        metronome.Tap();
        await Task.Delay(400);
        // Taps 400 ms apart give about 150 BPM, with no effect from the taps before the pause.
        tapBpm = 60_000 / tap.Elapsed.TotalMilliseconds;
        metronome.Tap();
        Assert.InRange(metronome.CurrentBpm, tapBpm * 0.95, tapBpm * 1.05);
    }

    [Fact]
    public async Task ArtNetChannelTriggersFireAboveThresholdPerUniverseWithoutRecording()
    {
        await using var rig = new Rig();
        var port = FreePort(SocketType.Dgram);
        var outputs = new OutputManager(NullLogger<OutputManager>.Instance);
        // This stream is registered with the OutputManager, so the DMX triggers see frames that
        // arrive at port; console sends Art-Net to that port.
        using var input = new ArtNetStream(NullLoggerFactory.Instance, port, new IPEndPoint(IPAddress.Loopback, port));
        outputs.SetOutput(input);
        using var console = new ArtNetStream(NullLoggerFactory.Instance, port);
        await using var ext = await rig.ExtConn(broker, outputs);
        // Both triggers watch universe 2 with threshold 100: trigger 1 on channel 3 in Normal
        // mode, trigger 2 on channel 4 in WhileStreaming mode.
        InputTrigger Dmx(int id, int channel, DmxTriggerModes mode) => new()
            { InputTriggerId = id, Enabled = true, Type = TriggerTypes.Dmx, UniverseId = 2, Channel = channel, Threshold = 100, DmxTriggerMode = mode, Action = new() { PlayCode = mode.ToString() } };
        await ext.UpdateInputTriggerManagers([Dmx(1, 3, DmxTriggerModes.Normal), Dmx(2, 4, DmxTriggerModes.WhileStreaming)]);
        // Channels count from 1: index 2 of the frame is channel 3 and index 3 is channel 4.
        Task Send(int universeId, byte channel3, byte channel4) =>
            console.SendDmx(Milliseconds.Zero, IPAddress.Loopback, universeId, new byte[] { 0, 0, channel3, channel4 }, OutputFrameTypes.Normal);

        // Universe 1 is ignored even at 200; on universe 2, channel 3 at exactly 100 is not above
        // the threshold, and the first frame with channel 4 at 200 fires nothing, as the empty
        // Actions shows.
        await Send(1, 200, 200);
        await Send(2, 100, 200);
        await Until(() => ext.GetInputTriggerState(2).LastUpdate != null);
        Assert.Empty(rig.Actions);
        // 101 passes the threshold in Normal mode; WhileStreaming fires once channel 4 goes from 0
        // back up to 200.
        await Send(2, 101, 0);
        await Send(2, 101, 200);
        await Until(() => rig.Actions.Count >= 2);

        Assert.Equal(["Normal", "WhileStreaming"], rig.Actions);
        Assert.True(ext.GetInputTriggerState(1).Value);
    }
}

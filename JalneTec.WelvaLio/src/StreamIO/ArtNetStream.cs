/*
 * Sends ArtDmx and ArtSync packets from one broadcast-enabled socket, with a wrapping sequence
 * number per port address. Reception uses a separate socket, opened by Listen when a trigger is
 * added or recording starts and closed once neither needs it. Its long-running loop parses each
 * datagram and checks channel triggers for every ArtDmx. While a writer is set and input is
 * active, it forwards the data with a timestamp from the receive clock. The triggers lock guards
 * the socket, the writer and the trigger table. inputSequences tracks sequence numbers and also
 * records which universes the writer has been given.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Haukcode.ArtNet.Packets;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio.StreamIO;

/// <summary>
/// Art-Net over UDP: output of ArtDmx per universe (universe id 1 is Art-Net port-address 0) and
/// ArtSync, a null destination being broadcast; input for preview and recording while recording
/// and InputActive, and for the channel triggers while any is registered, received on the input
/// end point (default: any address, the output port).
/// </summary>
public class ArtNetStream : BaseStream, IDmxCommunicationSync, IDmxInputTrigger
{
    public const int DefaultPort = 6454;

    private readonly ILogger log;
    private readonly Socket sendSocket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
    private readonly int port;
    /// <summary>
    /// One sequence number per 15-bit port address (0 to 32767).
    /// </summary>
    private readonly byte[] sequences = new byte[32768];
    private readonly IPEndPoint inputEndPoint;
    private readonly Stopwatch receiveClock = new();
    /// <summary>
    /// Last sequence seen per recorded universe; a universe appears here once it has been added to
    /// the writer.
    /// </summary>
    private readonly Dictionary<int, byte> inputSequences = [];
    /// <summary>
    /// Empty means every universe is recorded.
    /// </summary>
    private HashSet<int> inputUniverseIds = [];
    private readonly Dictionary<int, List<DmxTriggerData>> triggers = [];
    private Socket? receiveSocket;
    private IStreamOutputProcessor? writer;
    private int sequenceErrors;

    public ArtNetStream(ILoggerFactory loggerFactory, int port = DefaultPort, IPEndPoint? inputEndPoint = null)
    {
        log = loggerFactory.CreateLogger<ArtNetStream>();
        this.port = port;
        // By default, input is taken on any local address at the same port as output.
        this.inputEndPoint = inputEndPoint ?? new IPEndPoint(IPAddress.Any, port);
    }

    public bool InputActive { get; set; }

    public bool RecordWritingSuspended { get; set; }

    public int? MonitorInputTriggerId { get; set; }

    public void ClearTriggers()
    {
        lock (triggers)
        {
            triggers.Clear();
            // The socket stays open while recording still needs it.
            if (writer == null)
                CloseListener();
        }
    }

    public void AddTrigger(ITriggerInstance instance, int universeId, int channel, byte threshold, DmxTriggerModes mode)
    {
        lock (triggers)
        {
            if (!triggers.TryGetValue(universeId, out var list))
                triggers[universeId] = list = [];
            list.Add(new DmxTriggerData(instance, channel, threshold, mode));
            Listen();
        }
    }

    /// <summary>
    /// Null until the first packet is written after a reset.
    /// </summary>
    public Milliseconds? ReceiveClockMS => receiveClock.IsRunning ? receiveClock.Elapsed : null;

    public void ResetClockOffset() => receiveClock.Reset();

    public void SetInputUniverseIds(IEnumerable<int> universeIds) => inputUniverseIds = [.. universeIds];

    public ReceiveStatistics GetInputStatistics() => new() { SequenceErrors = sequenceErrors };

    public void StartRecord(IStreamOutputProcessor writer)
    {
        // Completes the previous writer's universes before the counters are cleared.
        StopRecord();
        sequenceErrors = 0;
        inputSequences.Clear();
        receiveClock.Reset();
        lock (triggers)
        {
            Listen();
            // Set after Listen and under the lock StopRecord takes, so a writer is never set
            // without a receive socket.
            this.writer = writer;
        }
    }

    // One socket and receive loop serve recording and triggers; it stays up while either needs it
    private void Listen()
    {
        if (receiveSocket != null)
            return;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = false };
        // Address reuse lets other sockets bind the same Art-Net port alongside this one.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(inputEndPoint);
        receiveSocket = socket;
        Task.Factory.StartNew(() => Receive(socket), TaskCreationOptions.LongRunning);
    }

    private void CloseListener()
    {
        // Disposing makes the blocked Receive throw, which ends the loop.
        receiveSocket?.Dispose();
        receiveSocket = null;
    }

    public void StopRecord()
    {
        // Taken before clearing so the previous writer can still be told that each universe is
        // complete.
        var lastWriter = writer;
        lock (triggers)
        {
            writer = null;
            if (triggers.Count == 0)
                CloseListener();
        }
        lock (inputSequences)
        {
            foreach (var universeId in inputSequences.Keys)
                lastWriter?.CompleteUniverse(universeId);
        }
    }

    private void Receive(Socket socket)
    {
        // Larger than the biggest ArtDmx packet, 18 header bytes plus 512 channels.
        var buffer = new byte[1024];
        while (true)
        {
            int length;
            try
            {
                length = socket.Receive(buffer);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            ArtNetPacket packet;
            try
            {
                packet = ArtNetPacket.Parse(buffer[..length]);
            }
            catch (InvalidDataException)
            {
                // Datagrams that fail to parse are skipped.
                continue;
            }

            // Triggers see every ArtDmx packet, whether or not recording is on.
            if (packet is ArtNetDmxPacket triggerPacket)
                CheckTriggers(triggerPacket);

            // Read once so a concurrent StopRecord cannot clear it mid-packet.
            var target = writer;
            if (!InputActive || RecordWritingSuspended || target == null || packet is ArtNetUnknownPacket)
                continue;

            // Other recognized packets are written with only the port type and a timestamp.
            var data = new RawDmxData { PortType = PortType };
            if (packet is ArtNetDmxPacket dmx)
            {
                // Art-Net universe 0 becomes universe id 1.
                data.UniverseId = dmx.Universe + 1;
                if (inputUniverseIds.Count > 0 && !inputUniverseIds.Contains(data.UniverseId))
                    continue;
                lock (inputSequences)
                {
                    // The first packet of a universe registers it with the writer. After that,
                    // sequence 0 (sequencing off) is not checked; otherwise the expected value is
                    // last % 255 + 1, e.g. 7 then 8, or 255 then 1. Each mismatch counts one
                    // error.
                    if (!inputSequences.TryGetValue(data.UniverseId, out var last))
                        target.AddUniverse(data.UniverseId);
                    else if (dmx.Sequence != 0 && dmx.Sequence != last % 255 + 1)
                        sequenceErrors++;
                    inputSequences[data.UniverseId] = dmx.Sequence;
                }

                data.Sequence = dmx.Sequence;
                data.DataOwner = MemoryPool<byte>.Shared.Rent(512);
                // Rented memory may hold old bytes, so the first 512 are cleared and a short
                // packet is zero-padded.
                data.DataOwner.Memory.Span[..512].Clear();
                dmx.DmxData.AsSpan(0, Math.Min(512, dmx.DmxData.Length)).CopyTo(data.DataOwner.Memory.Span);
            }

            // The first written packet starts the clock, so timestamps are relative to it.
            if (!receiveClock.IsRunning)
                receiveClock.Start();
            data.TimestampMS = receiveClock.Elapsed;
            target.WriteDmxData(data);
        }
    }

    private void CheckTriggers(ArtNetDmxPacket dmx)
    {
        List<DmxTriggerData> list;
        lock (triggers)
        {
            if (!triggers.TryGetValue(dmx.Universe + 1, out var registered))
                return;
            // Copied so triggers can change while the checks run outside the lock.
            list = [.. registered];
        }

        using var owner = MemoryPool<byte>.Shared.Rent(512);
        owner.Memory.Span[..512].Clear();
        dmx.DmxData.AsSpan(0, Math.Min(512, dmx.DmxData.Length)).CopyTo(owner.Memory.Span);
        try
        {
            // Awaited here so each trigger sees the frames in order
            TriggerChecker.CheckTriggers(new RawDmxData { PortType = PortType, UniverseId = dmx.Universe + 1, Sequence = dmx.Sequence, DataOwner = owner }, list)
                .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // A failing trigger is logged and the receive loop carries on.
            log.LogWarning(ex, "Art-Net input trigger on universe {UniverseId} failed", dmx.Universe + 1);
        }
    }

    public string Name => "Art-Net";

    public byte DefaultSendPriority { get; set; }

    public bool SupportsSendPriority => false;

    public StreamPortTypes PortType => StreamPortTypes.ArtNet;

    public string Manufacturer => "Art-Net";

    public string Model => "UDP";

    public bool Operational => true;

    public int? SubPortCount => null;

    public string PortId => "0";

    public string DeviceId => "0";

    public bool SupportsUniverseId => true;

    public bool AlwaysSendSync => false;

    public override Task SendDmx(Milliseconds timestampMS, IPAddress? destination, int universeIdOrSubPort, ReadOnlyMemory<byte> data,
        OutputFrameTypes outputFrameType, DmxDebugData? debugData = null, byte? priority = null, int syncAddress = 0, OutputProtocols? protocol = null)
    {
        // Universe 1 maps to port address 0; ids below 1 go to 0 and ids above 32768 go to 32767.
        var portAddress = Math.Clamp(universeIdOrSubPort - 1, 0, sequences.Length - 1);
        // Cycles from 1 to 255 and never sends 0, e.g. 255 becomes 1.
        sequences[portAddress] = (byte)(sequences[portAddress] % 255 + 1);
        Send(CreateDmxPacket(portAddress, sequences[portAddress], data.Span), destination);
        return Task.CompletedTask;
    }

    internal static byte[] CreateDmxPacket(int portAddress, byte sequence, ReadOnlySpan<byte> data)
    {
        // ArtDmx carries an even length of 2..512 channels
        var length = Math.Min(512, data.Length + (data.Length & 1));
        // 3 channels are padded to 4 (a 22-byte packet with a zero last byte), 0 channels become
        // 2, and 513 is capped at 512.
        var packet = new byte[18 + Math.Max(2, length)];
        WriteHeader(packet, 0x5000);
        packet[12] = sequence;
        // Low byte then high byte of the port address; the length in bytes 16 and 17 is
        // big-endian.
        packet[14] = (byte)(portAddress & 0xFF);
        packet[15] = (byte)(portAddress >> 8);
        packet[16] = (byte)((packet.Length - 18) >> 8);
        packet[17] = (byte)(packet.Length - 18);
        data[..Math.Min(data.Length, 512)].CopyTo(packet.AsSpan(18));
        return packet;
    }

    internal static byte[] CreateSyncPacket()
    {
        // Header only, with the two auxiliary bytes left zero.
        var packet = new byte[14];
        WriteHeader(packet, 0x5200);
        return packet;
    }

    public Task SendSync(Milliseconds timestampMS, IPAddress destination, int syncAddress, OutputProtocols? protocol = null)
    {
        Send(CreateSyncPacket(), destination);
        return Task.CompletedTask;
    }

    private static void WriteHeader(byte[] packet, ushort opCode)
    {
        "Art-Net\0"u8.CopyTo(packet);
        // The opcode is little-endian; protocol version 14 goes in bytes 10 and 11, with the high
        // byte left zero.
        packet[8] = (byte)opCode;
        packet[9] = (byte)(opCode >> 8);
        packet[11] = 14;
    }

    private void Send(byte[] packet, IPAddress? destination)
    {
        try
        {
            // A null destination goes to the broadcast address; send errors are logged, not
            // thrown.
            sendSocket.SendTo(packet, new IPEndPoint(destination ?? IPAddress.Broadcast, port));
        }
        catch (SocketException ex)
        {
            log.LogWarning("Art-Net send to {Destination} failed: {Message}", destination, ex.Message);
        }
    }

    public Task TestPort() => Task.CompletedTask;

    public SendStatistics? GetOutputStatistics(bool reset) => null;

    public string GetOutputKey(StreamOutputKeyParameters portConfig) =>
        portConfig is StreamPortOutput output ? $"{output.Destination}:{output.UniverseId}" : $"{portConfig.DestinationAddress}";

    public virtual void Dispose()
    {
        // Completes the recorded universes before the receive socket is closed, whatever triggers
        // remain.
        StopRecord();
        CloseListener();
        sendSocket.Dispose();
    }
}

using System.Net;
using System.Net.Sockets;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio.StreamIO;

/// <summary>
/// Art-Net output over UDP: ArtDmx per universe (universe id 1 is Art-Net port-address 0) and
/// ArtSync. A null destination is sent as broadcast.
/// </summary>
public class ArtNetStream : BaseStream, IDmxCommunicationSync
{
    public const int DefaultPort = 6454;

    private readonly ILogger log;
    private readonly Socket sendSocket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
    private readonly int port;
    private readonly byte[] sequences = new byte[32768];

    public ArtNetStream(ILoggerFactory loggerFactory, int port = DefaultPort)
    {
        log = loggerFactory.CreateLogger<ArtNetStream>();
        this.port = port;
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
        var portAddress = Math.Clamp(universeIdOrSubPort - 1, 0, sequences.Length - 1);
        sequences[portAddress] = (byte)(sequences[portAddress] % 255 + 1);
        Send(CreateDmxPacket(portAddress, sequences[portAddress], data.Span), destination);
        return Task.CompletedTask;
    }

    internal static byte[] CreateDmxPacket(int portAddress, byte sequence, ReadOnlySpan<byte> data)
    {
        // ArtDmx carries an even length of 2..512 channels
        var length = Math.Min(512, data.Length + (data.Length & 1));
        var packet = new byte[18 + Math.Max(2, length)];
        WriteHeader(packet, 0x5000);
        packet[12] = sequence;
        packet[14] = (byte)(portAddress & 0xFF);
        packet[15] = (byte)(portAddress >> 8);
        packet[16] = (byte)((packet.Length - 18) >> 8);
        packet[17] = (byte)(packet.Length - 18);
        data[..Math.Min(data.Length, 512)].CopyTo(packet.AsSpan(18));
        return packet;
    }

    internal static byte[] CreateSyncPacket()
    {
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
        packet[8] = (byte)opCode;
        packet[9] = (byte)(opCode >> 8);
        packet[11] = 14;
    }

    private void Send(byte[] packet, IPAddress? destination)
    {
        try
        {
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
        sendSocket.Dispose();
    }
}

/*
 * Turns each output packet into an Art-Net payload and writes it as a captured frame to the
 * Art-Net port with the broadcast MAC. Header and Footer add nothing to the capture.
 */
using System.Net;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.StreamIO;

namespace JalneTec.WelvaLio.FileIO;

/// <summary>
/// Writes frames as Art-Net packets (ArtDmx, ArtSync) in a pcap capture, universe id 1 being
/// Art-Net port-address 0. A null destination is written as broadcast 255.255.255.255.
/// </summary>
public class PCapArtNetFileWriter(string fileName, IPAddress? destination) : PCapFileWriter(fileName), IFileWriter
{
    private static readonly byte[] BroadcastMac = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];
    private readonly Dictionary<int, byte> sequences = [];

    public void Header(int universeId)
    {
    }

    public void Footer(int universeId)
    {
    }

    public void Output(DmxDataOutputPacket dmxData)
    {
        byte[] payload;
        if (dmxData.Content is DmxDataFrame frame)
        {
            var portAddress = Math.Max(0, frame.UniverseId - 1);
            // Each port-address has its own sequence, which runs 1 to 255 and then wraps to 1,
            // never 0. An unseen port gives 0 % 255 + 1 = 1, and 255 gives 255 % 255 + 1 = 1.
            sequences[portAddress] = (byte)(sequences.GetValueOrDefault(portAddress) % 255 + 1);
            payload = ArtNetStream.CreateDmxPacket(portAddress, sequences[portAddress], frame.Data);
        }
        else
        {
            payload = ArtNetStream.CreateSyncPacket();
        }

        // The frame's own destination comes first, then the writer's.
        var address = dmxData.Content.Destination ?? destination ?? IPAddress.Broadcast;
        WritePacket(BroadcastMac, new IPEndPoint(address, ArtNetStream.DefaultPort), payload, dmxData.TimestampMS);
    }
}

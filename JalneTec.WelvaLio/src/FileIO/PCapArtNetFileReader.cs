/*
 * Reads ArtNet packets from a pcap capture and turns each one into a DmxDataOutputPacket. DMX
 * packets become full frames and ArtSync packets become sync entries. ReadFrame loops over the
 * base ReadPacket, skipping records that are not UDP and, within the optional read limit, payloads
 * that do not parse as ArtNet. DMX sequence numbers are widened per universe through the base
 * GetSequence. Sync entries take their numbers from a counter kept in this class.
 */
using JalneTec.WelvaLio.Contract;
using Haukcode.ArtNet.Packets;
using System.Net;

namespace JalneTec.WelvaLio.FileIO;

public class PCapArtNetFileReader(string fileName) : PCapFileReader(fileName), IFileReader
{
    public string FileFormatName => "ArtNet";
    public FileFormats FileFormat => FileFormats.ArtNet;
    public bool SupportsSyncAddress => false;

    private long fakeSyncSequence = 0;

    public override void Rewind()
    {
        base.Rewind();
    }

    public void SetPosition(long startPosBytes)
    {
        Position = startPosBytes;
    }

    /// <summary>
    /// maxToRead caps how many records, including skipped non-UDP ones, may be read before an
    /// invalid payload is rethrown; with null, invalid payloads are skipped until a valid packet or
    /// end of file.
    /// </summary>
    public DmxDataOutputPacket? ReadFrame(int? maxToRead = null)
    {
        Milliseconds timestampMs;
        ArtNetPacket packet;
        IPAddress? ipAddress;

        int readCount = 0;
        long startPosition = 0;

        while (true)
        {
            try
            {
                startPosition = Position;

                var result = ReadPacket();
                readCount++;
                // A null packet with a non-null (empty) payload means the record was not UDP, so
                // the next record is tried; both null means the reader gave no packet.
                if (result.packet == null && result.payload != null)
                {
                    continue;
                }
                else if (result.packet == null)
                {
                    return null;
                }

                packet = ArtNetPacket.Parse(result.payload);
                if (packet is ArtNetUnknownPacket)
                {
                    // Unknown opcodes go through the same skip-or-rethrow rule as unparseable data
                    // in the catch below.
                    throw new InvalidDataException();
                }
                // Broadcast destinations are reported as a null address.
                ipAddress = result.packet.DestinationAddressType == IPAddressType.Broadcast ? null : result.packet.DestinationAddress;
                timestampMs = result.timestampMS;
                break;
            }
            catch (InvalidDataException)
            {
                if (maxToRead.HasValue && readCount >= maxToRead.Value)
                {
                    throw;
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        if (packet is ArtNetDmxPacket dmxPacket)
        {
            // Universes are made 1-based, so ArtNet universe 0 becomes 1; with 255 per wrap,
            // sequence 250 followed by 3 gives 3 + 255 = 258.
            var sequence = GetSequence(dmxPacket.Universe + 1, dmxPacket.Sequence, 255);

            return DmxDataOutputPacket.CreateFullFrame(startPosition, timestampMs, sequence, dmxPacket.Universe + 1, ipAddress, dmxPacket.DmxData, 0);
        }
        else if (packet is ArtSyncPacket)
        {
            // A sync entry takes the next value of this counter, starting at 1, and is always
            // reported on universe 1.
            return DmxDataOutputPacket.CreateSync(startPosition, timestampMs, ++fakeSyncSequence, 1, ipAddress);
        }

        return null;
    }
}

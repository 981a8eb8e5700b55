/*
 * Reads a recording archive: a 22-byte header beginning "Cage", followed by a gzip-compressed tar
 * that is extracted into a fresh temp folder. The folder holds a JSON metadata file and a
 * recording folder with one text file per universe. Each file holds pairs of lines, a timestamp
 * then hex DMX data. One decoded frame per universe is kept in staging, and ReadFrame returns the
 * earliest and restages from the same universe, so files are merged in time order. Position counts
 * returned frames; setting it replays from the start. Dispose closes the streams and deletes the
 * folder.
 */
using JalneTec.WelvaLio.Contract;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Newtonsoft.Json;
using System.Text;

namespace JalneTec.WelvaLio.FileIO;

public class PdRecFileReader : IFileReader, IDisposable
{
    private string extractFolder;
    /// <summary>
    /// Sum of the sizes of the non-empty recording files.
    /// </summary>
    private long combinedFileLength;
    private long sequence = 0;

    public PdRecMetadata Metadata { get; private set; }
    /// <summary>
    /// True while at least one universe still has a staged frame.
    /// </summary>
    public bool DataAvailable => staging.Count > 0;
    public string FileFormatName => "PharosRec";
    public FileFormats FileFormat => FileFormats.PharosRec;
    public bool SupportsSyncAddress => false;
    public long Position
    {
        // The number of frames read so far; setting it rewinds and reads up to that frame again.
        get => sequence;
        // Seeking is a replay from the start, so its cost grows with the target. A target past the
        // end stops when ReadFrame returns null. SetPosition passes its argument here, so it is
        // treated as a frame count.
        private set
        {
            staging.Clear();
            sequence = 0;
            foreach (var rec in recordings)
            {
                rec.Value.Rewind();
            }

            foreach (var rec in recordings)
            {
                AddToStaging(rec.Key);
            }

            while (sequence < value && ReadFrame() != null) ;
        }
    }

    public void Rewind()
    {
        Position = 0;
    }

    /// <summary>
    /// Keyed by 1-based universe number.
    /// </summary>
    private readonly Dictionary<int, StreamReaderWithPosition> recordings = [];
    /// <summary>
    /// Holds at most one pending frame per universe. startPos is the frame count at the time the
    /// frame was staged.
    /// </summary>
    private readonly Dictionary<int, (long startPos, Milliseconds timestamp, byte[] data)> staging = new();

    public PdRecFileReader(string filename)
    {
        var tempPath = Path.GetTempPath();

        // A new GUID makes the folder name unique to this reader.
        extractFolder = Path.Combine(tempPath, $"pdrec-{Guid.NewGuid():n}");
        if (Path.Exists(extractFolder))
        {
            Directory.Delete(extractFolder, true);
        }
        Directory.CreateDirectory(extractFolder);

        // A failed read releases the streams opened so far and the extraction folder, as Dispose does.
        try
        {
            ExtractPdRec(filename);

            Metadata = JsonConvert.DeserializeObject<PdRecMetadata>(File.ReadAllText(Path.Combine(extractFolder, "metadata")));

            var files = Directory.GetFiles(Path.Combine(extractFolder, "recording"));
            combinedFileLength = 0;
            foreach (var file in files)
            {
                var fileSize = new FileInfo(file).Length;
                // Empty files are never opened, so their universes do not appear.
                if (fileSize == 0) continue;

                combinedFileLength += fileSize;
                var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // File names must parse as integers, so "3" becomes universe 4; any other name
                // makes int.Parse throw, and the catch below cleans up.
                recordings.Add(int.Parse(Path.GetFileNameWithoutExtension(file)) + 1, new StreamReaderWithPosition(stream, true));
            }

            foreach (var rec in recordings)
            {
                AddToStaging(rec.Key);
            }
        }
        catch
        {
            // Dispose copes with partial state, because recordings only holds streams that were
            // opened.
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (var rec in recordings)
        {
            rec.Value.Dispose();
        }
        Directory.Delete(extractFolder, true);
    }

    private void ExtractPdRec(string filename)
    {
        using var file = File.OpenRead(filename);
        var buffer = new byte[22];
        // A file shorter than 22 bytes throws here before any decompression.
        file.ReadExactly(buffer);

        // 22 byte header, starting with "Cage"
        if (buffer[0] != 0x43 || buffer[1] != 0x61 || buffer[2] != 0x67 || buffer[3] != 0x65)
        {
            throw new ArgumentException("Invalid header");
        }

        using var gzipInputStream = new GZipInputStream(file);
        using var tarInputStream = new TarInputStream(gzipInputStream, Encoding.UTF8);

        // The trailing separator keeps the prefix check from matching a sibling folder whose name
        // merely starts the same.
        var extractRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(extractFolder)) + Path.DirectorySeparatorChar;

        while (tarInputStream.GetNextEntry() is { } entry)
        {
            if (entry.IsDirectory) continue;

            var outputFilePath = Path.GetFullPath(Path.Combine(extractRoot, entry.Name));
            // Entries whose resolved path leaves the extract root, such as names containing "..",
            // are skipped.
            if (!outputFilePath.StartsWith(extractRoot, StringComparison.Ordinal)) continue;

            var outputFolder = Path.GetDirectoryName(outputFilePath);
            if (outputFolder == null) continue;
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            using var outputStream = File.Create(outputFilePath);
            tarInputStream.CopyEntryContents(outputStream);
        }
    }

    private void AddToStaging(int universeId)
    {
        if (!recordings.TryGetValue(universeId, out var recording)) return;
        if (recording.EndOfStream) return;

        // This is the frame count at staging time; ReadFrame reports the count at reading instead.
        long pos = Position;

        var timestampString = recording.ReadLine();
        // An empty or missing timestamp line leaves this universe unstaged, so ReadFrame never
        // reads from it again.
        if (string.IsNullOrEmpty(timestampString)) return;

        var dataString = recording.ReadLine();
        // The timestamp is divided by 1,000,000 to get milliseconds.
        var timestampMS = Milliseconds.FromMS(long.Parse(timestampString) / 1_000_000.0);
        // A missing or odd-length data line also drops the record and ends this universe.
        if (dataString == null || dataString.Length % 2 != 0)
        {
            // Not enough data to read universe
            return;
        }

        // Each pair of hex digits is one byte, so "FF00" gives 255, 0; a non-hex pair throws
        // FormatException.
        var dataLength = dataString.Length / 2;
        var data = new byte[dataLength];
        for (var i = 0; i < dataLength; i++)
        {
            var byteStr = dataString.Substring(i * 2, 2);
            data[i] = Convert.ToByte(byteStr, 16);
        }

        staging.Add(universeId, new(pos, timestampMS, data));
    }

    public DmxDataOutputPacket? ReadFrame(int? maxToRead = null)
    {
        if (staging.Count == 0) return null;

        // Earliest timestamp wins, and ties go to the lower universe: universes 2 and 1 both at 40
        // ms yield universe 1 first.
        var item = staging.OrderBy(x => x.Value.timestamp).ThenBy(x => x.Key).First();

        // The key must be freed before AddToStaging adds that universe's next frame.
        staging.Remove(item.Key);
        AddToStaging(item.Key);
        // One counter is shared by all universes; the frames read before this one are its position.
        return DmxDataOutputPacket.CreateFullFrame(sequence, item.Value.timestamp, ++sequence, item.Key, null, item.Value.data, 0);

    }

    public void SetPosition(long startPosBytes)
    {
        Position = startPosBytes;
    }

    /// <summary>
    /// Reads lines one byte at a time, casting each byte to a char and counting bytes consumed. It
    /// accepts \n, \r\n or a lone \r as line ends. Rewind and the lone-\r case need a seekable
    /// stream.
    /// </summary>
    public class StreamReaderWithPosition : IDisposable
    {
        private Stream stream;
        private long position;
        private bool closeAtEnd;
        public StreamReaderWithPosition(Stream inputStream, bool closeAtEnd = true)
        {
            stream = inputStream;
            position = 0;
            this.closeAtEnd = closeAtEnd;
        }

        public long Position => position;
        public bool EndOfStream { get; private set; }

        public void Rewind()
        {
            stream.Position = 0;
            position = 0;
            EndOfStream = false;
        }

        public string? ReadLine()
        {
            var result = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                position++;
                if (b == '\r')
                {
                    if (stream.ReadByte() == '\n')
                    {
                        position++;
                        break;
                    }
                    else
                    {
                        // After a lone \r, the peeked byte is stepped back so it starts the next
                        // line, and position is not advanced for it.
                        stream.Seek(-1, SeekOrigin.Current);
                        break;
                    }
                }
                else if (b == '\n')
                {
                    break;
                }
                else
                {
                    result.Append((char)b);
                }
            }

            // Also set when a final line has no line ending; that line's text is still returned.
            EndOfStream = b == -1;
            // Null is returned only when no characters were read before the end.
            if (result.Length <= 0 && b == -1) return null;

            return result.ToString();
        }

        public void Dispose()
        {
            if (closeAtEnd) stream.Dispose();
        }
    }
}

/// <summary>
/// Deserialized from the archive's "metadata" JSON, with property names mapped by JsonProperty.
/// </summary>
public class PdRecMetadata
{
    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("duration")]
    public long Duration { get; set; }

    [JsonProperty("protocol")]
    public string? Protocol { get; set; }

    [JsonProperty("start_timestamp")]
    public long StartTimestamp { get; set; }

    [JsonProperty("universes")]
    public List<PdRecUniverse>? Universes { get; set; }
}

/// <summary>
/// One entry of the metadata's universes list.
/// </summary>
public class PdRecUniverse
{
    [JsonProperty("frame_rate")]
    public decimal FrameRate { get; set; }

    [JsonProperty("number")]
    public long Number { get; set; }
}

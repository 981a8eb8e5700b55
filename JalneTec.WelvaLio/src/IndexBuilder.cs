using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// Writes an index file of file positions and timestamps
/// </summary>
public class IndexBuilder
{
    /// <summary>
    /// From constructor, to provide Index content writer
    /// </summary>
    private readonly BinaryWriter writer;

    /// <summary>
    /// Index filename
    /// </summary>
    private string indexFilename;

    /// <summary>
    /// Start an index file
    /// </summary>
    /// <param name="sourceFilename">universe filename to be indexed</param>
    public IndexBuilder(string sourceFilename)
    {
        indexFilename = GetIndexFilename(sourceFilename);
        // FileMode.Create truncates any existing index file for this source.
        writer = new BinaryWriter(File.Open(indexFilename, FileMode.Create));
    }

    public string IndexFilename => indexFilename;

    /// <summary>
    /// Write position and timestamp to file
    /// </summary>
    /// <param name="data">Frame to index</param>
    public void WriteFrame(InputFrame data)
    {
        // Each record is the file position followed by the raw timestamp, so readers must use the
        // same order and types.
        writer.Write(data.FilePosition);
        writer.Write(data.TimestampMS.InternalValue);
    }

    /// <summary>
    /// Close the stream writer
    /// </summary>
    public void Close()
    {
        writer.Flush();
        // Nothing else closes the writer, so Close must be called or buffered records may not
        // reach the file.
        writer.Close();
    }

    /// <summary>
    /// Helper method to generate index filename
    /// </summary>
    /// <param name="sourceFilename">Source filename</param>
    /// <returns>Filename with the .idx extension in the same folder</returns>
    public static string GetIndexFilename(string sourceFilename)
    {
        var file = Path.GetFileNameWithoutExtension(sourceFilename);
        // A source with no directory part gives an index name relative to the working directory.
        return Path.Combine(Path.GetDirectoryName(sourceFilename) ?? string.Empty, $"{file}.idx");
    }
}

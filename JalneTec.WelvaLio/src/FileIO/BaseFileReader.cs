/*
 * Subclasses decode frames from one file stream, which the constructor opens for reading.
 * Position, rewind and seek act directly on that stream in bytes, and Dispose closes it.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.FileIO;

/// <summary>
/// Base for readers of plain binary files read from a stream.
/// </summary>
public abstract class BaseFileReader : IFileReader, IDisposable
{
    protected Stream fileStream;

    protected BaseFileReader(string fileName)
    {
        fileStream = File.OpenRead(fileName);
    }

    public abstract string FileFormatName { get; }

    public abstract bool SupportsSyncAddress { get; }

    public abstract FileFormats FileFormat { get; }

    public abstract DmxDataOutputPacket? ReadFrame(int? maxToRead = null);

    /// <summary>
    /// False once the stream position reaches the end of the file.
    /// </summary>
    public bool DataAvailable => fileStream.Position < fileStream.Length;

    public long Position => fileStream.Position;

    public void Rewind() => fileStream.Position = 0;

    public void SetPosition(long startPosBytes) => fileStream.Position = startPosBytes;

    public void Dispose() => fileStream.Dispose();
}

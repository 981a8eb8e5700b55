/*
 * AddData takes bytes in chunks of any size, and its state carries over between calls, so one
 * packet may span several calls. Each byte steps a state machine: match the start marker, then
 * collect content until GetContentSize has reported a size and that many bytes are stored, then
 * match the end marker. A full match raises PacketReceived with a copy of the content and resets
 * the parser.
 */
namespace JalneTec.WelvaLio.FileIO;

/// <summary>
/// Splits a byte stream into packets framed by start and end bytes; derived classes tell the
/// content size from the bytes after the start marker.
/// </summary>
public class PacketManager
{
    public class PacketReceivedEventArgs : EventArgs
    {
        public int ContentSize { get; init; }

        public byte[] Buffer { get; init; } = [];
    }

    private readonly byte[] start;
    private readonly byte[] end;
    /// <summary>
    /// Room for any 16-bit size plus 16 bytes; a reported size larger than this resets the parser.
    /// </summary>
    private readonly byte[] buffer = new byte[ushort.MaxValue + 16];
    private int startMatched;
    private int size;
    private int? contentSize;
    private int endMatched;

    public event EventHandler<PacketReceivedEventArgs>? PacketReceived;

    public PacketManager(byte[] start, byte[] end)
    {
        this.start = start;
        this.end = end;
    }

    public void AddData(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            if (startMatched < start.Length)
            {
                // On a mismatch the byte may itself begin a new start marker, so it counts as 1
                // when it equals start[0].
                startMatched = b == start[startMatched] ? startMatched + 1 : (b == start[0] ? 1 : 0);
                continue;
            }

            if (contentSize == null || size < contentSize)
            {
                buffer[size++] = b;
                // Asked after each stored byte until it returns a size. The base version returns
                // null, so only subclasses that report a size ever complete a packet.
                contentSize ??= GetContentSize(buffer, size);
                // A null size compares false, so only a reported size above the buffer length
                // triggers the reset.
                if (contentSize > buffer.Length)
                    Reset();
                continue;
            }

            // The first byte after the content must begin the end marker; any mismatch drops the
            // whole packet and the search for a start begins again.
            if (b != end[endMatched])
            {
                Reset();
                continue;
            }

            if (++endMatched == end.Length)
            {
                // Buffer is a new array of exactly size bytes, so handlers can keep it after the
                // shared buffer is reused.
                PacketReceived?.Invoke(this, new PacketReceivedEventArgs { ContentSize = size, Buffer = buffer[..size] });
                Reset();
            }
        }
    }

    /// <summary>
    /// Receives the buffer and the count of bytes stored so far; a non-null return fixes the total
    /// content length.
    /// </summary>
    protected virtual int? GetContentSize(byte[] buf, int size) => null;

    /// <summary>
    /// Virtual so subclasses can clear their own state as well. It runs on an oversized content
    /// size, on an end-marker mismatch and after each delivered packet.
    /// </summary>
    protected virtual void Reset()
    {
        startMatched = 0;
        size = 0;
        contentSize = null;
        endMatched = 0;
    }
}

// Replacement for LucHeart.CoreOSC (not served here): an OSC message with float, int, bool and string arguments.
using System.Buffers.Binary;
using System.Text;

namespace LucHeart.CoreOSC;

public class OscMessage
{
    public string Address { get; }

    public object[] Arguments { get; }

    public OscMessage(string address, params object[] arguments)
    {
        Address = address;
        Arguments = arguments;
    }

    internal byte[] GetBytes()
    {
        var stream = new MemoryStream();
        var tags = new StringBuilder(",");
        var data = new MemoryStream();
        var number = new byte[4];
        foreach (var arg in Arguments)
        {
            switch (arg)
            {
                case bool b:
                    tags.Append(b ? 'T' : 'F');
                    break;
                case int i:
                    tags.Append('i');
                    BinaryPrimitives.WriteInt32BigEndian(number, i);
                    data.Write(number);
                    break;
                case float f:
                    tags.Append('f');
                    BinaryPrimitives.WriteSingleBigEndian(number, f);
                    data.Write(number);
                    break;
                case string s:
                    tags.Append('s');
                    WriteString(data, s);
                    break;
                default:
                    // Any other argument type throws here, while the library also encodes further
                    // types such as blobs (byte[]), 64-bit integers and doubles.
                    throw new ArgumentException($"OSC argument type {arg?.GetType().Name ?? "null"} is not supported");
            }
        }

        WriteString(stream, Address);
        WriteString(stream, tags.ToString());
        data.WriteTo(stream);
        return stream.ToArray();
    }

    internal static OscMessage Parse(byte[] packet)
    {
        var position = 0;
        var address = ReadString(packet, ref position);
        var arguments = new List<object>();
        var tags = position < packet.Length ? ReadString(packet, ref position) : ",";
        foreach (var tag in tags.TrimStart(','))
        {
            switch (tag)
            {
                case 'T':
                    arguments.Add(true);
                    break;
                case 'F':
                    arguments.Add(false);
                    break;
                case 'i':
                    arguments.Add(BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(position, 4)));
                    position += 4;
                    break;
                case 'f':
                    arguments.Add(BinaryPrimitives.ReadSingleBigEndian(packet.AsSpan(position, 4)));
                    position += 4;
                    break;
                case 's':
                    arguments.Add(ReadString(packet, ref position));
                    break;
                default:
                    // Other type tags throw here, while the library also decodes further tags such
                    // as b, h and d.
                    throw new FormatException($"OSC type tag '{tag}' is not supported");
            }
        }

        return new OscMessage(address, arguments.ToArray());
    }

    // OSC strings are ASCII, NUL-terminated and padded to a multiple of 4 bytes
    private static void WriteString(Stream stream, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        stream.Write(bytes);
        stream.Write(new byte[4 - bytes.Length % 4]);
    }

    private static string ReadString(byte[] packet, ref int position)
    {
        var end = Array.IndexOf(packet, (byte)0, position);
        if (end < 0)
            throw new FormatException("OSC string is not terminated");
        var value = Encoding.UTF8.GetString(packet, position, end - position);
        position = (end / 4 + 1) * 4;
        return value;
    }
}

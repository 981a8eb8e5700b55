/*
 * Represents an RDM UID as a 16-bit manufacturer part and a 32-bit device part, written as
 * colon-separated hex and read back by TryParse, which Parse wraps with an exception.
 */
using System.Globalization;

namespace JalneTec.WelvaLio.Contract.Rdm;

public readonly record struct RdmUid(ushort ManufacturerId, uint DeviceId)
{
    /// <summary>
    /// Pads to fixed widths, so ManufacturerId 0x1A and DeviceId 5 give 001A:00000005.
    /// </summary>
    public override string ToString()
        => $"{ManufacturerId:X4}:{DeviceId:X8}";

    public static RdmUid Parse(string value)
    {
        if (!TryParse(value, out var uid))
        {
            throw new FormatException($"Invalid RDM UID '{value}'");
        }

        return uid;
    }

    public static bool TryParse(string value, out RdmUid uid)
    {
        uid = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Exactly one colon is required; unpadded parts such as 1A:5 still parse, while an empty
        // part or a value too large for its type fails.
        var parts = value.Split(':');
        if (parts.Length != 2)
        {
            return false;
        }

        if (!ushort.TryParse(parts[0],
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var manufacturer))
        {
            return false;
        }

        if (!uint.TryParse(parts[1],
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var device))
        {
            return false;
        }

        uid = new RdmUid(manufacturer, device);
        return true;
    }
}

// Replaces Meadow's colour type: the named colours callers use.
namespace Meadow
{
    public readonly record struct Color(byte R, byte G, byte B)
    {
        public static Color Red => new(255, 0, 0);
        public static Color Green => new(0, 255, 0);
        public static Color Blue => new(0, 0, 255);
    }
}

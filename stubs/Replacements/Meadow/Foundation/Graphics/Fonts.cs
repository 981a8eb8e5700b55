// Replaces Meadow's fixed-size fonts: callers only choose one.
namespace Meadow.Foundation.Graphics
{
    public interface IFont
    {
        int Width { get; }
        int Height { get; }
    }

    public class Font8x8 : IFont
    {
        public int Width => 8;
        public int Height => 8;
    }

    public class Font12x16 : IFont
    {
        public int Width => 12;
        public int Height => 16;
    }
}

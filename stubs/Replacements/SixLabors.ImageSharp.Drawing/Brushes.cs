// Replaces Brushes of SixLabors.ImageSharp.Drawing: the solid brush factory.
namespace SixLabors.ImageSharp.Drawing.Processing;

public static class Brushes
{
    public static Brush Solid(Color color) => new(color);
}

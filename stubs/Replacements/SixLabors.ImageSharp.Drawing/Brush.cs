// Replaces Brush of SixLabors.ImageSharp.Drawing: a solid fill colour.
namespace SixLabors.ImageSharp.Drawing.Processing;

public sealed class Brush
{
    internal Brush(Color color) => Color = color;

    internal Color Color { get; }
}

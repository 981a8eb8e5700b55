// Replaces DrawingOptions of SixLabors.ImageSharp.Drawing: the defaults (antialiased, normal blending).
namespace SixLabors.ImageSharp.Drawing.Processing;

public class DrawingOptions
{
}

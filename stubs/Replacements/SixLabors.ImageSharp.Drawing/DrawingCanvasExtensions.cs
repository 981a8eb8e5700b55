// Replaces CreateCanvas of SixLabors.ImageSharp.Drawing: a canvas that draws onto an image frame.
using SixLabors.ImageSharp.PixelFormats;

namespace SixLabors.ImageSharp.Drawing.Processing;

public static class DrawingCanvasExtensions
{
    public static DrawingCanvas CreateCanvas(this ImageFrame<Rgba32> frame, Configuration configuration, DrawingOptions options)
        => new(frame, configuration);
}

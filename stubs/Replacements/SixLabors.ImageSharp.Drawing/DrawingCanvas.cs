// Replaces the drawing canvas of SixLabors.ImageSharp.Drawing: lays text out with SixLabors.Fonts, fills the glyphs with SkiaSharp.
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;

using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

public sealed class DrawingCanvas : IDisposable
{
    private readonly ImageFrame<Rgba32> frame;
    private readonly Configuration configuration;

    internal DrawingCanvas(ImageFrame<Rgba32> frame, Configuration configuration)
    {
        this.frame = frame;
        this.configuration = configuration;
    }

    /// <summary>
    /// Fills the glyph outlines of the laid-out text with the brush colour, antialiased, blended over the frame.
    /// Outlining with a pen is not supported.
    /// </summary>
    public void DrawText(RichTextOptions options, ReadOnlySpan<char> text, Brush brush, object? pen)
    {
        using var outline = new GlyphPathBuilder();
        TextRenderer.RenderTextTo(outline, text, options);

        using var mask = new SKBitmap(new SKImageInfo(frame.Width, frame.Height, SKColorType.Alpha8, SKAlphaType.Premul));
        using (var skCanvas = new SKCanvas(mask))
        using (var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black })
        {
            skCanvas.Clear(SKColors.Transparent);
            using var path = outline.Path.Detach();
            skCanvas.DrawPath(path, paint);
        }

        var coverage = mask.GetPixelSpan().ToArray();
        var rowBytes = mask.RowBytes;
        var sources = new Rgba32[frame.Width];
        Array.Fill(sources, brush.Color.ToPixel<Rgba32>());
        var blender = PixelOperations<Rgba32>.Instance.GetPixelBlender(new GraphicsOptions());
        var amounts = new float[frame.Width];
        var config = configuration;
        frame.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                for (var x = 0; x < amounts.Length; x++)
                    amounts[x] = coverage[(y * rowBytes) + x] / 255f;
                var row = accessor.GetRowSpan(y);
                blender.Blend(config, row, row, sources, amounts);
            }
        });
    }

    public void Dispose()
    {
    }
}

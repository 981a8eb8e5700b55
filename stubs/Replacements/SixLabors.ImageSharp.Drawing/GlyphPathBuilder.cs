// Part of the SixLabors.ImageSharp.Drawing replacement: collects the glyph outlines that SixLabors.Fonts lays out into one SkiaSharp path builder.
using System.Numerics;

using SixLabors.Fonts;

using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

internal sealed class GlyphPathBuilder : IGlyphRenderer, IDisposable
{
    public SKPathBuilder Path { get; } = new() { FillType = SKPathFillType.Winding };

    public void BeginText(in FontRectangle bounds)
    {
    }

    public void EndText()
    {
    }

    public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

    public void EndGlyph()
    {
    }

    public void BeginFigure()
    {
    }

    public void MoveTo(Vector2 point) => Path.MoveTo(point.X, point.Y);

    public void LineTo(Vector2 point) => Path.LineTo(point.X, point.Y);

    public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
        => Path.QuadTo(secondControlPoint.X, secondControlPoint.Y, point.X, point.Y);

    public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
        => Path.CubicTo(secondControlPoint.X, secondControlPoint.Y, thirdControlPoint.X, thirdControlPoint.Y, point.X, point.Y);

    public void EndFigure() => Path.Close();

    /// <summary>
    /// No underline, strikeout or overline is drawn, whereas ImageSharp.Drawing's text renderer
    /// draws the decorations the text options ask for.
    /// </summary>
    public TextDecorations EnabledDecorations() => TextDecorations.None;

    public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
    {
    }

    public void Dispose() => Path.Dispose();
}

/*
 * Checks the program's image helpers with ImageSharp: IconGenerator's PNG-to-ICO conversion,
 * letterboxing in ResizeImage, and StreamDeckKeyImageRenderer's rendering of keys and of the LCD
 * strip. Each test builds a solid-colour source or a label, renders it, and then samples single
 * pixels or counts bright ones with Ink.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Services.StreamDeckNetwork;

using Microsoft.Extensions.Logging.Abstractions;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace JalneTec.Tests;

public class ImageTests
{
    [Fact]
    public void PngBecomesMultiSizeIco()
    {
        using var png = new MemoryStream();
        using (var source = new Image<Rgba32>(300, 200, Color.Red))
            source.SaveAsPng(png);
        png.Position = 0;
        var path = Path.Combine(Path.GetTempPath(), $"icon-{Guid.NewGuid():N}.ico");

        IconGenerator.ConvertToIco(png, path, new[] { 16, 48, 256 });

        var ico = File.ReadAllBytes(path);
        File.Delete(path);
        // The ICO header: two reserved zero bytes, type 1 for an icon, then an image count of 3,
        // each stored as a little-endian 16-bit value.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 3, 0 }, ico[..6]);
        for (var i = 0; i < 3; i++)
        {
            // Each directory entry is 16 bytes and follows the 6-byte header; bytes 8 and 12 of an
            // entry give the image's size and offset in the file.
            var entry = ico.AsSpan(6 + (16 * i), 16);
            var offset = BitConverter.ToInt32(entry[12..]);
            using var image = Image.Load<Rgba32>(ico.AsSpan(offset, BitConverter.ToInt32(entry[8..])));
            // The width byte holds 0 for 256, since a single byte cannot hold 256.
            Assert.Equal(new[] { 16, 48, 0 }[i], entry[0]);
            Assert.Equal(new[] { 16, 48, 256 }[i], image.Width);
            // Every image is square, although the source is 300 × 200.
            Assert.Equal(image.Width, image.Height);
            Assert.Equal(new Rgba32(255, 0, 0), image[image.Width / 2, image.Height / 2]);
        }
    }

    [Fact]
    public void LetterboxResizeCentresImageBetweenBars()
    {
        using var source = new Image<Rgba32>(400, 200, Color.Red);

        // Fitting 400 × 200 into 100 × 100 gives 100 × 50. The asserts expect it centred, with
        // transparent bars above and below.
        using var boxed = JalneTec.RalriTia.Extensions.ImageExtensions.ResizeImage(source, 100, 100, KnownResamplers.Bicubic);

        Assert.Equal((100, 100), (boxed.Width, boxed.Height));
        Assert.Equal(0, boxed[50, 10].A);
        Assert.Equal(0, boxed[50, 90].A);
        Assert.Equal(new Rgba32(255, 0, 0), boxed[50, 50]);
        // Red at column 0, row 30 shows the image spans the full width.
        Assert.Equal(new Rgba32(255, 0, 0), boxed[0, 30]);
    }

    [Fact]
    public void KeyIsFilledWithStateColourAndShowsIcon()
    {
        var icon = Path.Combine(Path.GetTempPath(), $"key-icon-{Guid.NewGuid():N}.png");
        using (var green = new Image<Rgba32>(48, 48, Color.Lime))
            green.SaveAsPng(icon);
        var appearance = new ButtonAppearance { Icon = icon, BackgroundColorActive = "#204080", BackgroundColorInactive = "#000000" };

        // The last argument selects the active state, so the background is expected in
        // BackgroundColorActive. The label is passed, but only the background and the icon are
        // sampled.
        using var key = StreamDeckKeyImageRenderer.Render(NullLogger.Instance, Path.GetTempPath(), appearance, "ignored", 96, 96, true);
        File.Delete(icon);

        // A corner pixel shows the active background, and a pixel near the top left shows the lime
        // icon.
        Assert.Equal(new Rgba32(0x20, 0x40, 0x80), key[90, 90]);
        Assert.Equal(new Rgba32(0, 255, 0), key[10, 10]);
    }

    [Fact]
    public void LabelBoldRunsAreHeavierAndBarsBreakLines()
    {
        var appearance = new ButtonAppearance { FontSize = 14, BackgroundColorInactive = "#000000" };
        Image<Rgba32> Key(string label) => StreamDeckKeyImageRenderer.Render(NullLogger.Instance, "", appearance, label, 96, 96, false);

        using var regular = Key("MMM");
        // Asterisks mark a bold run; the spaces around it are part of the label.
        using var bold = Key(" *MMM* ");
        using var twoLines = Key("Go||On");

        // Bold strokes are heavier: clearly more ink than the regular face
        Assert.True(Ink(bold) > Ink(regular) * 1.25);
        // Two lines: the ink rows come in two bands with a gap between them
        var rows = Enumerable.Range(0, 96).Where(y => Enumerable.Range(0, 96).Any(x => twoLines[x, y].R > 128)).ToList();
        // Each jump of more than one between consecutive ink rows is a gap, so one gap means two
        // bands.
        Assert.Equal(2, 1 + rows.Zip(rows.Skip(1)).Count(p => p.Second > p.First + 1));
        Assert.Equal(new Rgba32(0, 0, 0), twoLines[0, 0]);
    }

    [Fact]
    public void LcdStripIsJpegWithCentredAndLeftText()
    {
        var jpeg = StreamDeckKeyImageRenderer.RenderLcdStrip("Bank 1", 800, 100, "LEFT");

        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2]);
        using var strip = Image.Load<Rgba32>(jpeg);
        Assert.Equal((800, 100), (strip.Width, strip.Height));
        // The corner of the strip stays dark.
        Assert.True(strip[2, 2].R < 30);
        // Columns 0 to 100 hold the left text and columns 300 to 500 the centred text, each
        // measured as a count of bright pixels.
        Assert.True(Ink(strip, 0, 100) > 50);
        Assert.True(Ink(strip, 300, 500) > 500);
    }

    /// <summary>
    /// Counts pixels with red above 128 in the columns from `from` up to `to`, or to the full width
    /// by default. The text is light on a dark ground, so this count measures ink.
    /// </summary>
    private static int Ink(Image<Rgba32> image, int from = 0, int? to = null) =>
        Enumerable.Range(from, (to ?? image.Width) - from).Sum(x => Enumerable.Range(0, image.Height).Count(y => image[x, y].R > 128));
}

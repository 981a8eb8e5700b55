using JalneTec.RalriTia.Extensions;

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
        Assert.Equal(new byte[] { 0, 0, 1, 0, 3, 0 }, ico[..6]);
        for (var i = 0; i < 3; i++)
        {
            var entry = ico.AsSpan(6 + (16 * i), 16);
            var offset = BitConverter.ToInt32(entry[12..]);
            using var image = Image.Load<Rgba32>(ico.AsSpan(offset, BitConverter.ToInt32(entry[8..])));
            Assert.Equal(new[] { 16, 48, 0 }[i], entry[0]);
            Assert.Equal(new[] { 16, 48, 256 }[i], image.Width);
            Assert.Equal(image.Width, image.Height);
            Assert.Equal(new Rgba32(255, 0, 0), image[image.Width / 2, image.Height / 2]);
        }
    }

    [Fact]
    public void LetterboxResizeCentresImageBetweenBars()
    {
        using var source = new Image<Rgba32>(400, 200, Color.Red);

        using var boxed = JalneTec.RalriTia.Extensions.ImageExtensions.ResizeImage(source, 100, 100, KnownResamplers.Bicubic);

        Assert.Equal((100, 100), (boxed.Width, boxed.Height));
        Assert.Equal(0, boxed[50, 10].A);
        Assert.Equal(0, boxed[50, 90].A);
        Assert.Equal(new Rgba32(255, 0, 0), boxed[50, 50]);
        Assert.Equal(new Rgba32(255, 0, 0), boxed[0, 30]);
    }
}

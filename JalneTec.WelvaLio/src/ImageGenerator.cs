/*
 * Turns lists of DMX frames into images: either a static PNG line graph of each frame's average
 * level, or an animated GIF that shows each frame as a 17 by 10 grid of colored cells, reading
 * three bytes per cell as red, green and blue. The GIF path first converts every frame to a color
 * array, then draws each into its own image and appends it as a frame.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;

namespace JalneTec.WelvaLio;

/// <summary>
/// Generates graphs based on array of byte arrays (dmxdata)
/// 68 x 40 for small output
/// </summary>
public class ImageGenerator(int pixelSize = 4)
{
    /// <summary>
    /// Generates a black background white line graph.
    /// </summary>
    public Stream GenerateImageFromDmxDataStatic(IList<byte[]> dmxDataList, int width = 68, int height = 40)
    {
        using var image = new Image<Rgba32>(width, height);
        // Maps a pixel column to a frame index; 136 frames at width 68 give a density of 2, so
        // column 5 uses frame 10.
        var density = dmxDataList.Count / (double)width;

        for (var x = 0; x < width; x++)
        {
            var i = (int)(x * density);
            if (i >= dmxDataList.Count)
            {
                i = dmxDataList.Count - 1;
            }

            // The average byte value is scaled to 0..1 and drawn two pixels thick, with higher
            // levels nearer the top: at 1 the line covers y 0 and 1, at 0 it covers y 38 and 39
            // for height 40.
            var average = dmxDataList[i].Average(x => x) / 255;
            image[x, (int)((1 - average) * (height - 2))] = new Rgba32(255, 255, 255, 255);
            image[x, (int)((1 - average) * (height - 2) + 1)] = new Rgba32(255, 255, 255, 255);
        }

        var stream = new MemoryStream();
        image.SaveAsPng(stream);
        stream.Position = 0;
        return stream;
    }

    public Stream GenerateImageFromDmxDataPixels(IList<byte[]> dmxDataList, int frameDelay)
    {
        // Convert the Dmx data (rgb hex as 3 holder byte array) to uniform list of colors
        var frames = new List<Rgba32[]>();
        foreach (var dmxData in dmxDataList)
        {
            var colors = new List<Rgba32>();
            // The i + 2 bound drops a trailing partial triple, so 512 bytes yield 170 colors and
            // the last two bytes are ignored.
            for (var i = 0; i + 2 < dmxData.Length; i += 3)
            {
                var color = new Rgba32(dmxData[i], dmxData[i + 1], dmxData[i + 2], 255);
                colors.Add(color);
            }

            frames.Add(colors.ToArray());
        }

        return GenerateImageFromColors(frames, frameDelay);
    }

    /// <summary>
    /// Generates an animated gif with one frame per entry
    /// </summary>
    /// <param name="colors">List of colors (need to be 170 exactly), to be shown as a grid</param>
    /// <param name="frameDelay">Delay of each frame</param>
    public Stream GenerateImageFromColors(IList<Rgba32[]> colors, int frameDelay)
    {
        var width = 17 * pixelSize;
        var height = 10 * pixelSize;

        using var image = new Image<Rgba32>(width, height);
        // RepeatCount 0 makes the GIF loop forever; the first frame is drawn into the root frame,
        // and each later one into a temporary image whose root frame is appended.
        image.Metadata.GetGifMetadata().RepeatCount = 0;
        DrawPixelData(image, colors.First());
        image.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = frameDelay;

        foreach (var frameColors in colors.Skip(1))
        {
            using var gridImage = new Image<Rgba32>(width, height);

            DrawPixelData(gridImage, frameColors);
            gridImage.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = frameDelay;

            image.Frames.AddFrame(gridImage.Frames.RootFrame);
        }

        var gridStream = new MemoryStream();

        image.SaveAsGif(gridStream);

        gridStream.Position = 0;

        return gridStream;
    }

    private void DrawPixelData(Image<Rgba32> image, Rgba32[] colors)
    {
        if (colors.Length != 10 * 17)
        {
            throw new ArgumentOutOfRangeException();
        }

        image.ProcessPixelRows((PixelAccessor<Rgba32> accessor) =>
        {
            for (var row = 0; row < 10; row++)
            {
                // Only pixelSize - 1 rows and columns of each cell are painted, leaving a
                // one-pixel gap between cells.
                for (var j = 0; j < pixelSize - 1; j++)
                {
                    var pixelRow = accessor.GetRowSpan(row * pixelSize + j);
                    var pixelRowPosition = 0;
                    for (var x = 0; x < 17; x++)
                    {
                        var cellIndex = x + row * 17;
                        var color = colors[cellIndex];

                        for (var k = 0; k < pixelSize - 1; k++)
                        {
                            pixelRow[pixelRowPosition++] = color;
                        }

                        pixelRowPosition++;
                    }
                }
            }
        });
    }
}

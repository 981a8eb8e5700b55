/*
 * Builds a multi-size ICO file from one input image. It writes the header and one directory entry
 * per size, appends each size as PNG data, and writes all bytes to the output path at once. Each
 * size is resized and encoded twice, once to learn the PNG length for the directory and once to
 * write the bytes, so both passes must yield identical output for the offsets to hold.
 */
using SkiaSharp;

namespace JalneTec.RalriTia.Extensions;

public static class IconGenerator
{
    public static void ConvertToIco(Stream inputImageStream, string outputIcoPath, int[]? iconSizes = null)
    {
        iconSizes = iconSizes ?? new[] { 16, 32, 48, 64, 128, 256 };
        using var memoryStream = new MemoryStream();
        using var writer = new BinaryWriter(memoryStream);

        // ICO header
        writer.Write((short)0);      // Reserved
        writer.Write((short)1);      // Type icon
        writer.Write((short)iconSizes.Length);

        // Read original image
        using var inputBitmap = SKBitmap.Decode(inputImageStream);
        // The header is 6 bytes and each directory entry 16, so with the six default sizes the
        // first image begins at byte 6 + 96 = 102.
        int contentOffset = 6 + (16 * iconSizes.Length);

        // Write directory entries
        foreach (var size in iconSizes)
        {
            using var resized = inputBitmap.Resize(new SKImageInfo(size, size), new SKSamplingOptions(SKFilterMode.Linear));
            using var skImage = SKImage.FromBitmap(resized);
            using var skData = skImage.Encode(SKEncodedImageFormat.Png, 100);

            var bytes = skData.ToArray();

            // A size of 256 casts to 0, which the ICO format reads as 256; images are forced
            // square, so a non-square input is stretched.
            writer.Write((byte)size);            // width
            writer.Write((byte)size);            // height
            writer.Write((byte)0);               // color count
            writer.Write((byte)0);               // reserved
            writer.Write((short)1);              // planes
            writer.Write((short)32);             // bit depth
            writer.Write(bytes.Length);          // size of image data
            writer.Write(contentOffset);         // offset

            contentOffset += bytes.Length;
        }

        // Write image data
        foreach (var size in iconSizes)
        {
            using var resized = inputBitmap.Resize(new SKImageInfo(size, size), new SKSamplingOptions(SKFilterMode.Linear));
            using var skImage = SKImage.FromBitmap(resized);
            using var skData = skImage.Encode(SKEncodedImageFormat.Png, 100);
            writer.Write(skData.ToArray());
        }

        File.WriteAllBytes(outputIcoPath, memoryStream.ToArray());
    }
}

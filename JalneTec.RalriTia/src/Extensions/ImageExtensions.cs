/*
 * Resizes an ImageSharp image in one of two ways. It either stretches the image to exact
 * dimensions or, when the aspect ratio is kept, fits it inside the target box and centres it on a
 * new transparent canvas. In both cases the passed-in image itself is resized in place.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Transforms;

namespace JalneTec.RalriTia.Extensions
{
    public static class ImageExtensions
    {
        public static Image<Rgba32> ResizeImage(Image<Rgba32> image, int newWidth, int newHeight, IResampler mode, bool maintainAspectRatio = true)
        {

            if (maintainAspectRatio)
            {
                // A zero dimension is derived from the other one and the source ratio; for a
                // 400x200 image with newHeight 50, newWidth becomes 100.
                if (newWidth == 0 && newHeight > 0)
                {
                    newWidth = (int)(newHeight * (double)image.Width / image.Height);
                }
                else if (newHeight == 0 && newWidth > 0)
                {
                    newHeight = (int)(newWidth * (double)image.Height / image.Width);
                }
                else if (newWidth == 0 && newHeight == 0)
                {
                    throw new ArgumentException("Both newWidth and newHeight cannot be zero.");
                }

                // The smaller ratio fits the whole image inside the box: 400x200 into 100x100
                // gives ratios 0.25 and 0.5, so it is scaled to 100x50 and drawn at (0, 25).
                double widthRatio = (double)newWidth / image.Width;
                double heightRatio = (double)newHeight / image.Height;
                double minRatio = widthRatio < heightRatio ? widthRatio : heightRatio;

                int insideWidth = (int)(image.Width * minRatio);
                int insideHeight = (int)(image.Height * minRatio);
                image.Mutate(ctx => ctx.Resize(insideWidth, insideHeight, mode));

                var canvas = new Image<Rgba32>(newWidth, newHeight);
                canvas.Mutate(ctx => ctx.DrawImage(image, new Point((newWidth / 2) - (insideWidth / 2), (newHeight / 2) - (insideHeight / 2)), 1f));
                return canvas;
            }
            else
            {
                image.Mutate(ctx => ctx.Resize(newWidth, newHeight, mode));
                return image;
            }
        }
    }
}

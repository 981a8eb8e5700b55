// Replaces Meadow's image type: reads a BMP file's size and bit depth from its header.
namespace Meadow.Foundation.Graphics
{
    public class Image
    {
        private Image(int width, int height, int bitsPerPixel)
        {
            Width = width;
            Height = height;
            BitsPerPixel = bitsPerPixel;
        }

        public int Width { get; }
        public int Height { get; }
        public int BitsPerPixel { get; }

        /// <summary>
        /// Reads only the 30-byte header for size and bit depth and keeps no pixels, unlike
        /// Meadow's Image, which loads the pixel data into a buffer.
        /// </summary>
        public static Image LoadFromFile(string path)
        {
            byte[] header = new byte[30];
            using (var stream = File.OpenRead(path))
                stream.ReadExactly(header);
            if (header[0] != 'B' || header[1] != 'M')
                throw new NotSupportedException("Only BMP images are supported");
            return new Image(BitConverter.ToInt32(header, 18), Math.Abs(BitConverter.ToInt32(header, 22)), BitConverter.ToInt16(header, 28));
        }
    }
}

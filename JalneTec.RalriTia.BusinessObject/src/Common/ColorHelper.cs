using System.Drawing;

namespace JalneTec.RalriTia.Common
{
    public static class ColorHelper
    {
        /// <summary>
        /// Parses "#RRGGBB", "#AARRGGBB" or a colour name; null when empty or not a colour.
        /// </summary>
        public static Color? GetColor(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            try
            {
                return ColorTranslator.FromHtml(value.Trim());
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Black on light backgrounds, white on dark ones (by perceived luminance).
        /// </summary>
        public static (Color? Color, double Luminance) GetForegroundColor(Color background)
        {
            var luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255;
            return (luminance > 0.5 ? Color.Black : Color.White, luminance);
        }
    }
}

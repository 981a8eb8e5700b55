using System;
using System.Globalization;

namespace JalneTec.RalriTia.Common
{
    public static class LanguageHelper
    {
        /// <summary>
        /// The time alone for today, "tomorrow" or "yesterday" with the time, else the short date
        /// and time.
        /// </summary>
        public static string GetDateTime(DateTime now, DateTime value)
        {
            var culture = CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentCulture;
            var time = value.ToString("t", culture);
            var days = (value.Date - now.Date).Days;
            return days switch
            {
                0 => time,
                1 => $"tomorrow {time}",
                -1 => $"yesterday {time}",
                _ => value.ToString("g", culture),
            };
        }

        /// <summary>
        /// Milliseconds as m:ss, or h:mm:ss from one hour; empty for null.
        /// </summary>
        public static string GetDuration(double? durationMS)
        {
            if (durationMS == null)
                return string.Empty;
            var ts = TimeSpan.FromMilliseconds(durationMS.Value);
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
        }
    }
}

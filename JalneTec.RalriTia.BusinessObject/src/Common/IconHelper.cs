using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Common
{
    /// <summary>
    /// Resolves icon names to files: a path or file URI as given, else the name in the image
    /// folder. Results are cached per name, folder and size.
    /// </summary>
    public static class IconHelper
    {
        private static readonly ConcurrentDictionary<(string icon, string? folder, int w, int h), string> cache = new();

        public static string? GetIconPath(ILogger log, string? icon, string? imageFolder, int width, int height)
        {
            if (string.IsNullOrEmpty(icon))
                return null;
            if (cache.TryGetValue((icon, imageFolder, width, height), out var cached))
                return cached;

            string? path = ToPath(icon);
            if (path == null || !File.Exists(path))
                path = imageFolder != null ? Path.Combine(imageFolder, icon) : null;
            if (path == null || !File.Exists(path))
            {
                log.LogWarning("Icon {Icon} not found", icon);
                return null;
            }
            return cache[(icon, imageFolder, width, height)] = path;
        }

        public static Stream? GetFileStreamFromUri(string uri)
        {
            var path = ToPath(uri);
            return path != null && File.Exists(path) ? File.OpenRead(path) : null;
        }

        /// <summary>
        /// Forgets the cached names that resolve to the file, after it was changed or removed.
        /// </summary>
        public static void ClearImageCache(string filename)
        {
            foreach (var entry in cache)
            {
                if (string.Equals(entry.Value, filename, StringComparison.Ordinal))
                    cache.TryRemove(entry.Key, out _);
            }
        }

        private static string? ToPath(string icon) =>
            Uri.TryCreate(icon, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : Path.IsPathRooted(icon) ? icon : null;
    }
}

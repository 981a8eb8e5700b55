/*
 * Hashes text or file contents to lowercase hex SHA-256, and finds an unused file name in the same
 * folder as a given path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalneTec.RalriTia.Common
{
    public static class FileUtility
    {
        /// <summary>
        /// Hashes the UTF-8 bytes, so the result is always 64 lowercase hex characters.
        /// </summary>
        public static string CalculateSHA256FromString(string value) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

        public static string CalculateSHA256FromFile(string filename)
        {
            using var stream = File.OpenRead(filename);
            // Hashes the file as a stream instead of loading it whole. The file closes when the
            // method returns.
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// The file name itself when free, else "name (2).ext", "name (3).ext", ...
        /// </summary>
        public static string GetAvailableFileName(string filename)
        {
            // A directory with that name also counts as taken.
            if (!File.Exists(filename) && !Directory.Exists(filename))
                return filename;
            var folder = Path.GetDirectoryName(filename) ?? string.Empty;
            var name = Path.GetFileNameWithoutExtension(filename);
            var ext = Path.GetExtension(filename);
            // The loop has no upper bound and ends only when a free name turns up. Example: if
            // "show.json" and "show (2).json" both exist, the result is "show (3).json".
            for (int i = 2; ; i++)
            {
                var candidate = Path.Combine(folder, $"{name} ({i}){ext}");
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                    return candidate;
            }
        }
    }
}

using System.Security.Cryptography;

namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// A generic value setting with an optional content hash.
    /// </summary>
    public class GenericValueSetting
    {
        public int Id { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Content hash of the setting. Used to detect when content changes.
        /// </summary>
        public string? ContentHash { get; set; }
        /// <summary>
        /// Only null counts as missing; an empty string is taken as a present hash.
        /// </summary>
        public bool MissingContentHash => ContentHash == null;

        public GenericValueSetting()
        {
        }

        public GenericValueSetting(int id, string value, string contentHash)
        {
            this.Id = id;
            this.Value = value;
            this.ContentHash = contentHash;
        }
    }
}

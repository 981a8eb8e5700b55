/*
 * Stored custom-menu entry: its value text, enabled and admin-only flags, content hash, creation
 * and last-modified times, and the creating user's id when known.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject
{
    public class CustomMenuSettingData
    {
        public int Id { get; set; }
        public string Value { get; set; } = null!;
        public bool Enabled { get; set; }
        public bool OnlyAdmin { get; set; }
        public string? ContentHash { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public int? CreatedUserId { get; set; }
    }
}

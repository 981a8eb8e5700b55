/*
 * Plain record of one audit entry: its creation time, its type and source enums, and an optional
 * user id, client IP and details text.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject
{
    public class Audit
    {
        public int AuditId { get; set; }
        public DateTimeOffset Created { get; set; }
        public AuditTypes Type { get; set; }
        public AuditSources Source { get; set; }
        public int? UserId { get; set; }
        public string? ClientIP { get; set; }
        public string? Details { get; set; }
    }
}

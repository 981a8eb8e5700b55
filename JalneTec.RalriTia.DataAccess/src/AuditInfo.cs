/*
 * Holds an optional user id, an AuditSources value and a client IP; the id and IP stay null until
 * set.
 */
using JalneTec.RalriTia.BusinessObject;
using System.Linq.Expressions;

namespace JalneTec.RalriTia.DataAccess
{
    public class AuditInfo
    {
        public int? UserId { get; set; } = null;
        public AuditSources Source { get; set; }
        public string ClientIP { get; set; } = null;
    }
}

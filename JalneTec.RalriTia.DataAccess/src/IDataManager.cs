/*
 * Extends IServerOperations with audit members; DataManager implements it, so its partial files
 * supply both sets of members.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;

namespace JalneTec.RalriTia.DataAccess
{
    public interface IDataManager : IServerOperations
    {
        void SetAuditInfo(int? userId, AuditSources source, string clientIP);
        AuditInfo CurrentAuditInfo { get; }
        Task<int> AddAudit(AuditTypes type, AuditSources source, int? userId, string? clientIP, string? details);
    }
}

using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.AuditModels;
using JalneTec.RalriTia.DataAccess;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// Operations that always run on this host's database: the audit trail and its upkeep
/// </summary>
public interface ILocalOperations
{
    Task<int> AddAudit(AuditTypes type, AuditSources source, int? userId, string? clientIP, string? details);
    Task<int?> AddAuditSimple(AuditTypes type, string? details);
    Task<int?> AddAuditModel(AuditTypes type, IAuditModel auditModel);
    void SetAuditInfo(int? userId, AuditSources source, string clientIP);
    Task CheckDatabase();
    AuditInfo? CurrentAuditInfo { get; }
}

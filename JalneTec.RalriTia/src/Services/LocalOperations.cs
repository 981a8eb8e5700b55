/*
 * Gives this host's services one entry point to its own database. Audit records and the current
 * audit context go straight to the data manager. SetAuditInfo fixes the source, user and client IP
 * that AddAuditSimple and AddAuditModel later attach to every record they write. CheckDatabase
 * opens the main database in the configured folder and runs the migrator on it before disposing
 * the context.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.AuditModels;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.DataModel;
using JalneTec.RalriTia.Interfaces;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// This host's own database: the audit trail (through the data manager, which also stamps the
/// records it saves with the audit info) and the schema migration
/// </summary>
public class LocalOperations(ILoggerFactory loggerFactory, IConfigManager configManager, IDataManager dataManager) : ILocalOperations
{
    public AuditInfo CurrentAuditInfo => dataManager.CurrentAuditInfo;

    public Task<int> AddAudit(AuditTypes type, AuditSources source, int? userId, string? clientIP, string? details)
        => dataManager.AddAudit(type, source, userId, clientIP, details);

    public async Task<int?> AddAuditSimple(AuditTypes type, string? details)
    {
        var info = dataManager.CurrentAuditInfo;
        // The source, user and client IP come from whatever SetAuditInfo last stored, so callers
        // only choose the type and the details.
        return await dataManager.AddAudit(type, info.Source, info.UserId, info.ClientIP, details);
    }

    /// <summary>
    /// The model is written into the audit's details as its JSON text.
    /// </summary>
    public Task<int?> AddAuditModel(AuditTypes type, IAuditModel auditModel) => AddAuditSimple(type, JsonConvert.SerializeObject(auditModel));

    public void SetAuditInfo(int? userId, AuditSources source, string clientIP) => dataManager.SetAuditInfo(userId, source, clientIP);

    public async Task CheckDatabase()
    {
        var hostConfig = configManager.CurrentHostConfig;
        await using var db = new MainDbContext { DatabaseFolder = hostConfig.DatabaseFolder };
        // The context is disposed when this method returns, so the migration must finish inside
        // the await.
        await new DatabaseMigrator(loggerFactory, db).MigrateAsync(hostConfig);
    }
}

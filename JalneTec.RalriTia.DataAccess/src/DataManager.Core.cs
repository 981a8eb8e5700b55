/*
 * Sets up the shared core of DataManager: each operation opens its own MainDbContext on the
 * database folder, and the audit info set by SetAuditInfo is instance state that later saves read
 * for CreatedUserId and for audit rows. AddAudit writes and saves a row at once. The
 * InternalAddAudit variants only stage a row in the caller's context, so it is stored only when
 * that caller calls SaveChanges.
 */
using JalneTec.RalriTia.BusinessObject;
using MainDbContext = JalneTec.RalriTia.DataModel.MainDbContext;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using BOAuditModels = JalneTec.RalriTia.BusinessObject.AuditModels;

namespace JalneTec.RalriTia.DataAccess
{
    public partial class DataManager : IDataManager
    {
        // Stream Deck MK2: 3 rows of 5 keys, id = row * 10 + col
        private static readonly IList<int> KeyDigital8ButtonIds = [1, 2, 3, 4, 5, 6, 7, 8];
        private static readonly IList<int> StreamDeckButtonIds = [11, 12, 13, 14, 15, 21, 22, 23, 24, 25, 31, 32, 33, 34, 35];
        private static readonly DateTimeOffset MultiMenuCutoffUtc = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        private readonly ILogger log;
        private readonly string databaseFolder;
        /// <summary>
        /// Replaced whole by SetAuditInfo and starts empty, so AuditUserId is null until
        /// SetAuditInfo is called.
        /// </summary>
        private AuditInfo auditInfo = new();

        public DataManager(ILoggerFactory loggerFactory, string databaseFolder)
        {
            log = loggerFactory.CreateLogger<DataManager>();
            this.databaseFolder = databaseFolder;
        }

        private int? AuditUserId => auditInfo.UserId;

        public void SetAuditInfo(int? userId, AuditSources source, string clientIP)
        {
            auditInfo = new AuditInfo { UserId = userId, Source = source, ClientIP = clientIP };
        }

        public AuditInfo CurrentAuditInfo => auditInfo;

        /// <summary>
        /// Returns the generated AuditId, which is known only after SaveChangesAsync has run.
        /// </summary>
        public async Task<int> AddAudit(AuditTypes type, AuditSources source, int? userId, string? clientIP, string? details)
        {
            using var db = GetDbContext();
            var dbItem = AddAuditRow(db, type, source, userId, clientIP, details);
            await db.SaveChangesAsync();
            return dbItem.AuditId;
        }

        /// <summary>
        /// The caller owns the returned context and disposes it with using.
        /// </summary>
        private MainDbContext GetDbContext() => new() { DatabaseFolder = databaseFolder };

        private Task InternalAddAudit(MainDbContext db, AuditTypes type, BOAuditModels.DataEntity entity)
        {
            // The entity is stored as its JSON serialization, tagged with the current audit
            // source, user and client IP.
            AddAuditRow(db, type, auditInfo.Source, auditInfo.UserId, auditInfo.ClientIP, JsonConvert.SerializeObject(entity));
            return Task.CompletedTask;
        }

        private Task InternalAddAudit(MainDbContext db, AuditTypes type, AuditSources source)
        {
            AddAuditRow(db, type, source, null, null, null);
            return Task.CompletedTask;
        }

        private static DataModel.Audit AddAuditRow(MainDbContext db, AuditTypes type, AuditSources source, int? userId, string? clientIP, string? value)
        {
            // Type and source are stored as enum names, and Created is in UTC.
            var dbItem = new DataModel.Audit { Created = DateTimeOffset.UtcNow, Type = type.ToString(), Source = source.ToString(), UserId = userId, ClientIP = clientIP, Value = value };
            db.Audit.Add(dbItem);
            return dbItem;
        }
    }
}

/*
 * Reads and writes roles, user PINs, API clients, schedule snoozes and control surfaces through
 * the Entity Framework context. Every public method opens its own context from GetDbContext, does
 * one query or one change, and disposes the context in a finally block, so loaded entities never
 * carry over between calls. Deletions mark a Deleted timestamp instead of removing rows, and most
 * list and authentication queries skip rows where Deleted is set. Role and PIN changes queue an
 * audit entry on the same context before SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MainDbContext = JalneTec.RalriTia.DataModel.MainDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using JalneTec.RalriTia.BusinessObject;
using System.Data.SqlTypes;
using BOAuditModels = JalneTec.RalriTia.BusinessObject.AuditModels;
using JalneTec.RalriTia.Common;
using System.Net.Http;
using System.Security.Cryptography;

namespace JalneTec.RalriTia.DataAccess
{
    public partial class DataManager : IDataManager
    {
        #region Role

        /// <summary>
        /// Soft-deletes a role, refusing while any live user still holds it. If three users hold
        /// the role and one is live, the loop throws on that user and SaveChangesAsync is never
        /// reached, so no RoleId is cleared and the role is left as it was.
        /// </summary>
        public async Task DeleteRole(int roleId)
        {
            MainDbContext db = GetDbContext();

            try
            {
                var users = await db.User.Where(x => x.RoleId == roleId).ToListAsync();

                foreach (DataModel.User user in users)
                {
                    if (!user.Deleted.HasValue) throw new InvalidOperationException("Cannot delete role while users are assigned to it");
                    // clear existing role on any deleted users
                    user.RoleId = null;
                }

                // SingleAsync throws when no role has this id, so an unknown id fails after the
                // user check rather than doing nothing.
                DataModel.Role dbItem = await db.Role.Where(x => x.RoleId == roleId).SingleAsync();

                // An earlier deletion time is kept, so deleting the role twice does not move its
                // timestamp.
                if (!dbItem.Deleted.HasValue) dbItem.Deleted = DateTime.UtcNow;

                // The audit entry is added on the same context before the save, so the role change
                // and the audit go through one SaveChangesAsync call.
                await InternalAddAudit(db, AuditTypes.DeleteRole, new BOAuditModels.DataEntity
                {
                    Id = roleId,
                    Name = dbItem.Name
                });

                await db.SaveChangesAsync();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        public async Task<Role> GetRole(int roleId)
        {
            MainDbContext db = GetDbContext();

            try
            {
                var dbItem = await db.Role.Where(x => x.RoleId == roleId).SingleAsync();

                return Transform.Role(dbItem);
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        #endregion // Role

        #region User

        /// <summary>
        /// Stores newPin exactly as passed and records a PinChanged audit naming the user. An
        /// unknown userId makes SingleAsync throw before anything is changed.
        /// </summary>
        public async Task SetNewPin(int userId, string newPin)
        {
            MainDbContext db = GetDbContext();

            try
            {
                var dbItem = await db.User.Where(x => x.UserId == userId).SingleAsync();

                dbItem.Pin = newPin;

                await InternalAddAudit(db, AuditTypes.PinChanged, new BOAuditModels.DataEntity
                {
                    Id = userId,
                    Name = dbItem.Name
                });

                await db.SaveChangesAsync();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        /// <summary>
        /// Works like SetNewPin, but the audit records the given source instead of the user's id
        /// and name.
        /// </summary>
        private async Task SystemSetNewPin(int userId, string newPin, AuditSources auditSource)
        {
            MainDbContext db = GetDbContext();

            try
            {
                DataModel.User dbItem = await db.User.Where(x => x.UserId == userId).SingleAsync();

                dbItem.Pin = newPin;

                await InternalAddAudit(db, AuditTypes.PinChanged, auditSource);

                await db.SaveChangesAsync();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        public async Task<User> AuthenticatePin(string pin)
        {
            if (String.IsNullOrEmpty(pin)) throw new ArgumentException("pin");

            MainDbContext db = GetDbContext();

            try
            {
                // A PIN is the only credential here, so it must be unique across live users.
                // SingleOrDefault throws if two of them share a PIN. Deleted users never match.
                var dbItem = await db.User.Include(x => x.Role).Where(x => x.Pin == pin && !x.Deleted.HasValue).SingleOrDefaultAsync();

                // No live user with this PIN gives null rather than an exception.
                if (dbItem == null) return null;

                return Transform.User(dbItem);
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        #endregion // User

        #region Api

        /// <summary>
        /// Unlike AuthenticatePin, a key with no live match makes SingleAsync throw instead of
        /// returning null.
        /// </summary>
        public async Task<Api> AuthenticateApi(string apiKey)
        {
            if (String.IsNullOrEmpty(apiKey)) throw new ArgumentException("apiKey");

            MainDbContext db = GetDbContext();

            try
            {
                var dbItem = await db.Api.Where(x => x.ApiKey == apiKey && !x.Deleted.HasValue).SingleAsync();

                return Transform.Api(dbItem);
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        /// <summary>
        /// Finds the live API record for clientKey, or registers a new one when there is none. An
        /// existing record is returned whatever its Approved value, and hostName is used only when
        /// creating, so a later call from another host name does not rename it.
        /// </summary>
        public async Task<Api> AuthenticateRemoteControl(string hostName, string clientKey)
        {
            MainDbContext db = GetDbContext();

            try
            {
                DataModel.Api dbItem = await db.Api.Where(x => x.ClientKey == clientKey && !x.Deleted.HasValue).SingleOrDefaultAsync();

                if (dbItem == null)
                {
                    // The new record starts with Approved null and gets a random key: 32 bytes
                    // encode to 44 Base64 characters, the last one a padding '='.
                    dbItem = new DataModel.Api
                    {
                        Created = DateTimeOffset.UtcNow,
                        ApiKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                        ClientKey = clientKey,
                        Name = hostName,
                        Approved = null,
                        RemoteControl = true,
                    };
                    db.Api.Add(dbItem);

                    // Saving here gives the new record its ApiId before it is transformed and
                    // returned.
                    await db.SaveChangesAsync();
                }

                return Transform.Api(dbItem);
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        public async Task<Api> GetApi(int apiId)
        {
            MainDbContext db = GetDbContext();

            try
            {
                var dbItem = await db.Api.Where(x => x.ApiId == apiId).SingleAsync();

                return Transform.Api(dbItem);
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        /// <summary>
        /// An ApiId of 0 means a new record, which gets a creation time and a random 32-byte key;
        /// any other id must already exist or SingleAsync throws.
        /// </summary>
        public async Task<SaveData> SaveApi(Api value)
        {
            MainDbContext db = GetDbContext();

            try
            {
                DataModel.Api dbItem;

                if (value.ApiId != 0)
                {
                    dbItem = await db.Api.Where(x => x.ApiId == value.ApiId).SingleAsync();
                }
                else
                {
                    dbItem = new DataModel.Api
                    {
                        Created = DateTimeOffset.UtcNow,
                        ApiKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                    };
                    db.Api.Add(dbItem);
                }

                // Field values are copied onto both the loaded and the new entity the same way, so
                // one path handles updates and inserts.
                Transform.ApiToDb(value, dbItem);

                await db.SaveChangesAsync();
                // The id filled in by SaveChangesAsync is written back so the caller's object now
                // points at the stored row.
                value.ApiId = dbItem.ApiId;

                return new SaveData(dbItem.ApiId, dbItem.Created, null);
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        public async Task SetApiLastConnect(int apiId)
        {
            MainDbContext db = GetDbContext();

            try
            {
                var dbItem = await db.Api.Where(x => x.ApiId == apiId).SingleAsync();

                dbItem.LastConnect = DateTime.UtcNow;

                await db.SaveChangesAsync();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        public async Task DeleteApi(int apiId)
        {
            MainDbContext db = GetDbContext();

            try
            {
                var dbItem = await db.Api.Where(x => x.ApiId == apiId).SingleAsync();

                if (!dbItem.Deleted.HasValue) dbItem.Deleted = DateTime.UtcNow;

                await db.SaveChangesAsync();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        #endregion // Api


        #region Schedule Snooze

        /// <summary>
        /// Returns the latest snooze end that is still after now, or null when none is active. The
        /// cast to DateTime? makes an empty result null instead of DateTime.MinValue.
        /// </summary>
        public async Task<DateTime?> GetScheduleSnooze(DateTime now)
        {
            MainDbContext db = GetDbContext();

            try
            {
                return await db.ScheduleSnooze
                    .Where(x => x.Until > now)
                    .OrderByDescending(x => x.Until)
                    .Select(x => (DateTime?)x.Until)
                    .FirstOrDefaultAsync();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        /// <summary>
        /// ExecuteDeleteAsync runs against the database at once, outside the later
        /// SaveChangesAsync. The old snoozes are therefore removed even if the insert that follows
        /// fails, and at most one snooze row is left after a successful call.
        /// </summary>
        public async Task AddSnoozedSchedule(DateTime until)
        {
            MainDbContext db = GetDbContext();

            try
            {
                // a new snooze overwrites any existing snooze
                await db.ScheduleSnooze.ExecuteDeleteAsync();

                var dbItem = new DataModel.ScheduleSnooze
                {
                    Created = DateTime.UtcNow,
                    Until = until,
                };
                db.ScheduleSnooze.Add(dbItem);

                await db.SaveChangesAsync();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        /// <summary>
        /// Removing every snooze row means GetScheduleSnooze returns null from then on.
        /// </summary>
        public async Task ResumeSnoozedSchedules()
        {
            MainDbContext db = GetDbContext();

            try
            {
                await db.ScheduleSnooze.ExecuteDeleteAsync();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        #endregion // Schedule Snooze


        #region Control Surface

        /// <summary>
        /// A null remoteControl lists every live API record. True or false keeps only records whose
        /// RemoteControl flag matches.
        /// </summary>
        public async Task<IList<Api>> ListApis(bool? remoteControl = null)
        {
            MainDbContext db = GetDbContext();

            try
            {
                var q = db.Api.Where(x => !x.Deleted.HasValue);

                if (remoteControl.HasValue)
                {
                    q = q.Where(x => x.RemoteControl == remoteControl.Value);
                }

                var dbItems = await q.ToListAsync();

                return dbItems.Select(x => Transform.Api(x)).ToList();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        /// <summary>
        /// Builds the shared query that eager-loads a surface with its OSC client, banks, sections
        /// and each assignment's bindings, actions and appearance. Include on Assignments is
        /// repeated because each ThenInclude chain starts from its own Include, and the collection
        /// is still loaded only once.
        /// </summary>
        private IQueryable<DataModel.ControlSurface> ControlSurfaceQuery(MainDbContext db)
        {
            return db.ControlSurface
                .Include(s => s.OscClient)
                .Include(s => s.Banks)
                .Include(s => s.Sections)
                .Include(s => s.Assignments).ThenInclude(a => a.MidiBinding)
                .Include(s => s.Assignments).ThenInclude(a => a.OscBinding)
                .Include(s => s.Assignments).ThenInclude(a => a.TriggerAction)
                .Include(s => s.Assignments).ThenInclude(a => a.ContinuousAction)
                .Include(s => s.Assignments).ThenInclude(a => a.ButtonAppearance);
        }

        /// <summary>
        /// Only surfaces without a Deleted timestamp are listed.
        /// </summary>
        public async Task<IList<ControlSurface>> ListControlSurfaces()
        {
            MainDbContext db = GetDbContext();

            try
            {
                var dbItems = await ControlSurfaceQuery(db)
                    .Where(x => !x.Deleted.HasValue)
                    .ToListAsync();

                return dbItems.Select(x => Transform.ControlSurface(x)).ToList();
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        /// <summary>
        /// Unlike ListControlSurfaces, this lookup does not filter on Deleted, so a deleted surface
        /// is still returned by id. An id with no surface makes SingleAsync throw.
        /// </summary>
        public async Task<ControlSurface> GetControlSurface(int controlSurfaceId)
        {
            MainDbContext db = GetDbContext();

            try
            {
                var dbItem = await ControlSurfaceQuery(db).Where(x => x.ControlSurfaceId == controlSurfaceId).SingleAsync();

                return Transform.ControlSurface(dbItem);
            }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        #endregion // Control Surface
    }
}

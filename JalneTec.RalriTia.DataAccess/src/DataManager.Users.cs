/*
 * Reads and writes users, roles and audit rows through Entity Framework Core as one part of
 * DataManager. Each user query starts from UserQuery, which loads the Role with every user. The
 * one-line members hand a query, a filter and a Transform mapper to the shared GetRecord,
 * ListRecords and SaveRecord helpers. The remaining methods open their own context. A save writes
 * the id it gets back onto the caller's object, so a saved User or Role carries its key
 * afterwards.
 */
using JalneTec.RalriTia.BusinessObject;
using ICodeRecord = JalneTec.RalriTia.DataModel.ICodeRecord;
using IRecord = JalneTec.RalriTia.DataModel.IRecord;
using MainDbContext = JalneTec.RalriTia.DataModel.MainDbContext;
using Microsoft.EntityFrameworkCore;

namespace JalneTec.RalriTia.DataAccess
{
    public partial class DataManager : IDataManager
    {
        /// <summary>
        /// Every user read below starts here, so a user row always arrives with its Role loaded
        /// before Transform.User maps it.
        /// </summary>
        private static IQueryable<DataModel.User> UserQuery(MainDbContext db) => db.User.Include(x => x.Role);

        public Task<User?> GetUser(int userId) => GetRecord(UserQuery, x => x.UserId == userId, Transform.User);
        /// <summary>
        /// Unlike GetUser, this adds Deleted == null, so a soft-deleted id returns null here but a
        /// user from GetUser.
        /// </summary>
        public Task<User?> GetFullUser(int userId) => GetRecord(UserQuery, x => x.UserId == userId && x.Deleted == null, Transform.User);
        public Task<IList<User>> ListUsers() => ListRecords(UserQuery, Transform.User);
        /// <summary>
        /// A user whose Pin is null or the empty string is left out here, though ListUsers still
        /// returns it.
        /// </summary>
        public Task<IList<User>> ListLoginUsers() => ListRecords(db => UserQuery(db).Where(x => x.Pin != null && x.Pin != ""), Transform.User);

        public async Task<User?> GetUserFromToken(string token)
        {
            using var db = GetDbContext();
            // SingleOrDefaultAsync gives null when no row has this token and throws if more than
            // one row does.
            var dbItem = await db.UserToken.Include(x => x.User).ThenInclude(x => x!.Role).Where(x => x.Token == token).SingleOrDefaultAsync();
            // Expiry is checked in memory: SQLite can't compare DateTimeOffset
            if (dbItem?.User == null || dbItem.User.Deleted.HasValue || dbItem.Expires < DateTimeOffset.UtcNow) return null;
            return Transform.User(dbItem.User);
        }

        public async Task<SaveData> SaveUser(User value)
        {
            // Both lambdas capture value.UserId from before the save; only after SaveRecord
            // returns is the id written back below.
            var result = await SaveRecord(value.UserId, db => db.User, x => x.UserId == value.UserId, (db, dm) => Transform.UserToDb(value, dm), x => x.UserId);
            value.UserId = result.Id;
            return result;
        }

        public Task DeleteUser(int userId) => DeleteRecord<DataModel.User>(userId);

        public Task<IList<Role>> ListRoles() => ListRecords(db => db.Role, Transform.Role);

        public async Task<SaveData> SaveRole(Role value)
        {
            var result = await SaveRecord(value.RoleId, db => db.Role, x => x.RoleId == value.RoleId, (db, dm) => Transform.RoleToDb(value, dm), x => x.RoleId);
            value.RoleId = result.Id;
            return result;
        }

        public async Task<IList<Audit>> ListAudits(int take)
        {
            using var db = GetDbContext();
            // Ordering by AuditId descending before Take keeps the highest ids: with take = 20 it
            // returns the 20 newest-id rows, and take = 0 returns an empty list. Transform.Audit
            // runs in memory on the loaded rows.
            return (await db.Audit.OrderByDescending(x => x.AuditId).Take(take).ToListAsync()).Select(Transform.Audit).ToList();
        }

        public async Task<int> GetAuditCount()
        {
            using var db = GetDbContext();
            return await db.Audit.CountAsync();
        }
    }
}

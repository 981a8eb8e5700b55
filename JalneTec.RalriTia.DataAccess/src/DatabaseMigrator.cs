using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using JalneTec.RalriTia.DataModel;
using Microsoft.Data.Sqlite;
using JalneTec.RalriTia.BusinessObject;
using System.Reflection.Metadata.Ecma335;

namespace JalneTec.RalriTia.DataAccess
{
    /// <summary>
    /// Handles the EF Core migration
    /// </summary>
    public class DatabaseMigrator
    {
        private readonly ILogger log;
        private readonly MainDbContext dbContext;

        /// <summary>
        /// C'tor for the class
        /// </summary>
        /// <param name="loggerFactory">A reference to the factory used to create loggers</param>
        /// <param name="dbContext">Database context that will be migrated</param>
        public DatabaseMigrator(ILoggerFactory loggerFactory, MainDbContext dbContext)
        {
            log = loggerFactory.CreateLogger<DatabaseMigrator>();
            this.dbContext = dbContext;
        }

        /// <summary>
        /// Performs EF Core migration on the database
        /// </summary>
        /// <returns>Nothing.  Errors are logged and the migration is retried</returns>
        public async Task MigrateAsync(HostConfig hostConfig)
        {
            int retries = 0;
            // At most ten attempts; after the last failure the method returns without throwing, so
            // startup continues on whatever schema exists.
            while (retries < 10)
            {
                try
                {
                    // Each attempt gets its own 20-second budget; expiry surfaces as a
                    // cancellation exception handled below.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    await dbContext.Database.MigrateAsync(cts.Token);
                    break;
                }
                catch (Exception exc)
                {
                    log.LogError(exc, "Failed to migrate database: {Message}", exc.Message);

                    // A timeout is treated as a stale migration lock; clearing the lock rows lets
                    // the next attempt take the lock.
                    if ((exc is TaskCanceledException) || (exc is OperationCanceledException))
                    {
                        // Migration failed - we need to make sure there are no locks on the database
                        int cnt = dbContext.Database.SqlQuery<int>($"SELECT COUNT(*) AS \"Value\" FROM \"__EFMigrationsLock\"").FirstOrDefault();
                        log.LogWarning("We have {MigrationLockCount} locks in the __EFMigrationsLock table, will delete and retry", cnt);
                        await dbContext.Database.ExecuteSqlRawAsync("DELETE FROM __EFMigrationsLock;");
                    }
                    else
                    {
                        // Migration failed and it's not a cancelation issue.  Means that the database is most likely inconsistent.

                        // Dump all the migrations that were applied/not applied to help diagnose the issue.
                        // A file that isn't a database can't list them, and must still be backed up below.
                        try
                        {
                            foreach (string migration in dbContext.Database.GetAppliedMigrations())
                            {
                                log.LogDebug("Applied Migration: {MigrationName}", migration);
                            }

                            foreach (string migration in dbContext.Database.GetPendingMigrations())
                            {
                                log.LogDebug("Pending Migration: {MigrationName}", migration);
                            }
                        }
                        catch (SqliteException listExc)
                        {
                            log.LogDebug(listExc, "Could not list the migrations: {Message}", listExc.Message);
                        }

                        // When connecting to SQLite there is a connection pool that keeps the connection open.  It interferes
                        // with the backup process.  Need to close it before proceeding
                        dbContext.Database.CloseConnection();
                        // Clears every pool, not just this context's, so no open handle blocks the
                        // copy or delete.
                        SqliteConnection.ClearAllPools();

                        log.LogWarning("Database migration failed, backing up and creating a new database");
                        DateTime now = hostConfig.CurrentTime;
                        // One backup folder per failure, named from the host clock to the second, and
                        // by the attempt as well when an earlier failure took that name.
                        string backupFolder = Path.Combine(dbContext.DatabaseFolder, $"{now:yyyyMMdd-HHmmss}");
                        if (Directory.Exists(backupFolder)) backupFolder += $"-{retries}";
                        Directory.CreateDirectory(backupFolder);

                        List<string> FilesToMove = new();
                        // The wildcard also catches sidecar files such as "-wal" and "-shm",
                        // keeping the backup consistent with the main file.
                        foreach (string filename in Directory.EnumerateFiles(dbContext.DatabaseFolder, "*.sqlite*"))
                        {
                            File.Copy(filename, Path.Combine(backupFolder, Path.GetFileName(filename)));
                            FilesToMove.Add(filename);
                        }

                        // Deleting only after every copy succeeds means a failed copy throws out
                        // with the originals untouched.
                        foreach (string filename in FilesToMove)
                        {
                            File.Delete(filename);
                        }
                    }
                }

                // After a reset the next pass migrates a fresh, empty database.
                retries++;
            }
        }
    }
}

/*
 * CatalogDB picks a database provider from the CatalogDBType app setting, creates or upgrades the
 * catalog, messages and statistics schemas to versions read from files in the working directory,
 * then connects through the provider. Generic add, update and remove methods, sync and async, cast
 * their lists to Entity and pass them to private helpers. Each helper opens its own NHibernate
 * stateless session, usually inside one transaction. Batches whose first item is a SpatialItem run
 * inside SpatialScope.Enter(). Init, or ConnectToDB, must run before any data method, because
 * every session is opened from _CatalogContext, which stays null until a connection succeeds.
 */
using System;
using System.IO;
using NHibernate;
using Catalog.CatalogDBProviders;
using LanriDor.DBTools.Main;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using IxvaTo.Common;
using LanriDor;
using Catalog.Repository;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Catalog.Model
{
    /// <summary>
    /// This class is the main catalog class that provides an interface to create the
    /// catalog databases and manage the connection between server and the
    ///  database.
    /// </summary>
    public class CatalogDB
    {
        /// <summary>
        /// Set only by ConnectToDB, so it is null before then and also after a failed connect; the
        /// session helpers dereference it, and their wrapper turns the resulting error into a
        /// "CatalogDB EXCEPTION".
        /// </summary>
        private CatalogContext _CatalogContext;
        /// <summary>
        /// Chosen once per instance, this provider supplies the database type, the connection and
        /// the SQL run after connecting.
        /// </summary>
        private ICatalogDBProvider _CatalogDBProvider;

        public CatalogContext CatalogContext_
        {
            get { return _CatalogContext; }
        }

        public SessionProvider CurrentDatabaseContext
        {
            // Returns null rather than throwing while not connected.
            get { return _CatalogContext?.DatabaseContext; }
        }

        public CatalogDB()
        {
            // Configuration is read here, so a later change to CatalogDBType does not affect an
            // existing instance.
            _CatalogDBProvider = GetCatalogDBProvider();
        }

        public static DatabaseType GetCatalogDBType()
        {
            // A missing or blank setting falls back to Sqlite. Otherwise the value is trimmed and
            // parsed without regard to case, so " MySQL " becomes DatabaseType.MySql; an
            // unrecognised name makes Enum.Parse throw.
            string tmpDBType = SGConfigurationManager.AppSettings["CatalogDBType"]?.ToString().Trim().ToLower();
            if (!string.IsNullOrEmpty(tmpDBType))
            {
                return Enum.Parse<DatabaseType>(tmpDBType, true);
            }
            else
            {
                return DatabaseType.Sqlite;
            }
        }

        public static ICatalogDBProvider GetCatalogDBProvider()
        {
            var databaseType = GetCatalogDBType();

            // Only MySql and PostgreSql get their own providers; Sqlite and any other parsed value
            // reach the SQLite provider.
            if (databaseType == DatabaseType.MySql)
            {
                return new MySQLProvider();
            }
            else if (databaseType == DatabaseType.PostgreSql)
            {
                return new PostgreSQLProvider();
            }

            // Default to SQLite as detailed on GetCatalogDBType method.
            return new SQLiteProvider();
        }

        /// <summary>
        /// Create and/or upgrade DBs. Then connect to CatalogDB.
        /// </summary>
        public void Init()
        {
            CreateOrUpgradeDBs();
            ConnectToDB();
        }

        /// <summary>
        /// Create or upgrade the CatalogDB, MessagesDB and SGStatisticsDB.
        /// </summary>
        public void CreateOrUpgradeDBs()
        {
            // Read target database versions.
            var targetCatalogDBVersion = GetTargetDBVersion(Environment.CurrentDirectory,
                "CATALOG_DB.VER", DBSchema.Catalog.ToString());

            // All three version files are read before any database work, so one missing file
            // throws and stops even the catalog step.
            var targetMessagesDBVersion = GetTargetDBVersion(Environment.CurrentDirectory,
                "MESSAGES_DB.VER", DBSchema.Messages.ToString());

            var targetStatisticsDBVersion = GetTargetDBVersion(Environment.CurrentDirectory,
                "SGSTATISTICS_DB.VER", DBSchema.SGStatistics.ToString());

            DBType dbType = DBType.SQLite;
            // Translates the provider's DatabaseType into the DBTools DBType; any other value
            // throws NotSupportedException.
            switch (_CatalogDBProvider.GetDatabaseType())
            {
                case DatabaseType.Sqlite:
                    dbType = DBType.SQLite;
                    break;
                case DatabaseType.MySql:
                    dbType = DBType.MySQL;
                    break;
                case DatabaseType.PostgreSql:
                    dbType = DBType.PostgreSQL;
                    break;
                default:
                    throw new NotSupportedException("Database type: " + _CatalogDBProvider.GetDatabaseType().ToString());
            }

            string mysqlConnStr = "";
            if (dbType == DBType.SQLite)
            {
                mysqlConnStr = "sqlite://" + SGConfigurationManager.AppSettings["SharedDataPath"];
            }
            else if (dbType == DBType.MySQL)
            {
                mysqlConnStr = SGConfigurationManager.AppSettings["CatalogMySqlConnString"] ?? "";
            }
            else if (dbType == DBType.PostgreSQL)
            {
                mysqlConnStr = SGConfigurationManager.AppSettings["CatalogPostgreSqlConnString"] ?? "";
            }
            // Each schema gets its own DBObject built from the same connection string; only the
            // schema argument differs.
            var dbObjectCatalog = DBObject.BuildDBObject(dbType, DBSchema.Catalog, mysqlConnStr);

            // Check for existence of database. If DB doesn't exist, create it.
            if (!DBToolManager.IsDBExists(dbObjectCatalog))
            {
                // Create database.
                Logger.Admin($"Creating {DBSchema.Catalog}");
                // The catalog step has no try block, so a failure here propagates out of Init
                // before ConnectToDB runs.
                DBToolManager.CreateDB(dbObjectCatalog, targetCatalogDBVersion);
            }
            else
            {
                // DB exists: back it up and upgrade it.
                Logger.Admin($"Upgrading {DBSchema.Catalog}");
                // An existing database is backed up into SharedDataPath before each upgrade, on
                // every call to this method.
                DBToolManager.BackupDB(dbObjectCatalog, targetCatalogDBVersion, dbType,
                    SGConfigurationManager.AppSettings["SharedDataPath"]);
                DBToolManager.UpgradeDB(dbObjectCatalog, targetCatalogDBVersion, false);
            }

            // Create/Upgrade MessagesDB
            try
            {
                // Unlike the catalog step, failures for the messages schema are only logged, so
                // startup continues without it.
                dbObjectCatalog = DBObject.BuildDBObject(dbType, DBSchema.Messages, mysqlConnStr);
                if (!DBToolManager.IsDBExists(dbObjectCatalog))
                {
                    // Create database.
                    Logger.Admin($"Creating {DBSchema.Messages}");
                    DBToolManager.CreateDB(dbObjectCatalog, targetMessagesDBVersion);
                }
                else
                {
                    // DB exists: back it up and upgrade it.
                    Logger.Admin($"Upgrading {DBSchema.Messages}");
                    DBToolManager.BackupDB(dbObjectCatalog, targetMessagesDBVersion, dbType,
                        SGConfigurationManager.AppSettings["SharedDataPath"]);
                    DBToolManager.UpgradeDB(dbObjectCatalog, targetMessagesDBVersion, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Admin($"Warning - Failed to create or upgrade {DBSchema.Messages}", ex);
            }

            // Create/Upgrade SGStatisticsDB
            try
            {
                // The statistics schema follows the same create-or-upgrade pattern, and failures
                // are again only logged.
                dbObjectCatalog = DBObject.BuildDBObject(dbType, DBSchema.SGStatistics, mysqlConnStr);

                if (!DBToolManager.IsDBExists(dbObjectCatalog))
                {
                    // Create database.
                    Logger.Admin($"Creating {DBSchema.SGStatistics}");
                    DBToolManager.CreateDB(dbObjectCatalog, targetStatisticsDBVersion);
                }
                else
                {
                    // DB exists: back it up and upgrade it.
                    Logger.Admin($"Upgrading {DBSchema.SGStatistics}");
                    DBToolManager.BackupDB(dbObjectCatalog, targetStatisticsDBVersion, dbType,
                        SGConfigurationManager.AppSettings["SharedDataPath"]);
                    DBToolManager.UpgradeDB(dbObjectCatalog, targetStatisticsDBVersion, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Admin($"Warning - Failed to create or upgrade {DBSchema.SGStatistics}", ex);
            }
        }

        /// <summary>
        /// Connect to the CatalogDB.
        /// </summary>
        /// <returns>True if connection was successful, otherwise False.</returns>
        public bool ConnectToDB()
        {
            Logger.Admin("Connect to DB");
            // The provider may return null; the return value below reports that as false.
            _CatalogContext = _CatalogDBProvider.ConnectToDB();

            // lets disable wal again
            if (_CatalogContext != null)
            {
                // Runs three provider-supplied statements after connecting: the WAL-mode one, then
                // the awaiting spatial items one, then the scanning output messages one. The empty
                // catch swallows any error, so a failure in one skips the rest and never changes
                // the result.
                try
                {
                    var rows = ExecuteSQL(_CatalogDBProvider.Queries_DisableWalMode(), true, true);
                    rows = ExecuteSQL(_CatalogDBProvider.Queries_AwaitingSpatialItems(), true, true);
                    rows = ExecuteSQL(_CatalogDBProvider.Queries_ScanningOutputMessages(), true, true);
                }
                catch
                {
                }
            }

            // True exactly when the provider produced a context.
            return _CatalogContext != null ? true : false;
        }

        private string GetTargetDBVersion(string basePath, string verFile, string dbName)
        {
            var dbVerPath = Path.Combine(basePath, verFile);
            if (!File.Exists(dbVerPath))
            {
                throw new Exception("Target version file for " + dbName +
                                    " doesn't exist: " + dbVerPath);
            }

            // Trimming keeps a trailing newline in the version file out of the version string.
            return File.ReadAllText(dbVerPath).Trim();
        }


        /// <summary>
        /// Commits only after the action completes; if the action or the commit throws, disposing
        /// the uncommitted transaction rolls the batch back. Callers receive a plain Exception that
        /// keeps only the original message, not its type.
        /// </summary>
        private void ExecuteStatelessSessionWithTrans(Action<IStatelessSession> action)
        {
            try
            {
                using (var session = _CatalogContext.DatabaseContext.SessionFactory.OpenStatelessSession())
                using (var transaction = session.BeginTransaction())
                {
                    action(session);
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("CatalogDB EXCEPTION: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Same wrapping as the transactional helper, but statements run without an explicit
        /// transaction.
        /// </summary>
        public void ExecuteStatelessSessionNonTrans(Action<IStatelessSession> action)
        {
            try
            {
                using (var session = _CatalogContext.DatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    action(session);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("CatalogDB EXCEPTION: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Async counterpart of ExecuteStatelessSessionWithTrans; the session and transaction stay
        /// open until the awaited action and commit finish.
        /// </summary>
        public async Task ExecuteStatelessSessionWithTransAsync(Func<IStatelessSession, Task> action)
        {
            try
            {
                using (var session = _CatalogContext.DatabaseContext.SessionFactory.OpenStatelessSession())
                using (var transaction = session.BeginTransaction())
                {
                    await action(session);
                    await transaction.CommitAsync();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"CatalogDB EXCEPTION: {ex.Message}");
            }
        }

        private void AddCatalog(List<Entity> items)
        {
            // Only the first item decides whether the whole batch runs inside SpatialScope.
            // Callers guarantee a non-empty list, otherwise items[0] would throw.
            var isSpatial = items[0] is SpatialItem;
            try
            {
                if (isSpatial)
                {
                    using (SpatialScope.Enter())
                    {
                        var catalogItems = items;
                        ExecuteStatelessSessionWithTrans(session =>
                        {
                            // Inserts happen in list order inside one transaction, so one failed
                            // insert undoes the whole batch.
                            catalogItems.ForEach(x => session.Insert(x));
                        });
                    }
                }
                else
                {
                    var catalogItems = items;
                    ExecuteStatelessSessionWithTrans(session =>
                    {
                        catalogItems.ForEach(x => session.Insert(x));
                    });
                }
            }
            catch (Exception e)
            {
                // Logs, then rethrows unchanged; the logged type is the wrapper's
                // System.Exception.
                Logger.Error($"[AddCatalog] Insert  failed. ex={e.GetType().FullName} msg={e.Message}");
                throw;
            }
        }

        private async Task AddCatalogAsync(List<Entity> items)
        {
            // Same spatial choice as AddCatalog, but failures propagate without being logged here.
            var isSpatial = items[0] is SpatialItem;
            if (isSpatial)
            {
                using (SpatialScope.Enter())
                {
                    await ExecuteStatelessSessionWithTransAsync(async (session) =>
                    {
                        var catalogItems = items;
                        foreach (var x in catalogItems)
                        {
                            await session.InsertAsync(x);
                        }
                    });
                }
            }
            else
            {
                await ExecuteStatelessSessionWithTransAsync(async (session) =>
                {
                    var catalogItems = items;
                    foreach (var x in catalogItems)
                    {
                        await session.InsertAsync(x);
                    }
                });
            }
        }

        private void UpdateCatalog(List<Entity> items)
        {
            // A null first item fails the "is SpatialItem" test, so that batch takes the
            // non-spatial path.
            var isSpatial = items[0] is SpatialItem;
            if (isSpatial)
            {
                using (SpatialScope.Enter())
                {
                    var catalogItems = items;
                    ExecuteStatelessSessionWithTrans(session =>
                    {
                        // Null entries are skipped on update, unlike insert and delete, which pass
                        // every entry to the session.
                        catalogItems.Where(y => y != null).ToList().ForEach(x => session.Update(x));
                    });
                }
            }
            else
            {
                var catalogItems = items;
                ExecuteStatelessSessionWithTrans(session =>
                {
                    catalogItems.Where(y => y != null).ToList().ForEach(x => session.Update(x));
                });
            }
        }

        private async Task UpdateCatalogAsync(List<Entity> items)
        {
            var isSpatial = items[0] is SpatialItem;
            if (isSpatial)
            {
                using (SpatialScope.Enter())
                {
                    await ExecuteStatelessSessionWithTransAsync(async (session) =>
                    {
                        var catalogItems = items;
                        foreach (var x in catalogItems.Where(y => y != null))
                        {
                            await session.UpdateAsync(x);
                        }
                    });
                }
            }
            else
            {
                await ExecuteStatelessSessionWithTransAsync(async (session) =>
                {
                    var catalogItems = items;
                    foreach (var x in catalogItems.Where(y => y != null))
                    {
                        await session.UpdateAsync(x);
                    }
                });
            }
        }

        /// <summary>
        /// Deletes never enter SpatialScope, whatever the item type.
        /// </summary>
        private void RemoveCatalog(List<Entity> items)
        {
            var catalogItems = items;
            ExecuteStatelessSessionWithTrans(session =>
            {
                catalogItems.ForEach(x => session.Delete(x));
            });
        }

        private async Task RemoveCatalogAsync(List<Entity> items)
        {
            await ExecuteStatelessSessionWithTransAsync(async (session) =>
            {
                var catalogItems = items;
                foreach (var x in catalogItems)
                {
                    // Each synchronous Delete runs on a pool thread but is awaited before the
                    // next, so deletes stay sequential on the one session.
                    await Task.Run(() => session.Delete(x));
                }
            });
        }

        /// <summary>
        /// Public entry with no null or empty guard: a null list throws NullReferenceException and
        /// an empty one throws ArgumentOutOfRangeException at items[0].
        /// </summary>
        public void UpdateTableDirect(List<Entity> items)
        {
            this.UpdateCatalog(items);
        }

        /// <summary>
        /// Execute SQL.
        /// </summary>
        /// <param name="query">SQL query to execute.</param>
        /// <param name="uniqueResult">True to return a single entity, false for a list of items.</param>
        /// <returns>The single result, or the list of results.</returns>
        public object ExecuteSQL(string query, bool withoutTransaction = false, bool uniqueResult = true)
        {
            object result = null;

            // Either value of withoutTransaction runs the query through
            // ExecuteStatelessSessionNonTrans.
            if (!withoutTransaction)
            {
                ExecuteStatelessSessionNonTrans(session =>
                {
                    var sql = session.CreateSQLQuery(query);
                    // With uniqueResult true a single value, or null, comes back; NHibernate
                    // throws if the query yields more than one row. With false an IList of rows is
                    // returned.
                    if (uniqueResult)
                        result = sql.UniqueResult();
                    else
                        result = sql.List();
                });
            }
            else
            {
                ExecuteStatelessSessionNonTrans(session =>
                {
                    var sql = session.CreateSQLQuery(query);
                    if (uniqueResult)
                        result = sql.UniqueResult();
                    else
                        result = sql.List();
                });
            }

            return result;
        }


        public void AddItems<T>(List<T> items)
        {
            // A null or empty list is a no-op. The cast goes through object so any T compiles, but
            // a T that is not an Entity throws InvalidCastException during ToList.
            if (items == null || items.Count == 0) return;
            this.AddCatalog(items.Select(x => (Entity)(object)x).ToList());
        }

        public async Task AddItemsAsync<T>(List<T> items)
        {
            if (items == null || items.Count == 0) return;
            await this.AddCatalogAsync(items.Select(x => (Entity)(object)x).ToList());
        }

        public void UpdateItems<T>(List<T> items)
        {
            if (items == null || items.Count == 0) return;
            this.UpdateCatalog(items.Select(x => (Entity)(object)x).ToList());
        }

        public async Task UpdateItemsAsync<T>(List<T> items)
        {
            // Converts first and then checks, which has the same effect as the guard in the other
            // public methods.
            var catalogItems = items?.Select(x => (Entity)(object)x).ToList();
            if (catalogItems == null || catalogItems.Count == 0) return;
            await this.UpdateCatalogAsync(catalogItems);
        }

        public void RemoveItems<T>(List<T> items)
        {
            if (items == null || items.Count == 0) return;
            this.RemoveCatalog(items.Select(x => (Entity)(object)x).ToList());
        }

        public async Task RemoveItemsAsync<T>(List<T> items)
        {
            if (items == null || items.Count == 0) return;
            await this.RemoveCatalogAsync(items.Select(x => (Entity)(object)x).ToList());
        }

        /// <summary>
        /// Deletes by Id with HQL, using typeof(T).Name as the entity name, so T must be a mapped
        /// entity with an Id property.
        /// </summary>
        public async Task DeleteEntitiesAsync<T>(List<long> entityIds) where T : class
        {
            if (entityIds == null || entityIds.Count == 0) return;

            using (var session = _CatalogContext.DatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Ids go in batches of 500 to keep each IN list bounded; 1,234 ids give batches at
                // i = 0, 500 and 1000 holding 500, 500 and 234 ids.
                for (int i = 0; i < entityIds.Count; i += 500)
                {
                    var entityIdsBatch = entityIds.Skip(i).Take(500).ToList();
                    var q = $"delete from { typeof(T).Name } where Id in (:entityIds)";
                    // No transaction wraps the loop, so each batch takes effect on its own; a
                    // failure in a later batch leaves earlier deletions in place, and the
                    // exception is not wrapped.
                    await session.CreateQuery(q)
                       .SetParameterList("entityIds", entityIdsBatch)
                       .ExecuteUpdateAsync();
                }
            }
        }
    }
}

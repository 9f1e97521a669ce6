/*
 * Three interchangeable catalog database back ends, for MySQL, PostgreSQL and SQLite. Each
 * supplies SQL dialect fragments, maintenance query text, a CatalogContext, version checks and a
 * generic query runner. The server back ends read a connection string from app settings and put
 * "catalog" into its {0} placeholder. The SQLite one builds a file path from SharedDataPath and
 * the catalog file name; in its checks it tries the plain path first and retries with
 * FixUNCPathForSQLite. RunQuery and RunQueryAsync open and dispose a fresh connection per call.
 * IsCatalogDB and CheckDBWritePermission log failures and return false rather than throw.
 */
using Catalog;
using LanriDor;
using IxvaTo.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LanriDor.SFSDataAdapters;
using Npgsql;
using MySql.Data.MySqlClient;

namespace Catalog.CatalogDBProviders
{
    /// <summary>
    /// MySQL dialect: identifiers in the query texts below are quoted with backticks, and booleans
    /// are written as integers.
    /// </summary>
    public class MySQLProvider : ICatalogDBProvider
    {
        public static MySqlConnection MySqlConnection_DLL_COPY = new MySqlConnection();
        /// <summary>
        /// Literal to place in an INSERT for an auto-increment key; MySQL generates the next key
        /// when NULL is given for an AUTO_INCREMENT column.
        /// </summary>
        public string AutoIncrementValue { get { return "NULL"; } }
        /// <summary>
        /// Name of the two-argument null replacement function in this dialect; the PostgreSQL and
        /// SQLite providers return COALESCE instead.
        /// </summary>
        public string IfNullFunctionName { get => "IFNULL"; }
        /// <summary>
        /// MySQL stores booleans as TINYINT, so true and false are written as 1 and 0.
        /// </summary>
        public string TrueValue { get { return "1"; } }
        public string FalseValue { get { return "0"; } }

        public DatabaseType GetDatabaseType()
        {
            return DatabaseType.MySql;
        }

        public CatalogContext ConnectToDB()
        {
            CatalogContext context = null;

            try
            {
                // The configured string carries a {0} placeholder for the database name, so
                // Server=h;Database={0} becomes Database=catalog. Any failure here is rethrown as
                // a new Exception whose message embeds the parsed original, without keeping it as
                // InnerException.
                context = CatalogContextFactory.BuildContextFromFile(string.Format(SGConfigurationManager.AppSettings["CatalogMySqlConnString"].ToString().Trim(), "catalog"), DatabaseType.MySql);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("CatalogAPI EXCEPTION: Error while trying to conncet to catalog. Exception: {0}", Logger.ParseException(ex)));
            }

            return context;
        }

        public string Queries_DisableWalMode() => $"SELECT 1;"; // no need to change anything in MySql DB ... we just return "SELECT 1" so that the db.RunQuery won't throw an exception

        /// <summary>
        /// Empties the table; the trailing SELECT 1 gives the scalar call a row to return, so the
        /// result is 1 instead of null.
        /// </summary>
        public string Queries_AwaitingSpatialItems() => $@"DELETE FROM awaitingspatialitems; SELECT 1;";

        /// <summary>
        /// Removes rows never stamped or stamped more than an hour ago in UTC: at 12:00 UTC a row
        /// stamped 10:59 goes and one stamped 11:01 stays. SELECT 1 again supplies a scalar result.
        /// </summary>
        public string Queries_ScanningOutputMessages() => $@"DELETE FROM `scanningoutputmessages` WHERE RowModifiedAt IS NULL OR RowModifiedAt < DATE_ADD(UTC_TIMESTAMP(), INTERVAL -60 minute); SELECT 1;";

        /// <summary>
        /// The doubled braces in the interpolated string produce a literal {0}, left for a later
        /// string.Format with a comma-separated id list, e.g. 3,7,9 gives WHERE ID IN (3,7,9).
        /// </summary>
        public string Queries_GetSourceProjectionForLayers() => $@"SELECT Id, SourceProjection FROM `spatialitems` WHERE ID IN ({{0}})";


        /// <summary>
        /// Opens its own connection and reads Ver from one row of the version table. LIMIT 1
        /// without ORDER BY picks no particular row when there are several, unlike the MAX in
        /// IsCatalogDB. An empty table gives null, a SQL NULL makes the string cast throw, and any
        /// failure is rethrown with the original as InnerException.
        /// </summary>
        public string GetCurrentDBVersion()
        {
            string connectionString = string.Format(SGConfigurationManager.AppSettings["CatalogMySqlConnString"].ToString().Trim(), "catalog");
            string version = "";
            try
            {
                using (MySqlConnection con = new MySqlConnection(connectionString))
                {
                    using (MySqlCommand cmd = new MySqlCommand("SELECT Ver From `version` LIMIT 1;", con))
                    {
                        con.Open();
                        object result = cmd.ExecuteScalar();
                        version = (result == null) ? null : (string)result;

                    }
                }


            }
            catch (Exception ex)
            {

                throw new Exception("Cannot read Catalog DB version. Check settings.", ex);
            }


            return version;
        }

        /// <summary>
        /// True only when the setting exists, the query runs, and the highest Ver starts with v,
        /// digits, a dot and digits, ignoring case: v3.12 and V3.12.1 pass, 3.12 fails. An empty
        /// table yields DBNull, whose text is empty, so it fails. Every exception, including the
        /// ones thrown for these checks, is logged and turned into false.
        /// </summary>
        public bool IsCatalogDB()
        {
            string query = @"
SELECT MAX(Ver) FROM `version`;
";

            try
            {
            // The null-conditional keeps a missing setting from throwing here, so the empty check
            // below can report it by name.
            string connString = SGConfigurationManager.AppSettings["CatalogMySqlConnString"]?.ToString().Trim();
                if (string.IsNullOrEmpty(connString))
                {
                    throw new Exception("CatalogMySqlConnString parameter was not found");
                }

            connString = string.Format(connString, "catalog");
            // No reader callback is passed, so the result is the scalar MAX(Ver).
            object result = RunQuery(query, connString);
                if (result == null || !Regex.Match(result.ToString(), @"^v\d+[.]\d+", RegexOptions.IgnoreCase).Success)
                {
                    throw new Exception("Bad catalog DB schema");
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Admin("Failed to verify catalog DB", ex, null, null);
                return false;
            }
        }

        // Not necessary in MySQL case - this is last-resort check to prevent happening of situation when we have read-only permissions in Catalog DB file
        public bool CheckDBWritePermission()
        {
            return true;
        }

        /// <summary>
        /// Opens a new connection for this one command and disposes both when done, so nothing is
        /// shared between calls. Each parameter tuple is (name, type, value): the type is unboxed
        /// to MySqlDbType, so another boxed type throws InvalidCastException, and a null value is
        /// sent as DBNull. A negative commandTimeout keeps the provider default, while 0 is passed
        /// on and in ADO.NET means no limit.
        /// </summary>
        public object RunQuery(string query, string connString, int commandTimeout = -1, Func<DbDataReader, StreamWriter, object> dataReaderFunction = null, List<Tuple<string, object, object>> dbDataParameters = null, StreamWriter writer = null)
        {
            using (MySqlConnection connection = new MySqlConnection(connString))
            {
                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    if (dbDataParameters != null)
                    {
                        foreach (Tuple<string, object, object> parameter in dbDataParameters)
                        {
                            command.Parameters.Add(new MySqlParameter(parameter.Item1, (MySqlDbType)parameter.Item2) { Value = parameter.Item3 ?? DBNull.Value });
                        }
                    }
                    if (commandTimeout >= 0)
                    {
                        command.CommandTimeout = commandTimeout;
                    }

                    connection.Open();
                    // With a callback, its return value becomes the result and writer is just
                    // handed to it; without one, the first column of the first row is returned.
                    if (dataReaderFunction != null)
                    {
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            // The reader and connection are disposed as soon as the callback
                            // returns, so it must consume everything it needs before then rather
                            // than hand the reader back.
                            return dataReaderFunction(reader, writer);
                        }
                    }

                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Same steps as RunQuery with asynchronous open, reader and scalar calls; the callback
        /// itself still runs synchronously on the open reader.
        /// </summary>
        public async Task<object> RunQueryAsync(string query, string connString, int commandTimeout = -1, Func<DbDataReader, StreamWriter, object> dataReaderFunction = null, List<Tuple<string, object, object>> dbDataParameters = null, StreamWriter writer = null)
        {
            using (MySqlConnection connection = new MySqlConnection(connString))
            {
                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    if (dbDataParameters != null)
                    {
                        foreach (Tuple<string, object, object> parameter in dbDataParameters)
                        {
                            command.Parameters.Add(new MySqlParameter(parameter.Item1, (MySqlDbType)parameter.Item2) { Value = parameter.Item3 ?? DBNull.Value });
                        }
                    }
                    if (commandTimeout >= 0)
                    {
                        command.CommandTimeout = commandTimeout;
                    }

                    await connection.OpenAsync();
                    if (dataReaderFunction != null)
                    {
                        // ExecuteReaderAsync is typed as DbDataReader, so it is cast to the MySQL
                        // reader type.
                        using (MySqlDataReader reader = (MySqlDataReader)await command.ExecuteReaderAsync())
                        {

                            return dataReaderFunction(reader, writer);
                        }
                    }

                    return await command.ExecuteScalarAsync();
                }
            }
        }
    }

    /// <summary>
    /// PostgreSQL dialect: identifiers are left unquoted and booleans are native TRUE and FALSE.
    /// </summary>
    public class PostgreSQLProvider : ICatalogDBProvider
    {
        public static NpgsqlConnection NpgsqlConnection_DLL_COPY = new NpgsqlConnection();
        /// <summary>
        /// DEFAULT makes PostgreSQL use the column's default, which for a serial or identity key
        /// draws the next sequence value.
        /// </summary>
        public string AutoIncrementValue { get { return "DEFAULT"; } }
        public string IfNullFunctionName { get => "COALESCE"; }
        public string TrueValue { get { return "TRUE"; } }
        public string FalseValue { get { return "FALSE"; } }

        public DatabaseType GetDatabaseType()
        {
            return DatabaseType.PostgreSql;
        }

        public CatalogContext ConnectToDB()
        {
            CatalogContext context = null;

            try
            {
                // Same {0}-to-catalog substitution and error wrapping as the MySQL provider,
                // reading CatalogPostgreSqlConnString.
                context = CatalogContextFactory.BuildContextFromFile(string.Format(SGConfigurationManager.AppSettings["CatalogPostgreSqlConnString"].ToString().Trim(), "catalog"), DatabaseType.PostgreSql);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("CatalogAPI EXCEPTION: Error while trying to conncet to catalog. Exception: {0}", Logger.ParseException(ex)));
            }

            return context;
        }
        /// <summary>
        /// Always reports the DB as writable; only the SQLite provider actually tests write access.
        /// </summary>
        public bool CheckDBWritePermission()
        {
            return true;
        }
        public string GetCurrentDBVersion()
        {
            string connectionString = string.Format(SGConfigurationManager.AppSettings["CatalogPostgreSqlConnString"].ToString().Trim(), "catalog");
            string version = "";
            try
            {
                using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
                {
                    // Applied before Open here and in both query runners, so every Npgsql
                    // connection in this class goes through it.
                    SFSDataAdapterPostgreSQL.SetPgSslCertificate(con);
                    // Unquoted identifiers fold to lower case in PostgreSQL, so Ver and version
                    // resolve to lower-case column and table names.
                    using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT Ver From version LIMIT 1;", con))
                    {
                        con.Open();
                        object result = cmd.ExecuteScalar();
                        version = (result == null) ? null : (string)result;

                    }
                }


            }
            catch (Exception ex)
            {

                throw new Exception("Cannot read Catalog DB version. Check settings.", ex);
            }


            return version;
        }

        /// <summary>
        /// Same flow and version pattern as the MySQL check; the query runs through this class's
        /// RunQuery, which also applies SetPgSslCertificate.
        /// </summary>
        public bool IsCatalogDB()
        {
            string query = @"
SELECT MAX(Ver) FROM version;
";

            try
            {
                string connString = SGConfigurationManager.AppSettings["CatalogPostgreSqlConnString"]?.ToString().Trim();
                if (string.IsNullOrEmpty(connString))
                {
                    throw new Exception("CatalogPostgreSqlConnString parameter was not found");
                }

            connString = string.Format(connString, "catalog");
            object result = RunQuery(query, connString);
                if (result == null || !Regex.Match(result.ToString(), @"^v\d+[.]\d+", RegexOptions.IgnoreCase).Success)
                {
                    throw new Exception("Bad catalog DB schema");
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Admin("Failed to verify catalog DB", ex, null, null);
                return false;
            }
        }


        public string Queries_DisableWalMode() => $"SELECT 1;"; // no need to change anything in Postgre DB ... we just return "SELECT 1" so that the db.RunQuery won't throw an exception

        public string Queries_AwaitingSpatialItems() => $@"DELETE FROM awaitingspatialitems; SELECT 1;";

        /// <summary>
        /// now() minus 60 minutes is shifted to UTC, cast to text, and the regex strips trailing
        /// fractional seconds, so text ending 10:59:12.345678 becomes 10:59:12. Rows with no
        /// RowModifiedAt or a lower value are removed, and SELECT 1 supplies the scalar result.
        /// </summary>
        public string Queries_ScanningOutputMessages() => $@"DELETE FROM scanningoutputmessages WHERE RowModifiedAt IS NULL OR RowModifiedAt < REGEXP_REPLACE(CAST(timezone('utc', now() - interval '60 minute') as varchar), '\.\d+$', ''); SELECT 1;";

        public string Queries_GetSourceProjectionForLayers() => $@"SELECT Id, SourceProjection FROM spatialitems WHERE ID IN ({{0}})";

        public object RunQuery(string query, string connString, int commandTimeout = -1, Func<DbDataReader, StreamWriter, object> dataReaderFunction = null, List<Tuple<string, object, object>> dbDataParameters = null, StreamWriter writer = null)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connString))
            {
                SFSDataAdapterPostgreSQL.SetPgSslCertificate(connection);
                using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
                {
                    if (dbDataParameters != null)
                    {
                        foreach (Tuple<string, object, object> parameter in dbDataParameters)
                        {
                            // Item2 is unboxed to NpgsqlDbType here, so callers must pass the
                            // Npgsql enum for this provider; a null value becomes DBNull.
                            command.Parameters.Add(new NpgsqlParameter(parameter.Item1, (NpgsqlTypes.NpgsqlDbType)parameter.Item2) { Value = parameter.Item3 ?? DBNull.Value });
                        }
                    }
                    if (commandTimeout >= 0)
                    {
                        command.CommandTimeout = commandTimeout;
                    }

                    connection.Open();
                    if (dataReaderFunction != null)
                    {
                        using (NpgsqlDataReader reader = command.ExecuteReader())
                        {
                            return dataReaderFunction(reader, writer);
                        }
                    }

                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Asynchronous twin of RunQuery with the same parameter, timeout and callback rules.
        /// </summary>
        public async Task<object> RunQueryAsync(string query, string connString, int commandTimeout = -1, Func<DbDataReader, StreamWriter, object> dataReaderFunction = null, List<Tuple<string, object, object>> dbDataParameters = null, StreamWriter writer = null)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connString))
            {
                SFSDataAdapterPostgreSQL.SetPgSslCertificate(connection);
                using (NpgsqlCommand command = new NpgsqlCommand(query, connection))
                {
                    if (dbDataParameters != null)
                    {
                        foreach (Tuple<string, object, object> parameter in dbDataParameters)
                       {
                            command.Parameters.Add(new NpgsqlParameter(parameter.Item1, (NpgsqlTypes.NpgsqlDbType)parameter.Item2) { Value = parameter.Item3 ?? DBNull.Value });
                        }
                    }
                    if (commandTimeout >= 0)
                  {
                        command.CommandTimeout = commandTimeout;
                    }

                    await connection.OpenAsync();
                  if (dataReaderFunction != null)
                    {
                        using (NpgsqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                    
                            return dataReaderFunction(reader, writer);
                        }
                    }

                    return await command.ExecuteScalarAsync();
                }
            }
        }
    }

    /// <summary>
    /// SQLite dialect working on a single database file under the shared data folder.
    /// </summary>
    public class SQLiteProvider : ICatalogDBProvider
    {
        /// <summary>
        /// Giving NULL to an INTEGER PRIMARY KEY column lets SQLite assign the next rowid.
        /// </summary>
        public string AutoIncrementValue { get { return "NULL"; } }
        public string IfNullFunctionName { get => "COALESCE"; }
        /// <summary>
        /// SQLite has no boolean type, so true and false are stored as the integers 1 and 0.
        /// </summary>
        public string TrueValue { get { return "1"; } }
        public string FalseValue { get { return "0"; } }

        public DatabaseType GetDatabaseType()
        {
            return DatabaseType.Sqlite;
        }
        
        public CatalogContext ConnectToDB()
        {
            CatalogContext context = null;
            string dbPath = "";
            try
            {
                dbPath = Path.Combine(SGConfigurationManager.AppSettings["SharedDataPath"], IxvaTo.Common.Methods.GetCatalogDBFileName());
                var dir = Directory.GetParent(dbPath);

                string parent = "";
                if (dir != null)
                    parent = dir.FullName;
                string shorDbPath = IxvaTo.Common.Methods.FixUNCPathForSQLite(dbPath);

                // BusyTimeout of 60000 milliseconds waits up to a minute on a locked file before
                // failing, and Cache Size -262144 asks for 262144 KiB, that is 256 MiB, of page
                // cache.
                string connectionString = $"Data Source={shorDbPath};Cache=Shared;Mode=ReadWrite;Pooling=True;BusyTimeout=60000;Cache Size=-262144"; // we multiply by -1 to get a size in kibibytes instead of pages
                context = CatalogContextFactory.BuildContextFromFile(connectionString, DatabaseType.Sqlite);
            }
            catch (Exception ex)
            {
                // Unlike the server providers, the message includes the file path, which is still
                // empty if the failure came before it was computed.
                throw new Exception(string.Format("CatalogAPI EXCEPTION: Error while trying to conncet to catalog. File path: {0}, Exception: {1}", dbPath, Logger.ParseException(ex)));
            }

            return context;
        }

        public string Queries_DisableWalMode() => $"PRAGMA journal_mode=DELETE;";

        public string Queries_AwaitingSpatialItems() => $@"DELETE FROM AwaitingSpatialItems; SELECT 1;";

        /// <summary>
        /// julianday turns both sides into day numbers, so any date text SQLite understands
        /// compares correctly, with 'now' taken in UTC. A value julianday cannot parse yields NULL,
        /// the comparison is not true, and that row stays.
        /// </summary>
        public string Queries_ScanningOutputMessages() => $@"DELETE FROM ScanningOutputMessages WHERE RowModifiedAt IS NULL OR julianday(RowModifiedAt) < julianday('now', '-60 minutes'); SELECT 1;";

        /// <summary>
        /// Same {0} placeholder for the id list as the other providers.
        /// </summary>
        public string Queries_GetSourceProjectionForLayers() => $@"SELECT Id, SourceProjection FROM spatialitems WHERE ID IN ({{0}})";

        /// <summary>
        /// Always uses the UNC-adjusted path with a bare Data Source connection string, whereas
        /// IsCatalogDB tries the plain path first. An empty table gives null, and any failure is
        /// rethrown wrapped.
        /// </summary>
        public string GetCurrentDBVersion()
        {
            string dataPath = SGConfigurationManager.AppSettings["SharedDataPath"];
            string sqlDBFilePath = Path.Combine(dataPath, IxvaTo.Common.Methods.GetCatalogDBFileName());

            sqlDBFilePath = IxvaTo.Common.Methods.FixUNCPathForSQLite(sqlDBFilePath);
            string connectionString = @"Data Source=" + sqlDBFilePath;
            string version = "";
            try
            {
                using (SQLiteConnection con = new SQLiteConnection(connectionString))
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT Ver From Version LIMIT 1", con))
                    {
                        con.Open();
                        object result = cmd.ExecuteScalar();
                        version = (result == null) ? null : (string)result;

                    }
                }


            }
            catch (Exception ex)
            {

                throw new Exception("Cannot read Catalog DB version. Check settings.", ex);
            }


            return version;
        }

        public bool IsCatalogDB()
        {
            string query = @"
SELECT MAX(Ver) FROM Version;
";

            try
            {
                // Holds a file path, not a connection string; Data Source= is prefixed only when
                // the query runs.
                string connString = Path.Combine(SGConfigurationManager.AppSettings["SharedDataPath"], IxvaTo.Common.Methods.GetCatalogDBFileName());
                if (string.IsNullOrEmpty(connString))
                {
                    throw new Exception("Catalog DB file was not file or permissions missing. Check server's configurations.");
                }

                object result = null;
                // The plain path is tried first; on any exception the query is repeated once on
                // the FixUNCPathForSQLite path, and a second failure reaches the outer catch and
                // yields false.
                try
                {
                    result = RunQuery(query, $"Data Source={connString}");
                }
                catch
                {
                    string fixedPath = IxvaTo.Common.Methods.FixUNCPathForSQLite(connString);
                    result = RunQuery(query, $"Data Source={fixedPath}");
                }
                if (result == null || !Regex.Match(result.ToString(), @"^v\d+[.]\d+", RegexOptions.IgnoreCase).Success)
                {
                    throw new Exception("Bad catalog DB file");
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Admin("Failed to verify catalog DB", ex, null, null);
                return false;
            }
        }

        // This is last-resort check to prevent happening of situation when we have read-only permissions in Catalog DB file
        public bool CheckDBWritePermission()
        {
            // Drops, creates, fills and drops one table, then SELECT 1, so a fully successful run
            // returns a non-null scalar. The square brackets are needed because the GUID in the
            // name contains hyphens.
            string queryTemplate = @"
DROP TABLE IF EXISTS [{0}];
CREATE TABLE [{0}](x INTEGER);
INSERT INTO [{0}] VALUES(1);
DROP TABLE [{0}];
SELECT 1;
";
            string tempFilename = null;
            try // try to create and modify a test DB file in the catalog DB folder
            {
                // A fresh GUID per call keeps concurrent checks apart: each uses its own
                // Test_<guid>.db file holding a table of the same name.
                string tableName = $"Test_{Guid.NewGuid()}";
                string query = string.Format(queryTemplate, tableName);

                tempFilename = Path.Combine(SGConfigurationManager.AppSettings["SharedDataPath"], IxvaTo.Common.Methods.GetCatalogDBFileName());
                // The catalog file must exist, but it only locates the folder and is never opened
                // here.
                if (tempFilename == null || !File.Exists(tempFilename))
                {
                    throw new Exception("Catalog DB file was not file or permissions missing. Check server's configurations.");
                }

                // The test runs in a separate file beside the catalog, so it checks write access
                // to the folder while leaving the catalog's contents untouched; System.Data.SQLite
                // creates the file when the connection opens.
                tempFilename = Path.Combine(Path.GetDirectoryName(tempFilename), $"{tableName}.db");

                object result = null;
                string shortTempfilePath;
                // If the plain path fails, the whole script is rerun on the FixUNCPathForSQLite
                // path. The file is deleted by its original path either way, and a failure there
                // is treated like missing write permission.
                try
                {
                    result = RunQuery(query, $"Data Source={tempFilename}");
                    File.Delete(tempFilename);
                }
                catch
                {
                    shortTempfilePath = IxvaTo.Common.Methods.FixUNCPathForSQLite(tempFilename);
                    result = RunQuery(query, $"Data Source={shortTempfilePath}");
                    File.Delete(tempFilename);
                }

                if (result == null)
                {
                    throw new Exception("Catalog DB file - missing permissions");
                }

                return true;
            }
            catch (Exception ex) // the DB folder has read-only permissions 
            {
                Logger.Admin($"Failed to test connection to DB ({ex.Message})", ex, null, null);
                return false;
            }
        }
        /// <summary>
        /// Same per-call connection, parameter, timeout and callback rules as the other providers'
        /// RunQuery; Item2 here is unboxed to System.Data.DbType.
        /// </summary>
        public object RunQuery(string query, string connString, int commandTimeout = -1, Func<DbDataReader, StreamWriter, object> dataReaderFunction = null, List<Tuple<string, object, object>> dbDataParameters = null, StreamWriter writer = null)
        {
            using (SQLiteConnection connection = new SQLiteConnection(connString))
            {
                using (SQLiteCommand command = new SQLiteCommand(query, connection))
                {
                    if (dbDataParameters != null)
                    {
                        foreach (Tuple<string, object, object> parameter in dbDataParameters)
                        {
                            command.Parameters.Add(new SQLiteParameter(parameter.Item1, (System.Data.DbType)parameter.Item2) { Value = parameter.Item3 ?? DBNull.Value });
                        }
                    }
                    if (commandTimeout >= 0)
                    {
                        command.CommandTimeout = commandTimeout;
                    }

                    connection.Open();
                    if (dataReaderFunction != null)
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            return dataReaderFunction(reader, writer);
                        }
                    }

                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Asynchronous form of RunQuery; the callback still runs synchronously on the open reader,
        /// which is disposed as soon as it returns.
        /// </summary>
        public async Task<object> RunQueryAsync(string query, string connString, int commandTimeout = -1, Func<DbDataReader, StreamWriter, object> dataReaderFunction = null, List<Tuple<string, object, object>> dbDataParameters = null, StreamWriter writer = null)
        {
            using (SQLiteConnection connection = new SQLiteConnection(connString))
            {
                using (SQLiteCommand command = new SQLiteCommand(query, connection))
                {
                    if (dbDataParameters != null)
                    {
                        foreach (Tuple<string, object, object> parameter in dbDataParameters)
                        {
                            command.Parameters.Add(new SQLiteParameter(parameter.Item1, (System.Data.DbType)parameter.Item2) { Value = parameter.Item3 ?? DBNull.Value });
                        }
                    }
                    if (commandTimeout >= 0)
                    {
                        command.CommandTimeout = commandTimeout;
                    }

                    await connection.OpenAsync();
                    if (dataReaderFunction != null)
                    {
                        using (DbDataReader reader = await command.ExecuteReaderAsync())
                        {
                            return dataReaderFunction(reader, writer);
                        }
                    }

                    return await command.ExecuteScalarAsync();
                }
            }
        }
    }
}

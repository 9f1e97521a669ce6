/*
 * Implements the SQLite side of the database tooling. SQLiteDBObject turns a URI-style connection
 * string into a per-schema .db file path. SQLiteDBProvider uses that file for version lookup,
 * deletion, existence checks, running scripts and schema discovery. Schema discovery leaves out
 * SpatiaLite's own tables and the geom column of spatialitems, so the rest of the code sees only
 * application data. Readers and writers for the same file are created on request, and each keeps
 * its own connection.
 */
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace LanriDor.DBTools.Main.Providers
{
    public class SQLiteDBObject : DBObject
    {
        public SQLiteDBObject(DBType dbType, DBSchema dbSchema, string connString)
        {
            OriginalConnString_ = connString;
            DBType_ = dbType;
            DBSchema_ = dbSchema;

            UriDBObject database = new UriDBObject(connString);
            // If LocalPath names an existing file rather than a directory, its directory is used
            // instead, so the schema file sits beside it. Example: with schema Catalog, the file
            // /data/app.db gives /data/catalog.db, and the directory /data gives the same path.
            var path = !Directory.Exists(database.LocalPath) && File.Exists(database.LocalPath) ? Path.GetDirectoryName(database.LocalPath) : database.LocalPath;
            _ConnectionStringForSGSConfig = Path.Combine(path, dbSchema.ToString().ToLower() + ".db");
            // Foreign keys stay off, as the migration's writer expects when it copies tables in any
            // order; the bundled SQLite library turns them on by default.
            ConnectionString = $"Data Source=" + _ConnectionStringForSGSConfig + ";Foreign Keys=False";
        }
    }

    internal class SQLiteDBProvider : IDBProvider
    {
        private readonly SQLiteDBObject _DBObject;

        /// <summary>
        /// Columns left out by GetAllTablesAndColumns, keyed by lowercase table name, with
        /// lowercase column names.
        /// </summary>
        public Dictionary<string, HashSet<string>> IgnoreColumnsList { get; set; } = new Dictionary<string, HashSet<string>>
        {
            { "spatialitems", new HashSet<string> { "geom" } }
        };

        public SQLiteDBProvider(DBObject dbObject)
        {
            _DBObject = (SQLiteDBObject)dbObject;
        }

        /// <summary>
        /// Reads the VER column of the VERSION table on a short-lived connection. With no rows,
        /// ExecuteScalar gives null and null is returned.
        /// </summary>
        public string GetVersion()
        {
            using (var conn = new SQLiteConnection(_DBObject.ConnectionString))
            {
                using (var command = new SQLiteCommand("SELECT VER FROM VERSION;", conn))
                {
                    conn.Open();
                    return (string)command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Deletes the database file. The Data Source value is cut out of the connection string, so
        /// "Data Source=/data/catalog.db;Foreign Keys=False" deletes /data/catalog.db. If no Data
        /// Source key is found, the whole string is tried as a path, and a missing file is not an
        /// error.
        /// </summary>
        public void DropDB()
        {
            var builder = Regex.Match(_DBObject.ConnectionString, @"(^|[;])Data\s+Source=([^;]+)", RegexOptions.IgnoreCase);

            if (builder.Success)
            {
                if (File.Exists(builder.Groups[2].Value))
                    File.Delete(builder.Groups[2].Value);
            }
            else if (File.Exists(_DBObject.ConnectionString))
                File.Delete(_DBObject.ConnectionString);
        }

        /// <summary>
        /// Nothing is done here, because SQLite creates the file when a connection first opens it.
        /// </summary>
        public void CreateEmptyDB()
        {
        }

        /// <summary>
        /// Runs the whole script on a new connection with a 1200-second timeout. With
        /// useTransaction, the script commits as a whole; if ExecuteNonQuery throws, the
        /// transaction is disposed without a commit and its changes are rolled back.
        /// </summary>
        public void RunScript(string script, bool useTransaction = false)
        {
            using (var conn = new SQLiteConnection(_DBObject.ConnectionString))
            {
                conn.Open();

                // The marker may appear anywhere in the script text, even inside an SQL comment,
                // and SpatiaLite is loaded before any statement runs.
                if (script.Contains("[Extension:Spatialite]", StringComparison.OrdinalIgnoreCase))
                {
                    EnableSpatialiteExtension(conn);
                }

                if (useTransaction)
                {
                    using (var transaction = conn.BeginTransaction())
                    using (var command = new SQLiteCommand(script, conn, transaction))
                    {
                        command.CommandTimeout = 1200; // 20 minutes
                        command.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
                else
                {
                    using (var command = new SQLiteCommand(script, conn))
                    {
                        command.CommandTimeout = 1200; // 20 minutes
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the SpatiaLite module from a fixed place for each OS: beside the application on
        /// Windows, and fixed system library paths on Linux and macOS. Any other OS throws
        /// PlatformNotSupportedException.
        /// </summary>
        private void EnableSpatialiteExtension(SQLiteConnection conn)
        {
            conn.EnableExtensions(true);

            string extPath;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                extPath = Path.Combine(AppContext.BaseDirectory, "mod_spatialite.dll");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                extPath = "/usr/lib/x86_64-linux-gnu/mod_spatialite.so";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                extPath = "/usr/local/lib/mod_spatialite.dylib";
            }
            else
            {
                throw new PlatformNotSupportedException("Unsupported OS for SpatiaLite");
            }

            conn.LoadExtension(extPath);
        }

        /// <summary>
        /// True only when the connection string has a Data Source key and that file exists.
        /// </summary>
        public bool IsDBExists()
        {
            var builder = Regex.Match(_DBObject.ConnectionString, @"(^|[;])Data\s+Source=([^;]+)", RegexOptions.IgnoreCase);

            return builder.Success && File.Exists(builder.Groups[2].Value);
        }

        /// <summary>
        /// Tables skipped by schema discovery and by the writer's TruncateAllTables: SpatiaLite
        /// metadata, index and helper tables, plus sqlite_sequence. Entries are lowercase;
        /// GetAllTablesAndColumns lowercases names before checking, while TruncateAllTables checks
        /// names as stored.
        /// </summary>
        public static HashSet<string> IgnoreTablesList { get; set; } = new HashSet<string>
        {
            "elementarygeometries",
            "spatialindex",
            "geometry_columns",
            "geometry_columns_auth",
            "geometry_columns_field_infos",
            "geometry_columns_statistics",
            "geometry_columns_time",
            "idx_spatialitems_geom",
            "idx_spatialitems_geom_node",
            "idx_spatialitems_geom_parent",
            "idx_spatialitems_geom_rowid",
            "knn",
            "knn2",
            "spatial_ref_sys",
            "spatial_ref_sys_aux",
            "spatialite_history",
            "sql_statements_log",
            "sqlite_sequence",
            "views_geometry_columns",
            "views_geometry_columns_auth",
            "views_geometry_columns_field_infos",
            "views_geometry_columns_statistics",
            "virts_geometry_columns",
            "virts_geometry_columns_auth",
            "virts_geometry_columns_field_infos",
            "virts_geometry_columns_statistics"
        };

        public Dictionary<string, List<ColumnDetails>> GetAllTablesAndColumns()
        {
            var result = new Dictionary<string, List<ColumnDetails>>();
            using (var conn = new SQLiteConnection(_DBObject.ConnectionString))
            {
                conn.Open();

                using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var tableName = ((string)reader["name"]).ToLower();

                        if (!IgnoreTablesList.Contains(tableName))
                            result.Add(tableName, new List<ColumnDetails>());
                    }
                }

                // A virtual table whose module is not loaded makes table_info fail with "no such
                // module". That table is skipped but keeps its entry in the result; any other
                // SQLite error is rethrown.
                foreach (var tableName in result)
                {
                    try
                    {
                        using (var cmd = new SQLiteCommand($"PRAGMA table_info({tableName.Key});", conn))
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read())
                            {
                                // Each row contains: cid, name, type, notnull, dflt_value, pk
                                var columnName = reader.GetString(1);
                                var columnType = reader.GetString(2);

                                if (!IgnoreColumnsList.ContainsKey(tableName.Key.ToLower()) || !IgnoreColumnsList[tableName.Key.ToLower()].Contains(columnName.ToLower()))
                                {
                                    tableName.Value.Add(new ColumnDetails()
                                    {
                                        Name = columnName,
                                        DBType = MapSQLiteTypeToCSharp(columnType),
                                        TableName = tableName.Key
                                    });
                                }
                            }
                    }
                    catch (SQLiteException ex)
                    {
                        // Check if the exception message contains "no such module"
                        if (ex.Message.Contains("no such module", StringComparison.OrdinalIgnoreCase))
                        {
                            // Suppress the specific error
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            return result;
        }

        public IDBReader GetDBReader()
        {
            return new SQLiteDBReader(_DBObject);
        }

        public IDBWriter GetDBWriter()
        {
            return new SQLiteDBWriter(_DBObject);
        }

        /// <summary>
        /// Matches the declared type exactly, ignoring case: INTEGER gives long and INT gives int.
        /// Anything not in the map, such as VARCHAR(50), an empty declaration or null, gives
        /// object.
        /// </summary>
        private Type MapSQLiteTypeToCSharp(string sqliteType)
        {
            var typeMap = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { "int", typeof(int) },
                { "integer", typeof(long) },
                { "bigint", typeof(long) },
                { "text", typeof(string) },
                { "real", typeof(double) },
                { "blob", typeof(byte[]) },
                { "boolean", typeof(bool) },
                { "datetime", typeof(DateTime) }
            };

            return sqliteType != null && typeMap.ContainsKey(sqliteType.ToLower()) ? typeMap[sqliteType.ToLower()] : typeof(object);
        }

        public DBType GetDBType() { return _DBObject.DBType_; }
        public string GetOriginalConnString() { return _DBObject.OriginalConnString_; }
    }
}

/*
 * Carries out database-level work for PostgreSQL on top of a PostgreSQLDBObject. Some operations
 * need the target database not to exist yet, or need it free of sessions: existence checks, create
 * and drop. These use ConnectionStringNoDBParam, and everything else connects to the target
 * database. Each method opens and closes its own connection, and every connection goes through
 * SetPgSslCertificate before it opens. The provider also lists tables and columns with their
 * mapped CLR types, and it hands out reader and writer objects that keep their own open
 * connections.
 */
using Npgsql;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using IxvaTo.Common;
using System.Data;
using System.Data.Common;

namespace LanriDor.DBTools.Main.Providers
{
    class PostgreSQLDBProvider : IDBProvider
    {
        readonly DBObject _DBObject = null;

        /// <summary>
        /// Keys are lower-case table names and values are lower-case column names to skip when
        /// listing columns. By default the geom column of spatialitems is skipped.
        /// </summary>
        public Dictionary<string, HashSet<string>> IgnoreColumnsList { get; set; } = new()
            {
                ["spatialitems"] = new HashSet<string> { "geom" },
            };

        public PostgreSQLDBProvider(DBObject dbObject)
        {
            // The cast throws InvalidCastException for any other DBObject type.
            _DBObject = (PostgreSQLDBObject)dbObject;
        }

        public string GetVersion()
        {
            using (var conn = new NpgsqlConnection(_DBObject.ConnectionString))
            {
                SetPgSslCertificate(conn);

                using (var cmd = new NpgsqlCommand("SELECT VER FROM VERSION;", conn))
                {
                    conn.Open();
                    return (string)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The steps must run in this order. PostgreSQL refuses to drop a database that still has
        /// sessions, so other sessions are ended first. Then the idle pooled connections to it are
        /// discarded. Only then is the database dropped, over a connection that is not attached to
        /// it.
        /// </summary>
        public void DropDB()
        {
            using (var conn = new NpgsqlConnection(_DBObject.ConnectionStringNoDBParam))
            {
                SetPgSslCertificate(conn);
                conn.Open();
                using (var cmd = new NpgsqlCommand(@"
                    SELECT pg_terminate_backend(pg_stat_activity.pid)
                    FROM pg_stat_activity
                    WHERE pg_stat_activity.datname = @dbName
                    AND pid <> pg_backend_pid();
                ", conn))
                {
                    cmd.Parameters.AddWithValue("dbName", _DBObject.DBName_);
                    cmd.ExecuteNonQuery();
                }
            }

            using (var conn = new NpgsqlConnection(_DBObject.ConnectionString))
            {
                SetPgSslCertificate(conn);
                // Pooled connections for this connection string point at sessions that were just
                // ended. Clearing the pool keeps a later Open from reusing a dead one.
                NpgsqlConnection.ClearPool(conn); // Clear pooled connections after terminating all
            }

            using (var conn = new NpgsqlConnection(_DBObject.ConnectionStringNoDBParam))
            {
                SetPgSslCertificate(conn);
                conn.Open();
                using (var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS " + _DBObject.DBName_ + ";", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Does nothing if the database already exists. The check and the create run on separate
        /// connections.
        /// </summary>
        public void CreateEmptyDB()
        {
            bool dbExists;
            using (var conn = new NpgsqlConnection(_DBObject.ConnectionStringNoDBParam))
            {
                SetPgSslCertificate(conn);
                conn.Open();
                using (var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname=@dbName;", conn))
                {
                    cmd.Parameters.AddWithValue("dbName", _DBObject.DBName_);
                    using (var dataReader = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        dbExists = dataReader.HasRows;
                    }
                }
            }

            if (!dbExists)
            {
                using (var conn = new NpgsqlConnection(_DBObject.ConnectionStringNoDBParam))
                {
                    SetPgSslCertificate(conn);
                    conn.Open();
                    // The name is double-quoted, so PostgreSQL keeps its exact case.
                    using (var cmd = new NpgsqlCommand($"CREATE DATABASE \"" + _DBObject.DBName_ + "\";", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// CommandTimeout is in seconds, so a script may run for up to 20 minutes. In transaction
        /// mode, if the script throws, Commit is skipped and disposing the transaction rolls it
        /// back.
        /// </summary>
        public void RunScript(string script, bool useTransaction = false)
        {
            using (var conn = new NpgsqlConnection(_DBObject.ConnectionString))
            {
                SetPgSslCertificate(conn);
                conn.Open();

                if (useTransaction)
                {
                    using (var tran = conn.BeginTransaction())
                    {
                        using (var cmd = new NpgsqlCommand(script, conn, tran))
                        {
                            cmd.CommandTimeout = 1200;
                            cmd.ExecuteNonQuery();
                            tran.Commit();
                        }
                    }

                    return;
                }

                using (var cmd = new NpgsqlCommand(script, conn))
                {
                    cmd.CommandTimeout = 1200;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Example: rows (Items, id, integer), (Items, note, character varying) give key "items"
        /// with id as int and note as object. Sorting by ordinal_position alone still keeps each
        /// table's columns in order. A table whose columns are all ignored gets no entry.
        /// </summary>
        public Dictionary<string, List<ColumnDetails>> GetAllTablesAndColumns()
        {
            Dictionary<string, List<ColumnDetails>> objTablesAndColumns = new Dictionary<string, List<ColumnDetails>>();
            using (var conn = new NpgsqlConnection(_DBObject.ConnectionString))
            {
                SetPgSslCertificate(conn);
                conn.Open();

                using (var cmd = new NpgsqlCommand(@"
                SELECT table_name, column_name, data_type
                FROM information_schema.columns 
                WHERE table_schema = 'public'
                ORDER BY ordinal_position", conn))
                {
                    using (var reader = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        while (reader.Read())
                        {
                            string tableName = reader.GetString(0).ToLower();
                            string columnName = reader.GetString(1);
                            string dataType = reader.GetString(2);

                            if (IgnoreColumnsList.ContainsKey(tableName.ToLower()) && IgnoreColumnsList[tableName.ToLower()].Contains(columnName.ToLower()))
                                continue;

                            if (!objTablesAndColumns.ContainsKey(tableName))
                            {
                                objTablesAndColumns.Add(tableName, new List<ColumnDetails>());
                            }

                            objTablesAndColumns[tableName].Add(new ColumnDetails() { Name = columnName, DBType = MapPostgresTypeToCSharp(dataType), TableName = tableName });
                        }
                    }
                }
            }

            return objTablesAndColumns;
        }


        public bool IsDBExists()
        {
            using (var conn = new NpgsqlConnection(_DBObject.ConnectionStringNoDBParam))
            {
                SetPgSslCertificate(conn);
                conn.Open();

                using (var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname=@dbName;", conn))
                {
                    cmd.Parameters.AddWithValue("dbName", _DBObject.DBName_);
                    using (var dataReader = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        return dataReader.HasRows;
                    }
                }
            }
        }

        public IDBReader GetDBReader()
        {
            return new PostgreSQLDBReader(_DBObject);
        }

        public IDBWriter GetDBWriter()
        {
            return new PostgreSQLDBWriter(_DBObject);
        }

        /// <summary>
        /// Matching ignores case. A null type or one that is not listed, such as "character
        /// varying", maps to typeof(object).
        /// </summary>
        Type MapPostgresTypeToCSharp(string postgresType)
        {
            Dictionary<string, Type> postgresToCSharpTypeMap = new Dictionary<string, Type>
            {
                { "bigint", typeof(long) },
                { "boolean", typeof(bool) },
                { "date", typeof(DateTime) },
                { "integer", typeof(int) },
                { "numeric", typeof(decimal) },
                { "real", typeof(float) },
                { "double precision", typeof(double) },
                { "smallint", typeof(short) },
                { "text", typeof(string) },
                { "timestamp without time zone", typeof(DateTime) },
                { "timestamp with time zone", typeof(DateTimeOffset) },
                { "uuid", typeof(Guid) },
                { "json", typeof(string) },
                { "bytea", typeof(byte[]) }
            };

            if (postgresType != null && postgresToCSharpTypeMap.ContainsKey(postgresType.ToLower()))
                return postgresToCSharpTypeMap[postgresType.ToLower()];

            return typeof(object);
        }

        /// <summary>
        /// CertificateAuthManager decides whether to call back. When it does, the certificate it
        /// supplies is added to the client certificates that Npgsql offers during the TLS
        /// handshake.
        /// </summary>
        public static void SetPgSslCertificate(DbConnection connection)
        {
            CertificateAuthManager.SetSslConnection(connection,
                rootCA => (connection as NpgsqlConnection).ProvideClientCertificatesCallback = certs =>
                           {
                               certs.Add(rootCA);
                           });
        }

        public DBType GetDBType()
        {
            return _DBObject.DBType_;
        }

        public string GetOriginalConnString()
        {
            return _DBObject.OriginalConnString_;
        }
    }
}

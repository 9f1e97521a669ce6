/*
 * Carries out MySQL database-level and data-level work for one MySQLDBObject. Creating, dropping
 * and checking for the database connect through ConnectionStringNoDBParam, so these calls work
 * while the database is missing. Reading the version, running scripts and listing columns connect
 * through ConnectionString, which names the database. Each method opens and closes its own
 * connection, while the reader and writer it hands out hold open connections until they are
 * disposed. Column types read from INFORMATION_SCHEMA are turned into .NET types by a private
 * lookup.
 */
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LanriDor.DBTools.Main.Providers
{
    internal class MySQLDBProvider : IDBProvider
    {
        private readonly MySQLDBObject _DBObject;

        public MySQLDBProvider(DBObject dbObject)
        {
            // The cast throws InvalidCastException unless the object given is a MySQLDBObject.
            _DBObject = (MySQLDBObject)dbObject;
        }

        public string GetVersion()
        {
            using (var conn = new MySqlConnection(_DBObject.ConnectionString))
            {
                using (var cmd = new MySqlCommand("SELECT VER FROM `version`;", conn))
                {
                    conn.Open();
                    // ExecuteScalar returns null when the version table has no rows, and the cast
                    // then yields null.
                    return (string)cmd.ExecuteScalar();
                }
            }
        }

        public void DropDB()
        {
            // This session runs on information_schema rather than the target database, so its own
            // processlist row never matches the db filter and it is not killed.
            using (var conn = new MySqlConnection(_DBObject.ConnectionStringNoDBParam.Trim(';') + ";Database=information_schema"))
            {
                conn.Open();

                // compose the select statement
                string selectKillScript = @"
                    SELECT CONCAT('KILL ', id, ';') 
                    FROM information_schema.processlist 
                    WHERE db = @dbName;";

                // Load the kill connection scripts
                var killScripts = new List<string>();
                // All KILL statements are read before any of them runs, because a MySQL connection
                // cannot run another command while a data reader is open on it.
                using (var cmdx = new MySqlCommand(selectKillScript, conn))
                {
                    cmdx.Parameters.AddWithValue("@dbName", _DBObject.DBName_);
                    using (var reader = cmdx.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            killScripts.Add(reader.GetString(0));
                        }
                    }
                }

                foreach (var ks in killScripts)
                {
                    using (var cmdx = new MySqlCommand(ks, conn))
                    {
                        cmdx.ExecuteNonQuery();
                    }
                }
            }

            // The drop runs over a fresh connection with no database parameter, so it opens no
            // session on the database being dropped.
            using (var conn = new MySqlConnection(_DBObject.ConnectionStringNoDBParam))
            {
                conn.Open();
                // Backticks in the name are doubled to quote it as an identifier, so a`b becomes
                // `a``b`; IF EXISTS turns a missing database into a no-op.
                using (var cmdx = new MySqlCommand("DROP DATABASE IF EXISTS `" + _DBObject.DBName_.Replace("`", "``") + "`;", conn))
                {
                    cmdx.ExecuteNonQuery();
                }
            }
        }

        public void CreateEmptyDB()
        {
            using (var conn = new MySqlConnection(_DBObject.ConnectionStringNoDBParam))
            {
                conn.Open();
                // IF NOT EXISTS leaves an existing database and its tables untouched, so repeated
                // calls do nothing.
                using (var cmdx = new MySqlCommand("CREATE DATABASE IF NOT EXISTS `" + _DBObject.DBName_.Replace("`", "``") + "`;", conn))
                {
                    cmdx.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sends the whole script as one command with a 900-second timeout. With useTransaction, an
        /// exception before Commit disposes the transaction uncommitted, which rolls it back.
        /// </summary>
        public void RunScript(string script, bool useTransaction = false)
        {
            using (var conn = new MySqlConnection(_DBObject.ConnectionString))
            {
                conn.Open();
                if (useTransaction)
                {
                    using (var tran = conn.BeginTransaction())
                    {
                        using (var command = new MySqlCommand(script, conn, tran))
                        {
                            command.CommandTimeout = 900; // Set timeout to 900 seconds
                            command.ExecuteNonQuery();
                            tran.Commit();
                        }
                    }
                }
                else
                {
                    using (var command = new MySqlCommand(script, conn))
                    {
                        command.CommandTimeout = 900; // Set timeout to 900 seconds
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns each table's columns in ordinal order, since rows arrive sorted by table and
        /// then by position. Table keys and TableName are lowercased while column names keep their
        /// case: table Users with columns id int and Name varchar gives "users" -&gt; [id: int,
        /// Name: string].
        /// </summary>
        public Dictionary<string, List<ColumnDetails>> GetAllTablesAndColumns()
        {
            var tablesAndColumns = new Dictionary<string, List<ColumnDetails>>(); // Dictionary for table to columns mapping

            using (var conn = new MySqlConnection(_DBObject.ConnectionString))
            {
                conn.Open();
                string query = @"
                SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE 
                FROM INFORMATION_SCHEMA.COLUMNS 
                WHERE TABLE_SCHEMA = @schemaName 
                ORDER BY TABLE_NAME, ORDINAL_POSITION;";

                using (var tran = conn.BeginTransaction())
                {
                    using (var cmd = new MySqlCommand(query, conn, tran))
                    {
                        cmd.Parameters.AddWithValue("@schemaName", _DBObject.DBName_);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string? tableName = ((string)reader["TABLE_NAME"]).ToLower();
                                string? columnName = (string)reader["COLUMN_NAME"];
                                string? dataType = (string)reader["DATA_TYPE"];

                                if (!tablesAndColumns.ContainsKey(tableName))
                                {
                                    tablesAndColumns.Add(tableName, new List<ColumnDetails>());
                                }

                                tablesAndColumns[tableName].Add(new ColumnDetails()
                                {
                                    Name = columnName,
                                    DBType = MapMySQLTypeToCSharp(dataType),
                                    TableName = tableName,
                                });
                            }
                        }
                        tran.Commit();
                    }
                }
            }
            return tablesAndColumns;
        }

        public bool IsDBExists()
        {
            using (var conn = new MySqlConnection(_DBObject.ConnectionStringNoDBParam))
            {
                conn.Open();
                using (var cmdx = new MySqlCommand("SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @databaseToCheck", conn))
                {
                    cmdx.Parameters.AddWithValue("@databaseToCheck", _DBObject.DBName_);
                    // ExecuteScalar returns null when no schema row matches, which means the
                    // database does not exist.
                    return cmdx.ExecuteScalar() != null;
                }
            }
        }

        public IDBReader GetDBReader()
        {
            // The reader opens its own connection in its constructor, so the caller must dispose
            // it.
            return new MySQLDBReader(_DBObject);
        }

        public IDBWriter GetDBWriter()
        {
            return new MySQLDBWriter(_DBObject);
        }

        /// <summary>
        /// Looks up the INFORMATION_SCHEMA DATA_TYPE value case-insensitively. A null type, or one
        /// not in the table such as tinyint or longtext, maps to object.
        /// </summary>
        private Type MapMySQLTypeToCSharp(string mysqlType)
        {
            var typeMapping = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "integer", typeof(int) },
            { "int", typeof(int) },
            { "bigint", typeof(long) },
            { "varchar", typeof(string) },
            { "char", typeof(string) },
            { "text", typeof(string) },
            { "decimal", typeof(decimal) },
            { "numeric", typeof(decimal) },
            { "float", typeof(float) },
            { "double", typeof(double) },
            { "date", typeof(DateTime) },
            { "datetime", typeof(DateTime) },
            { "timestamp", typeof(DateTime) },
            { "blob", typeof(byte[]) },
            { "binary", typeof(byte[]) },
            { "varbinary", typeof(byte[]) }
        };

            return mysqlType != null && typeMapping.ContainsKey(mysqlType.ToLower()) ? typeMapping[mysqlType.ToLower()] : typeof(object);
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

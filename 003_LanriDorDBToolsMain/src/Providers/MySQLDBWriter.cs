/*
 * Writes rows into MySQL inside one transaction, which the constructor opens along with the
 * connection. Every command, including the foreign-key, trigger and truncate commands, joins that
 * transaction. Foreign keys and triggers can be turned off and tables truncated before loading.
 * Each table is then loaded by preparing an INSERT, setting parameters by index and executing once
 * per row, before triggers and keys are turned back on and Commit or Rollback ends the work.
 * DisableTriggers saves each trigger's CREATE script in _TriggerScripts before dropping it, and
 * EnableTriggers replays those scripts. Dispose rolls back any transaction still open.
 */
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using MySql.Data.MySqlClient;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LanriDor.DBTools.Main.Providers
{
    internal class MySQLDBWriter : IDBWriter
    {
        private readonly DBObject _DBObject;
        private MySqlConnection _Connection;
        private MySqlTransaction _Transaction;
        private MySqlCommand _Command;
        private Dictionary<string, string> _TriggerScripts;

        public MySQLDBWriter(DBObject dbObject)
        {
            _DBObject = dbObject;
            _Connection = new MySqlConnection(_DBObject.ConnectionString);
            _Connection.Open();
            _Transaction = _Connection.BeginTransaction();
        }

        public void PrepareBulkCopy(string tableName, List<ColumnDetails> columnList)
        {
            // Disposes the previous table's command, so only one insert command is live.
            CloseBulkCopy();

            // For table users with columns id and Name this builds "INSERT INTO `users` (`id`,
            // `Name`) VALUES (@id, @Name);". Parameters are added in column order, so index i
            // matches columnList[i].
            var parameterNames = columnList.Select(x => "@" + x.Name).ToList();
            string insertSql = $"INSERT INTO `{tableName}` ({string.Join(", ", columnList.Select(x => "`" + x.Name + "`"))}) VALUES ({string.Join(", ", parameterNames)});";

            _Command = new MySqlCommand(insertSql, _Connection, _Transaction);

            for (int i = 0; i < parameterNames.Count; i++)
            {
                var parameter = new MySqlParameter()
                {
                    ParameterName = parameterNames[i]
                };
                _Command.Parameters.Add(parameter);
            }
        }

        public void SetParameterValue(int columnIndex, object value)
        {
            _Command.Parameters[columnIndex].Value = value;
        }

        public void ExecuteNonQuery()
        {
            // Inserts one row with the current parameter values; values from the previous row stay
            // set until they are overwritten.
            _Command.ExecuteNonQuery();
        }

        public void CloseBulkCopy()
        {
            if (_Command != null)
            {
                _Command.Dispose();
                _Command = null;
            }
        }

        public void DisableForeignKeys()
        {
            // FOREIGN_KEY_CHECKS is a session variable, so it affects only this writer's
            // connection.
            using (var cmdX = new MySqlCommand("SET FOREIGN_KEY_CHECKS=0; ", _Connection, _Transaction))
            {
                cmdX.ExecuteNonQuery();
            }
        }

        public void EnableForeignKeys()
        {
            using (var cmdX = new MySqlCommand("SET FOREIGN_KEY_CHECKS=1; ", _Connection, _Transaction))
            {
                cmdX.ExecuteNonQuery();
            }
        }

        public void DisableTriggers()
        {
            // Starts a fresh map on each call; the keys are trigger names, and a repeated name
            // would make Add throw.
            _TriggerScripts = new Dictionary<string, string>();
            using (var cmd = new MySqlCommand(@"
                SELECT 
                    TRIGGER_SCHEMA,
                    TRIGGER_NAME,
                    EVENT_MANIPULATION,
                    EVENT_OBJECT_TABLE,
                    ACTION_STATEMENT,
                    ACTION_TIMING
                FROM information_schema.TRIGGERS
                WHERE TRIGGER_SCHEMA = @schemaName;", _Connection, _Transaction))
            {
                cmd.Parameters.AddWithValue("@schemaName", _DBObject.DBName_);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var triggerSchema = reader["TRIGGER_SCHEMA"].ToString();
                        var triggerName = reader["TRIGGER_NAME"].ToString();
                        var eventManipulation = reader["EVENT_MANIPULATION"].ToString();
                        var objectTable = reader["EVENT_OBJECT_TABLE"].ToString();
                        var actionStatement = reader["ACTION_STATEMENT"].ToString();
                        var actionTiming = reader["ACTION_TIMING"].ToString();

                        // The trigger body is used exactly as stored, and a single trailing semicolon
                        // is kept so the script runs as one statement.
                        var triggerCreateScript = $"CREATE TRIGGER `{triggerName}` {actionTiming} {eventManipulation} ON `{objectTable}` FOR EACH ROW {actionStatement}".Trim(';') + ";";
                        // For trigger trg_a with timing BEFORE, event INSERT, table t and body SET
                        // NEW.x = 1, the saved script is "CREATE TRIGGER `trg_a` BEFORE INSERT ON
                        // `t` FOR EACH ROW SET NEW.x = 1;".
                        _TriggerScripts.Add(triggerName, triggerCreateScript);
                    }
                }
            }

            if (_TriggerScripts.Count > 0)
            {
                // All drops go out as one multi-statement command, which runs only after the
                // reader above is closed.
                using (var cmd = new MySqlCommand(string.Join("\r\n\r\n", _TriggerScripts.Keys.Select(x => "DROP TRIGGER `" + x + "`; ")), _Connection, _Transaction))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void EnableTriggers()
        {
            // Requires DisableTriggers to have run first, since _TriggerScripts is only created
            // there.
            if (_TriggerScripts.Count == 0)
                return;

            foreach (var trg in _TriggerScripts)
            {
                using (var cmd = new MySqlCommand(trg.Value, _Connection, _Transaction))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            // Clearing the map makes a second call recreate nothing.
            _TriggerScripts = new Dictionary<string, string>();
        }

        public void TruncateAllTables()
        {
            var tableList = new List<string>();
            using (var cmdX = new MySqlCommand(@"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @schemaName;", _Connection, _Transaction))
            {
                cmdX.Parameters.AddWithValue("@schemaName", _DBObject.DBName_);
                using (MySqlDataReader reader = cmdX.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tableList.Add(reader["TABLE_NAME"].ToString());
                    }
                }
            }

            // Every table in the schema is truncated by one command that holds a TRUNCATE
            // statement per table.
            using (var cmdX = new MySqlCommand(string.Join("\r\n", tableList.Select(x => "TRUNCATE TABLE `" + x + "`; ")), _Connection, _Transaction))
            {
                cmdX.ExecuteNonQuery();
            }
        }

        public void BeforeCommit()
        {
            // No additional steps needed for MySQL
        }

        public void Commit()
        {
            // Nulling the transaction after commit keeps Dispose from trying to roll it back.
            _Transaction.Commit();
            _Transaction.Dispose();
            _Transaction = null;  // Avoid usage after disposal
        }

        public void Rollback()
        {
            _Transaction.Rollback();
            _Transaction.Dispose();
            _Transaction = null;
        }

        public void Dispose()
        {
            if (_Transaction != null)
            {
                // Rollback errors are ignored, so Dispose still disposes the transaction, the
                // command and the connection.
                try { _Transaction.Rollback(); }
                catch { }
                _Transaction.Dispose();
                _Transaction = null;
            }
            CloseBulkCopy();
            if (_Connection != null && _Connection.State != System.Data.ConnectionState.Closed)
            {
                _Connection.Close();
                _Connection = null;
            }
        }
    }
}

/*
 * Writes rows into a SQLite database inside one transaction, opened in the constructor and kept
 * until Commit, Rollback or Dispose. For each table, PrepareBulkCopy builds a parameterised
 * INSERT; the caller then sets every parameter by column index and calls ExecuteNonQuery once per
 * row. Triggers, foreign-key checks and truncation are handled by separate calls on the same
 * transaction, so everything done through this writer commits or rolls back together.
 */
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using System.Data.SQLite;

namespace LanriDor.DBTools.Main.Providers
{
    internal class SQLiteDBWriter : IDBWriter, IDisposable
    {
        private readonly DBObject _DBObject;
        private SQLiteConnection _Connection;
        private SQLiteTransaction _Transaction;
        private SQLiteCommand _Command;
        private Dictionary<string, string> _TriggerScripts;

        public SQLiteDBWriter(DBObject dbObject)
        {
            _DBObject = dbObject;

            _Connection = new SQLiteConnection(_DBObject.ConnectionString);
            _Connection.Open();

            // Load mod_spatialite if needed
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('geometry_columns', 'spatial_ref_sys'); ", _Connection))
            {
                var count = Convert.ToInt32(cmd.ExecuteScalar());
                if (count > 0)
                {
                    _Connection.EnableExtensions(true);
                    _Connection.LoadExtension("mod_spatialite");
                }
            }

            _Transaction = _Connection.BeginTransaction();
        }

        public void PrepareBulkCopy(string tableName, List<ColumnDetails> columnList)
        {
            CloseBulkCopy();

            var parameterNames = columnList.Select(x => "@" + x.Name).ToList();

            var query = $"INSERT INTO {tableName} ({string.Join(", ", columnList.Select(x => x.Name))}) VALUES ({string.Join(", ", parameterNames)});";
            _Command = new SQLiteCommand(query, _Connection, _Transaction);

            for (int i = 0; i < parameterNames.Count; i++)
            {
                _Command.Parameters.Add(new SQLiteParameter
                {
                    ParameterName = parameterNames[i],
                });
            }
        }

        /// <summary>
        /// columnIndex is the column's position in the list passed to PrepareBulkCopy. A value from
        /// the previous row stays unless it is overwritten.
        /// </summary>
        public void SetParameterValue(int columnIndex, object value)
        {
            _Command.Parameters[columnIndex].Value = value;
        }

        public void ExecuteNonQuery()
        {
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

        /// <summary>
        /// Sets defer_foreign_keys, which makes SQLite hold foreign key checks until commit instead
        /// of checking each statement.
        /// </summary>
        public void DisableForeignKeys()
        {
            using (var cmd = new SQLiteCommand("PRAGMA defer_foreign_keys = ON;", _Connection, _Transaction))
            {
                cmd.ExecuteNonQuery();

            }
        }

        public void EnableForeignKeys()
        {
            using (var cmd = new SQLiteCommand("PRAGMA foreign_keys = ON;", _Connection, _Transaction))
            {
                cmd.ExecuteNonQuery();

            }
        }

        /// <summary>
        /// Saves each trigger's name and CREATE statement, then drops all the triggers in one
        /// command. Because this runs in the writer's transaction, a rollback brings the triggers
        /// back.
        /// </summary>
        public void DisableTriggers()
        {
            _TriggerScripts = new Dictionary<string, string>();

            using (var cmd = new SQLiteCommand("SELECT name, sql FROM sqlite_master WHERE type = 'trigger';", _Connection, _Transaction))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    _TriggerScripts.Add((string)reader["name"], (string)reader["sql"]);

            if (_TriggerScripts.Count > 0)
            {
                using (var cmd = new SQLiteCommand(string.Join("\r\n", _TriggerScripts.Keys.Select(x => $"DROP TRIGGER IF EXISTS {x};")), _Connection, _Transaction))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Recreates the triggers saved by DisableTriggers and clears the saved set, so a second
        /// call does nothing. It must follow DisableTriggers, which creates that set.
        /// </summary>
        public void EnableTriggers()
        {
            if (_TriggerScripts.Count == 0) return;

            foreach (var keypair in _TriggerScripts)
            {
                using (var cmd = new SQLiteCommand(keypair.Value, _Connection, _Transaction))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            _TriggerScripts = new Dictionary<string, string>();
        }

        /// <summary>
        /// Empties every table not in the provider's ignore list with DELETE statements sent as one
        /// command; a rollback restores the rows.
        /// </summary>
        public void TruncateAllTables()
        {
            var allTables = new List<string>();
            using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;", _Connection, _Transaction))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var tableName = (string)reader["name"];

                    if (!SQLiteDBProvider.IgnoreTablesList.Contains(tableName))
                        allTables.Add(tableName);
                }
            }

            using (var cmd = new SQLiteCommand(string.Join("\r\n", allTables.Select(x => $"DELETE FROM {x};")), _Connection, _Transaction))
            {
                cmd.ExecuteNonQuery();

            }
        }
        public void BeforeCommit()
        {

        }
        /// <summary>
        /// Commit and Rollback both dispose and clear the transaction, so a later Dispose finds
        /// nothing to roll back.
        /// </summary>
        public void Commit()
        {
            _Transaction.Commit();
            _Transaction.Dispose();
            _Transaction = null;
        }
        public void Rollback()
        {
            _Transaction.Rollback();
            _Transaction.Dispose();
            _Transaction = null;
        }

        /// <summary>
        /// Rolls back any transaction still open and ignores errors from that rollback, so the
        /// command and the connection are still released.
        /// </summary>
        public void Dispose()
        {
            if (_Transaction != null)
            {
                try
                {
                    _Transaction.Rollback();
                }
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

/*
 * Writes into the PostgreSQL database over one connection and one transaction, both opened in the
 * constructor. Every statement runs inside that transaction, so nothing is visible to other
 * sessions until Commit. Dispose without a Commit rolls back all writes. A typical load disables
 * foreign keys and triggers, optionally truncates, fills each table row by row with a prepared
 * INSERT, and then restores keys and triggers. BeforeCommit moves the sequences past the loaded
 * keys. The foreign key definitions captured by DisableForeignKeys stay in this instance, so
 * EnableForeignKeys only works on the same writer.
 */
using Newtonsoft.Json;
using Npgsql;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.DBTools.Main.Providers
{
    class PostgreSQLDBWriter : IDBWriter, IDisposable
    {
        readonly DBObject _DBObject = null;

        // Reusable connection and transaction
        private NpgsqlConnection _Connection = null;
        private NpgsqlTransaction _Transaction = null;

        // Declared in high scope to reuse the command object
        private NpgsqlCommand _Command = null;

        /// <summary>
        /// Holds the ADD CONSTRAINT statements that DisableForeignKeys captures before it drops the
        /// keys.
        /// </summary>
        List<string> _FKCreateCommands = new List<string>();

        public PostgreSQLDBWriter(DBObject dbObject)
        {
            _DBObject = dbObject;
            _Connection = new NpgsqlConnection(_DBObject.ConnectionString);
            PostgreSQLDBProvider.SetPgSslCertificate(_Connection);
            _Connection.Open();
            _Transaction = _Connection.BeginTransaction();
        }

        public void PrepareBulkCopy(string tableName, List<ColumnDetails> columnList)
        {
            CloseBulkCopy();

            List<string> parameterNames = columnList.Select(x => "@" + x.Name).ToList();
            string commandText = $"INSERT INTO {tableName} ({string.Join(", ", columnList.Select(x => x.Name))}) VALUES ({string.Join(", ", parameterNames)});";

            _Command = new NpgsqlCommand(commandText, _Connection, _Transaction);

            for (int i = 0; i < parameterNames.Count; i++)
            {
                _Command.Parameters.Add(new NpgsqlParameter { ParameterName = parameterNames[i] });
            }
        }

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

        public void DisableForeignKeys()
        {
            string commandText = @"SELECT format(
    'ALTER TABLE %I.%I ADD CONSTRAINT %I FOREIGN KEY (%s) REFERENCES %I.%I (%s)%s;',
    tc.table_schema,
    tc.table_name,
    tc.constraint_name,
    string_agg(kcu.column_name, ', ' ORDER BY kcu.ordinal_position),
    ccu.table_schema,
    ccu.table_name,
    string_agg(ccu.column_name, ', ' ORDER BY kcu.ordinal_position),
    CASE
        WHEN rc.update_rule != 'NO ACTION' THEN ' ON UPDATE ' || rc.update_rule ELSE ''
    END ||
    CASE
        WHEN rc.delete_rule != 'NO ACTION' THEN ' ON DELETE ' || rc.delete_rule ELSE ''
    END
) AS fk_create_statement
FROM information_schema.table_constraints tc
JOIN information_schema.key_column_usage kcu
    ON tc.constraint_name = kcu.constraint_name
    AND tc.constraint_schema = kcu.constraint_schema
JOIN information_schema.referential_constraints rc
    ON tc.constraint_name = rc.constraint_name
    AND tc.constraint_schema = rc.constraint_schema
JOIN information_schema.key_column_usage ccu
    ON rc.unique_constraint_name = ccu.constraint_name
    AND rc.unique_constraint_schema = ccu.constraint_schema
    AND ccu.ordinal_position = kcu.position_in_unique_constraint
WHERE tc.constraint_type = 'FOREIGN KEY'
GROUP BY
    tc.table_schema,
    tc.table_name,
    tc.constraint_name,
    ccu.table_schema,
    ccu.table_name,
    rc.update_rule,
    rc.delete_rule;";

            // Step 1: Fetch CREATE CONSTRAINT FK statements
            using (var cmd = new NpgsqlCommand(commandText, _Connection, _Transaction))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string createStatement = reader.GetString(0); // "fk_create_statement" column
                        _FKCreateCommands.Add(createStatement);
                    }
                }
            }

            // Step 2: Fetch DROP CONSTRAINT FK statements
            commandText = @"SELECT format(
    'ALTER TABLE %I.%I DROP CONSTRAINT IF EXISTS %I;',
    tc.table_schema,
    tc.table_name,
    tc.constraint_name
)
FROM information_schema.table_constraints tc
WHERE tc.constraint_type = 'FOREIGN KEY';";
            List<string> dropQueries = new List<string>();
            using (var cmd = new NpgsqlCommand(commandText, _Connection, _Transaction))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string dropStatement = reader.GetString(0); // "fk_drop_statement" column
                        dropQueries.Add(dropStatement);
                    }
                }
            }

            if (dropQueries.Count > 0)
            {
                // All DROP statements go to the server as one multi-statement command.
                using (var cmd = new NpgsqlCommand(string.Join(" " + Environment.NewLine, dropQueries), _Connection, _Transaction))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Adding a foreign key makes PostgreSQL check the existing rows, so this throws if the
        /// loaded data breaks any restored constraint.
        /// </summary>
        public void EnableForeignKeys()
        {
            if (_FKCreateCommands.Count > 0)
            {
                using (var cmd = new NpgsqlCommand(string.Join(" " + Environment.NewLine, _FKCreateCommands), _Connection, _Transaction))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// TRIGGER USER disables only user-defined triggers, not the internal triggers that enforce
        /// constraints. Table names are unquoted.
        /// </summary>
        public void DisableTriggers()
        {
            foreach (string tableName in GetAllTableNames())
            {
                using (var cmd = new NpgsqlCommand("ALTER TABLE " + tableName + " DISABLE TRIGGER USER; ", _Connection, _Transaction))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void EnableTriggers()
        {
            foreach (string tableName in GetAllTableNames())
            {
                using (var cmd = new NpgsqlCommand("ALTER TABLE " + tableName + " ENABLE TRIGGER USER; ", _Connection, _Transaction))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void TruncateAllTables()
        {
            var tableNames = GetAllTableNames();

            // RESTART IDENTITY resets sequences owned by the columns of the truncated tables.
            // CASCADE also truncates any other table that references them.
            using (var cmd = new NpgsqlCommand("TRUNCATE TABLE " + string.Join(", ", tableNames) + " RESTART IDENTITY CASCADE; ", _Connection, _Transaction))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public void BeforeCommit()
        {
            SetAutoIncrementColumns();
        }

        /// <summary>
        /// The transaction is set to null so that Dispose does not try to roll back a committed
        /// transaction.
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

        public void Dispose()
        {
            if (_Transaction != null)
            {
                try
                {
                    // Rollback errors are swallowed so that the command and the connection are
                    // still closed.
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

        /// <summary>
        /// Rows inserted with explicit key values do not advance the sequences, so each primary key
        /// column backed by a serial or identity sequence restarts after its largest value.
        /// Example: MAX(id) = 42 gives RESTART WITH 43. An empty table returns a NULL MAX and its
        /// sequence is left unchanged. The primary key lookup filters by table name only.
        /// </summary>
        private void SetAutoIncrementColumns ()
        {                
            var tableNames = GetAllTableNames();

            foreach (string tableName in tableNames)
            {
                string commandText = @"
                    SELECT
                        kcu.column_name
                    FROM
                        information_schema.table_constraints tc
                            JOIN information_schema.key_column_usage kcu ON tc.constraint_name = kcu.constraint_name
                                                                                AND tc.table_schema = kcu.table_schema
                    WHERE
                        tc.table_name = @tableName
                            AND tc.constraint_type = 'PRIMARY KEY';";

                var pkColumnNames = new List<string>();
                using (var cmd = new NpgsqlCommand(commandText, _Connection, _Transaction))
                {
                    cmd.Parameters.AddWithValue("tableName", tableName);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            pkColumnNames.Add(reader.GetString(0));
                        }
                    }
                }

                foreach (string pkColumnName in pkColumnNames)
                {
                    string commandText2 = "SELECT pg_get_serial_sequence(@tableName, @columnName);";
                    object seqExistResult = null;
                    using (var cmd = new NpgsqlCommand(commandText2, _Connection, _Transaction))
                    {
                        cmd.Parameters.AddWithValue("tableName", tableName);
                        cmd.Parameters.AddWithValue("columnName", pkColumnName);
                        seqExistResult = cmd.ExecuteScalar();
                    }

                    // pg_get_serial_sequence returns NULL for a key column that has no owned
                    // sequence, and that column is skipped.
                    if (seqExistResult != null && seqExistResult != DBNull.Value)
                    {
                        object result;
                        using (var cmd = new NpgsqlCommand($"SELECT MAX({pkColumnName}) FROM {tableName};", _Connection, _Transaction))
                        {
                            result = cmd.ExecuteScalar();
                        }

                        if (result != null && result != DBNull.Value)
                        {
                            // MAX returns the key column's own type, so it is converted to Int64
                            // rather than unboxed.
                            using (var cmd = new NpgsqlCommand($"ALTER SEQUENCE {seqExistResult} RESTART WITH {Convert.ToInt64(result) + 1}", _Connection, _Transaction))
                            {
                                result = cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only base tables in the public schema are returned, which leaves out views. The names
        /// come back exactly as stored.
        /// </summary>
        private List<string> GetAllTableNames()
        {
            List<string> tableNames = new List<string>();
            using (var cmd = new NpgsqlCommand(@"
                SELECT table_name
                FROM information_schema.tables
                WHERE table_schema = 'public' AND table_type = 'BASE TABLE';", _Connection, _Transaction))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tableNames.Add(reader.GetString(0));
                    }
                }
            }

            return tableNames;
        }
    }
}

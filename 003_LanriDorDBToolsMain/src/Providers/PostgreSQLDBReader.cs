/*
 * Reads rows from the PostgreSQL database over one connection that is opened in the constructor
 * and held until Dispose. A caller prepares either a table read or a free query, then calls Read
 * and GetValue for each row. Each Prepare call first closes the previous reader and command,
 * because a connection can serve only one open data reader at a time.
 */
using Npgsql;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using System.Data;

namespace LanriDor.DBTools.Main.Providers
{
    class PostgreSQLDBReader : IDBReader, IDisposable
    {
        readonly DBObject _DBObject = null;

        // Reusable connection
        private NpgsqlConnection _Connection = null;

        // Declared in high scope to reuse the command and/or data reader objects created on a given time
        private NpgsqlCommand _Command = null;
        private NpgsqlDataReader _DataReader = null;

        public PostgreSQLDBReader(DBObject dbObject)
        {
            _DBObject = dbObject;
            _Connection = new NpgsqlConnection(_DBObject.ConnectionString);
            PostgreSQLDBProvider.SetPgSslCertificate(_Connection);
            _Connection.Open();
        }

        public void PrepareTableReader(string tableName, List<ColumnDetails> columnNames)
        {
            CloseReader();

            // Columns are selected in list order, so a columnIndex given to GetValue is also the
            // position in columnNames. Names are placed unquoted into the SQL text.
            var columns = string.Join(", ", columnNames.Select(x => x.Name));
            _Command = new NpgsqlCommand($"SELECT {columns} FROM {tableName};", _Connection);
            _DataReader = _Command.ExecuteReader(CommandBehavior.Default);
        }

        public void PrepareQueryReader(string query)
        {
            CloseReader();

            _Command = new NpgsqlCommand(query, _Connection);
            _DataReader = _Command.ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>
        /// Throws NullReferenceException if no Prepare method has run yet.
        /// </summary>
        public bool Read()
        {
            return _DataReader.Read();
        }

        public object GetValue(int columnIndex, ColumnDetails sourceColumn, ColumnDetails targetColumn)
        {
            // Nulls are returned as DBNull.Value before any conversion, so GetValueByTargetColumn
            // never sees them.
            if(_DataReader.IsDBNull(columnIndex))
                return DBNull.Value;

            object value = _DataReader.GetValue(columnIndex);

            return SQLiteDBReader.GetValueByTargetColumn(value, sourceColumn, targetColumn);
        }

        public object GetValue(int columnIndex)
        {
            if (_DataReader.IsDBNull(columnIndex))
                return DBNull.Value;

            object value = _DataReader.GetValue(columnIndex);

            return value;
        }

        public void CloseReader()
        {
            // A reader that is already closed is not set to null, but the next Prepare call
            // overwrites it anyway.
            if (_DataReader != null && !_DataReader.IsClosed)
            {
                _DataReader.Close();
                _DataReader = null;
            }
            if (_Command != null)
            {
                _Command.Dispose();
                _Command = null;
            }
        }

        /// <summary>
        /// Closes the reader, then the command, then the connection.
        /// </summary>
        public void Dispose()
        {
            CloseReader();

            if (_Connection != null && _Connection.State != System.Data.ConnectionState.Closed)
            {
                _Connection.Close();
                _Connection = null;
            }
        }
    }
}

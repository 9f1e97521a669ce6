/*
 * Reads rows from a SQLite database over one connection, opened in the constructor and kept until
 * Dispose. A caller picks rows with PrepareTableReader or PrepareQueryReader, then loops Read and
 * GetValue. Each prepare call first closes the previous reader and command, so only one result set
 * is open at a time. GetValueByTargetColumn adapts a value to the target column's type when data
 * is copied between databases.
 */
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using System.Data.SQLite;

namespace LanriDor.DBTools.Main.Providers
{
    internal class SQLiteDBReader : IDBReader, IDisposable
    {
        private readonly DBObject _DBObject;
        private SQLiteConnection _Connection;
        private SQLiteCommand _Command;
        private SQLiteDataReader _DataReader;

        public SQLiteDBReader(DBObject dbObject)
        {
            _DBObject = dbObject;

            _Connection = new SQLiteConnection(_DBObject.ConnectionString);
            _Connection.Open();
        }

        /// <summary>
        /// Selects exactly the given columns in list order, so GetValue's columnIndex is the
        /// position in columnNames.
        /// </summary>
        public void PrepareTableReader(string tableName, List<ColumnDetails> columnNames)
        {
            CloseReader();
            var colNames = string.Join(", ", columnNames.Select(x => x.Name));
            _Command = new SQLiteCommand($"SELECT {colNames} FROM {tableName};", _Connection);
            _DataReader = _Command.ExecuteReader();
        }

        public void PrepareQueryReader(string query)
        {
            CloseReader();
            _Command = new SQLiteCommand(query, _Connection);
            _DataReader = _Command.ExecuteReader();
        }

        /// <summary>
        /// Needs a Prepare call first, since the data reader is only created there.
        /// </summary>
        public bool Read()
        {
            return _DataReader.Read();
        }

        /// <summary>
        /// SQL NULL comes back as DBNull.Value and is never passed to the conversion.
        /// </summary>
        public object GetValue(int columnIndex, ColumnDetails sourceColumn, ColumnDetails targetColumn)
        {
            if (_DataReader.IsDBNull(columnIndex))
                return DBNull.Value;

            return GetValueByTargetColumn(_DataReader.GetValue(columnIndex), sourceColumn, targetColumn);
        }

        public object GetValue(int columnIndex)
        {
            if (_DataReader.IsDBNull(columnIndex))
                return DBNull.Value;

            return _DataReader.GetValue(columnIndex);
        }

        public void CloseReader()
        {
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

        public void Dispose()
        {
            CloseReader();

            if (_Connection != null && _Connection.State != System.Data.ConnectionState.Closed)
            {
                _Connection.Close();
                _Connection = null;
            }
        }

        /// <summary>
        /// When the target column is bool, an integer flag becomes a bool: 1 gives true, and any
        /// other value, such as 0 or 2, gives false. Numeric text bound for a long or int column is
        /// parsed, so "42" gives 42. Text that fails to parse, and every other case, is returned
        /// unchanged.
        /// </summary>
        public static object GetValueByTargetColumn(object value, ColumnDetails sourceColumn, ColumnDetails targetColumn)
        {
            if (value != null && targetColumn.DBType == typeof(bool) && sourceColumn.DBType == typeof(long))
                return (long)value == 1;
            if (value != null && targetColumn.DBType == typeof(bool) && sourceColumn.DBType == typeof(int))
                return (int)value == 1;
            if (value != null && targetColumn.DBType == typeof(bool) && (sourceColumn.DBType == typeof(sbyte) || value.GetType() == typeof(sbyte)))
                return (sbyte)value == 1;
            // In a bool-to-bool copy, a value that arrives as something other than bool is read as
            // a long.
            if (value != null && value.GetType() != typeof(bool) && targetColumn.DBType == typeof(bool) && sourceColumn.DBType == typeof(bool))
                return (long)value == 1;
            if (value != null && value.GetType() == typeof(string) && targetColumn.DBType == typeof(long))
            {
                if (long.TryParse((string)value, out var numericValue))
                    return numericValue;
            }
            else if (value != null && value.GetType() == typeof(string) && targetColumn.DBType == typeof(int))
            {
                if (int.TryParse((string)value, out var numericValue))
                    return numericValue;
            }
            return value;
        }

    }
}

/*
 * Streams rows from MySQL over one connection that is opened in the constructor and held until
 * Dispose. Each prepare call closes any earlier command and reader before it runs a new one, so
 * only one result set is open at a time. Read and GetValue then walk that result set. The
 * three-argument GetValue hands non-null values to SQLiteDBReader.GetValueByTargetColumn.
 */
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using MySql.Data.MySqlClient;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriDor.DBTools.Main.Providers
{
    internal class MySQLDBReader : IDBReader
    {
        private readonly DBObject _DBObject;
        private MySqlConnection _Connection;
        private MySqlCommand _Command;
        private MySqlDataReader _DataReader;

        public MySQLDBReader(DBObject dbObject)
        {
            _DBObject = dbObject;
            _Connection = new MySqlConnection(_DBObject.ConnectionString);
            _Connection.Open();
        }

        public void PrepareTableReader(string tableName, List<ColumnDetails> columnNames)
        {
            CloseReader();
            // Column names pass through NormalizeColumnName, so columns id, key and name on table
            // t give "SELECT id, `key`, name FROM `t`;".
            string columnsToSelect = string.Join(", ", columnNames.Select(x => NormalizeColumnName(x.Name)));
            string sql = $"SELECT {columnsToSelect} FROM `{tableName}`;";
            _Command = new MySqlCommand(sql, _Connection);
            _DataReader = _Command.ExecuteReader();
        }

        public void PrepareQueryReader(string query)
        {
            CloseReader();
            _Command = new MySqlCommand(query, _Connection);
            _DataReader = _Command.ExecuteReader();
        }

        public bool Read()
        {
            // Requires a prior prepare call, since _DataReader is only set there.
            return _DataReader.Read();
        }

        public object GetValue(int columnIndex)
        {
            if (_DataReader.IsDBNull(columnIndex))
                return DBNull.Value;
            return _DataReader.GetValue(columnIndex);
        }

        public object GetValue(int columnIndex, ColumnDetails sourceColumn, ColumnDetails targetColumn)
        {
            // Null cells return DBNull.Value without going through target-column conversion.
            if (_DataReader.IsDBNull(columnIndex))
                return DBNull.Value;
            var value = _DataReader.GetValue(columnIndex);
            return SQLiteDBReader.GetValueByTargetColumn(value, sourceColumn, targetColumn);
        }

        public void CloseReader()
        {
            // The fields are nulled after closing, so repeated calls do nothing.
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
            // Closes the reader first and then the connection; a second Dispose finds the
            // connection null and skips it.
            if (_Connection != null && _Connection.State != System.Data.ConnectionState.Closed)
            {
                _Connection.Close();
                _Connection = null;
            }
        }

        /// <summary>
        /// Only key gets backticks, in any casing; other reserved words pass through unchanged.
        /// </summary>
        private string NormalizeColumnName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            // Wrap in backticks if it's a reserved keyword
            if (name.Equals("key", StringComparison.OrdinalIgnoreCase))
                return "`" + name + "`";
            return name;
        }
    }
}

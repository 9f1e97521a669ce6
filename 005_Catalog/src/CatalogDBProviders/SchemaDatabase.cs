using System.Data.Common;
using System.Globalization;
using Catalog.Model;
using IxvaTo.Common;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;

namespace Catalog.CatalogDBProviders
{
    /// <summary>
    /// Connections to the messages and statistics databases, which the database tool creates
    /// beside the catalog with the catalog's database type, and the helpers their managers share.
    /// </summary>
    internal static class SchemaDatabase
    {
        public static DbConnection Open(DBSchema schema)
        {
            DbConnection connection;
            // The schema's database follows the catalog's type. Any type other than PostgreSQL or
            // MySQL uses SQLite under SharedDataPath, and a missing setting for the other two
            // becomes an empty string.
            switch (CatalogDB.GetCatalogDBType())
            {
                case DatabaseType.PostgreSql:
                    connection = new Npgsql.NpgsqlConnection(DBObject.BuildDBObject(DBType.PostgreSQL, schema, SGConfigurationManager.AppSettings["CatalogPostgreSqlConnString"] ?? "").ConnectionString);
                    break;
                case DatabaseType.MySql:
                    connection = new MySql.Data.MySqlClient.MySqlConnection(DBObject.BuildDBObject(DBType.MySQL, schema, SGConfigurationManager.AppSettings["CatalogMySqlConnString"] ?? "").ConnectionString);
                    break;
                default:
                    connection = new System.Data.SQLite.SQLiteConnection(DBObject.BuildDBObject(DBType.SQLite, schema, "sqlite://" + SGConfigurationManager.AppSettings["SharedDataPath"]).ConnectionString);
                    break;
            }
            // Returned open, so the caller owns the connection and must dispose it.
            connection.Open();
            return connection;
        }

        public static void AddParameters(DbCommand command, params (string Name, object Value)[] parameters)
        {
            foreach (var (name, value) in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = name;
                // A null value is sent as DBNull.Value, which ADO.NET providers send as SQL NULL.
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
        }

        public static int Execute(DBSchema schema, string sql, params (string Name, object Value)[] parameters)
        {
            using var connection = Open(schema);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            AddParameters(command, parameters);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds an inline SQL literal by doubling quotes, e.g. O'Neil gives 'O''Neil'. Null gives
        /// the keyword NULL.
        /// </summary>
        public static string Text(string value) => value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";

        /// <summary>
        /// Invariant culture fixes the minus sign and digits, e.g. -42 gives -42. Null gives the
        /// keyword NULL.
        /// </summary>
        public static string Number(long? value) => value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "NULL";
    }
}

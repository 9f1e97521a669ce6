/*
 * Builds the connection strings and database name that the PostgreSQL provider, reader and writer
 * use for one schema. A URI-style string and a plain Npgsql key/value string both end up as URI
 * parts and are rebuilt the same way. ConnectionString always ends up with a Database entry, and
 * ConnectionStringNoDBParam leaves it out so that server-level commands can run before the
 * database exists.
 */
using Npgsql;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using System.Text.RegularExpressions;
using System.Web;

namespace LanriDor.DBTools.Main.Providers
{
    public class PostgreSQLDBObject : DBObject
    {
        static Dictionary<DBSchema, string> SchemaToDBName = new()
        {
            [DBSchema.Catalog] = "catalog",
            [DBSchema.Messages] = "catalog_messages",
            [DBSchema.SGStatistics] = "catalog_sgstatistics"
        };

        public PostgreSQLDBObject(DBType dbType, DBSchema dbSchema, string connString)
        {
            OriginalConnString_ = connString;
            DBType_ = dbType;
            DBSchema_ = dbSchema;
            // Throws KeyNotFoundException for a schema that is not in the map. This default name
            // is replaced below when the string names its own Database.
            DBName_ = SchemaToDBName[dbSchema];

            UriDBObject dbUri = new UriDBObject(connString);
            // An empty scheme means the input was not a URI, so Npgsql parses it. The credentials
            // are URL-encoded here and decoded again by ParseQueryString, whose key lookups ignore
            // case.
            if (string.IsNullOrEmpty(dbUri.Scheme))
            {
                var npgsqlConnectionStringBuilder = new NpgsqlConnectionStringBuilder(connString);
                dbUri.Scheme = dbType.ToString().ToLower();
                dbUri.Host = npgsqlConnectionStringBuilder.Host;
                dbUri.Port = npgsqlConnectionStringBuilder.Port;
                dbUri.Query = "?Username=" + HttpUtility.UrlEncode(npgsqlConnectionStringBuilder.Username) + "&Password=" + HttpUtility.UrlEncode(npgsqlConnectionStringBuilder.Password);
            }

            var query = HttpUtility.ParseQueryString(dbUri.Query);

            string cs = "";
            if (dbUri != null)
            {
                cs += $"server={dbUri.Host}" + "; ";
            }
            // A port of -1 is left out of the string.
            if (dbUri != null && dbUri.Port != -1)
            {
                cs += $"port={dbUri.Port}" + "; ";
            }

            if (query != null && query["username"] != null)
            {
                cs += $"user id={query["username"]}" + "; ";
            }
            if (query != null && query["password"] != null)
            {
                cs += $"password={query["password"]}" + "; ";
            }
            if (query != null && query["extraparams"] != null)
            {
                cs += $"{query["extraparams"]}";
            }

            // Example: extraparams "Database=x;SSL Mode=Require" matches "; Database=x", so
            // DBName_ becomes x and the no-database string ends "password=p;SSL Mode=Require".
            Match dbNameMatch = Regex.Match(cs, @"(;\s*)?Database=[^;]+", RegexOptions.IgnoreCase);
            if (!dbNameMatch.Success)
            {
                ConnectionString = "Database=" + DBName_ + "; " + cs.TrimStart(';', ' ');
                ConnectionStringNoDBParam = cs;
            }
            else
            {
                ConnectionString = cs;
                ConnectionStringNoDBParam = cs.Replace(dbNameMatch.Value, "");
                DBName_ = dbNameMatch.Value.Substring(dbNameMatch.Value.IndexOf('=') + 1).Trim();
            }
        }
        
    }
}

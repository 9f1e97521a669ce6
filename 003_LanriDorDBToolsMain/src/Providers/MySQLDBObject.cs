/*
 * Turns a URI-style connection string into a MySQL key=value connection string, and keeps two
 * forms of it: one that names a database and one without it. The URI host becomes server and its
 * port becomes port. The username, password and extraparams query values become uid, pwd and
 * trailing raw text. The database name comes from the schema through a fixed map, and it is added
 * only when extraparams carries no Database setting of its own.
 */
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Text.RegularExpressions;

namespace LanriDor.DBTools.Main.Providers
{
    public class MySQLDBObject : DBObject
    {

        // Dictionary to map DBSchema Enum value to the corresponding database name.
        private static Dictionary<DBSchema, string> SchemaToDBName = new Dictionary<DBSchema, string>()
        {
            { DBSchema.Catalog, "catalog" },
            { DBSchema.Messages, "catalog_messages" },
            { DBSchema.SGStatistics, "catalog_sgstatistics" }
        };

        public MySQLDBObject(DBType dbType, DBSchema dbSchema, string connString)
        {
            OriginalConnString_ = connString;
            DBType_ = dbType;
            DBSchema_ = dbSchema;
            // Throws KeyNotFoundException for a schema missing from SchemaToDBName.
            DBName_ = SchemaToDBName[dbSchema];

            var uri = new UriDBObject(connString);
            NameValueCollection queryParams = HttpUtility.ParseQueryString(uri.Query);

            string connStringk = "";
            if (uri != null)
                connStringk += "server=" + uri.Host + "; ";

            if (uri != null && uri.Port != -1)
                connStringk += $"port={uri.Port}; ";

            if (queryParams != null && queryParams["username"] != null)
                connStringk += "uid=" + queryParams["username"] + "; ";

            if (queryParams != null && queryParams["password"] != null)
                connStringk += "pwd=" + queryParams["password"] + "; ";

            if (queryParams != null && queryParams["extraparams"] != null)
                connStringk += queryParams["extraparams"];

            // Check for the existence of the "Database" parameter in a case-insensitive manner
            var dbMatch = Regex.Match(connStringk, @"(;\s*)?Database=[^;]+", RegexOptions.IgnoreCase);

            // For host db1, port 3306, username u and no Database in extraparams, the Catalog
            // schema gives "Database=catalog; server=db1; port=3306; uid=u; ".
            if (!dbMatch.Success)
            {
                ConnectionString = "Database=" + DBName_ + "; " + connStringk.TrimStart(';', ' ');
                ConnectionStringNoDBParam = connStringk;
                return;
            }

            ConnectionString = connStringk;
            // The match includes the semicolon before Database, so "pwd=p; Database=x" becomes
            // "pwd=p".
            ConnectionStringNoDBParam = connStringk.Replace(dbMatch.Value, "");
        }
    }
}

/*
 * Holds the connection details of one database and builds the subclass that matches a database
 * type, schema and connection string. Each subclass fills these properties in its constructor.
 */
using LanriDor.DBTools.Main.Providers;
using LanriDor.DBTools.Main.Enums;

namespace LanriDor.DBTools.Main.Objects
{
    public abstract class DBObject
    {
        public string OriginalConnString_ { get; protected set; }
        public DBType DBType_ { get; protected set; }
        public DBSchema DBSchema_ { get; protected set; }
        public string DBName_ { get; protected set; }
        public string ConnectionString { get; protected set; }
        public string ConnectionStringNoDBParam { get; protected set; }
        protected string _ConnectionStringForSGSConfig;
        /// <summary>
        /// A subclass may set the backing field to a different value; otherwise this falls back to
        /// ConnectionString.
        /// </summary>
        public virtual string ConnectionStringForSGSConfig => _ConnectionStringForSGSConfig ?? ConnectionString;

        public static DBObject BuildDBObject(DBType dbType, DBSchema dbSchema, string connString)
        {
            switch (dbType)
            {
                case DBType.SQLite: return new SQLiteDBObject(dbType, dbSchema, connString);
                case DBType.PostgreSQL: return new PostgreSQLDBObject(dbType, dbSchema, connString);
                case DBType.MySQL: return new MySQLDBObject(dbType, dbSchema, connString);
            }
            // A database type without a case here yields null.
            return null;
        }
    }
}

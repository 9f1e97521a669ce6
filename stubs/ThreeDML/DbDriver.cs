// Stand-in of the 3DML engine (not rebuilt here): the description of a 3DML database (SQLite
// file, Oracle or SQL Server connection). It only holds what it is given.
namespace ThreeDML.Db
{
    public enum DbKind
    {
        SQLite,
        Oracle,
        MsSql,
    }

    public class DbDriver
    {
        private DbDriver(DbKind kind, string connection, bool readOnly)
        {
            Kind = kind;
            ConnectionString = connection;
            ReadOnly = readOnly;
        }

        public DbKind Kind { get; private set; }

        /// <summary>An ADO.NET connection string (for SQLite, built from the file path).</summary>
        public string ConnectionString { get; private set; }

        public bool ReadOnly { get; private set; }

        public bool NoLock { get; private set; }

        public int Timeout { get; private set; }

        public static DbDriver SQLite(string path, bool readOnly, bool noLock, int timeout)
        {
            return new DbDriver(DbKind.SQLite, "Data Source=" + path + ";Read Only=" + readOnly + ";Pooling=True;", readOnly) { NoLock = noLock, Timeout = timeout };
        }

        public static DbDriver Oracle(string connectionString, bool readOnly)
        {
            return new DbDriver(DbKind.Oracle, connectionString, readOnly);
        }

        public static DbDriver MsSql(string connectionString, bool readOnly)
        {
            return new DbDriver(DbKind.MsSql, connectionString, readOnly);
        }
    }
}

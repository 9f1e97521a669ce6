using System;
using Catalog.Repository;

namespace Catalog
{
    /// <summary>
    /// Database engines the catalog can be stored in.
    /// </summary>
    public enum DatabaseType
    {
        Oracle,
        Mssql,
        Mssqlce,
        Sqlite,
        MySql,
        PostgreSql
    }
    /// <summary>
    /// Delegate for a Func(TResult).
    /// </summary>
    /// <typeparam name="TResult">The type of the value returned by the function.</typeparam>
    public delegate TResult Func<out TResult>();

    /// <summary>
    /// Delegate for a Func(T, TResult)
    /// </summary>
    /// <typeparam name="TArg">The type of the argument passed to the function.</typeparam>
    /// <typeparam name="TResult">The type of the value returned by the function.</typeparam>
    public delegate TResult Func<in TArg, out TResult>(TArg arg);

    /// <summary>
    /// Links a database engine type to its session provider.
    /// </summary>
    interface ICatalogContext
    {
        DatabaseType DatabaseType { get;}
        string Description { get; }
        SessionProvider DatabaseContext { get; }
    }

    /// <summary>
    /// One catalog database: its engine and the session provider that CatalogContextFactory builds
    /// for it.
    /// </summary>
    public class CatalogContext : ICatalogContext
    {
        public CatalogContext(DatabaseType databaseType, string description, SessionProvider databaseContext)
        {
            DatabaseType = databaseType;
            Description = description;
            DatabaseContext = databaseContext;
        }

        public DatabaseType DatabaseType { get; private set; }

        public string Description { get; private set; }

        public SessionProvider DatabaseContext { get; private set; }
    }
}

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
}

/*
 * Per-engine abstraction over the catalog database. It supplies SQL fragments that differ by
 * engine, engine-specific query texts, version, catalog and write-permission checks, and a general
 * query runner in sync and async forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Catalog.Repository;
using static System.Globalization.CultureInfo;
using static System.Convert;
using System.Data.Common;

namespace Catalog.CatalogDBProviders
{
    public interface ICatalogDBProvider
    {
        string AutoIncrementValue { get; }
        string IfNullFunctionName { get; }
        string TrueValue { get; }
        string FalseValue { get; }

        DatabaseType GetDatabaseType();

        CatalogContext ConnectToDB();

        string Queries_DisableWalMode();
        string Queries_AwaitingSpatialItems();
        string Queries_ScanningOutputMessages();
        string Queries_GetSourceProjectionForLayers();
        string GetCurrentDBVersion();
        bool IsCatalogDB();
        bool CheckDBWritePermission();
        /// <summary>
        /// The optional reader callback receives the DbDataReader along with the optional writer.
        /// Parameters come as three-item tuples whose first item is a string, and commandTimeout
        /// defaults to -1.
        /// </summary>
        object RunQuery(string query, string connString, int commandTimeout = -1,
            Func<DbDataReader, StreamWriter, object> dataReaderFunction = null,
            List<Tuple<string, object, object>> dbDataParameters = null, StreamWriter writer = null);

        /// <summary>
        /// Async counterpart of RunQuery, taking the same parameters.
        /// </summary>
        Task<object> RunQueryAsync(string query, string connString, int commandTimeout = -1,
            Func<DbDataReader, StreamWriter, object> dataReaderFunction = null,
            List<Tuple<string, object, object>> dbDataParameters = null, StreamWriter writer = null);
    }
}

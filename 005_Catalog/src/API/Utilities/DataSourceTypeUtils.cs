/*
 * Tells whether a catalog data source type needs a password by looking it up in a fixed list of
 * three types. The string overload first parses the name case-insensitively and answers false when
 * parsing fails.
 */
using System;

namespace Catalog.API.Utilities
{
    public static class DataSourceTypeUtils
    {
        public static readonly CatalogDataSourceType[] DataSourceTypesWithPassword = new[]
        {
            CatalogDataSourceType.OracleSpatialDatabase,
            CatalogDataSourceType.PostgreSqlSpatialDatabase,
            CatalogDataSourceType.SqlServer
        };

        public static bool RequiresPassword(CatalogDataSourceType? type)
        {
            // A null type is false.
            return type.HasValue && Array.Exists(DataSourceTypesWithPassword, t => t == type);
        }
        
        public static bool RequiresPassword(string typeAsString)
        {
            return Enum.TryParse(typeof(CatalogDataSourceType), typeAsString, true, out var type) 
                    && RequiresPassword((CatalogDataSourceType)type);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Catalog.ColumnsSchema;

/// <summary>
/// Client grid column names accepted for data source queries: the id and the columns of the data sources schema.
/// </summary>
public static class DataSourceColumns
{
    public static class FromClient
    {
        public const string Id = "Id";

        public static readonly HashSet<string> ValidColumns = new HashSet<string>(new DataSourceColumnsSchema().ColumnTypes.Keys.Append(Id));
    }
}

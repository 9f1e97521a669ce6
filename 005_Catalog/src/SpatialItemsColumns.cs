using System.Collections.Generic;
using System.Linq;
using Catalog.ColumnsSchema;

/// <summary>
/// Client grid column names accepted for layer queries: the id and the columns of the layers schema.
/// </summary>
public static class SpatialItemsColumns
{
    public static class FromClient
    {
        public const string Id = "Id";

        public static readonly HashSet<string> ValidColumns = new HashSet<string>(new SpatialItemsColumnsSchema().ColumnTypes.Keys.Append(Id));
    }
}

using System.Collections.Generic;
using System.Linq;
using Catalog.ColumnsSchema;

/// <summary>
/// Client grid column names accepted for site queries: the id and the columns of the sites schema.
/// </summary>
public static class SiteColumns
{
    public static class FromClient
    {
        public const string Id = "Id";

        public static readonly HashSet<string> ValidColumns = new HashSet<string>(new SitesColumnsSchema().ColumnTypes.Keys.Append(Id));
    }
}

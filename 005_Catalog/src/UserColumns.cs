using System.Collections.Generic;
using System.Linq;
using Catalog.ColumnsSchema;

/// <summary>
/// Client grid column names accepted for user queries: the id and the columns of the users schema.
/// </summary>
public static class UserColumns
{
    public static class FromClient
    {
        public const string Id = "Id";

        public static readonly HashSet<string> ValidColumns = new HashSet<string>(new UserColumnsSchema().ColumnTypes.Keys.Append(Id));
    }
}

/*
 * Column identifiers for permission levels; Name is the only one.
 */
namespace Catalog.ColumnsSchema
{
    public enum PermissionLevelsColumns
    {
        Name
    }
}

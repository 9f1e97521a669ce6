/*
 * Item states numbered from 1, so the default value 0 matches none of them.
 */
namespace Catalog.Model
{
    public enum ItemStatus
    {
        Exists = 1,
        Update = 2,
        Deleted = 3,
        New = 4
    }
}

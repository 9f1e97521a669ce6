/*
 * Names the catalog's tables, such as Sites, SpatialItems and LayerAlias.
 */
namespace Catalog.ColumnsSchema
{
    public enum Tables
    {
        Sites,
        Users,
        Groups,
        PermissionLevels,
        SpatialItems,
        DataSources,
        LayerAlias
    }
}

/*
 * Zero-based spatial item categories for autocomplete, not flag values.
 */
namespace Catalog.Model
{
    public enum SpatialItemTypeForAutoComplete
    {
        Elevation, Imagery, PointCloud, Feature, Mesh, Raster, TerraBuilderProject, TerraExplorerProject,
        KML, Mesh3DGS
    }
}

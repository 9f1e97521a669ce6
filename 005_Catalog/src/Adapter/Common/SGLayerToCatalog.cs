/*
 * Maps a data adapter layer's geometry kind to the catalog's spatial item type so scanners can
 * classify each layer. The SQL Server scanner leaves out any layer that maps to Unsupported.
 */
using LanriDor.SFSDataAdapters;
using Catalog.Model;

namespace Catalog.Adapter.Common
{
    using LayerType = global::LanriDor.SFSDataAdapters.LayerType;

    public class SGLayerToCatalog
    {
        /// <summary>
        /// The parameter is the adapter library's LayerType, through the alias above, not the
        /// Catalog.Adapter enum of the same name. Single and multi variants collapse to one type;
        /// for example, Multipolygon gives FeaturePolygon.
        /// </summary>
        public static SpatialItemType GetGeometryType(LayerType layerType)
        {
            switch (layerType)
            {
                case LayerType.Point:
                case LayerType.Multipoint:
                    return SpatialItemType.FeaturePoint;

                case LayerType.Polygon:
                case LayerType.Multipolygon:
                    return SpatialItemType.FeaturePolygon;

                case LayerType.Line:
                case LayerType.Multiline:
                    return SpatialItemType.FeatureLine;

                case LayerType.Collection:
                    return SpatialItemType.FeatureComplex;

                case LayerType.Mesh:
                    return SpatialItemType.Mesh3DML;

                case LayerType.Imagery:
                    return SpatialItemType.Imagery;

                // Elevation layers are catalogued as Imagery, the same as imagery layers.
                case LayerType.Elevation:
                    return SpatialItemType.Imagery;

                // Unknown and any unlisted value land here.
                default:
                    return SpatialItemType.Unsupported;
            }
        }
    }
}

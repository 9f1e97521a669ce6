/*
 * Turns a composite layer name of the form mesh_<feature index>_<parent layer name> into a feature
 * Layer derived from a registered mesh layer. ResolveMeshFeatureLayer caches the results in the
 * default MemoryCache. ResolveMeshLayerCore parses the name, checks the parent, and finds the
 * feature table name either through the data adapter or from the catalog item. BuildFeatureLayer
 * then opens that table through the parent's data source and copies identity and permission fields
 * from the parent.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;

namespace LanriDor.Web.Internal.StreamerProvider
{
    internal class MeshLayerResolver
    {
        public Layer ResolveMeshFeatureLayer(string layerName)
        {
            const string MESH_FEATURE_LAYER_CACHE_PREFIX = "mesh_fl_";
            // For example, "mesh_2_City_Roads" is cached under "mesh_fl_mesh_2_City_Roads".
            var key = MESH_FEATURE_LAYER_CACHE_PREFIX + layerName;

            if (!MemoryCache.Default.Contains(key))
            {
                var meshFeatureLayer = ResolveMeshLayerCore(layerName);
                // A null result is not cached, so an unresolvable name is parsed again on every
                // call.
                if (meshFeatureLayer != null)
                {
                    // Sliding expiration keeps a resolved layer for ten minutes after its last
                    // use.
                    MemoryCache.Default.Add(key, meshFeatureLayer, new CacheItemPolicy() { SlidingExpiration = TimeSpan.FromMinutes(10) });
                }
            }
            return MemoryCache.Default[key] as Layer;
        }

        private Layer ResolveMeshLayerCore(string layerName)
        {
            // "mesh_2_City_Roads" splits into mesh, 2, City and Roads. The parent name is rejoined
            // from the third token on as "City_Roads", and the index is 2. The first token is not
            // checked.
            var tokens = layerName.Split('_');
            if (tokens.Length < 3) // [0] - mesh, [1] - feature index, [2..] - parent layer name
                return null;
            var parentLayerName = string.Join("_", tokens, 2, tokens.Length - 2);
            if (!int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int featureIndex))
                return null;

            var parentLayer = SFSSettings.Instance.Layers[parentLayerName];
            // Only mesh parents are accepted.
            if (parentLayer?.Type != LayerType.Mesh)
                parentLayer = null;
            if (parentLayer == null)
                return null;

            string tableName = null;
            // Mesh3DML parents map the index to a table through the adapter, and the two mesh
            // variants below use the catalog's MeshFeatures. Any other parent type leaves
            // tableName null and yields null.
            if (parentLayer.CatalogItem.Type == Catalog.Model.SpatialItemType.Mesh3DML)
            {
                using (var dataAdapter = parentLayer.DataSource.GetAdapterInstance<ILayerProvider>())
                {
                    dataAdapter.OpenConnection(parentLayer.ID, parentLayer.Name);

                    tableName = dataAdapter.FeatureLayerIndexToTabeName(featureIndex);
                }
            }
            else if (parentLayer.CatalogItem.Type == Catalog.Model.SpatialItemType.Mesh_22G || parentLayer.CatalogItem.Type == Catalog.Model.SpatialItemType.Mesh_23G)
            {
                var tableNamesByIndex = parentLayer.CatalogItem.MeshFeatures;
                // An unknown index gives an empty table name rather than null, so a layer is still
                // built.
                tableName = tableNamesByIndex.ContainsKey(featureIndex) ? tableNamesByIndex[featureIndex].TableName : "";
            }

            if (tableName == null)
                return null;

            // The name is set after building, so the result carries the composite name the caller
            // asked for.
            var featureLayer = BuildFeatureLayer(parentLayer, tableName);
            featureLayer.IsAnonymousLayer = parentLayer.IsAnonymousLayer;
            featureLayer.CatalogItem = parentLayer.CatalogItem;
            featureLayer.ParentLayer = parentLayer;
            featureLayer.Name = layerName;

            return featureLayer;
        }

        /// <summary>
        /// Opens the table through an adapter of the parent's data source and fills the new layer
        /// from what the adapter reports.
        /// </summary>
        private Layer BuildFeatureLayer(Layer meshLayer, string tableName)
        {
            Layer ret = new Layer() { Enabled = true };
            using (SFSDataAdapter DA = meshLayer.DataSource.GetAdapterInstance<SFSDataAdapter>())
            {
                // 3DML folder adapters take the parent ID with the table appended, as in "<parent
                // id>;tableName=Roads"; other adapters take the table name alone.
                if (DA is SFSDataAdapter3DMLFolder)
                    ret.ID = meshLayer.ID + ";tableName=" + tableName;
                else
                    ret.ID = tableName;

                DA.OpenConnection(ret.ID, ret.Name);
                ret.Attributes.AddRange(DA.GetAttributes());
                ret.Type = DA.GetLayerType();
                ret.BoundingBoxOriginal = DA.GetBoundingBox();
                ret.LatLonBoundingBox = DA.GetLatLonBoundingBox();
                // If the adapter gives no lat/lon box, the original box is reprojected with the
                // parent's WKT. When that WKT is "-1", the whole globe is used instead.
                if (ret.LatLonBoundingBox == null)
                {
                    if (meshLayer.SourceWKT != "-1")
                    {
                        ret.LatLonBoundingBox = ReprojectToLatLon(ret.BoundingBoxOriginal, meshLayer.SourceWKT);
                    }
                    else
                    {
                        ret.LatLonBoundingBox = new LayerBlock(-180, 90, 180, -90, true);
                    }
                }
                ret.SourceDescription = DA.GetSourceDescription();
                ret.SupportedSRS = DA.GetSupportedSRSList();
                ret.CacheIsEncrypted = false;
                ret.CacheVersion = -1;
                ret.Properties = DA.GetLayerProperties();
                // The attached data source reuses the parent's adapter class and connection
                // parameters.
                ret.SetCustomDataSource(new DataSource() 
                { 
                    DataAdapterClassName = meshLayer.DataSource.DataAdapterClassName,
                    ConnectionParameters = meshLayer.DataSource.ConnectionParameters,
                });

                ret.InternalID = meshLayer.InternalID;
                ret.CatalogId = meshLayer.CatalogId;
                ret.PublishLevelRead = meshLayer.PublishLevelRead;
                ret.PublishLevelWrite = meshLayer.PublishLevelWrite;
                ret.Username = meshLayer.Username;
                ret.SourceWKT = meshLayer.SourceWKT;
            }

            return ret;
        }

        /// <summary>
        /// Returns a box already marked lat/lon unchanged; otherwise it reprojects the corner
        /// region into WGS84 and discards the two ref outputs.
        /// </summary>
        private LayerBlock ReprojectToLatLon(LayerBlock source, string wktSource)
        {
            if (source.IsLatLon)
                return source;

            var sr1 = new SpatialReference(wktSource, false);
            long OutDegSR = 0, OutDegSF = 0;
            var blockAOI = sr1.ReprojectTo(SpatialReference.WGS84, new Region(source.x1, source.y1, source.x2, source.y2), ref OutDegSR, ref OutDegSF);

            var blockRet = new LayerBlock(
                blockAOI.TopLeftX,
                blockAOI.TopLeftY,
                blockAOI.BottomRightX,
                blockAOI.BottomRightY,
                true);
            return blockRet;
        }
    }
}

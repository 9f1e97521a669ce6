/*
 * Loads catalog spatial items into Layer objects for the ObjectsManagerBase cache. It reacts to
 * the base class's add, update and delete notifications by rebuilding, reloading or clearing each
 * layer's cache. Conversion goes through LoadCatalogItemToLayer, which copies catalog fields,
 * bounding boxes, projections and adapter data into a new Layer and builds its DataSource by
 * reflection. On update, a layer's cache tree is read back from a Name.cachetree file in the
 * serialization directory before ValidateCache runs. SaveCacheTrees writes those files from the
 * cached layers. Paths built from layer names are checked with IsInsideDirectory before any file
 * is opened.
 */
using System.Globalization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Caching;
using Catalog;
using Catalog.Model;
using LanriDor.Settings;
using static IxvaTo.Common.Localization.Localization;

namespace LanriDor.ObjectsManager;

public class LayersManager : ObjectsManagerBase<string, Layer>
{
    protected override Layer LoadObject(string layerId)
    {
        if (string.IsNullOrEmpty(layerId))
            return null;

        // The TryParse result is not checked, so an unparsable id leaves id at 0 and GetLayer(0)
        // is still called.
        long.TryParse(layerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id);
        var catalogLayer = CatalogAPI.Instance.GetLayer(id);
        // Deleted catalog items are treated the same as missing ones.
        if (catalogLayer == null || catalogLayer.IsDeleted)
            return null;

        return LoadCatalogItemToLayer(catalogLayer);
    }

    protected override Dictionary<string, Layer> LoadObjects(List<string> layerIds)
    {
        Dictionary<string, Layer> result = new();
        List<long> catalogIds = new();
        foreach (var layerId in layerIds)
        {
            // Unparsable ids are skipped here. If none parse, no catalog call is made and an empty
            // dictionary is returned.
            if (long.TryParse(layerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                catalogIds.Add(id);
        }

        if (catalogIds.Count == 0)
            return result;

        // Keys are the catalog Id as a string, so they match requested ids only in plain
        // long.ToString form. ToDictionary throws if the catalog returns the same id twice.
        var spatialItems = CatalogAPI.Instance.GetLayers(catalogIds).Where(x => x != null && !x.IsDeleted).ToDictionary(y => y.Id.ToString(), z => z);
        foreach (var spatialItem in spatialItems)
        {
            var layer = LoadCatalogItemToLayer(spatialItem.Value);
            // LoadCatalogItemToLayer returns null when conversion throws, so such items are left
            // out rather than stored as null.
            if (layer != null)
                result.Add(spatialItem.Key, layer);
        }

        return result;
    }

    protected override void OnObjectsAdded(List<Layer> addedLayers)
    {
        foreach (var layer in addedLayers)
        {
            // Layers without a catalog item are skipped. Any failure in ValidateCache is logged,
            // and the loop moves on to the next layer.
            if (layer == null || layer.CatalogItem == null)
                continue;

            try
            {
                // Rebuild Cache
                layer.ValidateCache();
            }
            catch (Exception e)
            {
                Logger.Error($"Failed on OnObjectDeleted, layer ID: {layer.CatalogItem.Id}", e);
            }
        }
    }

    protected override void OnObjectsUpdated(List<ObjectUpdate<Layer>> layerUpdates)
    {
        foreach (var upd in layerUpdates)
        {
            // Both the old and the new version must exist and carry a catalog item; otherwise the
            // whole update is skipped.
            if (upd == null || upd.OldObject == null || upd.OldObject.CatalogItem == null || upd.NewObject == null || upd.NewObject.CatalogItem == null)
                continue;
            
            try
            {
                // The saved cache tree is loaded before ValidateCache below, so the rebuild can
                // start from it. A missing file only skips the load, and a read error only logs a
                // warning; the update then continues.
                BinaryFormatter formatter = new();
                try
                {
                    // The file name is the new layer's Name plus ".cachetree", the same scheme
                    // SaveCacheTrees writes. A Name containing path parts that resolve outside the
                    // serialization directory fails IsInsideDirectory, and nothing is read.
                    string cacheTreePath = Path.Combine(SFSSettings.Instance.SerializationDirectory, upd.NewObject.Name + ".cachetree");
                    if (IsInsideDirectory(SFSSettings.Instance.SerializationDirectory, cacheTreePath) && File.Exists(cacheTreePath))
                    {
                        using FileStream openFile = new(cacheTreePath, FileMode.Open);
                        upd.NewObject.CacheTree = (CacheTree.CacheTree)formatter.Deserialize(openFile);
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(string.Format(CultureInfo.CurrentCulture, L._("App_ErrorLoadingCacheTree"), upd.NewObject.Name), e);
                }

                // Rebuild Cache
                upd.NewObject.ValidateCache();

                // If layer caches were in a different ID, clear old cache
                if (upd.NewObject.CatalogItem.GuidId.ToString() != upd.OldObject.InternalID)
                {
                    // InternalID holds the GuidId the old layer was loaded with, so a changed
                    // GuidId means the existing cache belongs to another id. NoLayerCache is set
                    // on the old object before its cache is cleared.
                    upd.OldObject.NoLayerCache = true;
                    SFSSettings.Instance.ClearLayerCache(upd.OldObject.CatalogItem, true);
                }

                //Clean Catalog Requests
                if (upd.NewObject.Type == SFSDataAdapters.LayerType.Unknown)
                {
                    // For layers still typed Unknown after loading, MemoryCache entries whose key
                    // ends in "_" plus the catalog id are removed. For example, CatalogId 42
                    // matches keys ending "_42". A failed Remove is ignored so the remaining keys
                    // are still tried.
                    foreach (KeyValuePair<String, Object> item in MemoryCache.Default.Where(x => x.Key.EndsWith("_" + upd.NewObject.CatalogId.ToString())))
                    {
                        try
                        {
                            MemoryCache.Default.Remove(item.Key);
                        }
                        catch
                        {
                            //possible concurrency issue
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown outside the inner cache-tree load, so one bad update
                // does not stop the others in the list.
                Logger.Error($"Failed on OnObjectDeleted, layer ID: {upd.NewObject.CatalogItem.Id}", e);
            }
        }
    }

    protected override void OnObjectsDeleted(List<Layer> layers)
    {
        foreach (var layer in layers)
        {
            if (layer == null || layer.CatalogItem == null)
                continue;

            try
            {
                // Uses the same order as the update path: NoLayerCache is set first, then the
                // layer's cache is cleared. A failure is logged per layer.
                layer.NoLayerCache = true;
                SFSSettings.Instance.ClearLayerCache(layer.CatalogItem, true);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed on OnObjectDeleted, layer ID: {layer.CatalogItem.Id}", e);
            }
        }
    }

    private Layer LoadCatalogItemToLayer(SpatialItem spatialItem)
    {
        // Copies a catalog SpatialItem into a new, enabled Layer. Any exception, for example from
        // a null ItemUser or _Group, is logged and gives null instead of a partly filled layer.
        Logger.DebugFormat("Start Loading Layer: {0}", spatialItem.CatalogIDDescription);
        Layer layer = null;
        try
        {
            layer = new Layer();
            layer.CatalogItem = spatialItem;
            layer.ID = spatialItem.Name;
            layer.Title = spatialItem.Name;
            layer.Type = GetRasterType(spatialItem.Type);
            layer.CatalogId = spatialItem.Id;
            layer.FullPath = spatialItem.GetFullPath();
            layer.CatalogType = spatialItem.Type;
            layer.Username = spatialItem.ItemUser.Username;
            layer.Group = spatialItem.ItemUser._Group.Name;
            layer.PublishLevelRead = spatialItem.PublishLevelRead.GetPublishLevelType();
            layer.PublishLevelWrite = spatialItem.PublishLevelWrite.GetPublishLevelType();
            layer.CatalogModifiedAt = spatialItem.LayerModifiedAt;
            layer.CatalogCreatedAt = spatialItem.LayerCreatedAt;
            layer.ID = spatialItem.Name;
            layer.Name = spatialItem.CatalogIDDescription;
            layer.InternalID = spatialItem.GuidId.ToString();
            layer.CacheIsEncrypted = spatialItem.EncryptData;
            layer.NoLayerCache = spatialItem.NoCache;
            layer.DataSource = GetDataSource(spatialItem);

            // A layer counts as anonymous only when its read publish level is All.
            layer.IsAnonymousLayer = spatialItem.PublishLevelRead.GetPublishLevelType() == PublishLevelType.All;

            // The original bounding box comes from the source geo information. It is marked
            // lat/lon only when that projection says so, and a missing projection counts as not
            // lat/lon.
            if (spatialItem.SourceGeoInformation != null && spatialItem.SourceGeoInformation.BoundingBox != null)
                layer.BoundingBoxOriginal = new SFSDataAdapters.LayerBlock(spatialItem.SourceGeoInformation.BoundingBox.TopLeftX, spatialItem.SourceGeoInformation.BoundingBox.TopLeftY, spatialItem.SourceGeoInformation.BoundingBox.BottomRightX, spatialItem.SourceGeoInformation.BoundingBox.BottomRightY
                    , spatialItem.SourceGeoInformation.Projection?.IsLatLon ?? false);

            if (spatialItem.LatLonBoundingBox != null)
                layer.LatLonBoundingBox = new SFSDataAdapters.LayerBlock(spatialItem.LatLonBoundingBox.TopLeftX, spatialItem.LatLonBoundingBox.TopLeftY, spatialItem.LatLonBoundingBox.BottomRightX, spatialItem.LatLonBoundingBox.BottomRightY, true);

            // Without source geo bounds, the lat/lon box also serves as the original box, so both
            // properties hold the same coordinates.
            if (layer.BoundingBoxOriginal == null && spatialItem.LatLonBoundingBox != null)
                layer.BoundingBoxOriginal = new SFSDataAdapters.LayerBlock(spatialItem.LatLonBoundingBox.TopLeftX, spatialItem.LatLonBoundingBox.TopLeftY, spatialItem.LatLonBoundingBox.BottomRightX, spatialItem.LatLonBoundingBox.BottomRightY, true);

            string sourceWKT = null;
            if (spatialItem.SourceGeoInformation != null && spatialItem.SourceGeoInformation.Projection != null)
                sourceWKT = spatialItem.SourceGeoInformation.Projection.WellKnownText;
            layer.SourceWKT = sourceWKT;

            if (spatialItem.SourceGeoInformation != null && spatialItem.SourceGeoInformation.ProjectionSource != null)
                layer.ProjectionWKTSource = spatialItem.SourceGeoInformation.ProjectionSource.WellKnownText;

            if (spatialItem.SourceGeoInformation != null && spatialItem.SourceGeoInformation.ProjectionWKTFull != null)
                layer.ProjectionWKTFull = spatialItem.SourceGeoInformation.ProjectionWKTFull.WellKnownText;

            // Adapter attributes are appended to whatever the new Layer's Attributes list already
            // holds.
            if (spatialItem.DataAdapterAttributes != null)
                layer.Attributes.AddRange(spatialItem.DataAdapterAttributes);

            // The adapter's layer properties (tile data, mesh details) as the scan recorded them.
            foreach (var property in spatialItem.DataAdapterProperties ?? new SFSDataAdapters.SerializableStringDictionary<object>())
                layer.Properties[property.Key] = property.Value;

            // GetRasterType gives a known type only for Imagery and RasterComplex items. Every
            // other catalog type takes the layer type the data adapter recorded.
            if (layer.Type == SFSDataAdapters.LayerType.Unknown)
                layer.Type = spatialItem.DataAdapterLayerType;

            layer.SupportedSRS = spatialItem.SupportedSRS;
            // Duplicates are removed only when there are two or more entries; a single entry or a
            // null list is kept as is.
            if (layer.SupportedSRS != null && layer.SupportedSRS.Count > 1)
                layer.SupportedSRS = layer.SupportedSRS.Distinct().ToList();

            layer.SourceDescription = spatialItem.DataAdapterDescription;
            // A recorded cache version of -1 is replaced by 4, the default named inline.
            layer.CacheVersion = (int)spatialItem.DataAdapterCacheVersion;
            if (layer.CacheVersion == -1)
            {
                layer.CacheVersion = 4; //default value
            }

            // When the adapter reports Z values, editing is disabled and the reason is set as a
            // localized message.
            if (spatialItem.DataAdapterHasZValue)
            {
                layer.SpecialDisableEditable = true;
                layer.NotEditableMessage = L._("LayersAdd_OracleZNotSupported");
            }

            layer.Enabled = true;
            Logger.DebugFormat("End Loading Layer: {0}", spatialItem.CatalogIDDescription);

            return layer;
        }
        catch (Exception ex)
        {
            Logger.Error($"LoadCatalogItems: exception loading catalog item {spatialItem.CatalogIDDescription}, type: {spatialItem.Type}", ex);
            return null;
        }
    }

    /// <summary>
    /// The layer's adapter: the adapter type the scanner recorded (DataAdapterType), made with the
    /// values of the layer's catalog data source in its constructor's order.
    /// </summary>
    private static DataSource GetDataSource(SpatialItem spatialItem)
    {
        var dataSource = spatialItem.dataSource;
        // The adapter type is found by name in the SFSDataAdapter assembly under the
        // LanriDor.SFSDataAdapters namespace. If the item has no data source, no recorded adapter
        // type, or no type of that name exists, the layer gets no DataSource.
        Type type = spatialItem.DataAdapterType == null ? null : typeof(SFSDataAdapters.SFSDataAdapter).Assembly.GetType("LanriDor.SFSDataAdapters." + spatialItem.DataAdapterType);
        if (dataSource == null || type == null)
            return null;

        // The value order differs by source. Oracle passes server, port, service name, user,
        // password, and PostgreSQL passes server, port, user, password, database. SQL Server
        // passes no port and gives null instead of an empty database name. Every other source type
        // passes only the path.
        string[] values = dataSource.DataSourceType switch
        {
            CatalogDataSourceType.OracleSpatialDatabase => new[] { dataSource.ConnServer, dataSource.ConnPort, dataSource.ConnServiceName, dataSource.ConnUsername, dataSource.ConnPassword },
            CatalogDataSourceType.PostgreSqlSpatialDatabase => new[] { dataSource.ConnServer, dataSource.ConnPort, dataSource.ConnUsername, dataSource.ConnPassword, dataSource.ConnDatabase },
            CatalogDataSourceType.SqlServer => new[] { dataSource.ConnServer, dataSource.ConnUsername, dataSource.ConnPassword, string.IsNullOrEmpty(dataSource.ConnDatabase) ? null : dataSource.ConnDatabase },
            _ => new[] { dataSource.ConnPath },
        };

        // Named by type and assembly name: DataAdapterReflectionHelper redirects the full names of this assembly.
        return new DataSource { Name = dataSource.Name, DataAdapterClassName = type.FullName + ", " + type.Assembly.GetName().Name, ConnectionParameters = values };
    }

    /// <summary>
    /// Imagery and RasterComplex both map to Imagery, and anything else to Unknown.
    /// LoadCatalogItemToLayer then replaces Unknown with the adapter's recorded type.
    /// </summary>
    private SFSDataAdapters.LayerType GetRasterType(SpatialItemType spatialItemType)
    {
        if (spatialItemType == SpatialItemType.Imagery)
        {
            return SFSDataAdapters.LayerType.Imagery;
        }
        else if (spatialItemType == SpatialItemType.RasterComplex)
            return SFSDataAdapters.LayerType.Imagery;
        else
            return SFSDataAdapters.LayerType.Unknown;
    }

    /// <summary>
    /// Writes every cached layer's non-null cache tree to dir/Name.cachetree, overwriting any
    /// existing file. Entries come from _Objects, where each ObjectValue is the Layer. A path
    /// outside dir is skipped without logging. A write failure is logged per layer, so the other
    /// trees are still saved.
    /// </summary>
    public void SaveCacheTrees(string dir)
    {
        BinaryFormatter formatter = new();
        foreach (var layer in _Objects)
        {
            if (layer.Value.ObjectValue.CacheTree != null)
            {
                try
                {
                    string cacheTreePath = Path.Combine(dir, layer.Value.ObjectValue.Name + ".cachetree");
                    if (IsInsideDirectory(dir, cacheTreePath))
                    {
                        using (FileStream objectStream = new(cacheTreePath, FileMode.Create))
                        {
                            formatter.Serialize(objectStream, layer.Value.ObjectValue.CacheTree);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Admin(string.Format(CultureInfo.CurrentCulture, L._("App_ErrorSavingCacheTree"), layer.Value.ObjectValue.Name), e);
                }
            }
        }
    }

    /// <summary>
    /// Compares full paths ordinally after adding a trailing separator. For example, "/data2/x"
    /// does not pass for dir "/data", and "/data/../etc/x.cachetree" resolves to "/etc/x.cachetree"
    /// and fails. An empty or null dir means the current directory.
    /// </summary>
    private static bool IsInsideDirectory(string dir, string path)
    {
        string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
            baseDir += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.Ordinal);
    }

    /// <summary>
    /// Passes the site's CatalogItem straight to the catalog, so currentSite must not be null.
    /// </summary>
    public List<long> GetLayerIdsBySiteOrPublishLevel(ServerSite currentSite, PublishLevelType publishLevel, SpatialItemType? type = null)
    {
        return CatalogAPI.Instance.GetLayerIdsBySiteOrPublishLevel(currentSite.CatalogItem, publishLevel, type);
    }
}

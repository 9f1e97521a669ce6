using Catalog.Model;
using LanriDor.SFSDataAdapters;

namespace LanriDor.Settings;

/// <summary>
/// A catalog layer as the server core serves it: the catalog item (CatalogItem) and what the
/// objects manager reads from it on load (see LayersManager.LoadCatalogItemToLayer), with its cache state.
/// </summary>
[Serializable]
public class Layer
{
    public SpatialItem CatalogItem { get; set; }

    public DataSource DataSource { get; set; }

    /// <summary>
    /// Serves the layer from another data source than its catalog item's (a mesh layer's feature table).
    /// </summary>
    public void SetCustomDataSource(DataSource dataSource)
    {
        DataSource = dataSource;
    }

    public string ID { get; set; }

    public string Name { get; set; }

    public string Title { get; set; }

    public LayerType Type { get; set; }

    public long CatalogId { get; set; }

    public SpatialItemType CatalogType { get; set; }

    public string FullPath { get; set; }

    public string Username { get; set; }

    public string Group { get; set; }

    public PublishLevelType PublishLevelRead { get; set; }

    public PublishLevelType PublishLevelWrite { get; set; }

    public bool IsAnonymousLayer { get; set; }

    public DateTime? CatalogCreatedAt { get; set; }

    public DateTime? CatalogModifiedAt { get; set; }

    /// <summary>
    /// The id the layer's caches are kept under (the catalog item's GUID).
    /// </summary>
    public string InternalID { get; set; }

    public bool CacheIsEncrypted { get; set; }

    public bool NoLayerCache { get; set; }

    public int CacheVersion { get; set; }

    public LayerBlock BoundingBoxOriginal { get; set; }

    public LayerBlock LatLonBoundingBox { get; set; }

    /// <summary>
    /// The box the cache tree divides: the layer's own (source) box.
    /// </summary>
    public LayerBlock BoundingBox => BoundingBoxOriginal;

    public string SourceWKT { get; set; }

    public string ProjectionWKTSource { get; set; }

    public string ProjectionWKTFull { get; set; }

    public List<LayerAttribute> Attributes { get; set; } = new List<LayerAttribute>();

    public SerializableStringDictionary<object> Properties { get; set; } = new SerializableStringDictionary<object>();

    public List<string> SupportedSRS { get; set; }

    public string SourceDescription { get; set; }

    public bool SpecialDisableEditable { get; set; }

    public string NotEditableMessage { get; set; }

    public bool Enabled { get; set; }

    /// <summary>
    /// The layer whose data this one shows (a layer of a project), or null.
    /// </summary>
    public Layer ParentLayer { get; set; }

    /// <summary>
    /// Whether the requesting user may write to the layer (set per request).
    /// </summary>
    public bool Editable { get; set; }

    /// <summary>
    /// The key of the layer's XML namespace in SFSSettings.Namespaces.
    /// </summary>
    public string Namespace { get; set; } = Names.SG.ToLower();

    public string CatalogIDDescription => CatalogItem?.CatalogIDDescription;

    public long MaximumRequestSize => CatalogItem?.MaximumRequestSize ?? 0;

    /// <summary>
    /// Whether the layer's source projection is geographic (lat/lon).
    /// </summary>
    public bool IsLatLon => CatalogItem?.SourceGeoInformation?.ProjectionSource?.IsLatLon ?? false;

    /// <summary>
    /// The first of the spatial reference systems the layer is served in.
    /// </summary>
    public string DefaultSRS => SupportedSRS?.FirstOrDefault();

    /// <summary>
    /// The names the layer answers to, escaped for XML: the given name (or the layer's), then its
    /// aliases that are not deleted.
    /// </summary>
    public List<string> GetXMLEscapedLayerNames(string layerName, ServerSite site)
    {
        var names = new List<string> { layerName ?? Name };
        foreach (var alias in new[] { CatalogItem?.Alias1, CatalogItem?.Alias2 })
        {
            if (alias != null && !alias.IsDeleted && !string.IsNullOrEmpty(alias.Alias) && !names.Contains(alias.Alias))
            {
                names.Add(alias.Alias);
            }
        }

        return names.Select(x => System.Security.SecurityElement.Escape(x)).ToList();
    }

    public double SuggestedBlockSize => CatalogItem?.SuggestedBlockSize ?? 0;

    /// <summary>
    /// Cache entries made before this time are stale (see IsTimeExpired).
    /// </summary>
    public DateTime CacheInvalidationTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// When blocks of the layer's cache were last invalidated by a request (UTC).
    /// </summary>
    public DateTime CachePartialInvalidationTime { get; set; } = DateTime.MinValue;

    [NonSerialized]
    private CacheTree.CacheTree _cacheTree;

    public CacheTree.CacheTree CacheTree
    {
        get => _cacheTree;
        set => _cacheTree = value;
    }

    public bool CacheTreeEnabled => _cacheTree != null;

    /// <summary>
    /// The layer's cache folder under the data location: its internal id and the catalog item's
    /// current cache index, so that advancing the index (ClearLayerCache) starts a new folder.
    /// </summary>
    public string CacheFullPath => Path.Combine(SFSSettings.Instance.DataLocation, InternalID ?? string.Empty, (CatalogItem?.CacheCurrentIndex ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture));

    public bool IsTimeExpired(DateTime cachedAt)
    {
        return cachedAt < CacheInvalidationTime;
    }

    /// <summary>
    /// Makes every cache entry made until now stale; the cache tree is built again on next use.
    /// </summary>
    public void InvalidateCache(string folder)
    {
        CacheInvalidationTime = DateTime.Now; // local time, as the cache tree and cache files record theirs
        _cacheTree = null;
    }

    /// <summary>
    /// Deletes the given blocks from the layer's cache (from folder when one is given); the cache
    /// tree is built again on next use.
    /// </summary>
    public void InvalidateCache(List<LayerBlock> blocks, string folder)
    {
        using (var repository = LanriDor.CacheRepository.CacheRepositoryFactory.GetCacheRepository(this, false, folder))
        {
            if (repository != null)
            {
                repository.OpenConnection();
                repository.DeleteData(blocks);
            }
        }
        _cacheTree = null;
    }

    /// <summary>
    /// Drops a cache tree that no longer matches the layer; a layer without cache keeps none.
    /// </summary>
    public void ValidateCache()
    {
        if (NoLayerCache)
            _cacheTree = null;
    }
}

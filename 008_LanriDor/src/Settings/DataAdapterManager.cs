using System.Runtime.CompilerServices;
using LanriDor.CacheRepository;
using LanriDor.SFSDataAdapters;

namespace LanriDor.Settings;

/// <summary>
/// Keeps the open cache repository and WFS adapter of each layer, so that requests on a layer
/// reuse them; a layer loaded again (a new Layer) gets its own, and a cache repository is let go
/// once the layer's cache folder has moved on (ClearLayerCache).
/// </summary>
public static class DataAdapterManager
{
    private static readonly ConditionalWeakTable<Layer, Tuple<string, ICacheRepository>> CacheAdapters = new ConditionalWeakTable<Layer, Tuple<string, ICacheRepository>>();
    private static readonly ConditionalWeakTable<Layer, IWFSDataProvider> WFSAdapters = new ConditionalWeakTable<Layer, IWFSDataProvider>();

    public static ICacheRepository GetCacheAdapter(Layer layer)
    {
        return CacheAdapters.TryGetValue(layer, out var entry) && entry.Item1 == layer.CacheFullPath ? entry.Item2 : null;
    }

    public static void AddCacheAdapter(Layer layer, ICacheRepository repository)
    {
        CacheAdapters.AddOrUpdate(layer, Tuple.Create(layer.CacheFullPath, repository));
    }

    public static IWFSDataProvider GetWFSAdapter(Layer layer)
    {
        return WFSAdapters.TryGetValue(layer, out var adapter) ? adapter : null;
    }

    public static void AddWFSAdapter(Layer layer, IWFSDataProvider adapter)
    {
        WFSAdapters.AddOrUpdate(layer, adapter);
    }
}

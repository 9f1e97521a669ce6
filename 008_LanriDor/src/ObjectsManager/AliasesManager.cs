/*
 * Maps a layer alias to its catalog layer id for the ObjectsManagerBase cache. A null or empty
 * alias gives null, an alias with no matching layer gives 0, and otherwise the layer's Id is
 * returned.
 */
using Catalog.Model;

namespace LanriDor.ObjectsManager;

public class AliasesManager : ObjectsManagerBase<string, long?>
{
    protected override long? LoadObject(string alias)
    {
        if (string.IsNullOrEmpty(alias))
            return null;

        var layer = CatalogAPI.Instance.GetLayersByAliases(new List<string>() { alias }).FirstOrDefault();
        if (layer == null)
            return 0;

        return layer.Id;
    }

    protected override Dictionary<string, long?> LoadObjects(List<string> aliases)
    {
        var layers = CatalogAPI.Instance.GetLayersByAliases(aliases);
        Dictionary<string, long?> result = new();
        foreach (var layer in layers)
        {
            // Both aliases of every returned layer are added, keyed by AliasSite, even if only one
            // was requested. The first layer seen for an AliasSite wins. Unmatched aliases are
            // left out here rather than mapped to 0 as in LoadObject.
            if (layer.Alias1 != null && !result.ContainsKey(layer.Alias1.AliasSite))
                result.Add(layer.Alias1.AliasSite, layer.Id);

            if (layer.Alias2 != null && !result.ContainsKey(layer.Alias2.AliasSite))
                result.Add(layer.Alias2.AliasSite, layer.Id);
        }

        return result;
    }
}

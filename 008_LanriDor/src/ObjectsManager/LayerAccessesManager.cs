/*
 * Builds, for each layer id string, an AccessesForLayer that sorts the catalog's layer access
 * records into view and edit id lists for sites, groups and users. Both load paths parse ids with
 * long.Parse, so a non-numeric id throws. Both wait synchronously on the async catalog call.
 */
using Catalog.Model;

namespace LanriDor.ObjectsManager;

public class LayerAccessesManager : ObjectsManagerBase<string, AccessesForLayer>
{
    protected override AccessesForLayer LoadObject(string layerId)
    {
        if (string.IsNullOrEmpty(layerId))
            return null;

        var layerAccesses = CatalogAPI.Instance.GetLayerAccessesAsync(new List<long>() { long.Parse(layerId) }).GetAwaiter().GetResult();
        if (layerAccesses == null)
        {
            return null;
        }

        return LoadAccessForLayer(layerAccesses);
    }

    protected override Dictionary<string, AccessesForLayer> LoadObjects(List<string> layerIds)
    {
        // Records are grouped by their layer's Id as a string, so a requested "007" comes back
        // under key "7". Layers with no access records are absent from the result.
        return CatalogAPI.Instance.GetLayerAccessesAsync(layerIds.Select(x => long.Parse(x)).ToList()).GetAwaiter().GetResult().GroupBy(y => y.Layer.Id.ToString()).ToDictionary(z => z.Key, z => LoadAccessForLayer(z.ToList()));
    }

    private static AccessesForLayer LoadAccessForLayer(List<LayerAccess> layerAccesses)
    {
        var result = new AccessesForLayer();
        foreach (var layerAccess in layerAccesses)
        {
            // The branches are tested in the order site, group, user, so a record carrying more
            // than one of these is filed only under the first. Records whose access is neither
            // View nor Edit, or that name no site, group or user, are dropped.
            if (layerAccess.Access.Id == (int)AccessTypeEnum.View && layerAccess.Site != null)
            {
                result.SiteViewAceesses.Add(layerAccess.Site.Id);
            }
            else if (layerAccess.Access.Id == (int)AccessTypeEnum.Edit && layerAccess.Site != null)
            {
                result.SiteEditAceesses.Add(layerAccess.Site.Id);
            }
            else if (layerAccess.Access.Id == (int)AccessTypeEnum.View && layerAccess.Group != null)
            {
                result.GroupViewAceesses.Add(layerAccess.Group.Id);
            }
            else if (layerAccess.Access.Id == (int)AccessTypeEnum.Edit && layerAccess.Group != null)
            {
                result.GroupEditAceesses.Add(layerAccess.Group.Id);
            }
            else if (layerAccess.Access.Id == (int)AccessTypeEnum.View && layerAccess.User != null)
            {
                result.UserViewAceesses.Add(layerAccess.User.Id);
            }
            else if (layerAccess.Access.Id == (int)AccessTypeEnum.Edit && layerAccess.User != null)
            {
                result.UserEditAceesses.Add(layerAccess.User.Id);
            }
        }

        return result;
    }
}

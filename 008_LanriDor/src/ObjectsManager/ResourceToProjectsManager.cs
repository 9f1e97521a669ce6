/*
 * Caches, per resource folder id, the list of layers that the catalog holds in that folder.
 */
namespace LanriDor.ObjectsManager
{
    using Catalog.Model;
    using System.Collections.Generic;
    using System.Linq;

    public class ResourceToProjectsManager : ObjectsManagerBase<long, List<SpatialItem>>
    {
        protected override List<SpatialItem> LoadObject(long resourceFolderId)
        {
            List<SpatialItem> dataResources = CatalogAPI.Instance.GetLayersByResourceFolder(resourceFolderId);

            // An empty list becomes null, so the indexer does not cache a folder with no layers.
            if (dataResources == null || dataResources.Count == 0)
                return null;

            return dataResources;
        }

        protected override Dictionary<long, List<SpatialItem>> LoadObjects(List<long> resourceFolderIds)
        {
            List<SpatialItem> dataResources = CatalogAPI.Instance.GetLayersByResourceFolder(resourceFolderIds);

            // Layers are grouped by their folder's Id, so folders with no layers get no key, and
            // the refresh loop drops them and reports them deleted. Example: ids [1, 2] with
            // layers only in folder 1 yield a single key, 1.
            return dataResources.GroupBy(x => x.ResourcesFolderId).ToDictionary(y => y.Key.Id, z => z.ToList());
        }
    }
}

/*
 * Caches catalog sites by name, turning each catalog record into a ServerSite that keeps the
 * record and copies its settings. The default site is tracked as well. ServerDefaultSite fetches
 * it on first read, and the added, updated and deleted hooks, which the base class runs on
 * thread-pool tasks, set or clear that same field as cached sites change.
 */
namespace LanriDor.ObjectsManager
{
    using Catalog.Model;
    using Settings;
    using System.Collections.Generic;
    using System.Linq;

    public class SitesManager : ObjectsManagerBase<string, ServerSite>
    {
        private ServerSite _ServerDefaultSite;

        /// <summary>
        /// Once set, the field is returned without asking the catalog again until OnObjectsDeleted
        /// clears it. A hook may replace it at any time from another thread.
        /// </summary>
        public ServerSite ServerDefaultSite
        {
            get
            {
                if (_ServerDefaultSite != null)
                    return _ServerDefaultSite;

                CatalogSite catalogSite = CatalogAPI.Instance.GetDefaultSite();
                _ServerDefaultSite = LoadCatalogItemToSite(catalogSite);

                return _ServerDefaultSite;
            }
        }

        protected override ServerSite LoadObject(string serverSite)
        {
            // An empty name returns null, so the indexer caches nothing for it.
            if (string.IsNullOrEmpty(serverSite))
                return null;

            CatalogSite catalogSite = CatalogAPI.Instance.GetSites(new List<string>() { serverSite }).FirstOrDefault();

            if (catalogSite == null)
                return null;

            return LoadCatalogItemToSite(catalogSite);
        }

        protected override Dictionary<string, ServerSite> LoadObjects(List<string> serverSites)
        {
            // Result keys are lower-cased site names, and the base class matches keys exactly. A
            // site requested under a key with capitals is therefore missing from this result and,
            // on refresh, dropped and reported deleted. Two sites whose names differ only in case
            // make ToDictionary throw.
            Dictionary<string, CatalogSite> catalogUsers = CatalogAPI.Instance.GetSites(serverSites).ToDictionary(x => x.Name.ToLower(), y => y);
            Dictionary<string, ServerSite> users = new Dictionary<string, ServerSite>();

            foreach(KeyValuePair<string, CatalogSite> kvp in catalogUsers)
            {
                ServerSite dictionaryValue = LoadCatalogItemToSite(kvp.Value);

                users.Add(kvp.Key, dictionaryValue);
            }

            return users;
        }

        /// <summary>
        /// Called with the sites just added, so the field is set when the default site is among them.
        /// </summary>
        protected override void OnObjectsAdded(List<ServerSite> addedObjects)
        {
            // Null entries are skipped, and the first default site wins.
            ServerSite defaultSite = addedObjects.FirstOrDefault(x => x?.IsDefault ?? false);

            if (defaultSite != null)
                _ServerDefaultSite = defaultSite;
        }

        protected override void OnObjectsUpdated(List<ObjectUpdate<ServerSite>> objectUpdates)
        {
            // Only an update whose new value is the default changes the field, so a site that
            // stops being the default stays in it.
            ServerSite defaultSite = objectUpdates.FirstOrDefault(x => x?.NewObject?.IsDefault ?? false)?.NewObject;

            if (defaultSite != null)
                _ServerDefaultSite = defaultSite;
        }

        protected override void OnObjectsDeleted(List<ServerSite> deletedObjects)
        {
            // Clearing the field makes the next ServerDefaultSite read fetch the default from the
            // catalog.
            if (deletedObjects.Any(x => x.IsDefault))
                _ServerDefaultSite = null;
        }

        public override List<ServerSite> GetAll()
        {
            // Queries the catalog on every call, bypassing the cache and not starting the refresh
            // loop.
            return CatalogAPI.Instance.GetSites().Select(x => LoadCatalogItemToSite(x)).ToList();
        }

        private ServerSite LoadCatalogItemToSite(CatalogSite catalogSite)
        {
            ServerSite info = new ServerSite();

            info.CatalogItem = catalogSite;

            info.Name = info.CatalogItem.Name;
            info.Description = info.CatalogItem.Description;
            info.IsDefault = info.CatalogItem.IsDefault;
            info.IsActive = info.CatalogItem.IsActive;
            info.ExpireDate = info.CatalogItem.ExpireDate;
            info.IsTefPlusAllowed = info.CatalogItem.IsTefPlusAllowed;
            info.IsPublicProjectAllowed = info.CatalogItem.IsPublicProjectAllowed;

            return info;
        }
    }
}

/*
 * Caches users by their site user string, loading them from the catalog and turning each record
 * into a User that keeps the record and copies its account fields.
 */
namespace LanriDor.ObjectsManager
{
    using Catalog.Model;
    using Settings;
    using System.Collections.Generic;
    using System.Linq;

    public class UsersManager : ObjectsManagerBase<string, User>
    {
        protected override User LoadObject(string siteUserString)
        {
            // An empty string returns null, so nothing is cached for it.
            if (string.IsNullOrEmpty(siteUserString))
                return null;

            CatalogUser user = CatalogAPI.Instance.GetUser(siteUserString);

            if (user == null)
                return null;

            return LoadCatalogItemToUser(user);
        }

        protected override Dictionary<string, User> LoadObjects(List<string> siteUserStrings)
        {
            // Keys come from each record's SiteUserString. A requested string that the catalog
            // returns under a different value counts as missing, so the refresh loop evicts it and
            // reports it deleted. Duplicate SiteUserString values make ToDictionary throw.
            Dictionary<string, CatalogUser> catalogUsers = CatalogAPI.Instance.GetUsers(siteUserStrings).ToDictionary(x => x.SiteUserString, y => y);
            Dictionary<string, User> users = new Dictionary<string, User>();

            foreach (KeyValuePair<string, CatalogUser> kvp in catalogUsers)
            {
                User dictionaryValue = LoadCatalogItemToUser(kvp.Value);

                users.Add(kvp.Key, dictionaryValue);
            }

            return users;
        }

        /// <summary>
        /// Being static, this conversion needs no manager instance and touches no cache.
        /// </summary>
        public static User LoadCatalogItemToUser(CatalogUser catalogUser)
        {
            User info = new User();

            info.CatalogItem = catalogUser;

            info.Username = info.CatalogItem.Username;
            info.IsActive = info.CatalogItem.IsActive;
            info.ExpireDate = info.CatalogItem.ExpireDate;
            info.IsSGCloudUser = info.CatalogItem.IsSGCloudUser;

            return info;
        }
    }
}

/*
 * Holds the signed-in user's name, state and catalog record, and answers permission questions by
 * combining that catalog record with per-layer access entries from SFSSettings. The permission
 * methods read CatalogItem directly, so it must be set before they are called.
 */
using Catalog.Model;

namespace LanriDor.Settings
{
    public class User
	{
        private string _username;
        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        
        private string _password;

        public bool IsActive { get; set; }
        public System.DateTime ExpireDate { get; set; }

        public CatalogUser CatalogItem { get; set; }

        public bool IsSGCloudUser { get; internal set; }

        public string LoggedInDisplayName
        {
            get
            {
                // Falls back to Username when there is no catalog record or its display name is
                // null, empty or whitespace; otherwise returns the display name trimmed.
                if (string.IsNullOrEmpty(CatalogItem?.DisplayName?.Trim()))
                {
                    return this.Username;
                }
                else
                {
                    return CatalogItem.DisplayName.Trim();
                }
            }
        }

        public bool IsItemReadAllowed(SpatialItem item, bool forStreaming)
        {
            // Access entries are keyed by the item's Id converted to a string.
            AccessesForLayer access = SFSSettings.Instance.LayerAccesses[item.Id.ToString()];
            return CatalogItem.IsItemReadAllowed(item, access,forStreaming);
        }

        public bool IsItemWriteAllowed(SpatialItem item)
        {
            AccessesForLayer access = SFSSettings.Instance.LayerAccesses[item.Id.ToString()];
            return CatalogItem.IsItemWriteAllowed(item, access);
        }

        public bool IsUserUIAllowedCrossSite(SpatialItem item)
        {
            // Items owned by the user, or items on the same site when the user is a site admin,
            // are allowed; any other item is allowed only for a super admin.
            if (item.ItemUser.Id != CatalogItem.Id &&
                (item.ItemUser.Site.Id != CatalogItem.Site.Id
                    || CatalogItem.Permission.GetPermissionType() != UserPermissionType.SiteAdmin))
                return CatalogItem.Permission.GetPermissionType() == UserPermissionType.SuperAdmin &&
                    CatalogItem.Permission.GetPermissionType() != UserPermissionType.AppAdmin;
            return true;
        }

        public bool IsUserAllowedAdminActions(ServerSite targetSite)
        {
            // Super admins may act on any site, and site admins only on the site of their own
            // catalog record.
            return (CatalogItem.Permission.GetPermissionType() == UserPermissionType.SuperAdmin ||
                (CatalogItem.Permission.GetPermissionType() == UserPermissionType.SiteAdmin && targetSite.CatalogItem.Id == CatalogItem.Site.Id));
        }
    }
}

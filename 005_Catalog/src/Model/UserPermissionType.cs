namespace Catalog.Model
{
    /// <summary>
    /// Permission levels start at 2; higher means more rights.
    /// </summary>
    public enum UserPermissionType
    {
        Viewer = 2,
        Publisher = 3,
        SiteAdmin = 4,
        SuperAdmin = 5,
        /// <summary>Application account (no row in the permissions table); never passes as a cross-site admin.</summary>
        AppAdmin = 6
    }
}

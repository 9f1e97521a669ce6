namespace Catalog.Model
{
    /// <summary>
    /// Permission levels; higher means more rights. AccessPolicy (1) has only the rights the
    /// layers' access entries give.
    /// </summary>
    public enum UserPermissionType
    {
        AccessPolicy = 1,
        Viewer = 2,
        Publisher = 3,
        SiteAdmin = 4,
        SuperAdmin = 5,
        /// <summary>Application account (no row in the permissions table); never passes as a cross-site admin.</summary>
        AppAdmin = 6
    }
}

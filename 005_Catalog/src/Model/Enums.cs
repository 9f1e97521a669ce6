namespace Catalog.Model
{
    /// <summary>Access levels for Users</summary>
    public enum AccessTypeEnum
    {
        /// <summary>User has view access for spatial items</summary>
        View = 1,

        /// <summary>User has edit access for spatial items</summary>
        Edit = 2
    }

    /// <summary>
    /// Reasons an authorization check fails.
    /// </summary>
    public enum AuthorizationStatus
    {
        LoginRequired, UserNotActive, Unauthorized
    }

    /// <summary>Level of access for published data</summary>
    public enum PublishLevelType
    {
        /// <summary>
        /// Values run from 1: None=1 through Site=6.
        /// </summary>
        None = 1, Private, Group, All, SelectedList, Site
    }

    public enum UpdateTypeEnum
    {
        Insert = 1, Update, Delete
    }

    /// <summary>
    /// Login methods, numbered from Forms = 1.
    /// </summary>
    public enum UserCredentialType
    {
        Forms = 1,
        Windows,
        AD,
        Custom
    }

    /// <summary>
    /// Same numbering as UserPermissionType, 2 through 5.
    /// </summary>
    public enum UserPermissionTypeTest
    {
        Viewer = 2, Publisher, SiteAdmin, SuperAdmin
    }
}

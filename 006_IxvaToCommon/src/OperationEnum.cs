/*
 * Numbers a set of named operations from NONE = 0 to ScanDataSource = 56, each value explicit and
 * unique with no gaps.
 */
namespace IxvaTo.Common
{
    // ReSharper disable InconsistentNaming
    public enum OperationEnum
    {
        /// <summary>
        /// An OperationEnum field that was never assigned reads as NONE.
        /// </summary>
        NONE = 0,
        General = 1,
        AddAccount = 2,
        EditAccount = 3,
        DeleteAccount = 4,
        AddSite = 5,
        EditSite = 6,
        DeleteSite = 7,
        AddGroup = 8,
        EditGroup = 9,
        DeleteGroup = 10,
        AddDataSource = 11,
        EditDataSource = 12,
        DeleteDataSource = 13,
        EditLayer = 14,
        ClearLayerCache = 15,
        SetPublicProject = 16,
        RemovePublicProject = 17,
        DeleteLayer = 18,
        RestoreLayer = 19,
        AddCategory = 20,
        EditCategory = 21,
        MoveCategory = 22,
        DeleteCategory = 23,
        Login = 24,
        Logout = 25,
        CheckSession = 26,
        CheckToken = 27,
        PasswordChange = 28,
        AddTef = 29,
        EditTef = 30,
        EditSettings = 31,
        DeleteTef = 32,
        DeleteSettings = 33,
        UploadStorageLimitSite = 34,
        UploadStorageLimitGroup = 35,
        UploadStorageLimitUser = 36,
        SessionLimitSite = 37,
        SessionLimitGroup = 38,
        SessionLimitUser = 39,
        UserExpiration = 40,
        GroupExpiration = 41,
        SiteExpiration = 42,
        /// <summary>
        /// Values 43 to 46 name error and warning entries rather than actions, yet share the same
        /// numbering.
        /// </summary>
        UnhandledError = 43,
        SystemError = 44,
		TGError = 45,
		TGWarning = 46,
		AddLayerAlias = 47,
		EditLayerAlias = 48,
		DeleteLayerAlias = 49,
        /// <summary>
        /// Numbering continues without a gap after the layer-alias entries, so the next free value
        /// is 57.
        /// </summary>
        UpdateSite = 50,
        GetGroup = 51,
        UpdateGroup = 52,
        GetUser = 53,
        AddUser = 54,
        UpdateUser = 55,
        ScanDataSource = 56
    }
}

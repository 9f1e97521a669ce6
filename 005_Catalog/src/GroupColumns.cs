/*
 * Maps the group column names sent by the client to the database column expressions used in
 * queries. FromClient holds the client-side names and the set of names accepted. ForDb holds
 * expressions on the _Group and _DS aliases under constants of the same names. Several client
 * names resolve to one database column; for example, Status and IsActive both give
 * _Group.IsActive.
 */
using System.Collections.Generic;

public static class GroupColumns
{
    public static class FromClient
    {
        public const string Id = "Id";
        public const string Name = "Name";
        public const string Description = "Description";
        public const string Datasource = "Datasource";
        public const string LimitSessionsValue = "resourceLimits.limitSessionsValue";
        public const string LimitSessionsValueAutoComplete = "LimitSession";
        public const string LimitStorageValueMB = "resourceLimits.LimitStorageValueMB";
        public const string LimitStorageValueMBAutoComplete = "LimitStorage";
        public const string DataSourcesNameAutoComplete = "uploadDataSource.name";
        public const string DataSourcesName = "datasource";
        public const string TotalFileSize = "storageUsed";
        public const string IsActive = "isActive";
        public const string Status = nameof(Status);
        public const string ExpireDate = "expirationDate";

        /// <summary>
        /// Contains every one of the 14 FromClient constants. A HashSet compares strings
        /// case-sensitively by default, so "Datasource" and "datasource" are two separate entries.
        /// </summary>
        public static readonly HashSet<string> ValidColumns = new HashSet<string>()
        {
            Id, Name, Description, Datasource,LimitSessionsValue,LimitSessionsValueAutoComplete,
            LimitStorageValueMB,LimitStorageValueMBAutoComplete,DataSourcesNameAutoComplete
        , DataSourcesName, TotalFileSize, IsActive, ExpireDate,Status};
    }

    /// <summary>
    /// Datasource has no constant here, and LimitSessionFlag and LimitStorageFlag have no
    /// client-side name.
    /// </summary>
    public static class ForDb
    {
        public const string Id = "_Group.Id";
        public const string Name = "_Group.Name";
        public const string Description = "_Group.Description";
        public const string LimitSessionsValue = "_Group.LimitSessionsValue";
        public const string LimitSessionsValueAutoComplete = "_Group.LimitSessionsValue";
        public const string LimitStorageValueMB = "_Group.LimitStorageValueMB";
        public const string LimitStorageValueMBAutoComplete = "_Group.LimitStorageValueMB";
        public const string TotalFileSize = "_Group.TotalFileSize";
        public const string IsActive = "_Group.IsActive";
        public const string ExpireDate = "_Group.ExpireDate";
        public const string DataSourcesNameAutoComplete = "_DS.Name";
        public const string DataSourcesName = "_DS.Name";
        public const string LimitSessionFlag = "_Group.LimitSessionsFlag";
        public const string LimitStorageFlag = "_Group.LimitStorageFlag";
        public const string Status = "_Group.IsActive";
    }
}

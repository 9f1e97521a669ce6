/*
 * Holds the SQL text for a message store. It covers a paged, filtered message listing with its row
 * count, a single-message lookup, bulk upserts of lookup tables and message rows, deletion by
 * site, last-seen tracking and paged auto-complete lists. The caller fills the numbered
 * placeholders with clause or value text, and the @-prefixed names are bound as parameters. The
 * upserts use ON CONFLICT (Id) DO UPDATE, so re-sending a known Id overwrites that row's columns
 * instead of failing.
 */
namespace Catalog.MessagesAPI
{
    public partial class Queries
    {
        public const string GetVer = 
@"SELECT Ver FROM version; ";

        /// <summary>
        /// The placeholders are: {0} the where clause, {1} the order by clause, {2} the limit, {3}
        /// the offset, {4} the viewing user's Id and {5} a condition that decides whether the full
        /// Message is returned. Every join is LEFT, so a message whose lookup rows are missing
        /// still appears, with NULL names. The lastseenuser join on {4} puts the same
        /// LastSeenMessageId on every row.
        /// </summary>
        public const string GetMessages = 
@"SELECT data.Id, 
        data.ExecutionDt,
         data.TargetSiteId, 
        targetsites.SiteName TargetSiteName,
        data.OperatorSiteId, 
        operatorsites.SiteName OperatorSiteName,
        data.OperatorGroupId,
        operatorgroups.GroupName OperatorGroupName, 
        data.OperatorUserId,
        operatorusers.Username OperatorUsername,
        userroles.UserRoleName OperatorUserRole,
        severitytypes.SeverityName Severity,
        operationtypes.OperationTypeName OperationType,
        operations.OperationName Operation,
        data.ServerName,
        data.ServerIP,
        data.MessageTitle,
        lastseenuser.LastSeenMessageId,
        CASE WHEN {5} THEN Message ELSE NULL END FullMessage
FROM data        
    LEFT JOIN targetsites targetsites ON targetsites.Id = data.TargetSiteId
    LEFT JOIN operatorsites operatorsites ON operatorsites.Id = data.OperatorSiteId
    LEFT JOIN operatorgroups operatorgroups ON operatorgroups.Id = data.OperatorGroupId
    LEFT JOIN operatorusers operatorusers ON operatorusers.Id = data.OperatorUserId
    LEFT JOIN operatorusers lastseenuser ON lastseenuser.Id = {4}
    LEFT JOIN userroles userroles ON userroles.Id = operatorusers.UserRoleId
    LEFT JOIN severitytypes severitytypes ON severitytypes.Id = data.SeverityTypeId
    LEFT JOIN operationtypes operationtypes ON operationtypes.Id = data.OperationTypeId
    LEFT JOIN operations operations ON operations.Id = data.OperationId
{0} -- 'where' clause
{1} -- 'orderby' clause
LIMIT {2} OFFSET {3} ; ";

        /// <summary>
        /// Counts rows for the GetMessages filter with the same joins except lastseenuser. A where
        /// clause shared by both queries may therefore use only the aliases the two have in common.
        /// </summary>
        public const string MessagesSummaryAllRecordsQuery = 
@"SELECT COUNT(data.Id) NumOfRecords 
FROM data        
    LEFT JOIN targetsites targetsites ON targetsites.Id = data.TargetSiteId
    LEFT JOIN operatorsites operatorsites ON operatorsites.Id = data.OperatorSiteId
    LEFT JOIN operatorgroups operatorgroups ON operatorgroups.Id = data.OperatorGroupId
    LEFT JOIN operatorusers operatorusers ON operatorusers.Id = data.OperatorUserId
    LEFT JOIN userroles userroles ON userroles.Id = operatorusers.UserRoleId
    LEFT JOIN severitytypes severitytypes ON severitytypes.Id = data.SeverityTypeId
    LEFT JOIN operationtypes operationtypes ON operationtypes.Id = data.OperationTypeId
    LEFT JOIN operations operations ON operations.Id = data.OperationId
{0}; -- 'where' clause";
        
        public const string MessagesSingleResultQuery = 
@"SELECT MessageTitle, Message 
FROM data          
{0}; -- 'where' clause";

        /// <summary>
        /// {0} takes one or more comma-separated value tuples. When an Id already exists, SiteName
        /// is replaced with the incoming EXCLUDED value.
        /// </summary>
        public const string InsertTargetSites =
@"INSERT INTO targetsites (Id, SiteName) 
VALUES {0} 
ON CONFLICT (Id)
DO UPDATE SET SiteName = EXCLUDED.SiteName; ";

        public const string InsertOperatorSites =
@"INSERT INTO operatorsites (Id, SiteName) 
VALUES {0} 
ON CONFLICT (Id)
DO UPDATE SET SiteName = EXCLUDED.SiteName; ";

        public const string InsertOperatorGroups =
@"INSERT INTO operatorgroups (Id, SiteId, GroupName) 
VALUES {0} 
ON CONFLICT (Id)
DO UPDATE SET SiteId = EXCLUDED.SiteId, GroupName = EXCLUDED.GroupName; ";

        public const string InsertOperatorUsers =
@"INSERT INTO operatorusers (Id, SiteId, Username, UserRoleId) 
VALUES {0} 
ON CONFLICT (Id)
DO UPDATE SET SiteId = EXCLUDED.SiteId, Username = EXCLUDED.Username, UserRoleId = EXCLUDED.UserRoleId; ";

        public const string InsertOperationTypes =
@"INSERT INTO operationtypes (Id, OperationTypeName) 
VALUES {0} 
ON CONFLICT (Id)
DO UPDATE SET OperationTypeName = EXCLUDED.OperationTypeName; ";

        public const string InsertOperations =
@"INSERT INTO operations (Id, OperationName) 
VALUES {0} 
ON CONFLICT (Id)
DO UPDATE SET OperationName = EXCLUDED.OperationName; ";

        /// <summary>
        /// The Id column is not listed, so the database assigns it; only {0} is filled, with the
        /// row tuples.
        /// </summary>
        public const string InsertDataRows =
@"INSERT INTO data (ExecutionDt, TargetSiteId, OperatorSiteId, OperatorGroupId, OperatorUserId, SeverityTypeId, OperationTypeId, OperationId, ServerName, ServerIP, MessageTitle, Message) 
VALUES {0}; ";

        public const string DeleteMessages =
@"DELETE FROM messages
WHERE ({ifnullfunctionname}(@siteId, 0) = 0 AND {ifnullfunctionname}(SiteId, 0) = 0) 
        OR {ifnullfunctionname}(SiteId, 0) = @siteId; ";

        /// <summary>
        /// Creates the user row when it is absent. When the row exists, only LastSeenMessageId
        /// changes, and the stored name, site and role stay as they were.
        /// </summary>
        public const string SetLastSeenId =
@"INSERT INTO operatorusers (Id, SiteId, Username, UserRoleId, LastSeenMessageId) 
VALUES (@id, @siteId, @username, @userRoleId, @lastSeenMessageId) 
ON CONFLICT (Id)
DO UPDATE SET LastSeenMessageId = EXCLUDED.LastSeenMessageId; ";
    }

    public partial class Queries
    {
        /// <summary>
        /// These are static fields, not constants. Each query returns a constant EntityId of 0
        /// beside a Value column, with {0} as the where clause, {1} the limit and {2} the offset.
        /// </summary>
        public static string AutoCompleteTargetSiteId =
@"SELECT 0 EntityId, 
        Id Value
FROM targetsites    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        /// <summary>
        /// DISTINCT collapses repeated site names, whereas the Id queries read the conflict-target
        /// key column.
        /// </summary>
        public static string AutoCompleteTargetSiteName =
@"SELECT DISTINCT 0 EntityId, 
        SiteName Value
FROM targetsites    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteOperatorSiteId =
@"SELECT 0 EntityId, 
        Id Value
FROM operatorsites    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteOperatorSiteName =
@"SELECT DISTINCT 0 EntityId, 
        SiteName Value
FROM operatorsites    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteOperatorGroupId =
@"SELECT 0 EntityId, 
        Id Value
FROM operatorgroups    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteOperatorGroupName =
@"SELECT 0 EntityId, 
        GroupName Value
FROM operatorgroups    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteOperatorUserId =
@"SELECT 0 EntityId, 
        Id Value
FROM operatorusers    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteOperatorUsername =
@"SELECT 0 EntityId, 
        Username Value
FROM operatorusers    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        /// <summary>
        /// The INNER JOIN drops users whose UserRoleId has no row in userroles, and DISTINCT
        /// returns each role name only once.
        /// </summary>
        public static string AutoCompleteOperatorUserRole =
@"SELECT DISTINCT 0 EntityId, 
        userroles.UserRoleName Value
FROM operatorusers    
    INNER JOIN userroles ON userroles.Id = operatorusers.UserRoleId
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteSeverity =
@"SELECT DISTINCT 0 EntityId, 
        SeverityName Value
FROM severitytypes    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteOperationTypes =
@"SELECT DISTINCT 0 EntityId, 
        OperationTypeName Value
FROM operationtypes    
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteOperations =
@"SELECT DISTINCT 0 EntityId, 
        OperationName Value
FROM operations  
{0} -- 'where' clause
LIMIT {1} OFFSET {2}; ";
    }
}

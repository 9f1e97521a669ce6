/*
 * Holds the SQL text used by the statistics code: paged report and summary selects over the data
 * table and its lookup joins, per-date overview aggregates, autocomplete lookups, upserts for the
 * lookup tables and the data table, and a version read. Placeholders such as {0} are positional
 * slots for where, order-by, limit, offset or VALUES text, while @date is a bound parameter.
 * Column aliases in the selects match the names read back by OverviewResult, StatisticOutputRow,
 * StatisticsSummaryResult and AutoCompleteResult, so renaming one side requires changing the
 * other.
 */
namespace Catalog.StatisticsAPI
{
    public class Queries
    {
        /// <summary>
        /// Returns one page of report rows. Layer and public-project names fall back to the id as
        /// text, then to an empty string when the id is NULL too. TotalSize is chosen per row: a
        /// row with ServiceType 7, TotalSize 100 and TotalUploaded 40 yields 40, and any other
        /// service type yields its TotalSize. The inner join on servicetypes drops data rows whose
        /// ServiceType has no match, while the left joins keep rows that lack a layer, site, group
        /// or user. {0} takes a where clause, {1} an order-by clause, and {2} and {3} the page size
        /// and offset.
        /// </summary>
        public static readonly string ReportsQuery = 
            "SELECT data.LayerId, \r\n" +
                "        data.ExecutionDt,\r\n" +
                "        COALESCE(layers.LayerName, COALESCE(CAST(data.LayerId AS TEXT), '')) LayerName, \r\n" +
                "        layers.LayerType, \r\n" +
                "        servicetypes.ServiceTypeName ServiceType, \r\n" +
                "        data.ServerName,\r\n" +
                "        data.ServerIP,\r\n" +
                "        data.DataSiteId, \r\n" +
                "        datasites.SiteName DataSiteName,\r\n" +
                "        usersites.Id UserSiteId, \r\n" +
                "        usersites.SiteName UserSiteName,\r\n" +
                "        data.GroupId,\r\n" +
                "        groups.GroupName, \r\n" +
                "        data.UserId,\r\n" +
                "        users.Username,\r\n" +
                "        data.RequestIP,\r\n" +
                "        data.SessionId,\r\n" +
                "        data.IsPublicProject,\r\n" +
                "        data.PublicProjectId,\r\n" +
                "        COALESCE(layers2.LayerName, COALESCE(CAST(data.PublicProjectId AS TEXT), '')) PublicProjectName,\r\n" +
                "        (CASE WHEN data.ServiceType != 7 THEN data.TotalSize ELSE data.TotalUploaded END) TotalSize\r\n" +
                "FROM data\r\n" +
                "    LEFT JOIN layers layers ON layers.Id = data.LayerId\r\n" +
                "    LEFT JOIN layers layers2 ON layers2.Id = data.PublicProjectId\r\n" +
                "    INNER JOIN servicetypes servicetypes ON servicetypes.Id = data.ServiceType\r\n" +
                "    LEFT JOIN sites datasites ON datasites.Id = data.DataSiteId\r\n" +
                "    LEFT JOIN groups groups ON groups.Id = data.GroupId\r\n" +
                "    LEFT JOIN users users ON users.Id = data.UserId\r\n" +
                "    LEFT JOIN sites usersites ON usersites.Id = users.SiteId\r\n" +
                "{0} -- 'where' clause\r\n" +
                "{1} -- 'orderby' clause\r\n" +
                "LIMIT {2} OFFSET {3}; ";

        /// <summary>
        /// Aggregates over every row matching the where clause rather than one page, so it takes
        /// only {0}. Its joins and aliases repeat those of ReportsQuery, so a where clause naming
        /// those aliases fits both. Rows with ServiceType 7 add TotalUploaded to DataUploaded and 0
        /// to DataStreamed; other rows add TotalSize to DataStreamed instead. COUNT(DISTINCT ...)
        /// ignores NULLs, so rows without a user add nothing to NumOfUsers.
        /// </summary>
        public static readonly string ReportsSummaryAllRecordsQuery =
            "SELECT COUNT(data.Id) NumOfRecords,\r\n" +
                "        COUNT(DISTINCT data.LayerId) NumOfLayers,\r\n" +
                "        COUNT(DISTINCT data.RequestIP) NumOfIPs,\r\n" +
                "        COUNT(DISTINCT data.SessionId) NumOfSessionIds,\r\n" +
                "        COUNT(DISTINCT data.UserId) NumOfUsers,\r\n" +
                "        SUM(CASE WHEN data.ServiceType != 7 THEN data.TotalSize ELSE 0 END) DataStreamed, \r\n" +
                "        SUM(CASE WHEN data.ServiceType = 7 THEN data.TotalUploaded ELSE 0 END) DataUploaded\r\n" +
                "FROM data\r\n" +
                "    LEFT JOIN layers layers ON layers.Id = data.LayerId\r\n" +
                "    LEFT JOIN layers layers2 ON layers2.Id = data.PublicProjectId\r\n" +
                "    INNER JOIN servicetypes servicetypes ON servicetypes.Id = data.ServiceType\r\n" +
                "    LEFT JOIN sites datasites ON datasites.Id = data.DataSiteId\r\n" +
                "    LEFT JOIN groups groups ON groups.Id = data.GroupId\r\n" +
                "    LEFT JOIN users users ON users.Id = data.UserId\r\n" +
                "    LEFT JOIN sites usersites ON usersites.Id = users.SiteId\r\n" +
                "{0}; -- 'where' clause";

        public static readonly string ServerOverviewQuery =
            "SELECT \r\n" +
                "    data.ExecutionDt Date, \r\n" +
                "    COUNT(DISTINCT data.SessionId) NumOfSessionIds,\r\n" +
                "    SUM(CASE WHEN data.ServiceType != 7 THEN data.TotalSize ELSE 0 END) DataStreamed,\r\n" +
                "    SUM(CASE WHEN data.ServiceType = 7 THEN data.TotalUploaded ELSE 0 END) DataUploaded\r\n" +
                "FROM data data\r\n" +
                "WHERE data.ExecutionDt >= @date\r\n" +
                "GROUP BY data.ExecutionDt; ";

        /// <summary>
        /// Also groups by DataSiteId, exposed as SiteId for CreateOverviewPerSiteResult. A session
        /// seen at two sites on one date is therefore counted once for each site.
        /// </summary>
        public static readonly string SiteOverviewQuery =
            "SELECT \r\n" +
                "    data.ExecutionDt Date, \r\n" +
                "    data.DataSiteId SiteId,\r\n" +
                "    COUNT(DISTINCT data.SessionId) NumOfSessionIds,\r\n" +
                "    SUM(CASE WHEN data.ServiceType != 7 THEN data.TotalSize ELSE 0 END) DataStreamed,\r\n" +
                "    SUM(CASE WHEN data.ServiceType = 7 THEN data.TotalUploaded ELSE 0 END) DataUploaded\r\n" +
                "FROM data data\r\n" +
                "WHERE data.ExecutionDt >= @date\r\n" +
                "GROUP BY data.ExecutionDt, data.DataSiteId; ";

        /// <summary>
        /// Each autocomplete query returns a constant 0 as EntityId beside the looked-up column as
        /// Value. {0} takes the where clause, and {1} and {2} the limit and offset. Layer ids need
        /// no GROUP BY because Id is the conflict target of InsertLayers, which requires it to be
        /// unique.
        /// </summary>
        public static string AutoCompleteLayerId = "SELECT 0 EntityId, \r\n" +
                                    "        Id Value\r\n" +
                                    "FROM layers    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        /// <summary>
        /// GROUP BY LayerName collapses layers that share a name, so each name is suggested once.
        /// </summary>
        public static string AutoCompleteLayerName = "SELECT 0 EntityId, \r\n" +
                                    "        LayerName Value\r\n" +
                                    "FROM layers    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "GROUP BY LayerName\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        /// <summary>
        /// Reads the layers table under the alias layers2, the alias ReportsQuery uses for public
        /// projects, so a where clause written against that alias also works here.
        /// </summary>
        public static string AutoCompletePublicProjectId = "SELECT 0 EntityId, \r\n" +
                                    "        Id Value\r\n" +
                                    "FROM layers layers2    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        public static string AutoCompletePublicProjectName = "SELECT 0 EntityId, \r\n" +
                                    "        LayerName Value\r\n" +
                                    "FROM layers layers2   \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "GROUP BY LayerName\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        /// <summary>
        /// GROUP BY lists each distinct layer type once.
        /// </summary>
        public static string AutoCompleteLayerType = "SELECT 0 EntityId, \r\n" +
                                    "        LayerType Value\r\n" +
                                    "FROM layers    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "GROUP BY LayerType\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteServiceType = "SELECT 0 EntityId, \r\n" +
                                    "        ServiceTypeName Value\r\n" +
                                    "FROM servicetypes    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteSiteId = "SELECT 0 EntityId, \r\n" +
                                    "        Id Value\r\n" +
                                    "FROM sites    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        /// <summary>
        /// Unlike the layer lookups, the site, group, user and service-type name lookups have no
        /// GROUP BY, so a name stored on two rows is suggested twice.
        /// </summary>
        public static string AutoCompleteSiteName = "SELECT 0 EntityId, \r\n" +
                                    "        SiteName Value\r\n" +
                                    "FROM sites    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteGroupId = "SELECT 0 EntityId, \r\n" +
                                    "        Id Value\r\n" +
                                    "FROM groups    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteGroupName = "SELECT 0 EntityId, \r\n" +
                                    "        GroupName Value\r\n" +
                                    "FROM groups    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteUserId = "SELECT 0 EntityId, \r\n" +
                                    "        Id Value\r\n" +
                                    "FROM users    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        public static string AutoCompleteUsername = "SELECT 0 EntityId, \r\n" +
                                    "        Username Value\r\n" +
                                    "FROM users    \r\n" +
                                    "{0} -- 'where' clause\r\n" +
                                    "LIMIT {1} OFFSET {2}; ";

        // Upsert as const with queries
        public const string InsertSites =
            "INSERT INTO sites (Id, SiteName) \r\n" +
            "VALUES {0} \r\n" +
            "ON CONFLICT (Id)\r\n" +
            "DO UPDATE SET SiteName = EXCLUDED.SiteName; ";

        /// <summary>
        /// Each lookup upsert takes a ready VALUES list in {0}. When a row's Id already exists, the
        /// upsert overwrites every other column with the incoming values, so the latest write wins.
        /// </summary>
        public const string InsertGroups =
            "INSERT INTO groups (Id, SiteId, GroupName) \r\n" +
            "VALUES {0} \r\n" +
            "ON CONFLICT (Id)\r\n" +
            "DO UPDATE SET SiteId = EXCLUDED.SiteId, GroupName = EXCLUDED.GroupName; ";

        public const string InsertUsers =
            "INSERT INTO users (Id, SiteId, Username, UserRoleId) \r\n" +
            "VALUES {0} \r\n" +
            "ON CONFLICT (Id)\r\n" +
            "DO UPDATE SET SiteId = EXCLUDED.SiteId, Username = EXCLUDED.Username, UserRoleId = EXCLUDED.UserRoleId; ";

        public const string InsertLayers =
            "INSERT INTO layers (Id, SiteId, LayerName, LayerType) \r\n" +
            "VALUES {0} \r\n" +
            "ON CONFLICT (Id)\r\n" +
            "DO UPDATE SET SiteId = EXCLUDED.SiteId, LayerName = EXCLUDED.LayerName, LayerType = EXCLUDED.LayerType; ";

        /// <summary>
        /// A row that matches an existing one on every conflict-key column is merged. TotalSize and
        /// TotalRequests are added to the stored totals, and GroupId and PublicProjectId take the
        /// incoming values. For example, a stored TotalSize of 300 plus an incoming 200 leaves 500.
        /// The key columns correspond to the fields StatisticInputRow.GetHashCode combines.
        /// </summary>
        public const string InsertDataRows =
           "INSERT INTO data (LayerId, ExecutionDt, ServiceType, ServerName, ServerIP, DataSiteId, GroupId, UserId, RequestIP, SessionId, IsPublicProject, PublicProjectId, TotalSize, TotalRequests, UploadFullPath, UploadFileName, FileOriginalSize, TotalUploaded) \r\n" +
           "VALUES {0} \r\n" +
           "ON CONFLICT (LayerId, ExecutionDt, ServiceType, ServerName, ServerIP, DataSiteId, UserId, RequestIP, SessionId, IsPublicProject, UploadFullPath)\r\n" +
           "DO UPDATE SET GroupId = EXCLUDED.GroupId, PublicProjectId = EXCLUDED.PublicProjectId, TotalSize = {targetTableName}TotalSize + EXCLUDED.TotalSize, TotalRequests = {targetTableName}TotalRequests + EXCLUDED.TotalRequests;";

        /// <summary>
        /// Upload rows use UploadFullPath alone as the conflict key, so repeating an upload of one
        /// path updates that single row. Most descriptive columns take the incoming values and
        /// TotalUploaded accumulates, while ServiceType, SessionId, IsPublicProject,
        /// PublicProjectId, TotalSize and TotalRequests keep their stored values.
        /// </summary>
        public const string InsertUploadRows =
           "INSERT INTO data (LayerId, ExecutionDt, ServiceType, ServerName, ServerIP, DataSiteId, GroupId, UserId, RequestIP, SessionId, IsPublicProject, PublicProjectId, TotalSize, TotalRequests, UploadFullPath, UploadFileName, FileOriginalSize, TotalUploaded) \r\n" +
           "VALUES {0} \r\n" +
           "ON CONFLICT (UploadFullPath)\r\n" +
            "DO UPDATE SET LayerId = EXCLUDED.LayerId,\r\n" +
            "            ExecutionDt = EXCLUDED.ExecutionDt,\r\n" +
            "            ServerName = EXCLUDED.ServerName,\r\n" +
            "            ServerIP = EXCLUDED.ServerIP,\r\n" +
            "            DataSiteId = EXCLUDED.DataSiteId,           \r\n" +
            "            GroupId = EXCLUDED.GroupId, \r\n" +
            "            UserId = EXCLUDED.UserId,\r\n" +
            "            RequestIP = EXCLUDED.RequestIP,\r\n" +
            "            UploadFileName = EXCLUDED.UploadFileName,\r\n" +
            "            FileOriginalSize = EXCLUDED.FileOriginalSize, \r\n" +           
            "            TotalUploaded = {targetTableName}TotalUploaded + EXCLUDED.TotalUploaded;";

        public const string GetVer = "SELECT Ver FROM version; ";
    }
}

/*
 * Represents one report row read back from the database and builds such rows from a DbDataReader
 * positioned on ReportsQuery output. BuildReportsRow reads each column by its alias and maps NULL
 * text to null and NULL layer, site, group and user ids to 0. It parses the date and the two enum
 * columns from text, then passes everything to the constructor. CreateReportsRows applies it to
 * every remaining row, and StatisticsExportResult reuses it per row for CSV output.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Globalization;
using System.IO;
using Catalog.Model;

namespace Catalog.StatisticsAPI
{
    public class StatisticOutputRow
    {
        /// <summary>
        /// Copies every value unchanged. RequestIP and SessionId can only be set here, since their
        /// setters are private.
        /// </summary>
        public StatisticOutputRow(long layerId, string layerName, DateTime executionDt, SGServiceType? serviceType, string serverName, SpatialItemType? layerType, string serverIP, 
            long dataSiteId, string dataSiteName, long userSiteId, string userSiteName, long groupId, string groupName, long userId, string username, string requestIP, string sessionId, 
            bool isPublicProject, long? publicProjectId, string publicProjectName, long size)
        {
            LayerId = layerId;
            LayerName = layerName;
            ExecutionDt = executionDt;
            ServiceType = serviceType;
            ServerName = serverName;
            LayerType = layerType;
            ServerIP = serverIP;
            DataSiteId = dataSiteId;
            DataSiteName = dataSiteName;
            UserSiteId = userSiteId;
            UserSiteName = userSiteName;
            GroupId = groupId;
            GroupName = groupName;
            UserId = userId;
            Username = username;
            RequestIP = requestIP;
            SessionId = sessionId;
            IsPublicProject = isPublicProject;
            PublicProjectId = publicProjectId;
            PublicProjectName = publicProjectName;
            Size = size;
        }
        public long LayerId { get; set; }
        public string LayerName { get; set; }
        public DateTime ExecutionDt { get; set; }
        public SGServiceType? ServiceType { get; set; }
        public string ServerName { get; set; }
        public SpatialItemType? LayerType { get; set; }
        public string ServerIP { get; set; }
        public long DataSiteId { get; set; }
        public string DataSiteName { get; set; }
        public long UserSiteId { get; set; }
        public string UserSiteName { get; set; }
        public long GroupId { get; set; }
        public string GroupName { get; set; }
        public long UserId { get; set; }
        public string Username { get; set; }
        private string _RequestIP { get; set; }
        public string RequestIP 
        { 
            get
            {
                // A null or empty address reads as "unknown", as in StatisticInputRow, so exported
                // rows never show a blank RequestIP; SessionId works the same way.
                if (!string.IsNullOrEmpty(_RequestIP)) { return _RequestIP; } else { return "unknown"; }
            }
            private set { _RequestIP = value; }
        }
        private string _SessionId { get; set; }
        public string SessionId
        {
            get
            {
                if (!String.IsNullOrEmpty(_SessionId)) { return _SessionId; } else { return "unknown"; }
            }
            private set { _SessionId = value; }
        }
        public bool IsPublicProject { get; set; }
        public long? PublicProjectId { get; set; }
        public string PublicProjectName { get; set; }

        public long Size { get; set; }
        /// <summary>
        /// Reads forward until the reader is exhausted and builds one row per record; an empty
        /// result gives an empty list.
        /// </summary>
        public static List<StatisticOutputRow> CreateReportsRows(DbDataReader reader, StreamWriter writer = null)
        {
            List<StatisticOutputRow> rows = new List<StatisticOutputRow>();

            while (reader.Read())
            {
                StatisticOutputRow row = BuildReportsRow(reader);

                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Expects the reader to be positioned on a row that has every alias ReportsQuery selects.
        /// GetOrdinal throws for a missing column name.
        /// </summary>
        public static StatisticOutputRow BuildReportsRow(DbDataReader reader)
        {
            // ExecutionDt is read as text and parsed as UTC with the invariant culture; an
            // unparseable value leaves DateTime.MinValue.
            DateTime.TryParse(reader.GetString("ExecutionDt"), CultureInfo.InvariantCulture.DateTimeFormat,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dateTime);
            long layerId = reader.IsDBNull(reader.GetOrdinal("LayerId")) ? default : reader.GetInt64("LayerId");
            string layerName = reader.IsDBNull(reader.GetOrdinal("LayerName")) ? default : reader.GetString("LayerName");
            DateTime executionDt = dateTime;
            // This column holds servicetypes.ServiceTypeName text. Text that matches an
            // SGServiceType member name, compared case-sensitively, is parsed to that member, and
            // any other text becomes Shared.
            SGServiceType? serviceType = reader.IsDBNull(reader.GetOrdinal("ServiceType")) ? default :
                (SGServiceType)(Enum.IsDefined(typeof(SGServiceType), reader.GetString("ServiceType")) ? Enum.Parse<SGServiceType>(reader.GetString("ServiceType")) : SGServiceType.Shared); // default for data that was inserted before the support of Private service type
            string serverName = reader.IsDBNull(reader.GetOrdinal("ServerName")) ? default : reader.GetString("ServerName");
            // LayerType follows the same rule: an unrecognised name becomes Unsupported instead of
            // making Enum.Parse throw.
            SpatialItemType? layerType = reader.IsDBNull(reader.GetOrdinal("LayerType")) ? default :
                (SpatialItemType)(Enum.IsDefined(typeof(SpatialItemType), reader.GetString("LayerType")) ? Enum.Parse<SpatialItemType>(reader.GetString("LayerType")) : SpatialItemType.Unsupported); // default for data that was inserted before the support of Future Layer type
            string serverIP = reader.IsDBNull(reader.GetOrdinal("ServerIP")) ? default : reader.GetString("ServerIP");
            long dataSiteId = reader.IsDBNull(reader.GetOrdinal("DataSiteId")) ? default : reader.GetInt64("DataSiteId");
            string dataSiteName = reader.IsDBNull(reader.GetOrdinal("DataSiteName")) ? default : reader.GetString("DataSiteName");
            // UserSiteId comes through two left joins, so it is 0 when the row has no user or the
            // user's site has no match.
            long userSiteId = reader.IsDBNull(reader.GetOrdinal("UserSiteId")) ? default : reader.GetInt64("UserSiteId");
            string userSiteName = reader.IsDBNull(reader.GetOrdinal("UserSiteName")) ? default : reader.GetString("UserSiteName");
            long groupId = reader.IsDBNull(reader.GetOrdinal("GroupId")) ? default : reader.GetInt64("GroupId");
            string groupName = reader.IsDBNull(reader.GetOrdinal("GroupName")) ? default : reader.GetString("GroupName");
            long userId = reader.IsDBNull(reader.GetOrdinal("UserId")) ? default : reader.GetInt64("UserId");
            string username = reader.IsDBNull(reader.GetOrdinal("Username")) ? default : reader.GetString("Username");
            // RequestIP and SessionId stay null here when NULL, and the properties then report
            // "unknown".
            string requestIP = reader.IsDBNull(reader.GetOrdinal("RequestIP")) ? default : reader.GetString("RequestIP");
            string sessionId = reader.IsDBNull(reader.GetOrdinal("SessionId")) ? default : reader.GetString("SessionId");
            // True only when the column is non-NULL and exactly 1; NULL, 0 or any other number
            // gives false.
            bool isPublicProject = !reader.IsDBNull(reader.GetOrdinal("IsPublicProject")) && reader.GetInt64("IsPublicProject") == 1;
            long? publicProjectId = reader.IsDBNull(reader.GetOrdinal("PublicProjectId")) ? default : reader.GetInt64("PublicProjectId");
            string publicProjectName = reader.IsDBNull(reader.GetOrdinal("PublicProjectName")) ? default : reader.GetString("PublicProjectName");

            // TotalSize here is ReportsQuery's per-row CASE result, so Size carries uploaded
            // totals for ServiceType 7 rows. The CSV export splits it by service type.
            long size = reader.IsDBNull(reader.GetOrdinal("TotalSize")) ? default : reader.GetInt64("TotalSize");

            return new StatisticOutputRow(layerId, layerName, executionDt, serviceType, serverName, layerType, serverIP, 
                dataSiteId, dataSiteName, userSiteId, userSiteName, groupId, groupName, userId, username, requestIP, sessionId, 
                isPublicProject, publicProjectId, publicProjectName, size);
        }
    }
}

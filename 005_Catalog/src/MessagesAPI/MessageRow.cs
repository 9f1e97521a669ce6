/*
 * Maps stored message rows into typed objects and writes them out as CSV. MessageInputRow carries
 * a new message toward storage. MessageOutputRow.BuildMessagesRow turns the reader's current row
 * into a MessageOutputRow, replacing NULL columns with 0, empty strings or null, and unknown enum
 * names with fallback members. CreateData and ExportMessagesRows both advance the reader
 * themselves and call BuildMessagesRow once per row, so they expect a reader that has not yet been
 * read. The summary and single-message builders read at most one row and return a default object
 * when the reader is empty.
 */
using Catalog.Model;
using Catalog.StatisticsAPI;
using MySqlX.XDevAPI.Relational;
using IxvaTo.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Policy;
using System.Text;
using Catalog.API.Utilities;

namespace Catalog.MessagesAPI
{
    /// <summary>
    /// One message waiting to be stored. The site, group and user objects are kept whole and may be
    /// null; the job scanner in MessagesAPI groups them by Id to build lookup rows.
    /// </summary>
    public class MessageInputRow
    {
        public DateTime Date { get; set; }

        public CatalogSite TargetSite { get; set; }

        public CatalogSite OperatorSite { get; set; }

        public CatalogGroup OperatorGroup { get; set; }
        
        public CatalogUser OperatorUser { get; set; }

        public MessageLevel Severity { get; set; }
        
        public OperationTypeEnum OperationType { get; set; }
        
        public OperationEnum Operation { get; set; }

        public string ServerName { get; set; }

        public string ServerIP { get; set; }
        
        public string MessageTitle { get; set; }
        
        public string Message { get; set; }
    }

    /// <summary>
    /// One message as read back, carrying the ids and names of its target site, operator site,
    /// operator group and operator user.
    /// </summary>
    public class MessageOutputRow
    {
        /// <summary>
        /// The id parameters are non-nullable longs, so rows built here never have null ids even
        /// though the properties are nullable. BuildMessagesRow passes 0 wherever the column was
        /// NULL.
        /// </summary>
        public MessageOutputRow(
            long id, 
            DateTime date,
            long targetSiteId,
            string targetSiteName, 
            long operatorSiteId, 
            string operatorSiteName, 
            long operatorGroupId, 
            string operatorGroupName, 
            long operatorUserId, 
            string operatorUsername,
            UserPermissionType? operatorUserRole,
            MessageLevel? severity, 
            OperationTypeEnum? operationType, 
            OperationEnum? operation,
            string serverName,
            string serverIP,
            string title,
            string fullMessage,
            long lastSeenMessageId
        )
        {
            Id = id;
            Date = date;
            TargetSiteId = targetSiteId;
            TargetSiteName = targetSiteName;
            OperatorSiteId = operatorSiteId;
            OperatorSiteName = operatorSiteName;
            OperatorGroupId = operatorGroupId;
            OperatorGroupName = operatorGroupName;
            OperatorUserId = operatorUserId;
            OperatorUsername = operatorUsername;
            OperatorUserRole = operatorUserRole;
            OperationType = operationType;
            Operation = operation;
            Severity = severity;
            ServerName = serverName;
            ServerIP = serverIP;
            MessageTitle = title;
            FullMessage = fullMessage;
            LastSeenMessageId = lastSeenMessageId;
        }

        public long Id { get; set; }

        public DateTime Date { get; set; }

        public long? TargetSiteId { get; set; }

        public string TargetSiteName { get; set; }

        public long? OperatorSiteId { get; set; }

        public string OperatorSiteName { get; set; }

        public long? OperatorGroupId { get; set; }

        public string OperatorGroupName { get; set; }

        public long? OperatorUserId { get; set; }

        public string OperatorUsername { get; set; }

        public UserPermissionType? OperatorUserRole { get; set; }

        public MessageLevel? Severity { get; set; }

        public OperationTypeEnum? OperationType { get; set; }

        public OperationEnum? Operation { get; set; }

        public string ServerName { get; set; }

        public string ServerIP { get; set; }

        public string MessageTitle { get; set; }

        public string FullMessage { get; set; }

        /// <summary>
        /// Read from the LastSeenMessageId column of each row, or 0 when that column is NULL. It is
        /// not written by the CSV export.
        /// </summary>
        public long LastSeenMessageId { get; set; }

        /// <summary>
        /// Reads the reader to its end and builds one row per record. An empty result set gives an
        /// empty list.
        /// </summary>
        public static List<MessageOutputRow> CreateData(DbDataReader reader, StreamWriter? writer = null)
        {
            List<MessageOutputRow> result = new List<MessageOutputRow>();
            while (reader.Read())
            {
                MessageOutputRow row = BuildMessagesRow(reader);
                result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Converts the reader's current row without advancing the reader. Every listed column must
        /// exist in the result set, because GetOrdinal throws for an unknown column name.
        /// </summary>
        public static MessageOutputRow BuildMessagesRow(DbDataReader reader)
        {
            // ExecutionDt is read as text and parsed with the invariant culture. A value with no
            // zone is taken as UTC and any other value is converted to UTC. The TryParse result is
            // ignored, so an unparsable value leaves date at default(DateTime).
            DateTime.TryParse(reader.GetString("ExecutionDt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime date);
            // NULL numeric ids become 0, so later code cannot tell 0 apart from a missing id. NULL
            // names become String.Empty.
            var id = reader.IsDBNull(reader.GetOrdinal("Id")) ? 0 : reader.GetInt64("Id");
            var executionDt = date;
            var targetSiteId = reader.IsDBNull(reader.GetOrdinal("TargetSiteId")) ? 0 : reader.GetInt64("TargetSiteId");
            var targetSiteName = reader.IsDBNull(reader.GetOrdinal("TargetSiteName")) ? String.Empty : reader.GetString("TargetSiteName");
            var operatorSiteId = reader.IsDBNull(reader.GetOrdinal("OperatorSiteId")) ? 0 : reader.GetInt64("OperatorSiteId");
            var operatorSiteName = reader.IsDBNull(reader.GetOrdinal("OperatorSiteName")) ? String.Empty : reader.GetString("OperatorSiteName");
            var operatorGroupId = reader.IsDBNull(reader.GetOrdinal("OperatorGroupId")) ? 0 : reader.GetInt64("OperatorGroupId");
            var operatorGroupName = reader.IsDBNull(reader.GetOrdinal("OperatorGroupName")) ? String.Empty : reader.GetString("OperatorGroupName");
            var operatorUserId = reader.IsDBNull(reader.GetOrdinal("OperatorUserId")) ? 0 : reader.GetInt64("OperatorUserId");
            var operatorUsername = reader.IsDBNull(reader.GetOrdinal("OperatorUsername")) ? String.Empty : reader.GetString("OperatorUsername");
            UserPermissionType? operatorUserRole;
            // A NULL role stays null, but a non-NULL value that is not an exact member name falls
            // back to Viewer. Enum.IsDefined with a string matches names only and is
            // case-sensitive, so "3", or a name that differs only in letter case, becomes Viewer.
            if (!reader.IsDBNull(reader.GetOrdinal("OperatorUserRole")))
            {
                operatorUserRole = Enum.IsDefined(typeof(UserPermissionType), reader.GetString("OperatorUserRole")) ? Enum.Parse<UserPermissionType>(reader.GetString("OperatorUserRole")) : UserPermissionType.Viewer;
            }
            else
            {
                operatorUserRole = null;
            }
            // Severity follows the same three-way rule: NULL gives null, an exact member name is
            // parsed, and anything else becomes Alert. OperationType and Operation fall back to
            // NONE in the same way.
            MessageLevel? severity = !reader.IsDBNull(reader.GetOrdinal("Severity")) ? Enum.IsDefined(typeof(MessageLevel), reader.GetString("Severity")) ? Enum.Parse<MessageLevel>(reader.GetString("Severity")) : MessageLevel.Alert : null;
            OperationTypeEnum? operationType = !reader.IsDBNull(reader.GetOrdinal("OperationType")) ? Enum.IsDefined(typeof(OperationTypeEnum), reader.GetString("OperationType")) ? Enum.Parse<OperationTypeEnum>(reader.GetString("OperationType")) : OperationTypeEnum.NONE : null;
            OperationEnum? operation = !reader.IsDBNull(reader.GetOrdinal("Operation")) ? Enum.IsDefined(typeof(OperationEnum), reader.GetString("Operation")) ? Enum.Parse<OperationEnum>(reader.GetString("Operation")) : OperationEnum.NONE : null;
            // Unlike the site, group and user names, these four text columns stay null when NULL,
            // so consumers must handle null here.
            var serverName = reader.IsDBNull(reader.GetOrdinal("ServerName")) ? null : reader.GetString("ServerName");
            var serverIP = reader.IsDBNull(reader.GetOrdinal("ServerIP")) ? null : reader.GetString("ServerIP");
            var title = reader.IsDBNull(reader.GetOrdinal("MessageTitle")) ? null : reader.GetString("MessageTitle");
            var fullMessage = reader.IsDBNull(reader.GetOrdinal("FullMessage")) ? null : reader.GetString("FullMessage");
            var lastSeenId = reader.IsDBNull(reader.GetOrdinal("LastSeenMessageId")) ? 0 : reader.GetInt64("LastSeenMessageId");

            return new MessageOutputRow(id, executionDt, targetSiteId, targetSiteName, operatorSiteId, operatorSiteName, operatorGroupId, operatorGroupName, operatorUserId, operatorUsername, operatorUserRole, severity, operationType, operation, serverName, serverIP, title, fullMessage, lastSeenId);
        }
    }

    /// <summary>
    /// Holds the count of matching records reported alongside a page of messages. The class also
    /// hosts the single-message builder and a schema-column check.
    /// </summary>
    public class MessagesSummaryResult
    {
        public long NumOfRecords { get; set; }

        /// <summary>
        /// Reads only the first row. An empty reader and a NULL NumOfRecords both give a result
        /// with NumOfRecords 0, never a null result.
        /// </summary>
        public static MessagesSummaryResult? CreateMessagesSummary(DbDataReader reader, StreamWriter? writer = null)
        {
            MessagesSummaryResult result = new MessagesSummaryResult();

            if (!reader.Read())
            {
                return result;
            }

            result.NumOfRecords = reader.IsDBNull(reader.GetOrdinal("NumOfRecords")) ? 0 : reader.GetInt64("NumOfRecords");

            return result;
        }

        /// <summary>
        /// Reads only the first row. With no row, MessageTitle and Message stay null; with a row,
        /// NULL columns become String.Empty. So null marks a missing record and an empty string
        /// marks a blank one.
        /// </summary>
        public static SingleMessageResult CreateSingleMessageResult(DbDataReader reader, StreamWriter? writer = null)
        {
            SingleMessageResult result = new SingleMessageResult();

            if (!reader.Read())
            {
                return result;
            }
            
            result.MessageTitle = reader.IsDBNull(reader.GetOrdinal("MessageTitle")) ? String.Empty : reader.GetString("MessageTitle");
            result.Message = reader.IsDBNull(reader.GetOrdinal("Message")) ? String.Empty : reader.GetString("Message");
            
            return result;
        }

        /// <summary>
        /// Scans a schema table, such as one from DbDataReader.GetSchemaTable, and compares each
        /// ColumnName with an exact, case-sensitive match. A null table or no match returns false.
        /// </summary>
        public static bool IsColumnExists(DataTable schemaTable, string columnName)
        {
            if (schemaTable != null)
            {
                foreach (DataRow row in schemaTable.Rows)
                {
                    if (row["ColumnName"].ToString() == columnName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    public class MessagesResult
    {
        public List<MessageOutputRow> DataRows { get; set; }

        public MessagesSummaryResult Summary { get; set; }
    }
    
    public class SingleMessageResult
    {
        public string MessageTitle { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// ExportId names the export. The CSV file and its status file in the export folder are named
    /// after it.
    /// </summary>
    public class MessagesExportResult
    {
        public string ExportId { get; set; }

        /// <summary>
        /// Writes a header, then one line per row, reusing BuildMessagesRow. The writer is neither
        /// flushed nor closed here, so the caller still owns it. Returns true, boxed as object,
        /// once the reader is exhausted.
        /// </summary>
        public static object ExportMessagesRows(DbDataReader reader, StreamWriter writer)
        {
            // The header has seventeen columns; ServerIP and LastSeenMessageId are read but not
            // exported. Any change here must be matched in the concatenation order below, or
            // values will land under the wrong headings.
            writer.WriteLine($"Id,Date,Severity,OperationType,Operation,TargetSiteId,TargetSiteName,OperatorSiteId,OperatorSiteName,OperatorGroupId,OperatorGroupName,OperatorUserId,OperatorUsername,OperatorUserRole,ServerName,MessageTitle,FullMessage");
            while (reader.Read())
            {
                MessageOutputRow row = MessageOutputRow.BuildMessagesRow(reader);
                // Each value goes through StatisticsExportResult.EscapeValue and is joined with
                // commas, in header order.
                var rowString =
                    StatisticsExportResult.EscapeValue(row.Id) + "," +
                    StatisticsExportResult.EscapeValue(row.Date) + "," +
                    StatisticsExportResult.EscapeValue(row.Severity) + "," +
                    StatisticsExportResult.EscapeValue(row.OperationType) + "," +
                    StatisticsExportResult.EscapeValue(row.Operation) + "," +
                    StatisticsExportResult.EscapeValue(row.TargetSiteId) + "," +
                    StatisticsExportResult.EscapeValue(row.TargetSiteName) + "," +
                    StatisticsExportResult.EscapeValue(row.OperatorSiteId) + "," +
                    StatisticsExportResult.EscapeValue(row.OperatorSiteName) + "," +
                    StatisticsExportResult.EscapeValue(row.OperatorGroupId) + "," +
                    StatisticsExportResult.EscapeValue(row.OperatorGroupName) + "," +
                    StatisticsExportResult.EscapeValue(row.OperatorUserId) + "," +
                    StatisticsExportResult.EscapeValue(row.OperatorUsername) + "," +
                    StatisticsExportResult.EscapeValue(row.OperatorUserRole) + "," +
                    StatisticsExportResult.EscapeValue(row.ServerName) + "," +
                    StatisticsExportResult.EscapeValue(row.MessageTitle) + "," +
                    StatisticsExportResult.EscapeValue(row.FullMessage);
                writer.WriteLine(rowString);
            }
            return true;
        }
    }
}

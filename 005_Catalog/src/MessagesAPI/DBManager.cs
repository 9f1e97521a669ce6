using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Catalog.API.Utilities;
using Catalog.Model;
using Catalog.StatisticsAPI;
using IxvaTo.Common;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using Catalog.CatalogDBProviders;

namespace Catalog.MessagesAPI
{
    /// <summary>
    /// Reads and writes the messages database (the schema the database tool creates beside the
    /// catalog, of the catalog's database type).
    /// </summary>
    public class DBManager
    {
        /// <summary>
        /// Each call opens a new connection, which the caller disposes.
        /// </summary>
        private DbConnection OpenConnection() => SchemaDatabase.Open(DBSchema.Messages);

        private int Execute(string sql, params (string Name, object Value)[] parameters) => SchemaDatabase.Execute(DBSchema.Messages, sql, parameters);

        private static string Text(string value) => SchemaDatabase.Text(value);

        private static string Number(long? value) => SchemaDatabase.Number(value);

        public void TestDBConnect()
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // The version query only proves that the database answers. Its result is discarded.
            command.CommandText = Queries.GetVer;
            command.ExecuteScalar();
        }

        /// <summary>
        /// Each Generate...ValuesString method gives one bracketed row for the multi-row inserts
        /// below, e.g. (3, 'Main').
        /// </summary>
        public string GenerateTargetSitesValuesString(CatalogSite site) => $"({Number(site.Id)}, {Text(site.Name)})";

        public string GenerateOperatorSitesValuesString(CatalogSite site) => $"({Number(site.Id)}, {Text(site.Name)})";

        /// <summary>
        /// A group or user with no site writes NULL as the site id.
        /// </summary>
        public string GenerateOperatorGroupsValuesString(CatalogGroup group) => $"({Number(group.Id)}, {Number(group.Site?.Id)}, {Text(group.Name)})";

        public string GenerateOperatorUsersValuesString(CatalogUser user) => $"({Number(user.Id)}, {Number(user.Site?.Id)}, {Text(user.Username)}, {Number((long?)user.Permission?.Id)})";

        /// <summary>
        /// Enum rows hold the numeric value and the member name, e.g. (value, 'Name').
        /// </summary>
        public string GenerateOperationTypesValuesString(OperationTypeEnum type) => $"({(int)type}, {Text(type.ToString())})";

        public string GenerateOperationsValuesString(OperationEnum operation) => $"({(int)operation}, {Text(operation.ToString())})";

        /// <summary>
        /// The date is converted to UTC and written as invariant text to the second, so fractions
        /// of a second are dropped.
        /// </summary>
        public string GenerateDataValuesString(MessageInputRow row) =>
            $"({Text(row.Date.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))}, {Number(row.TargetSite?.Id)}, {Number(row.OperatorSite?.Id)}, {Number(row.OperatorGroup?.Id)}, {Number(row.OperatorUser?.Id)}, " +
            $"{(int)row.Severity}, {(int)row.OperationType}, {(int)row.Operation}, {Text(row.ServerName)}, {Text(row.ServerIP)}, {Text(row.MessageTitle)}, {Text(row.Message)})";

        /// <summary>
        /// Inserts or updates the rows the messages refer to; false when a statement fails.
        /// </summary>
        public bool InsertForeignKeysRows(List<string> targetSites, List<string> operatorSites, List<string> operatorGroups, List<string> operatorUsers, List<string> operationTypes, List<string> operations)
        {
            try
            {
                var statements = new (string Sql, List<string> Values)[]
                {
                    (Queries.InsertTargetSites, targetSites), (Queries.InsertOperatorSites, operatorSites),
                    (Queries.InsertOperatorGroups, operatorGroups), (Queries.InsertOperatorUsers, operatorUsers),
                    (Queries.InsertOperationTypes, operationTypes), (Queries.InsertOperations, operations)
                };
                // Empty lists are skipped, since an insert with no value rows is not valid SQL.
                // Each statement runs on its own connection, in this order, so a failure leaves
                // the earlier ones written.
                foreach (var (sql, values) in statements.Where(s => s.Values.Count > 0))
                {
                    // Each query holds a {0} that takes the comma-joined value rows.
                    Execute(string.Format(CultureInfo.InvariantCulture, sql, string.Join(", ", values)));
                }
                return true;
            }
            catch (Exception e)
            {
                LanriDor.Logger.Error("Failed to write the messages' references", e);
                return false;
            }
        }

        public void InsertDataRows(List<string> values)
        {
            // An empty batch executes nothing.
            if (values.Count > 0)
                Execute(string.Format(CultureInfo.InvariantCulture, Queries.InsertDataRows, string.Join(", ", values)));
        }

        public void RemoveMessages(long? siteId)
        {
            // The {ifnullfunctionname} placeholder becomes COALESCE, and a null site id is passed
            // as 0.
            Execute(Queries.DeleteMessages.Replace("{ifnullfunctionname}", "COALESCE"), ("@siteId", siteId ?? 0));
        }

        /// <summary>
        /// Runs synchronously and returns a task that is already completed.
        /// </summary>
        public Task SetLastSeenId(CatalogUser user, long lastSeenId)
        {
            Execute(Queries.SetLastSeenId, ("@id", user.Id), ("@siteId", user.Site?.Id), ("@username", user.Username),
                ("@userRoleId", (long?)user.Permission?.Id), ("@lastSeenMessageId", lastSeenId));
            return Task.CompletedTask;
        }
            /// <summary>
        /// The where clause of a parsed search: each comparison names a column of the data table
        /// and its value is passed as a parameter. With currentSiteDataOnly, only the target
        /// site's rows are read.
        /// </summary>
        private static string BuildWhere(ExpressionDescriptor nodes, CatalogSite targetSite, bool? currentSiteDataOnly, DbCommand command)
        {
            // An empty tree and no site filter give an empty string, so the query has no WHERE at
            // all.
            var conditions = new List<string>();
            if (nodes != null && !nodes.IsEmpty)
                conditions.Add(BuildCondition(nodes, command));
            // A null currentSiteDataOnly counts as false.
            if (currentSiteDataOnly == true && targetSite != null)
                conditions.Add(AddParameter(command, targetSite.Id, "data.TargetSiteId = {0}"));
            return conditions.Count == 0 ? "" : "WHERE " + string.Join(" AND ", conditions);
        }

        private static string BuildCondition(ExpressionDescriptor node, DbCommand command)
        {
            // A node with either child is a binary group. Both sides are built recursively and
            // bracketed, and parameter numbers run on across them.
            if (node.LeftExpression != null || node.RightExpression != null)
                return "(" + BuildCondition(node.LeftExpression, command) + " " + node.LogicalOperator + " " + BuildCondition(node.RightExpression, command) + ")";
            // Only letters and digits of the field name are kept, e.g. "Target_Site Id" gives
            // TargetSiteId.
            string column = new string(node.FieldName.Where(char.IsLetterOrDigit).ToArray());
            // An operator not in this list falls back to "=", so LIKE or unknown text compares for
            // equality.
            string op = new[] { "=", "!=", "<>", "<", ">", "<=", ">=" }.Contains(node.ComparisonOperator) ? node.ComparisonOperator : "=";
            // Columns are qualified with "data.", the alias the message queries give the messages
            // table.
            return AddParameter(command, node.FieldValue, "data." + column + " " + op + " {0}");
        }

        private static string AddParameter(DbCommand command, object value, string format)
        {
            var parameter = command.CreateParameter();
            // Names follow the parameter count, @p0, @p1 and so on, so they stay unique on one
            // command.
            parameter.ParameterName = "@p" + command.Parameters.Count;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return string.Format(CultureInfo.InvariantCulture, format, parameter.ParameterName);
        }

        public async Task<MessagesResult> ReadMessagesAsync(CatalogSite targetSite, CatalogUser currentUser, ExpressionDescriptor nodes, int? maxRecords, int? skipRecords,
            string sortByColumn, bool? isOrderByDesc, bool? includeSummary, bool? currentSiteDataOnly, Metadata? metadata)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            string where = BuildWhere(nodes, targetSite, currentSiteDataOnly, command);
            // The default sort is by message id. A given column is cut to its letters and digits.
            string sortColumn = string.IsNullOrEmpty(sortByColumn) ? "data.Id" : new string(sortByColumn.Where(char.IsLetterOrDigit).ToArray());
            // Every joined table has an Id; the messages' own is meant.
            sortColumn = sortColumn.Equals("Id", StringComparison.OrdinalIgnoreCase) ? "data.Id" : sortColumn;
            string orderBy = "ORDER BY " + sortColumn + (isOrderByDesc == true ? " DESC" : " ASC");
            // Unset paging reads from row 0 up to int.MaxValue rows. The last placeholder always
            // gets the condition 1 = 1.
            command.CommandText = string.Format(CultureInfo.InvariantCulture, Queries.GetMessages, where, orderBy, maxRecords ?? int.MaxValue, skipRecords ?? 0,
                currentUser?.Id ?? 0, "1 = 1");
            var result = new MessagesResult();
            using (var reader = await command.ExecuteReaderAsync())
            {
                result.DataRows = MessageOutputRow.CreateData(reader);
            }
            // The summary reuses the command and its parameters, so the WHERE built above still
            // binds. The first reader is disposed before this one opens.
            if (includeSummary == true)
            {
                command.CommandText = string.Format(CultureInfo.InvariantCulture, Queries.MessagesSummaryAllRecordsQuery, where);
                using var reader = await command.ExecuteReaderAsync();
                result.Summary = MessagesSummaryResult.CreateMessagesSummary(reader);
            }
            return result;
        }

        public async Task<SingleMessageResult> ReadSingleMessageAsync(CatalogSite targetSite, CatalogUser currentUser, ExpressionDescriptor nodes)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Passes false, so a single-message lookup never adds the site filter.
            command.CommandText = string.Format(CultureInfo.InvariantCulture, Queries.MessagesSingleResultQuery, BuildWhere(nodes, targetSite, false, command));
            using var reader = await command.ExecuteReaderAsync();
            return MessagesSummaryResult.CreateSingleMessageResult(reader);
        }

        /// <summary>
        /// The columns auto-complete serves: its query, the column its value is matched on and the
        /// Id column excludeIds leave out.
        /// </summary>
        internal static readonly Dictionary<string, (string Query, string Column, string Id)> AutoCompleteColumns = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            { "TargetSiteId", (Queries.AutoCompleteTargetSiteId, "Id", "Id") }, { "TargetSiteName", (Queries.AutoCompleteTargetSiteName, "SiteName", "Id") },
            { "OperatorSiteId", (Queries.AutoCompleteOperatorSiteId, "Id", "Id") }, { "OperatorSiteName", (Queries.AutoCompleteOperatorSiteName, "SiteName", "Id") },
            { "OperatorGroupId", (Queries.AutoCompleteOperatorGroupId, "Id", "Id") }, { "OperatorGroupName", (Queries.AutoCompleteOperatorGroupName, "GroupName", "Id") },
            { "OperatorUserId", (Queries.AutoCompleteOperatorUserId, "Id", "Id") }, { "OperatorUsername", (Queries.AutoCompleteOperatorUsername, "Username", "Id") },
            { "OperatorUserRole", (Queries.AutoCompleteOperatorUserRole, "userroles.UserRoleName", "userroles.Id") }, { "Severity", (Queries.AutoCompleteSeverity, "SeverityName", "Id") },
            { "OperationType", (Queries.AutoCompleteOperationTypes, "OperationTypeName", "Id") }, { "Operation", (Queries.AutoCompleteOperations, "OperationName", "Id") }
        };

        /// <summary>
        /// Values of one message column that contain searchString, leaving out the rows whose Id is
        /// in excludeIds.
        /// </summary>
        public async Task<List<AutoCompleteResult>> AutoCompleteSearch(CatalogSite targetSite, CatalogUser currentUser, string columnName, string searchString, int? maxRecords, int? skipRecords, List<long> excludeIds, Metadata metadata)
        {
            // Column names match ignoring case. A null or unknown column throws.
            if (columnName == null || !AutoCompleteColumns.TryGetValue(columnName, out var target))
                throw new ReportsAPIException($"Auto-complete is not supported for the column '{columnName}'");
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // The value is matched as a substring of the column's text form. A null or empty
            // searchString gives %%, which matches every non-null value.
            var conditions = new List<string> { AddParameter(command, "%" + searchString + "%", "CAST(" + target.Column + " AS VARCHAR) LIKE {0}") };
            if (excludeIds != null && excludeIds.Count > 0)
                conditions.Add(target.Id + " NOT IN (" + string.Join(", ", excludeIds.Select(id => AddParameter(command, id, "{0}"))) + ")");
            // The LIKE condition is always present, so the WHERE is never empty.
            command.CommandText = string.Format(CultureInfo.InvariantCulture, target.Query, "WHERE " + string.Join(" AND ", conditions), maxRecords ?? int.MaxValue, skipRecords ?? 0);
            using var reader = await command.ExecuteReaderAsync();
            return AutoCompleteResult.CreateAutoCompleteResult(reader);
        }

        public async Task ExportMessages(string exportCsvPath, CatalogSite targetSite, CatalogUser currentUser, ExpressionDescriptor nodes, bool? currentSiteDataOnly, Metadata? metadata)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // An export reads every matching row in id order, with no paging.
            command.CommandText = string.Format(CultureInfo.InvariantCulture, Queries.GetMessages, BuildWhere(nodes, targetSite, currentSiteDataOnly, command),
                "ORDER BY data.Id", int.MaxValue, 0, currentUser?.Id ?? 0, "1 = 1");
            using var reader = await command.ExecuteReaderAsync();
            // StreamWriter creates or overwrites the file and writes UTF-8.
            using var writer = new StreamWriter(exportCsvPath);
            MessagesExportResult.ExportMessagesRows(reader, writer);
        }
    }
}

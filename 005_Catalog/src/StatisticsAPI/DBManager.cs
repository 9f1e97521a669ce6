using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Catalog.API.Utilities;
using Catalog.Model;
using IxvaTo.Common;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using Catalog.CatalogDBProviders;

namespace Catalog.StatisticsAPI
{
    /// <summary>
    /// Reads and writes the statistics database (the sgstatistics schema the database tool creates
    /// beside the catalog, of the catalog's database type).
    /// </summary>
    public class DBManager
    {
        /// <summary>
        /// The overview covers the last OverviewDays days, one bucket per data row hour.
        /// </summary>
        private const int OverviewDays = 30;

        /// <summary>
        /// The report columns a search string or a sort may name, and the expression of ReportsQuery
        /// each stands for; any other name is read as a column of the data table.
        /// </summary>
        private static readonly Dictionary<string, string> ReportColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "LayerName", "layers.LayerName" }, { "LayerType", "layers.LayerType" }, { "ServiceType", "servicetypes.ServiceTypeName" },
            { "DataSiteName", "datasites.SiteName" }, { "UserSiteId", "usersites.Id" }, { "UserSiteName", "usersites.SiteName" },
            { "GroupName", "groups.GroupName" }, { "Username", "users.Username" }, { "PublicProjectName", "layers2.LayerName" },
            { "Date", "data.ExecutionDt" }, { "TotalSize", "data.TotalSize" }
        };

        /// <summary>
        /// The columns auto-complete serves: its query and the column its value is matched on.
        /// </summary>
        internal static readonly Dictionary<string, (string Query, string Column)> AutoCompleteColumns = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            { "LayerId", (Queries.AutoCompleteLayerId, "Id") }, { "LayerName", (Queries.AutoCompleteLayerName, "LayerName") },
            { "PublicProjectId", (Queries.AutoCompletePublicProjectId, "Id") }, { "PublicProjectName", (Queries.AutoCompletePublicProjectName, "LayerName") },
            { "LayerType", (Queries.AutoCompleteLayerType, "LayerType") }, { "ServiceType", (Queries.AutoCompleteServiceType, "ServiceTypeName") },
            { "DataSiteId", (Queries.AutoCompleteSiteId, "Id") }, { "DataSiteName", (Queries.AutoCompleteSiteName, "SiteName") },
            { "UserSiteId", (Queries.AutoCompleteSiteId, "Id") }, { "UserSiteName", (Queries.AutoCompleteSiteName, "SiteName") },
            { "GroupId", (Queries.AutoCompleteGroupId, "Id") }, { "GroupName", (Queries.AutoCompleteGroupName, "GroupName") },
            { "UserId", (Queries.AutoCompleteUserId, "Id") }, { "Username", (Queries.AutoCompleteUsername, "Username") }
        };

        /// <summary>
        /// Every connection goes to the statistics schema, not the catalog one.
        /// </summary>
        private DbConnection OpenConnection() => SchemaDatabase.Open(DBSchema.SGStatistics);

        private static void AddParameters(DbCommand command, params (string Name, object Value)[] parameters) => SchemaDatabase.AddParameters(command, parameters);

        private int Execute(string sql, params (string Name, object Value)[] parameters) => SchemaDatabase.Execute(DBSchema.SGStatistics, sql, parameters);

        private static string Text(string value) => SchemaDatabase.Text(value);

        private static string Number(long? value) => SchemaDatabase.Number(value);

        /// <summary>
        /// The hour bucket of a row, as ExecutionDt stores it (UTC).
        /// </summary>
        private static string Hour(DateTime date)
        {
            // Truncates to the hour in UTC: 14:37:12 at UTC+2 becomes "... 12:00:00". The
            // invariant culture keeps the text the same on every server locale.
            var utc = date.ToUniversalTime();
            return new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The days the overview covers, oldest first, at midnight UTC.
        /// </summary>
        public static List<DateTime> GetOverviewDatesRange()
        {
            var today = DateTime.UtcNow.Date;
            // i from 0 to 29 gives today minus 29 days up to today, oldest first.
            return Enumerable.Range(0, OverviewDays).Select(i => today.AddDays(i - OverviewDays + 1)).ToList();
        }

        /// <summary>
        /// Opens the statistics database and writes the service types the report joins on.
        /// </summary>
        public void Connect()
        {
            // An upsert, so it may run on every start, and stored names follow the enum's member
            // names.
            foreach (SGServiceType type in Enum.GetValues(typeof(SGServiceType)))
            {
                Execute("INSERT INTO servicetypes (Id, ServiceTypeName) VALUES (@id, @name) ON CONFLICT (Id) DO UPDATE SET ServiceTypeName = EXCLUDED.ServiceTypeName; ",
                    ("@id", (long)type), ("@name", type.ToString()));
            }
        }

        /// <summary>
        /// Values tuples for the inserts of InsertForeignKeysRows; their order must match the
        /// insert's column list.
        /// </summary>
        public string GenerateSitesValuesString(CatalogSite site) => $"({Number(site.Id)}, {Text(site.Name)})";

        public string GenerateGroupsValuesString(CatalogGroup group) => $"({Number(group.Id)}, {Number(group.Site?.Id)}, {Text(group.Name)})";

        public string GenerateUsersValuesString(CatalogUser user) => $"({Number(user.Id)}, {Number(user.Site?.Id)}, {Text(user.Username)}, {Number((long?)user.Permission?.Id)})";

        public string GenerateLayersValuesString(SpatialItem layer) => $"({Number(layer.Id)}, {Number(layer.ItemUser?.Site?.Id)}, {Text(layer.Name)}, {Text(layer.Type.ToString())})";

        /// <summary>
        /// The time is stored as its hour bucket; the public project flag is 1 exactly when
        /// PublicProjectLayer is set.
        /// </summary>
        public string GenerateDataValuesString(TargetTableEnum targetTable, StatisticInputRow row) =>
            $"({Number(row.Layer?.Id)}, {Text(Hour(row.ExecutionDt))}, {(int)row.ServiceTypeId}, {Text(row.ServerName)}, {Text(row.ServerIP)}, {Number(row.RowSite?.Id)}, " +
            $"{Number(row.RowGroup?.Id)}, {Number(row.RowUser?.Id)}, {Text(row.RequestIP)}, {Text(row.SessionId)}, {(row.PublicProjectLayer != null ? 1 : 0)}, {Number(row.PublicProjectLayer?.Id)}, " +
            $"{Number(row.TotalSize)}, {Number(row.TotalRequests)}, {Text(row.UploadFullPath)}, {Text(row.UploadFileName)}, {Number(row.FileOriginalSize)}, {Number(row.TotalUploaded)})";

        /// <summary>
        /// Inserts or updates the rows the data rows refer to; false when a statement fails.
        /// </summary>
        public bool InsertForeignKeysRows(List<string> sites, List<string> usersSites, List<string> groups, List<string> users, List<string> layers)
        {
            try
            {
                // Sites go first, as groups, users and layers carry a site id. Sites and layers
                // are deduplicated.
                var statements = new (string Sql, List<string> Values)[]
                {
                    (Queries.InsertSites, sites.Union(usersSites).ToList()), (Queries.InsertGroups, groups),
                    (Queries.InsertUsers, users), (Queries.InsertLayers, layers.Distinct().ToList())
                };
                // An empty list is skipped, since an insert with no values is not valid SQL.
                foreach (var (sql, values) in statements.Where(s => s.Values.Count > 0))
                {
                    // A failing statement ends the loop; the statements run before it stay
                    // written.
                    Execute(string.Format(CultureInfo.InvariantCulture, sql, string.Join(", ", values)));
                }
                return true;
            }
            catch (Exception e)
            {
                LanriDor.Logger.Error("Failed to write the statistics' references", e);
                return false;
            }
        }

        /// <summary>
        /// Adds the rows (upload rows with isUpload) to the data table; false when the insert fails.
        /// </summary>
        public bool InsertDataRows(List<string> values, bool isUpload = false)
        {
            try
            {
                if (values.Count > 0)
                    Execute(string.Format(CultureInfo.InvariantCulture, (isUpload ? Queries.InsertUploadRows : Queries.InsertDataRows).Replace("{targetTableName}", "data."), string.Join(", ", values)));
                return true;
            }
            catch (Exception e)
            {
                LanriDor.Logger.Error("Failed to write statistics", e);
                return false;
            }
        }

        public async Task<List<OverviewItem>> ReadOverviewGlobal()
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Queries.ServerOverviewQuery;
            // The start is midnight UTC of the oldest overview day.
            AddParameters(command, ("@date", Hour(GetOverviewDatesRange()[0])));
            using var reader = await command.ExecuteReaderAsync();
            return OverviewResult.CreateOverviewGlobalResult(reader, null);
        }

        public async Task<Dictionary<long, List<OverviewItem>>> ReadOverviewPerSite()
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = Queries.SiteOverviewQuery;
            AddParameters(command, ("@date", Hour(GetOverviewDatesRange()[0])));
            using var reader = await command.ExecuteReaderAsync();
            return OverviewResult.CreateOverviewPerSiteResult(reader, null);
        }

        private static string Column(string name)
        {
            // Only letters and digits are kept, so a name adds nothing else to the SQL. Known
            // names map case-insensitively to their joined expression: "Total Size" becomes
            // data.TotalSize.
            string column = new string((name ?? "").Where(char.IsLetterOrDigit).ToArray());
            return ReportColumns.TryGetValue(column, out var expression) ? expression : "data." + column;
        }

        /// <summary>
        /// The where clause of a parsed search: each comparison names a report column and its value
        /// is passed as a parameter. With currentSiteDataOnly, only the target site's rows are read.
        /// </summary>
        private static string BuildWhere(ExpressionDescriptor nodes, CatalogSite targetSite, bool? currentSiteDataOnly, DbCommand command)
        {
            var conditions = new List<string>();
            // An empty search without currentSiteDataOnly gives an empty string, and all rows are
            // read.
            if (nodes != null && !nodes.IsEmpty)
                conditions.Add(BuildCondition(nodes, command));
            if (currentSiteDataOnly == true && targetSite != null)
                conditions.Add(AddParameter(command, targetSite.Id, "data.DataSiteId = {0}"));
            return conditions.Count == 0 ? "" : "WHERE " + string.Join(" AND ", conditions);
        }

        private static string BuildCondition(ExpressionDescriptor node, DbCommand command)
        {
            // A node with children is a logical join; both children are built recursively inside
            // parentheses.
            if (node.LeftExpression != null || node.RightExpression != null)
                return "(" + BuildCondition(node.LeftExpression, command) + " " + node.LogicalOperator + " " + BuildCondition(node.RightExpression, command) + ")";
            // Any other operator becomes "=".
            string op = new[] { "=", "!=", "<>", "<", ">", "<=", ">=" }.Contains(node.ComparisonOperator) ? node.ComparisonOperator : "=";
            // Both sides compare as text, so < and > order lexically: "10" < "9" holds.
            return AddParameter(command, node.FieldValue?.ToString(), "CAST(" + Column(node.FieldName) + " AS VARCHAR) " + op + " {0}");
        }

        private static string AddParameter(DbCommand command, object value, string format)
        {
            var parameter = command.CreateParameter();
            // Names run @p0, @p1, ... by count, so they stay unique within one command.
            parameter.ParameterName = "@p" + command.Parameters.Count;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return string.Format(CultureInfo.InvariantCulture, format, parameter.ParameterName);
        }

        public async Task<StatisticsResult> ReadReports(CatalogSite targetSite, CatalogUser currentUser, ExpressionDescriptor nodes, int? maxRecords, int? skipRecords,
            string sortByColumn, bool? isOrderByDesc, bool? includeSummary, bool? currentSiteDataOnly, Metadata metadata)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            string where = BuildWhere(nodes, targetSite, currentSiteDataOnly, command);
            // With no sort column, rows are ordered by data.Id.
            string orderBy = "ORDER BY " + (string.IsNullOrEmpty(sortByColumn) ? "data.Id" : Column(sortByColumn)) + (isOrderByDesc == true ? " DESC" : " ASC");
            // A null maxRecords means no limit; a null skipRecords means 0.
            command.CommandText = string.Format(CultureInfo.InvariantCulture, Queries.ReportsQuery, where, orderBy, maxRecords ?? int.MaxValue, skipRecords ?? 0);
            var result = new StatisticsResult();
            // The reader is closed before the summary runs on the same connection.
            using (var reader = await command.ExecuteReaderAsync())
            {
                result.DataRows = StatisticOutputRow.CreateReportsRows(reader);
            }
            if (includeSummary == true)
            {
                // Same command, so the where clause's parameters are still bound.
                command.CommandText = string.Format(CultureInfo.InvariantCulture, Queries.ReportsSummaryAllRecordsQuery, where);
                using var reader = await command.ExecuteReaderAsync();
                result.Summary = StatisticsSummaryResult.CreateReportsSummary(reader);
            }
            return result;
        }

        /// <summary>
        /// Values of one report column that contain searchString, leaving out the rows whose Id is
        /// in excludeIds.
        /// </summary>
        public async Task<List<AutoCompleteResult>> AutoCompleteSearch(CatalogSite targetSite, CatalogUser currentUser, string columnName, string searchString, int? maxRecords, int? skipRecords, List<long> excludeIds, Metadata metadata)
        {
            // The column expression comes from the table, never from the caller; an unknown column
            // throws before any connection opens.
            if (columnName == null || !AutoCompleteColumns.TryGetValue(columnName, out var target))
                throw new ReportsAPIException($"Auto-complete is not supported for the column '{columnName}'");
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // The search string is wrapped in %, so % and _ inside it act as wildcards; a null
            // search string matches every value.
            var conditions = new List<string> { AddParameter(command, "%" + searchString + "%", "CAST(" + target.Column + " AS VARCHAR) LIKE {0}") };
            if (excludeIds != null && excludeIds.Count > 0)
                conditions.Add("Id NOT IN (" + string.Join(", ", excludeIds.Select(id => AddParameter(command, id, "{0}"))) + ")");
            command.CommandText = string.Format(CultureInfo.InvariantCulture, target.Query, "WHERE " + string.Join(" AND ", conditions), maxRecords ?? int.MaxValue, skipRecords ?? 0);
            using var reader = await command.ExecuteReaderAsync();
            return AutoCompleteResult.CreateAutoCompleteResult(reader);
        }

        public async Task ExportReports(string exportCsvPath, CatalogSite targetSite, CatalogUser currentUser, ExpressionDescriptor nodes, bool? currentSiteDataOnly, Metadata metadata)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Exports every matching row, unpaged, in Id order.
            command.CommandText = string.Format(CultureInfo.InvariantCulture, Queries.ReportsQuery, BuildWhere(nodes, targetSite, currentSiteDataOnly, command), "ORDER BY data.Id", int.MaxValue, 0);
            using var reader = await command.ExecuteReaderAsync();
            // Creates the file, or overwrites it if it exists.
            using var writer = new StreamWriter(exportCsvPath);
            StatisticsExportResult.ExportReportsRows(reader, writer);
        }
    }
}

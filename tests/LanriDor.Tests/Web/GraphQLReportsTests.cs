using System.Text.Json;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL reports group through the in-process server: the messages the server's own operations write, read, marked seen and exported.</summary>
[Collection("Server core")]
public class GraphQLReportsTests
{
    private const string Operations = "query($s: String) { SystemOperationsReports(searchString: $s, includeSummary: true, sortByColumn: \"Id\", isOrderByDesc: true) { errorMessage summaryDto { numOfRecords } reportsSystemOperationsDtoList { id title operation operatorUserName seenByUser } } }";

    [Fact]
    public async Task MessagesOfTheServersOperationsAreReportedMarkedSeenAndExported()
    {
        await using var server = new GraphQLServer();
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        var name = "Reported" + Guid.NewGuid().ToString("N")[..6];
        await server.Data("mutation($c: CategoryInputDtoInputType) { AddCategory(categoryInputDto: $c) { actionResultDtoList { successStatus } } }", new { c = new { name } });
        var mine = new { s = "OperatorUserId = " + CatalogAPI.Instance.GetUser(SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem, GraphQLServer.Admin).Id };
        JsonElement reports = default, row = default;
        for (var i = 0; i < 50 && row.ValueKind == JsonValueKind.Undefined; i++, Thread.Sleep(200))
        {
            reports = (await server.Data(Operations, mine)).GetProperty("SystemOperationsReports");
            row = reports.GetProperty("reportsSystemOperationsDtoList").EnumerateArray().FirstOrDefault(r => r.GetProperty("operation").GetString() == "ADD_CATEGORY");
        }
        Assert.True(JsonValueKind.Object == row.ValueKind, reports.ToString());
        Assert.Equal(GraphQLServer.Admin, row.GetProperty("operatorUserName").GetString());
        Assert.True(reports.GetProperty("summaryDto").GetProperty("numOfRecords").GetInt64() >= 1);
        var id = row.GetProperty("id").GetInt64();
        var message = await server.Data("query($id: Long!) { GetMessageReportsById(id: $id) { title message } unknown: GetMessageReportsById(id: 999999) { title } }", new { id });
        Assert.Equal(row.GetProperty("title").GetString(), message.GetProperty("GetMessageReportsById").GetProperty("title").GetString());
        Assert.Contains(name, message.GetProperty("GetMessageReportsById").GetProperty("message").GetString());
        Assert.Equal(JsonValueKind.Null, message.GetProperty("unknown").GetProperty("title").ValueKind);

        var seen = (await server.Data("mutation($id: Long!) { SetLastSeenId(systemOperationInputDto: { id: $id }) { actionResultDtoList { successStatus } } }", new { id })).GetProperty("SetLastSeenId");
        Assert.True(seen.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean());
        var reread = (await server.Data(Operations, mine)).GetProperty("SystemOperationsReports").GetProperty("reportsSystemOperationsDtoList");
        Assert.True(reread.EnumerateArray().Single(r => r.GetProperty("id").GetInt64() == id).GetProperty("seenByUser").GetBoolean());
        Assert.Contains("Invalid search string", (await server.Data(Operations, new { s = "OperatorUserId =" })).GetProperty("SystemOperationsReports").GetProperty("errorMessage").GetString());

        var read = await server.Data("{ ReportsType { reportTypes { id } } DataReports(includeSummary: true) { errorMessage summaryDto { numOfRecords } } "
            + "DataOverview { globalOverviewDto { numOfServers } siteOverviewDto { maxSessions } } ExportDataReports { exportId } ExportDataSystemOperations { exportId exportStatusUrl } }");
        Assert.Equal(new[] { "data", "system_operations" }, read.GetProperty("ReportsType").GetProperty("reportTypes").EnumerateArray().Select(t => t.GetProperty("id").GetString()));
        Assert.Equal(JsonValueKind.Null, read.GetProperty("DataReports").GetProperty("errorMessage").ValueKind);
        Assert.Equal(1, read.GetProperty("DataOverview").GetProperty("globalOverviewDto").GetProperty("numOfServers").GetInt32());
        var export = read.GetProperty("ExportDataSystemOperations");
        var exportId = export.GetProperty("exportId").GetString();
        Assert.EndsWith("/api/v1/export/systemoperations/status/" + exportId, export.GetProperty("exportStatusUrl").GetString());
        var csv = Path.Combine(SGServerInit.ExportsSystemOperationsFolder, "default_" + SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem.Id, exportId + ".csv");
        for (var i = 0; i < 50 && !(File.Exists(csv + ".status") && File.ReadAllText(csv + ".status") == "Done"); i++) Thread.Sleep(100);
        Assert.Contains(row.GetProperty("title").GetString(), File.ReadAllText(csv));
        Assert.False(string.IsNullOrEmpty(read.GetProperty("ExportDataReports").GetProperty("exportId").GetString()));

        await server.SignIn("ann", "secret");
        Assert.Equal("Validation_User_Unauthorized", (await server.Data("{ ReportsType { errorMessage } }")).GetProperty("ReportsType").GetProperty("errorMessage").GetString());
        Assert.NotNull(await server.Error("mutation($id: Long!) { SetLastSeenId(systemOperationInputDto: { id: $id }) { actionResultDtoList { successStatus } } }", new { id }));
    }
}

using System.Text.Json;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL reports group through the in-process server: the messages the server's own operations write and the bytes its streamer serves, read, marked seen and exported.</summary>
[Collection("Server core")]
public class GraphQLReportsTests
{
    /// <summary>
    /// Rows are sorted by Id descending, so the newest operations come first and the loop below
    /// only needs the first few ADD_CATEGORY rows.
    /// </summary>
    private const string Operations = "query($s: String) { SystemOperationsReports(searchString: $s, includeSummary: true, sortByColumn: \"Id\", isOrderByDesc: true) { errorMessage summaryDto { numOfRecords } reportsSystemOperationsDtoList { id title operation operatorUserName operatorUserRole severity seenByUser } } }";

    [Fact]
    public async Task MessagesOfTheServersOperationsAreReportedMarkedSeenAndExported()
    {
        // The statistics writer stores its rows at its next pass (about 21 s) once a second has passed since its last write.
        Environment.SetEnvironmentVariable("SGS__ServerConfig__UpdateStatisticsDBPeriodSeconds", "1");
        await using var server = new GraphQLServer();
        // Cleared as soon as the server is built, so the shorter period applies to this server
        // only and not to later servers in the collection.
        Environment.SetEnvironmentVariable("SGS__ServerConfig__UpdateStatisticsDBPeriodSeconds", null);
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        // A random suffix tells this run's category message apart from rows that earlier runs left
        // in the same catalog.
        var name = "Reported" + Guid.NewGuid().ToString("N")[..6];
        await server.Data("mutation($c: CategoryInputDtoInputType) { AddCategory(categoryInputDto: $c) { actionResultDtoList { successStatus } } }", new { c = new { name } });
        // A WFS GetFeature of a layer: the streamer counts its bytes for the data reports.
        var (layer, _) = Core.ServerCoreTests.ImportPointLayer(11, 20.5);
        // The licence must list the Features service before the WFS request is made.
        GraphQLServer.Grant("Features");
        Assert.Contains("11.0,20.5", await (await server.Get("/streamer?service=WFS&version=1.1.0&request=GetFeature&typeName=places_" + layer.CatalogId)).Content.ReadAsStringAsync());
        // Limits the reports to rows whose operator is the admin's user id; a search string with
        // no value after "=" is rejected, as checked further down.
        var mine = new { s = "OperatorUserId = " + CatalogAPI.Instance.GetUser(SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem, GraphQLServer.Admin).Id };
        const string ById = "query($id: Long!) { GetMessageReportsById(id: $id) { title message } unknown: GetMessageReportsById(id: 999999) { title } }";
        JsonElement reports = default, row = default, message = default;
        // Polls up to 50 times, 200 ms apart (about 10 s), because the message row can appear only
        // after the mutation has returned.
        for (var i = 0; i < 50 && row.ValueKind == JsonValueKind.Undefined; i++, Thread.Sleep(200))
        {
            reports = (await server.Data(Operations, mine)).GetProperty("SystemOperationsReports");
            // Only the five newest ADD_CATEGORY rows are opened by id, and a row matches only when
            // its message holds this run's name.
            foreach (var added in reports.GetProperty("reportsSystemOperationsDtoList").EnumerateArray().Where(r => r.GetProperty("operation").GetString() == "ADD_CATEGORY").Take(5))
                if ((message = await server.Data(ById, new { id = added.GetProperty("id").GetInt64() })).GetProperty("GetMessageReportsById").GetProperty("message").GetString().Contains(name))
                {
                    row = added;
                    break;
                }
        }
        // On failure the last reports answer is printed.
        Assert.True(JsonValueKind.Object == row.ValueKind, reports.ToString());
        Assert.Equal((GraphQLServer.Admin, "SUPER_ADMIN", "INFO"), (row.GetProperty("operatorUserName").GetString(), row.GetProperty("operatorUserRole").GetString(), row.GetProperty("severity").GetString()));
        Assert.True(reports.GetProperty("summaryDto").GetProperty("numOfRecords").GetInt64() >= 1);
        var id = row.GetProperty("id").GetInt64();
        Assert.Equal(row.GetProperty("title").GetString(), message.GetProperty("GetMessageReportsById").GetProperty("title").GetString());
        // An unknown id gives a null result rather than a GraphQL error, since Data would fail on
        // any error.
        Assert.Equal(JsonValueKind.Null, message.GetProperty("unknown").GetProperty("title").ValueKind);

        var seen = (await server.Data("mutation($id: Long!) { SetLastSeenId(systemOperationInputDto: { id: $id }) { actionResultDtoList { successStatus } } }", new { id })).GetProperty("SetLastSeenId");
        Assert.True(seen.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean());
        var reread = (await server.Data(Operations, mine)).GetProperty("SystemOperationsReports").GetProperty("reportsSystemOperationsDtoList");
        Assert.True(reread.EnumerateArray().Single(r => r.GetProperty("id").GetInt64() == id).GetProperty("seenByUser").GetBoolean());
        Assert.Contains("Invalid search string", (await server.Data(Operations, new { s = "OperatorUserId =" })).GetProperty("SystemOperationsReports").GetProperty("errorMessage").GetString());

        JsonElement streamed = default;
        // Polls up to 50 times, one second apart, which covers the statistics writer's pass of
        // about 21 s.
        for (var i = 0; i < 50 && streamed.ValueKind == JsonValueKind.Undefined; i++, Thread.Sleep(1000))
            streamed = (await server.Data("{ DataReports(includeSummary: true, sortByColumn: \"Id\", isOrderByDesc: true) { summaryDto { numOfRecords } reportsDataDtoList { layerId layerName size userName serviceType } } }"))
                .GetProperty("DataReports").GetProperty("reportsDataDtoList").EnumerateArray().FirstOrDefault(r => r.GetProperty("layerId").GetInt64() == layer.CatalogId);
        Assert.True(JsonValueKind.Object == streamed.ValueKind, "no data report of the streamed layer");
        Assert.Equal((GraphQLServer.Admin, "FEATURES"), (streamed.GetProperty("userName").GetString(), streamed.GetProperty("serviceType").GetString()));
        Assert.True(streamed.GetProperty("size").GetInt64() > 0);
        var read = await server.Data("{ ReportsType { reportTypes { id } } DataOverview { globalOverviewDto { numOfServers } siteOverviewDto { maxSessions } } "
            + "ExportDataReports { exportId } ExportDataSystemOperations { exportId exportStatusUrl } }");
        Assert.Equal(new[] { "data", "system_operations" }, read.GetProperty("ReportsType").GetProperty("reportTypes").EnumerateArray().Select(t => t.GetProperty("id").GetString()));
        Assert.Equal(1, read.GetProperty("DataOverview").GetProperty("globalOverviewDto").GetProperty("numOfServers").GetInt32());
        var export = read.GetProperty("ExportDataSystemOperations");
        var exportId = export.GetProperty("exportId").GetString();
        Assert.EndsWith("/api/v1/export/systemoperations/status/" + exportId, export.GetProperty("exportStatusUrl").GetString());
        // Exports land in "default_" plus the default site's id, with a ".status" file beside the
        // CSV that reads "Done" once it is finished; the loop waits up to 5 s.
        var csv = Path.Combine(SGServerInit.ExportsSystemOperationsFolder, "default_" + SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem.Id, exportId + ".csv");
        for (var i = 0; i < 50 && !(File.Exists(csv + ".status") && File.ReadAllText(csv + ".status") == "Done"); i++) Thread.Sleep(100);
        Assert.Contains(row.GetProperty("title").GetString(), File.ReadAllText(csv));
        var reportsCsv = Path.Combine(SGServerInit.ExportsReportsFolder, "default_" + SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem.Id, read.GetProperty("ExportDataReports").GetProperty("exportId").GetString() + ".csv");
        for (var i = 0; i < 50 && !(File.Exists(reportsCsv + ".status") && File.ReadAllText(reportsCsv + ".status") == "Done"); i++) Thread.Sleep(100);
        Assert.Contains(streamed.GetProperty("layerName").GetString(), File.ReadAllText(reportsCsv));

        // After switching to "ann", reports answer with an errorMessage, while SetLastSeenId fails
        // with a GraphQL error.
        await server.SignIn("ann", "secret");
        Assert.Equal("Validation_User_Unauthorized", (await server.Data("{ ReportsType { errorMessage } }")).GetProperty("ReportsType").GetProperty("errorMessage").GetString());
        Assert.NotNull(await server.Error("mutation($id: Long!) { SetLastSeenId(systemOperationInputDto: { id: $id }) { actionResultDtoList { successStatus } } }", new { id }));
    }
}

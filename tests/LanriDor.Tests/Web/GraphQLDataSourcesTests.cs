using Catalog;
using Catalog.Model;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL data sources group through the in-process server, signed in as an administrator.</summary>
[Collection("Server core")]
public class GraphQLDataSourcesTests
{
    /// <summary>
    /// Create, update and delete share this selection so each answer carries per-item results, the
    /// data sources and any items awaiting approval.
    /// </summary>
    private const string Result = "{ actionResultDtoList { successStatus errorMessage key } dataSourceDtoList { id name description diskPath dataSourceType } awaitingSpatialItemDtoList { fileName } }";
    private const string Create = "mutation($d: DataSourceInput) { CreateDataSource(dataSourceInputDto: $d) " + Result + " }";
    private const string Update = "mutation($d: DataSourceInput) { UpdateDataSource(dataSourceInputDto: $d) " + Result + " }";

    private const string Verify = "query($c: DataSourceConnctionInput) { DatasourceVerifyConnection(dataSourceVerifyConnctionInputDto: $c) { actionResultDtoList { successStatus errorMessage } } }";

    /// <summary>
    /// True when the first result of the connection check succeeds.
    /// </summary>
    private static async Task<bool> Verified(GraphQLServer server, object connection) =>
        (await server.Data(Verify, new { c = connection })).GetProperty("DatasourceVerifyConnection").GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean();

    /// <summary>
    /// With a null id the input creates, with an id it updates. It describes a scanner source with
    /// no scan and no auto scan, so creating it does not wait for the folder's files to be read.
    /// </summary>
    private static object Input(long? id, string name, string description, string diskPath) => new { id, name, description, diskPath, dataSourceType = "SG_SCANNER",
        publishLevelReadType = "ALL", publishLevelWriteType = "PRIVATE", isAutoScan = false, autoScanPeriod = 0, doScan = false, connectionString = new { } };

    [Fact]
    public async Task ScannerDataSourcesAreCreatedReadUpdatedAndDeleted()
    {
        await using var server = new GraphQLServer();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The folder is given a file so it is not empty. Its content is never read here because
        // doScan is false.
        File.WriteAllBytes(Path.Combine(folder, "roads.shp"), new byte[100]);

        // A non-administrator's create is refused inside the result list, with "not authorized" in
        // the error message.
        await server.SignIn("ann", "secret");
        var refused = (await server.Data(Create, new { d = Input(null, "Shapes", "first", folder) })).GetProperty("CreateDataSource");
        Assert.Contains("not authorized", refused.GetProperty("actionResultDtoList")[0].GetProperty("errorMessage").GetString());

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        Assert.True(await Verified(server, new { diskPath = folder, dataSourceType = "SG_SCANNER", connectionString = new { } }));
        // A subfolder that does not exist fails the connection check.
        Assert.False(await Verified(server, new { diskPath = Path.Combine(folder, "missing"), dataSourceType = "SG_SCANNER", connectionString = new { } }));
        var created = (await server.Data(Create, new { d = Input(null, "Shapes", "first", folder) })).GetProperty("CreateDataSource");
        Assert.True(created.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), created.ToString());
        var id = created.GetProperty("dataSourceDtoList")[0].GetProperty("id").GetInt64();
        Assert.Equal(CatalogDataSourceType.SG_Scanner, CatalogAPI.Instance.GetDataSource(id).DataSourceType);
        // Creating again with the same name and folder reports AlreadyExists instead of adding a
        // second source.
        var duplicate = (await server.Data(Create, new { d = Input(null, "Shapes", "first", folder) })).GetProperty("CreateDataSource");
        Assert.Contains("AlreadyExists", duplicate.GetProperty("actionResultDtoList")[0].GetProperty("errorMessage").GetString());

        var updated = (await server.Data(Update, new { d = Input(id, "Shapes", "second", folder) })).GetProperty("UpdateDataSource");
        Assert.True(updated.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), updated.ToString());
        // No data source has id 999999, so its update fails in the result list.
        var unknown = (await server.Data(Update, new { d = Input(999999, "Nowhere", "x", folder) })).GetProperty("UpdateDataSource");
        Assert.False(unknown.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), unknown.ToString());

        var one = (await server.Data("query($id: Int) { Datasource(dataSourceId: $id) { id name description diskPath } }", new { id })).GetProperty("Datasource");
        Assert.Equal("second", one.GetProperty("description").GetString());
        var all = (await server.Data("{ Datasources(searchString: \"Shapes\") { totalDataSources dataSourceDtoList { id name } } }")).GetProperty("Datasources");
        Assert.Contains(all.GetProperty("dataSourceDtoList").EnumerateArray(), d => d.GetProperty("id").GetInt64() == id);
        var owners = (await server.Data("{ DatasourceOwners { username } }")).GetProperty("DatasourceOwners");
        Assert.Contains(owners.EnumerateArray(), u => u.GetProperty("username").GetString() == GraphQLServer.Admin);
        var access = (await server.Data("query($id: Long) { DataSourceAccess(dataSourceId: $id) { accessEntitiesList { entityId } errorMessages } }", new { id })).GetProperty("DataSourceAccess");
        Assert.Equal(id, access.GetProperty("accessEntitiesList")[0].GetProperty("entityId").GetInt64());

        // One result per id, in the order given. The unknown id fails without stopping the
        // deletion of the real one.
        var deleted = (await server.Data("mutation($ids: [Long]) { DeleteDataSources(dataSourceIds: $ids) " + Result + " }", new { ids = new[] { id, 999999L } })).GetProperty("DeleteDataSources");
        Assert.True(deleted.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), deleted.ToString());
        Assert.False(deleted.GetProperty("actionResultDtoList")[1].GetProperty("successStatus").GetBoolean(), deleted.ToString());
        // The check passes if the deleted source is either gone from the catalog or kept with
        // IsDeleted set.
        Assert.True(CatalogAPI.Instance.GetDataSource(id)?.IsDeleted ?? true);
    }

    /// <summary>Runs against the PostGIS database named by LANRIDOR_TEST_POSTGIS (set by .ci/run); without it the test does nothing.</summary>
    [Fact]
    public async Task PostgreSqlDataSourceKeepsItsPasswordWhenAnUpdateLeavesItBlank()
    {
        // The variable holds an Npgsql connection string. When it is unset the test returns at
        // once and counts as passed.
        var uri = Environment.GetEnvironmentVariable("LANRIDOR_TEST_POSTGIS");
        if (string.IsNullOrEmpty(uri))
            return;
        // The parts of the connection string fill the GraphQL connection fields. The port goes in
        // as a string.
        var csb = new Npgsql.NpgsqlConnectionStringBuilder(uri);
        object Input(long? id, string password) => new { id, name = "Places", description = "gis", dataSourceType = "POSTGRE_SQL_SPATIAL_DATABASE", publishLevelReadType = "ALL",
            publishLevelWriteType = "PRIVATE", isAutoScan = false, autoScanPeriod = 0, doScan = false,
            connectionString = new { server = csb.Host, port = csb.Port.ToString(), database = csb.Database, username = csb.Username, password } };
        await using var server = new GraphQLServer();
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);

        object Connection(string password) => new { dataSourceType = "POSTGRE_SQL_SPATIAL_DATABASE",
            connectionString = new { server = csb.Host, port = csb.Port.ToString(), database = csb.Database, username = csb.Username, password } };
        // A wrong password has to fail the check, so the stored password below is known to matter.
        Assert.True(await Verified(server, Connection(csb.Password)));
        Assert.False(await Verified(server, Connection("wrong")));
        var created = (await server.Data(Create, new { d = Input(null, csb.Password) })).GetProperty("CreateDataSource");
        Assert.True(created.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), created.ToString());
        var id = created.GetProperty("dataSourceDtoList")[0].GetProperty("id").GetInt64();
        // The update sends an empty password. The stored source must keep the one given at
        // creation.
        var updated = (await server.Data(Update, new { d = Input(id, "") })).GetProperty("UpdateDataSource");
        Assert.True(updated.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), updated.ToString());

        var stored = CatalogAPI.Instance.GetDataSource(id);
        Assert.Equal((csb.Database, csb.Password), (stored.ConnDatabase, stored.ConnPassword));
        // Removes the source from the shared database at the end of the test.
        await server.Data("mutation($ids: [Long]) { DeleteDataSources(dataSourceIds: $ids) " + Result + " }", new { ids = new[] { id } });
    }
}

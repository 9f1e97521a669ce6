using System.Text.Json;
using Catalog.API;
using Catalog.Model;
using LanriDor.Tests.Core;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL search group (AutoCompleteSearch) through the in-process server, over each page's catalog or messages columns.</summary>
[Collection("Server core")]
public class GraphQLSearchTests
{
    private const string Search = "query($i: AutoCompleteInput) { AutoCompleteSearch(searchInputDto: $i) { value entityId } }";

    /// <summary>
    /// maxRecords of 1000 keeps the record cap from cutting off the values these asserts look for.
    /// </summary>
    private static object Input(string pageName, string columnName, string searchString, params long[] excludeIds) => new { i = new { pageName, columnName, searchString, maxRecords = 1000, excludeIds } };

    [Fact]
    public async Task AutoCompleteSuggestsEachPagesValues()
    {
        await using var server = new GraphQLServer();
        GraphQLServer.AddUser("val", UserPermissionType.Viewer);
        var (layer, _) = ServerCoreTests.ImportPointLayer(11, 20.5);
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        await server.Data("mutation($c: CategoryInputDtoInputType) { AddCategory(categoryInputDto: $c) { actionResultDtoList { successStatus } } }", new { c = new { name = "Searched" + Guid.NewGuid().ToString("N")[..6] } });
        async Task<JsonElement[]> Suggest(string page, string column, string text, params long[] excludeIds) => (await server.Data(Search, Input(page, column, text, excludeIds))).GetProperty("AutoCompleteSearch").EnumerateArray().ToArray();
        string[] Values(JsonElement[] rows) => rows.Select(r => r.GetProperty("value").GetString()).ToArray();

        var admin = (await Suggest("Users", "username", "gqlad")).Single();
        Assert.Equal(GraphQLServer.Admin, admin.GetProperty("value").GetString());
        // Page and column names match regardless of case, and excluding the admin's entityId
        // leaves nothing for "gqlad".
        Assert.Empty(await Suggest("users", "Username", "gqlad", admin.GetProperty("entityId").GetInt64()));
        Assert.Equal(new[] { "Default" }, Values(await Suggest("Sites", "name", "Defau")));
        Assert.Equal(new[] { "Editors" }, Values(await Suggest("Groups", "Name", "Edit")));
        var dataSource = (await ApiSpatialItem.GetLayerByIdAsync(layer.CatalogId)).dataSource.Name;
        // Dropping the first two characters shows that a match may start inside the value, not
        // only at its start; the name must be longer than two characters.
        Assert.Equal(new[] { dataSource }, Values(await Suggest("Datasources", "name", dataSource[2..])));
        Assert.Contains(await Suggest("Layers", "name", "plac"), r => r.GetProperty("value").GetString().StartsWith("places") && r.GetProperty("entityId").GetInt64() == layer.CatalogId);
        Assert.Contains("Feature", Values(await Suggest("Layers", "type", "Feature")));
        // Nothing has been streamed in this test, so the Reports page has no matching layer name.
        Assert.Empty(await Suggest("Reports", "LayerName", "nothing streamed"));
        var operators = Array.Empty<string>();
        // Operation messages may appear after a delay, so the lookup is retried up to 50 times,
        // 200 ms apart.
        for (var i = 0; i < 50 && operators.Length == 0; i++, Thread.Sleep(200))
            operators = Values(await Suggest("SystemOperationsReports", "OperatorUsername", "gqlad"));
        Assert.Equal(new[] { GraphQLServer.Admin }, operators);

        // An unknown page and a column the page does not offer both fail with a GraphQL error, not
        // an empty list.
        Assert.Equal("pageName value is not valid", await server.Error(Search, Input("Nowhere", "name", "x")));
        Assert.Equal("Not valid column for Users", await server.Error(Search, Input("Users", "password", "x")));
        await server.SignIn("val", GraphQLServer.Password);
        // A Viewer may not search users.
        Assert.NotNull(await server.Error(Search, Input("Users", "username", "gqlad")));
    }
}

using Catalog.Model;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL sites group through the in-process server, signed in as an administrator.</summary>
[Collection("Server core")]
public class GraphQLSitesTests
{
    /// <summary>
    /// Shared result selection for every site mutation below.
    /// </summary>
    private const string Result = "{ actionResultDtoList { successStatus errorMessage key } siteDtoList { id name description isActive } }";

    [Fact]
    public async Task SitesAreCreatedListedUpdatedAndDeleted()
    {
        await using var server = new GraphQLServer();
        // The date is checked on its first ten characters only, so the time part and zone format
        // returned do not matter.
        var input = new { name = "North", description = "first", isActive = true, expirationDate = "2099-01-02T00:00:00Z",
            resourceLimits = new { isLimitSessions = false, isLimitStorage = false, limitSessionsValue = 0, limitStorageValueMB = 0 } };

        // A non-administrator gets a GraphQL error, and no site is created.
        await server.SignIn("ann", "secret");
        Assert.NotNull(await server.Error("mutation($s: SiteInput) { CreateSite(siteInputDto: $s) " + Result + " }", new { s = input }));

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        var created = (await server.Data("mutation($s: SiteInput) { CreateSite(siteInputDto: $s) " + Result + " }", new { s = input })).GetProperty("CreateSite");
        Assert.True(created.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), created.ToString());
        Assert.Equal("North", created.GetProperty("siteDtoList")[0].GetProperty("name").GetString());

        // A duplicate name is reported in actionResultDtoList, not as a GraphQL error.
        var duplicate = (await server.Data("mutation($s: SiteInput) { CreateSite(siteInputDto: $s) " + Result + " }", new { s = input })).GetProperty("CreateSite");
        Assert.False(duplicate.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean());
        Assert.Contains("AlreadyExists", duplicate.GetProperty("actionResultDtoList")[0].GetProperty("errorMessage").GetString());

        // `with` copies the input with only the description changed, so the site is found again by
        // its name.
        var updated = (await server.Data("mutation($s: [SiteInput!]!) { UpdateSites(siteInputDtoList: $s) " + Result + " }",
            new { s = new[] { input with { description = "second" } } })).GetProperty("UpdateSites");
        Assert.True(updated.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), updated.ToString());

        var sites = (await server.Data("{ Sites(searchString: \"North\") { totalSites siteDtoList { name description expirationDate } } }")).GetProperty("Sites");
        var north = sites.GetProperty("siteDtoList").EnumerateArray().Single(s => s.GetProperty("name").GetString() == "North");
        Assert.Equal(("second", "2099-01-02"), (north.GetProperty("description").GetString(), north.GetProperty("expirationDate").GetString()[..10]));
        var current = (await server.Data("{ CurrentUser { currentSite { id } } }")).GetProperty("CurrentUser");
        // Creating a site does not move the signed-in user off the default site.
        Assert.Equal(CatalogAPI.Instance.GetDefaultSite().Id, current.GetProperty("currentSite").GetProperty("id").GetInt64());

        // Results come in the order of the names; the unknown "Nowhere" fails without stopping the
        // deletion of "North".
        var deleted = (await server.Data("mutation { DeleteSites(siteNames: [\"North\", \"Nowhere\"]) " + Result + " }")).GetProperty("DeleteSites");
        Assert.True(deleted.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), deleted.ToString());
        Assert.False(deleted.GetProperty("actionResultDtoList")[1].GetProperty("successStatus").GetBoolean());
        var left = (await server.Data("{ Sites(searchString: \"North\") { totalSites siteDtoList { name } } }")).GetProperty("Sites");
        Assert.DoesNotContain(left.GetProperty("siteDtoList").EnumerateArray(), s => s.GetProperty("name").GetString() == "North");
    }
}

using System.Text;
using System.Text.Json;
using Catalog.Model;
using LanriDor.Settings;

namespace LanriDor.Tests.Web;

/// <summary>The publishing automation (PMAutomation/GetOrganizationDetails) through the in-process server, behind the licence check.</summary>
[Collection("Server core")]
public class PMAutomationTests
{
    /// <summary>
    /// The endpoint reads its parameters from a JSON body even on GET. It answers 200 for failures
    /// too, so success is judged by the body's "status".
    /// </summary>
    private static async Task<JsonElement> Organization(GraphQLServer server, string body)
    {
        var response = await server.Send(new HttpRequestMessage(HttpMethod.Get, "/PMAutomation/GetOrganizationDetails")
            { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        Assert.Equal(200, (int)response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task AnAdminGetsAnOrganizationGroupWithAPublisherAndAViewer()
    {
        await using var server = new GraphQLServer();
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);

        var answer = await Organization(server, "{\"site\": \"Default\", \"orgID\": \"acme42\"}");
        // The whole answer is the message, so a failure shows its reason.
        Assert.True("Success" == answer.GetProperty("status").GetString(), answer.ToString());
        Assert.Equal("acme42_publisher", answer.GetProperty("publisher").GetProperty("username").GetString());
        Assert.False(string.IsNullOrEmpty(answer.GetProperty("viewer").GetProperty("token").GetString()));
        // The organization ID becomes the group's name, and the publisher must be a member of that
        // group.
        var site = SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem;
        var group = CatalogAPI.Instance.GetGroup(site, "acme42");
        Assert.Equal((group.Id, UserPermissionType.Publisher), (CatalogAPI.Instance.GetUser(site, "acme42_publisher")._Group.Id,
            CatalogAPI.Instance.GetUser(site, "acme42_publisher").Permission.GetPermissionType()));
        Assert.Equal(UserPermissionType.Viewer, CatalogAPI.Instance.GetUser(site, "acme42_viewer").Permission.GetPermissionType());

        // Asked again, the organization and its users are reused, the viewer's token with them.
        var token = answer.GetProperty("viewer").GetProperty("token").GetString();
        // A second call for the same organization must reuse the group, the users and the viewer's
        // token rather than make new ones.
        var again = await Organization(server, "{\"site\": \"Default\", \"orgID\": \"acme42\"}");
        Assert.Equal(("Success", token), (again.GetProperty("status").GetString(), again.GetProperty("viewer").GetProperty("token").GetString()));
        // Exactly one group named acme42 proves that no duplicate was made.
        Assert.Single(CatalogAPI.Instance.GetGroups(site), g => g.Name == "acme42");

        // The token signs the viewer's requests in.
        var owner = await server.GetWithoutCookie("/api/v1/isuserowneroflayer?layer=0&token=" + token);
        Assert.True(200 == (int)owner.StatusCode, await owner.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task APublisherABadOrganizationIdAndAnUnknownSiteAreRefused()
    {
        await using var server = new GraphQLServer();
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        // An anonymous-looking ID, an unknown site and a publisher are each refused with a message
        // in the body, not with an HTTP error.
        var bad = await Organization(server, "{\"site\": \"Default\", \"orgID\": \"no-dashes\"}");
        Assert.Equal(("Fail", true), (bad.GetProperty("status").GetString(), bad.GetProperty("message").GetString().Contains("not valid organization ID")));
        Assert.Contains("doesn't exist", (await Organization(server, "{\"site\": \"Nowhere\", \"orgID\": \"x\"}")).GetProperty("message").GetString());

        // A publisher is refused, and the group it asked for must not have been created.
        GraphQLServer.AddUser("pmpublisher", UserPermissionType.Publisher);
        await server.SignIn("pmpublisher", GraphQLServer.Password);
        Assert.Contains("is not allowed", (await Organization(server, "{\"site\": \"Default\", \"orgID\": \"other\"}")).GetProperty("message").GetString());
        Assert.Null(CatalogAPI.Instance.GetGroup(SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem, "other"));
    }
}

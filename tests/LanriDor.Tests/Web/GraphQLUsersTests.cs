using System.Text.Json;
using Catalog.Model;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL users group through the in-process server, signed in as an administrator.</summary>
[Collection("Server core")]
public class GraphQLUsersTests
{
    private const string Result = "{ actionResultDtoList { successStatus errorMessage key } userDtoList { id username displayName group { id } } }";
    private const string Create = "mutation($u: UserInput) { CreateUser(userInputDto: $u) " + Result + " }";

    /// <summary>
    /// Every user is created as PUBLISHER, active, with no session or storage limits.
    /// </summary>
    private static object Input(string username, string displayName, long groupId) => new { username, displayName, permission = "PUBLISHER", groupId, isActive = true,
        passwordChangeRequired = false, limitSessionsFlag = false, limitStorageFlag = false, limitSessionsValue = 0, limitStorageValueMB = 0, allowNotifications = false,
        password = "Secret#123", isSGCloudUser = false };

    /// <summary>
    /// The first action result of a mutation's list.
    /// </summary>
    private static JsonElement First(JsonElement result, string field) => result.GetProperty(field).GetProperty("actionResultDtoList")[0];

    [Fact]
    public async Task UsersAreCreatedListedUpdatedAndDeleted()
    {
        await using var server = new GraphQLServer();
        var groupId = CatalogAPI.Instance.GetGroups(CatalogAPI.Instance.GetDefaultSite()).First().Id;

        await server.SignIn("ann", "secret");
        // A non-administrator gets a GraphQL error, so "bob" can still be created afterwards.
        Assert.NotNull(await server.Error(Create, new { u = Input("bob", "Bob", groupId) }));

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        var created = await server.Data(Create, new { u = Input("bob", "Bob", groupId) });
        Assert.True(First(created, "CreateUser").GetProperty("successStatus").GetBoolean(), created.ToString());
        Assert.Contains("AlreadyExists", First(await server.Data(Create, new { u = Input("bob", "Bob", groupId) }), "CreateUser").GetProperty("errorMessage").GetString());
        // Group 999999 does not exist, so creation is refused with Group_NotExists.
        Assert.Contains("Group_NotExists", First(await server.Data(Create, new { u = Input("cy", "Cy", 999999) }), "CreateUser").GetProperty("errorMessage").GetString());

        // A batch gives one result per input, and each must succeed.
        var many = await server.Data("mutation($u: [UserInput]) { CreateUsers(userInputDtoList: $u) " + Result + " }", new { u = new[] { Input("cy", "Cy", groupId), Input("dee", "Dee", groupId) } });
        Assert.All(many.GetProperty("CreateUsers").GetProperty("actionResultDtoList").EnumerateArray(), r => Assert.True(r.GetProperty("successStatus").GetBoolean(), many.ToString()));

        // Users are matched by username; the unknown "nobody" fails on its own while "bob" is
        // still updated.
        var updated = await server.Data("mutation($u: [UserInput]) { UpdateUsers(userInputDtoList: $u) " + Result + " }", new { u = new[] { Input("bob", "Robert", groupId), Input("nobody", "X", groupId) } });
        var results = updated.GetProperty("UpdateUsers").GetProperty("actionResultDtoList");
        Assert.True(results[0].GetProperty("successStatus").GetBoolean(), updated.ToString());
        Assert.Contains("User_NotExists", results[1].GetProperty("errorMessage").GetString());

        var users = (await server.Data("{ Users(searchString: \"bob\") { totalUsers userDtoList { username displayName } } }")).GetProperty("Users").GetProperty("userDtoList");
        Assert.Equal("Robert", users.EnumerateArray().Single(u => u.GetProperty("username").GetString() == "bob").GetProperty("displayName").GetString());

        var deleted = (await server.Data("mutation { DeleteUser(username: \"bob\") { successStatus errorMessage } }")).GetProperty("DeleteUser");
        Assert.True(deleted.GetProperty("successStatus").GetBoolean(), deleted.ToString());
        // The unknown user comes last, so its User_NotExists error is the third result.
        var deletedMany = await server.Data("mutation { DeleteUsers(userNameList: [\"cy\", \"dee\", \"nobody\"]) " + Result + " }");
        var deletions = deletedMany.GetProperty("DeleteUsers").GetProperty("actionResultDtoList");
        Assert.True(deletions[0].GetProperty("successStatus").GetBoolean() && deletions[1].GetProperty("successStatus").GetBoolean(), deletedMany.ToString());
        Assert.Contains("User_NotExists", deletions[2].GetProperty("errorMessage").GetString());
        var site = CatalogAPI.Instance.GetDefaultSite();
        // Checked against the catalog directly, not only through the GraphQL results.
        Assert.All(new[] { "bob", "cy", "dee" }, u => Assert.Null(CatalogAPI.Instance.GetUser(site, u)));
    }
}

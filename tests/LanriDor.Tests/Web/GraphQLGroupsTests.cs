using Catalog;
using Catalog.Model;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL groups group through the in-process server, signed in as an administrator.</summary>
[Collection("Server core")]
public class GraphQLGroupsTests
{
    private const string Result = "{ actionResultDtoList { successStatus errorMessage key } groupInputDtoList { id name description } }";
    private const string Create = "mutation($g: GroupInput) { CreateGroup(groupInputDto: $g) " + Result + " }";

    /// <summary>
    /// The expiry date and the limits of 3 sessions and 40 MB are checked against the stored group
    /// after the updates.
    /// </summary>
    private static object Input(long? id, string name, string description, long dataSourceId) => new { id, siteName = "Default", name, description, uploadDataSourceId = dataSourceId, isActive = true,
        expirationDate = "2099-01-02T00:00:00Z", resourceLimits = new { isLimitSessions = true, isLimitStorage = true, limitSessionsValue = 3, limitStorageValueMB = 40 } };

    [Fact]
    public async Task GroupsAreCreatedReadUpdatedAndDeleted()
    {
        await using var server = new GraphQLServer();
        // A group needs an upload data source, so one is added straight through the catalog. Its
        // Id is read only after AddDataSource.
        var upload = new CatalogDataSource { Name = "GroupsUploads", Site = CatalogAPI.Instance.GetDefaultSite(), DataSourceType = CatalogDataSourceType.SG_Upload,
            ConnPath = Directory.CreateTempSubdirectory().FullName };
        CatalogAPI.Instance.AddDataSource(new List<CatalogDataSource> { upload });
        var dataSourceId = upload.Id;

        await server.SignIn("ann", "secret");
        // A non-administrator's create is refused as a GraphQL error.
        Assert.NotNull(await server.Error(Create, new { g = Input(null, "Surveyors", "first", dataSourceId) }));

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        var created = (await server.Data(Create, new { g = Input(null, "Surveyors", "first", dataSourceId) })).GetProperty("CreateGroup");
        // Success shows up either as an empty result list or as a first entry with successStatus
        // true.
        Assert.True(created.GetProperty("actionResultDtoList").GetArrayLength() == 0 || created.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), created.ToString());
        var id = created.GetProperty("groupInputDtoList")[0].GetProperty("id").GetInt64();
        var duplicate = (await server.Data(Create, new { g = Input(null, "Surveyors", "first", dataSourceId) })).GetProperty("CreateGroup");
        Assert.Contains("AlreadyExists", duplicate.GetProperty("actionResultDtoList")[0].GetProperty("errorMessage").GetString());

        var one = (await server.Data("mutation($g: GroupInput) { UpdateGroup(groupInputDto: $g) { id name description } }", new { g = Input(id, "Surveyors", "second", dataSourceId) })).GetProperty("UpdateGroup");
        Assert.Equal("second", one.GetProperty("description").GetString());
        // In a batch update the results follow the input order. The known group succeeds, and id
        // 999999 reports NotExists without stopping the batch.
        var many = (await server.Data("mutation($g: [GroupInput]) { UpdateGroups(groupInputDtoList: $g) " + Result + " }",
            new { g = new[] { Input(id, "Surveyors", "third", dataSourceId), Input(999999, "Nobody", "x", dataSourceId) } })).GetProperty("UpdateGroups");
        Assert.True(many.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), many.ToString());
        Assert.Contains("NotExists", many.GetProperty("actionResultDtoList")[1].GetProperty("errorMessage").GetString());
        var stored = CatalogAPI.Instance.GetGroup(id);
        // Only the date part of the stored expiry is compared.
        Assert.Equal((new DateTime(2099, 1, 2), true, 3L, true, 40L), (stored.ExpireDate.Date, stored.LimitSessionsFlag, stored.LimitSessionsValue, stored.LimitStorageFlag, stored.LimitStorageValueMB));

        var group = (await server.Data("query($id: Int) { Group(groupId: $id) { id name description } }", new { id })).GetProperty("Group");
        Assert.Equal("third", group.GetProperty("description").GetString());
        var groups = (await server.Data("{ Groups(searchString: \"Surveyors\") { totalGroups groupDtoList { id name } } }")).GetProperty("Groups");
        Assert.Contains(groups.GetProperty("groupDtoList").EnumerateArray(), g => g.GetProperty("id").GetInt64() == id);

        // The argument is a non-null list of non-null ids. Each id gets its own result, in order.
        var deleted = (await server.Data("mutation($ids: [Long!]!) { DeleteGroups(groupIdList: $ids) " + Result + " }", new { ids = new[] { id, 999999L } })).GetProperty("DeleteGroups");
        Assert.True(deleted.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), deleted.ToString());
        Assert.False(deleted.GetProperty("actionResultDtoList")[1].GetProperty("successStatus").GetBoolean());
        // A deleted group no longer appears among the default site's groups.
        Assert.Null(CatalogAPI.Instance.GetGroups(CatalogAPI.Instance.GetDefaultSite()).FirstOrDefault(g => g.Id == id));
    }
}

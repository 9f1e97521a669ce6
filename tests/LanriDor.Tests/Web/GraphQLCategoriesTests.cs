using Catalog.Model;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL categories group through the in-process server, signed in as an administrator.</summary>
[Collection("Server core")]
public class GraphQLCategoriesTests
{
    private const string Add = "mutation($c: CategoryInputDtoInputType) { AddCategory(categoryInputDto: $c) { actionResultDtoList { successStatus errorMessage key } categoryDtoList { id name path } } }";

    [Fact]
    public async Task CategoriesAreAddedRenamedMovedListedAndDeleted()
    {
        await using var server = new GraphQLServer();
        // A viewer is signed in first to show that adding a category is refused as a GraphQL
        // error, not as a failed result entry.
        GraphQLServer.AddUser("val", UserPermissionType.Viewer);

        await server.SignIn("val", GraphQLServer.Password);
        Assert.NotNull(await server.Error(Add, new { c = new { name = "Roads" } }));

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        var roads = (await server.Data(Add, new { c = new { name = "Roads" } })).GetProperty("AddCategory");
        Assert.True(roads.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), roads.ToString());
        var roadsId = roads.GetProperty("categoryDtoList")[0].GetProperty("id").GetInt64();
        var railsId = (await server.Data(Add, new { c = new { name = "Rails" } })).GetProperty("AddCategory").GetProperty("categoryDtoList")[0].GetProperty("id").GetInt64();
        // A second "Roads" at the top level is not a GraphQL error. It comes back as a failed
        // entry in the result list.
        var duplicate = (await server.Data(Add, new { c = new { name = "Roads" } })).GetProperty("AddCategory").GetProperty("actionResultDtoList")[0];
        Assert.Contains("DuplicateNameAtSameLevel", duplicate.GetProperty("errorMessage").GetString());
        // No category has id 999999, so naming it as parent gives the not-exists error.
        var orphan = (await server.Data(Add, new { c = new { name = "Bridges", parentId = 999999 } })).GetProperty("AddCategory").GetProperty("actionResultDtoList")[0];
        Assert.Contains("Category_NotExists", orphan.GetProperty("errorMessage").GetString());

        var renamed = (await server.Data("mutation($r: RenameCategoryInput) { RenameCategory(renameCategoryInputDto: $r) { id name path } }",
            new { r = new { id = roadsId, name = "Streets" } })).GetProperty("RenameCategory");
        Assert.Equal("Streets", renamed.GetProperty("name").GetString());
        var moved = (await server.Data("mutation($m: MoveCategory) { MoveCategory(moveCategoryInputDto: $m) { successStatus errorMessage } }",
            new { m = new { id = railsId, parentId = roadsId } })).GetProperty("MoveCategory");
        Assert.True(moved.GetProperty("successStatus").GetBoolean(), moved.ToString());

        var categories = (await server.Data("{ Categories { id name path } }")).GetProperty("Categories");
        // The path joins ancestor names with a backslash. Renaming the parent to "Streets" and
        // moving "Rails" under it gives "Streets\Rails", so a child's path follows its parent's
        // rename.
        Assert.Equal(@"Streets\Rails", categories.EnumerateArray().Single(c => c.GetProperty("id").GetInt64() == railsId).GetProperty("path").GetString());

        // DeleteCategory answers with a list, and only its first entry is checked.
        var deleted = (await server.Data("mutation($id: Long) { DeleteCategory(categoryId: $id) { successStatus errorMessage } }", new { id = railsId })).GetProperty("DeleteCategory")[0];
        Assert.True(deleted.GetProperty("successStatus").GetBoolean(), deleted.ToString());
        // Deleting an unknown id does not raise a GraphQL error. It returns an entry with
        // successStatus false.
        var unknown = (await server.Data("mutation($id: Long) { DeleteCategory(categoryId: $id) { successStatus errorMessage } }", new { id = 999999 })).GetProperty("DeleteCategory")[0];
        Assert.False(unknown.GetProperty("successStatus").GetBoolean());
        Assert.DoesNotContain((await server.Data("{ Categories { id } }")).GetProperty("Categories").EnumerateArray(), c => c.GetProperty("id").GetInt64() == railsId);
    }
}

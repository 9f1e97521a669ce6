using Catalog.API;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.Tests.Core;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL layers group through the in-process server: a scanner data source's shapefile approved as a layer, then read, updated and deleted.</summary>
[Collection("Server core")]
public class GraphQLLayersTests
{
    /// <summary>
    /// Layer mutations share this selection so results, layers and their isDeleted flags come back
    /// together.
    /// </summary>
    private const string Result = "{ actionResultDtoList { successStatus errorMessage key } layerDtoList { id name description isDeleted } }";
    private const string Alias = "mutation($a: LayerAliasesInput) { UpdateLayerAlias(layerAliasesInputDto: $a) { actionResultDtoList { successStatus errorMessage } } }";
    private const string PublicProject = "mutation($p: LayerPublicProjectInput!) { UpdateLayersPublicProject(layerPublicProjectInput: $p) { successStatus errorMessage } }";

    [Fact]
    public async Task ScannedLayersAreApprovedReadUpdatedAndDeleted()
    {
        await using var server = new GraphQLServer();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The scan is given two items to find, a shapefile and a minimal project file.
        ServerCoreTests.WriteShapefile(Path.Combine(folder, "towns.shp"), 11, 20.5);
        File.WriteAllText(Path.Combine(folder, "tour.fly"), "<Project/>");
        // The 6-hex-digit suffix from a new GUID gives the data source a fresh name on each run,
        // so creating it does not hit AlreadyExists.
        var name = "Towns" + Guid.NewGuid().ToString("N")[..6];
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);

        // Because doScan is true, the create answer lists the files waiting for approval, each
        // with a scan id.
        var scanned = (await server.Data("mutation($d: DataSourceInput) { CreateDataSource(dataSourceInputDto: $d) { dataSourceDtoList { id } awaitingSpatialItemDtoList { fileName scanId } } }",
            new { d = new { name, diskPath = folder, dataSourceType = "SG_SCANNER", publishLevelReadType = "ALL", publishLevelWriteType = "PRIVATE", isAutoScan = false, autoScanPeriod = 0, doScan = true, connectionString = new { } } })).GetProperty("CreateDataSource");
        var scanId = scanned.GetProperty("awaitingSpatialItemDtoList")[0].GetProperty("scanId").GetString();
        var awaiting = (await server.Data("query($s: UUID!) { AwaitingSpatialItems(sessionId: $s) { fileName diskPath } }", new { s = scanId })).GetProperty("AwaitingSpatialItems");
        // Items are sorted by file name so the check does not depend on the order the scan returns
        // them.
        Assert.Equal(new[] { ("tour.fly", folder), ("towns.shp", folder) }, awaiting.EnumerateArray().Select(a => (a.GetProperty("fileName").GetString(), a.GetProperty("diskPath").GetString())).OrderBy(a => a.Item1));
        // Both items are kept, so two layers come back. Each is found by its file name, which
        // becomes its layer name.
        var approved = (await server.Data("mutation($n: String!, $id: Long, $s: String!, $l: [AwaitingSpatialItemInput]) { AwaitingLayersSelection(dataSourceName: $n, dataSourceId: $id, scanId: $s, awaitingSpatialItemInputDtoList: $l) " + Result + " }",
            new { n = name, id = scanned.GetProperty("dataSourceDtoList")[0].GetProperty("id").GetInt64(), s = scanId, l = new[] { new { fileName = "towns.shp", keepItem = true }, new { fileName = "tour.fly", keepItem = true } } })).GetProperty("AwaitingLayersSelection");
        Assert.True(approved.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), approved.ToString());
        long Id(string file) => approved.GetProperty("layerDtoList").EnumerateArray().Single(l => l.GetProperty("name").GetString() == file).GetProperty("id").GetInt64();
        var (layerId, projectId) = (Id("towns.shp"), Id("tour.fly"));
        // No layer has id 999999. Each batch call below is expected to return one success followed
        // by one failure, in that order.
        var ids = new[] { layerId, 999999 };

        // One request reads several fields. The aliases "project" and "unknown" let
        // AssociatedLayers and LayerTbpInfo run twice with different arguments.
        var read = await server.Data("query($id: Long!, $ids: [Long], $project: [Long]) { Layers(searchString: \"towns\") { totalLayers layerDtoList { id owner { username } } } "
            + "AssociatedLayers(layerIds: $ids) { errorMessage } project: AssociatedLayers(layerIds: $project) { layersWithAssociations { layerId associatedLayers { layerId } } } LayerFileTime(layerId: $id) { fileModified } LayerTbpInfo(layerId: $id) { layerId errorMessage } unknown: LayerTbpInfo(layerId: 999999) { errorMessage } }", new { id = layerId, ids, project = new[] { projectId } });
        Assert.Equal(GraphQLServer.Admin, read.GetProperty("Layers").GetProperty("layerDtoList").EnumerateArray().Single(l => l.GetProperty("id").GetInt64() == layerId).GetProperty("owner").GetProperty("username").GetString());
        // Asking for associations of a shapefile layer, not a project, gives the invalid-project
        // error.
        Assert.Equal("Layers_Invalid_TerraExplorer_Project", read.GetProperty("AssociatedLayers").GetProperty("errorMessage").GetString());
        var association = read.GetProperty("project").GetProperty("layersWithAssociations").EnumerateArray().Single();
        // The project layer's association list holds the project layer itself.
        Assert.Equal((projectId, projectId), (association.GetProperty("layerId").GetInt64(), association.GetProperty("associatedLayers")[0].GetProperty("layerId").GetInt64()));
        // fileModified is a string of Unix milliseconds. It is parsed as a double, truncated, and
        // compared with the shapefile's UTC last write time.
        Assert.Equal(new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(folder, "towns.shp"))).ToUnixTimeMilliseconds(), (long)double.Parse(read.GetProperty("LayerFileTime").GetProperty("fileModified").GetString()));
        Assert.Equal(layerId, read.GetProperty("LayerTbpInfo").GetProperty("layerId").GetInt64());
        Assert.Equal("Entity_Layer_NotExists", read.GetProperty("unknown").GetProperty("errorMessage").GetString());

        var ann = CatalogAPI.Instance.GetUser(SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem, "ann").Id;
        // The SELECTED_LIST read level makes "ann" the only reader of each layer in the update.
        object Input(long id) => new { layerId = id, description = "capital", projectVersionId = 0, suggestedBlockSize = 0, maximumRequestSize = 0, readAccess = new { userReadEntities = new[] { ann } }, writeAccess = new { },
            publishLevelReadType = "SELECTED_LIST", publishLevelWriteType = "PRIVATE" };
        // Two layers in one update: each gets its own access entries, and the answer and the list show them.
        const string Accessed = "{ id description readAccess { userReadEntities } }";
        // The unknown layer is the only entry in the result list, and its key is its id as text.
        // The two known layers come back in the order given.
        var updated = (await server.Data("mutation($l: [LayerInput]) { UpdateLayers(layerInputDtoList: $l) { actionResultDtoList { errorMessage key } layerDtoList " + Accessed + " } }",
            new { l = new[] { Input(layerId), Input(projectId), Input(999999) } })).GetProperty("UpdateLayers");
        static (long, string, long) Read(System.Text.Json.JsonElement l) => (l.GetProperty("id").GetInt64(), l.GetProperty("description").GetString(), l.GetProperty("readAccess").GetProperty("userReadEntities").EnumerateArray().Single().GetInt64());
        Assert.Equal(new[] { (layerId, "capital", ann), (projectId, "capital", ann) }, updated.GetProperty("layerDtoList").EnumerateArray().Select(Read));
        Assert.Equal(("Entity_Layer_NotExists", "999999"), (updated.GetProperty("actionResultDtoList")[0].GetProperty("errorMessage").GetString(), updated.GetProperty("actionResultDtoList")[0].GetProperty("key").GetString()));
        var listed = (await server.Data("{ Layers(searchString: \"towns\") { layerDtoList " + Accessed + " } }")).GetProperty("Layers").GetProperty("layerDtoList");
        Assert.Equal((layerId, "capital", ann), Read(listed.EnumerateArray().Single(l => l.GetProperty("id").GetInt64() == layerId)));
        var access = (await server.Data("query($ids: [Long]) { LayersAccess(layerIds: $ids) { accessEntitiesList { entityId usersRead { id name } } } }", new { ids = new[] { layerId, projectId } })).GetProperty("LayersAccess").GetProperty("accessEntitiesList");
        Assert.Equal(new[] { (layerId, "ann"), (projectId, "ann") }, access.EnumerateArray().Select(a => (a.GetProperty("entityId").GetInt64(), a.GetProperty("usersRead").EnumerateArray().Single().GetProperty("name").GetString())).OrderBy(a => a.Item1));

        object AliasInput(string alias) => new { layerAliasInputDto = new { name = alias, isGlobalAlias = false, isDeleted = false } };
        var aliased = (await server.Data(Alias, new { a = new { layerId, layerAlias1 = AliasInput("capitals") } })).GetProperty("UpdateLayerAlias");
        Assert.True(aliased.GetProperty("actionResultDtoList")[0].GetProperty("successStatus").GetBoolean(), aliased.ToString());
        Assert.Equal("capitals", (await server.Data("{ LayerAlias(layerName: \"capitals\") { name } }")).GetProperty("LayerAlias").GetProperty("name").GetString());
        // Giving the same alias twice in one update is refused as DuplicateAliases.
        var twice = (await server.Data(Alias, new { a = new { layerId, layerAlias1 = AliasInput("cities"), layerAlias2 = AliasInput("cities") } })).GetProperty("UpdateLayerAlias");
        Assert.Contains("DuplicateAliases", twice.GetProperty("actionResultDtoList")[0].GetProperty("errorMessage").GetString());

        var publicInput = new { p = new { projectLayers = new[] { projectId }, layerIds = new[] { layerId }, isPublicProject = true } };
        // The gates are checked in order, licence first. Once the licence allows public projects,
        // the site setting refuses next.
        Assert.Contains("license", (await server.Data(PublicProject, publicInput)).GetProperty("UpdateLayersPublicProject").GetProperty("errorMessage").GetString());
        LanriDor.LicenseManager.SGLicenseManager.Instance.CurrentSettings.IsPublicProjectAllowed = true;
        Assert.Contains("site", (await server.Data(PublicProject, publicInput)).GetProperty("UpdateLayersPublicProject").GetProperty("errorMessage").GetString());
        var site = SFSSettings.Instance.Sites["default"].CatalogItem;
        site.IsPublicProjectAllowed = true;
        // Both calls run while the site allows public projects, and the flag is reset before any
        // assert. A failing assert therefore cannot leave it set.
        var notProject = (await server.Data(PublicProject, new { p = new { projectLayers = new[] { layerId }, layerIds = Array.Empty<long>(), isPublicProject = true } })).GetProperty("UpdateLayersPublicProject");
        var set = (await server.Data(PublicProject, publicInput)).GetProperty("UpdateLayersPublicProject");
        site.IsPublicProjectAllowed = false;
        Assert.StartsWith("The layers are not", notProject.GetProperty("errorMessage").GetString());
        Assert.True(set.GetProperty("successStatus").GetBoolean(), set.ToString());
        Assert.True((await ApiSpatialItem.GetLayerByIdAsync(projectId)).IsPublicProject);

        bool[] Statuses(System.Text.Json.JsonElement answer, string field) => answer.GetProperty(field).GetProperty("actionResultDtoList").EnumerateArray().Select(r => r.GetProperty("successStatus").GetBoolean()).ToArray();
        var layerIdList = new { ids };
        // ClearLayersCache returns one result per id, in order.
        Assert.Equal(new[] { true, false }, Statuses(await server.Data("mutation($ids: [Long]) { ClearLayersCache(layerIdList: $ids) " + Result + " }", layerIdList), "ClearLayersCache"));
        // This delete is recoverable. The layer then shows in DeletedLayers flagged as deleted and
        // can be restored.
        Assert.Equal(new[] { true, false }, Statuses(await server.Data("mutation($ids: [Long]) { DeleteLayers(layerIdList: $ids) " + Result + " }", layerIdList), "DeleteLayers"));
        var deleted = (await server.Data("{ DeletedLayers { totalCountDeleted layerDtoList { id isDeleted } } }")).GetProperty("DeletedLayers");
        Assert.True(deleted.GetProperty("layerDtoList").EnumerateArray().Single(l => l.GetProperty("id").GetInt64() == layerId).GetProperty("isDeleted").GetBoolean());
        Assert.Equal(new[] { true, false }, Statuses(await server.Data("mutation($ids: [Long]) { RestoreDeletedLayers(layerIds: $ids) " + Result + " }", layerIdList), "RestoreDeletedLayers"));
        Assert.False((await ApiSpatialItem.GetLayerByIdAsync(layerId)).IsDeleted);

        await server.SignIn("ann", "secret");
        // Post is used because the refusal comes back as a GraphQL error, with its message under
        // the exception extensions.
        var refused = await server.Post("mutation($ids: [Long]) { DeleteLayers(layerIdList: $ids) " + Result + " }", layerIdList);
        Assert.Contains("not authorized", refused.GetProperty("errors")[0].GetProperty("extensions").GetProperty("exception").GetProperty("message").GetString());
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        // The layer was restored above, so it is deleted again before the permanent delete.
        await server.Data("mutation($ids: [Long]) { DeleteLayers(layerIdList: $ids) " + Result + " }", new { ids = new[] { layerId } });
        Assert.Equal(new[] { true, false }, Statuses(await server.Data("mutation($ids: [Long]) { DeleteLayersPermanently(layerIdList: $ids) " + Result + " }", layerIdList), "DeleteLayersPermanently"));
        // After a permanent delete the layer lookup returns null.
        Assert.Null(await ApiSpatialItem.GetLayerByIdAsync(layerId));
    }
}

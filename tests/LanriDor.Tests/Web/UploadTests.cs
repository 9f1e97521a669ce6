using System.IO.Compression;
using System.Text.Json;
using Catalog;
using Catalog.API;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.Tests.Core;

namespace LanriDor.Tests.Web;

/// <summary>The upload service (sgupload) through the in-process server, behind the licence check.</summary>
[Collection("Server core")]
public class UploadTests
{
    /// <summary>A zip of a point shape file (roads.shp, .shx, .dbf, .prj) written by OGR.</summary>
    private static byte[] ZippedShapeFile()
    {
        // The zip is written beside the shape folder, not inside it, so the archive never tries to
        // include itself.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var shape = Directory.CreateDirectory(Path.Combine(folder, "shape")).FullName;
        ServerCoreTests.WriteShapefile(Path.Combine(shape, "roads.shp"), 11, 20.5);
        var zip = Path.Combine(folder, "roads.zip");
        // Zipping the shape folder puts the four files at the archive's root.
        ZipFile.CreateFromDirectory(shape, zip);
        return File.ReadAllBytes(zip);
    }

    /// <summary>A user of the default site (storage limited when limitMB is given) in a group whose upload data source is a new folder.</summary>
    private static CatalogUser AddUploader(string name, UserPermissionType permission, long limitMB = 0)
    {
        var site = SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem;
        // Eight hex digits of a new GUID give each call a distinct data source name.
        var dataSource = new CatalogDataSource { Name = "up" + Guid.NewGuid().ToString("N")[..8], Site = site,
            DataSourceType = CatalogDataSourceType.SG_Upload, ConnPath = Directory.CreateTempSubdirectory().FullName };
        CatalogAPI.Instance.AddDataSource(new List<CatalogDataSource> { dataSource });
        var group = new CatalogGroup { Name = "g" + name, Site = site, IsActive = true, ExpireDate = DateTime.MaxValue, _DataSource = dataSource };
        CatalogAPI.Instance.AddGroup(group);
        var user = new CatalogUser { Username = name, Site = site, _Group = group, IsActive = true, ExpireDate = DateTime.MaxValue,
            LimitStorageFlag = limitMB > 0, LimitStorageValueMB = limitMB,
            Permission = CatalogAPI.Instance.GetUserPermission((long)permission) };
        user.SetNewPassword(GraphQLServer.Password, passwordNeverExpires: true);
        CatalogAPI.Instance.AddUser(user);
        return user;
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The body is the failure message, so a refusal shows the server's own text.
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonDocument.Parse(text).RootElement;
    }

    private static async Task<string> NewUpload(GraphQLServer server) =>
        await (await server.Get("/sgupload/GetNewUploadIdentifier")).Content.ReadAsStringAsync();

    private static byte[] Zip(string entry, string text)
    {
        var stream = new MemoryStream();
        // The archive is complete only once it is disposed; leaving the stream open lets ToArray
        // run after the using block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            writer.Write(text);
        return stream.ToArray();
    }

    /// <summary>
    /// The whole file goes as one slice (start 0, slice size equal to total size), and a fresh hash
    /// makes every call a new file.
    /// </summary>
    private static async Task<HttpResponseMessage> Slice(GraphQLServer server, string iden, string name, byte[] data, string extraParams = "") =>
        await server.Send(new HttpRequestMessage(HttpMethod.Post, $"/sgupload/UploadSlice?uploadIden={Uri.EscapeDataString(iden)}&relativePath={name}" +
            $"&sliceStart=0&sliceSize={data.Length}&totalSize={data.Length}&fileHash=h{Guid.NewGuid():N}&modifiedTicks=0&extraParams={extraParams}")
            { Content = new ByteArrayContent(data) });

    [Fact]
    public async Task AZippedShapeFileUploadsAndStandsInTheCatalogAsAFeatureLayer()
    {
        await using var server = new GraphQLServer();
        var user = AddUploader("upl", UserPermissionType.Publisher);
        await server.SignIn("upl", GraphQLServer.Password);

        var iden = await NewUpload(server);
        var uploaded = (await Json(await Slice(server, iden, "roads.zip", ZippedShapeFile(), "isZip=true")))[0];
        var folder = uploaded.GetProperty("relativePath").GetString();
        // The extracted files lie one level above the returned path, beside it rather than under
        // it.
        Assert.True(File.Exists(Path.Combine(user._Group._DataSource.ConnPath, folder, "..", "roads.shp")), uploaded.ToString());

        var shp = Path.Combine(Path.GetDirectoryName(folder), "roads.shp");
        // read=4 is expected back as PublishLevelType.All.
        var imported = (await Json(await server.Get($"/sgupload/ImportLayer?relativePath={shp}&fileType=FEATURE&description=Roads&read=4&write=2")))[0];
        var layer = CatalogAPI.Instance.GetLayer(imported.GetProperty("catalogId").GetInt64());
        Assert.Equal((SpatialItemType.FeaturePoint, "Roads", "upl", PublishLevelType.All, false),
            (layer.Type, layer.Description, layer.ItemUser.Username, layer.PublishLevelRead.GetPublishLevelType(), layer.IsDeleted));
        // The import also registers the layer in the settings' layer map, keyed by its id as text.
        Assert.Equal(layer.Id, SFSSettings.Instance.Layers[layer.Id.ToString()].CatalogId);
    }

    [Fact]
    public async Task AProjectUploadsWithItsDataFolderAndGetsAVersion()
    {
        await using var server = new GraphQLServer();
        AddUploader("uplproj", UserPermissionType.Publisher);
        await server.SignIn("uplproj", GraphQLServer.Password);
        var iden = await NewUpload(server);

        // The returned path lacks the .zip ending; re-added below, the import turns the archive
        // into a resources folder.
        var data = (await Json(await Slice(server, iden, "data.zip", Zip("data/model.txt", "model"), "isZip=true")))[0].GetProperty("relativePath").GetString();
        var folder = (await Json(await server.Get($"/sgupload/ImportLayer?relativePath={data}.zip")))[0].GetProperty("catalogId").GetInt64();
        // Sent without isZip, the .fly file is stored as it is.
        var fly = (await Json(await Slice(server, iden, "city.fly", "<fly/>"u8.ToArray())))[0].GetProperty("relativePath").GetString();
        // dataFolderId ties the project to the folder, checked through ResourcesFolderId below.
        var project = (await Json(await server.Get($"/sgupload/ImportLayer?relativePath={fly}&fileType=TE_PROJECT_DESKTOP&dataFolderId={folder}")))[0];

        Assert.Equal(SpatialItemType.ResourcesFolder, CatalogAPI.Instance.GetLayer(folder).Type);
        var layer = CatalogAPI.Instance.GetLayer(project.GetProperty("catalogId").GetInt64());
        Assert.Equal((SpatialItemType.TerraExplorerProject, folder), (layer.Type, layer.ResourcesFolderId.Id));
        // A first import gives exactly one version.
        var stored = Assert.Single(CatalogAPI.Instance.GetProjectVersionsByLayer(layer.Id));
        Assert.Equal(fly, stored.FileRepository.RelativePath);
        // Found by its path and by its hash, the uploaded file is listed once.
        Assert.Single((await Json(await server.Get($"/sgupload/GetMetaData?relativePath={fly}&hashcode={stored.FileRepository.FileHash}"))).EnumerateArray());
        // The GraphQL version history shows its time shifted by the caller's offset in minutes.
        var version = (await server.Data("query($id: Long!) { ProjectVersions(layerId: $id, timeOffset: 120) { id spatialItemId createdAtOffset } }", new { id = layer.Id })).GetProperty("ProjectVersions").EnumerateArray().Single();
        // An offset of 120 minutes is two hours on UTC: 10:00:00 UTC shows as 12:00:00, in
        // invariant dd/MM/yyyy form.
        Assert.Equal((stored.Id, layer.Id, stored.CreatedAt.ToUniversalTime().AddHours(2).ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
            (version.GetProperty("id").GetInt64(), version.GetProperty("spatialItemId").GetInt64(), version.GetProperty("createdAtOffset").GetString()));

        // The layer's versions are found through the layer.
        Assert.Equal(stored.Id, Assert.Single(await ApiSettings.GetVersionsAsync(new() { layer })).Id);
    }

    [Fact]
    public async Task AViewerABadZipAndAnUploadOverTheStorageLimitAreRefused()
    {
        await using var server = new GraphQLServer();
        AddUploader("uplviewer", UserPermissionType.Viewer);
        await server.SignIn("uplviewer", GraphQLServer.Password);
        // A viewer is refused before any slice, when asking for an upload identifier.
        var refused = await server.Get("/sgupload/GetNewUploadIdentifier");
        Assert.Equal(500, (int)refused.StatusCode);
        Assert.Contains("SGUpload_UserNotAllowed", await refused.Content.ReadAsStringAsync());

        var user = AddUploader("uplfull", UserPermissionType.Publisher, limitMB: 1);
        await server.SignIn("uplfull", GraphQLServer.Password);
        var iden = await NewUpload(server);
        // A body that is not a zip fails when isZip is set.
        var bad = await Slice(server, iden, "bad.zip", "not a zip"u8.ToArray(), "isZip=true");
        Assert.Equal((500, "[SGUpload_UploadSliceFailed]"), ((int)bad.StatusCode, await bad.Content.ReadAsStringAsync()));

        // 1024 × 1024 bytes alone reach the 1 MB limit, and the slice is refused.
        var over = await Slice(server, iden, "big.bin", new byte[1024 * 1024]);
        Assert.Equal((500, "[SGUpload_UserExceedStorageLimit]"), ((int)over.StatusCode, await over.Content.ReadAsStringAsync()));
        // A refused slice leaves no file anywhere under the data source folder.
        Assert.Empty(Directory.GetFiles(user._Group._DataSource.ConnPath, "big.bin", SearchOption.AllDirectories));
    }
}

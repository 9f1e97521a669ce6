using System.IO.Compression;
using System.Net;
using Catalog.Model;
using LanriDor.Tests.Core;
using Newtonsoft.Json.Linq;

namespace LanriDor.Tests.Web;

/// <summary>
/// Files through the server in this process, behind the licence check: catalog projects and resource
/// folders (projects, resources), the projection data (projdata), and the static folders of the
/// admin UI, help, swagger and viewer.
/// </summary>
[Collection("Server core")]
public class ResourcesTests
{
    private static async Task<(HttpStatusCode Status, string Type, string Body)> Get(GraphQLServer server, string url, string range = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (range != null) request.Headers.Add("Range", range);
        var response = await server.Send(request);
        return (response.StatusCode, response.Content.Headers.ContentType?.MediaType, await response.Content.ReadAsStringAsync());
    }

    /// <summary>A catalog layer made into an item of another type, its file beside the layer's.</summary>
    internal static SpatialItem Item(SpatialItemType type, string relativePath, SpatialItem resourcesFolder = null)
    {
        var item = CatalogAPI.Instance.GetLayer(ServerCoreTests.ImportPointLayer(11, 20.5).Layer.CatalogId);
        (item.Type, item.RelativePath, item.ResourcesFolderId) = (type, relativePath, resourcesFolder);
        CatalogAPI.Instance.UpdateLayers(new List<SpatialItem> { item });
        return item;
    }

    /// <summary>
    /// A project's file and a file beside it, and a file of the resource folder it uses; an anonymous
    /// reader, an unknown project, a project asked for as resources, and a file outside the project's
    /// folder are refused.
    /// </summary>
    [Fact]
    public async Task ProjectsAndResourcesServeTheFilesOfTheirCatalogItems()
    {
        await using var server = new GraphQLServer();
        var folder = Item(SpatialItemType.ResourcesFolder, "");
        var project = Item(SpatialItemType.TerraExplorerProject, "city.fly", folder);
        var projectFolder = Path.GetDirectoryName(project.GetFullPath());
        File.WriteAllText(project.GetFullPath(), "<fly/>");
        File.WriteAllText(Path.Combine(projectFolder, "logo.png"), "png");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder.GetFullPath(), "models")).FullName, "model.png"), "model");
        File.WriteAllText(Path.Combine(projectFolder, "..", "outside.txt"), "outside");

        Assert.Equal((HttpStatusCode.Unauthorized, "NoPermissions"), await Failure(server, $"/projects/{project.Id}"));
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        var fly = await server.Get($"/projects/{project.Id}");
        Assert.Equal(("application/fly", "<fly/>"), (fly.Content.Headers.ContentType.MediaType, await fly.Content.ReadAsStringAsync()));
        Assert.NotEmpty(fly.Headers.GetValues("X-Server-Log").Single());
        Assert.Equal((HttpStatusCode.OK, "image/png", "png"), await Get(server, $"/projects/{project.Id}/logo.png"));
        Assert.Equal((HttpStatusCode.OK, "image/png", "model"), await Get(server, $"/resources/{folder.Id}/models/model.png"));

        Assert.Equal((HttpStatusCode.NotFound, "UnknownProject"), await Failure(server, "/projects/nosuch"));
        Assert.Equal((HttpStatusCode.NotFound, "UnknownResource"), await Failure(server, $"/resources/{project.Id}"));
        Assert.Equal((HttpStatusCode.NotFound, "UnknownResource"), await Failure(server, $"/projects/x?id={project.Id}&relpath=../outside.txt"));
    }

    private static async Task<(HttpStatusCode, string)> Failure(GraphQLServer server, string url)
    {
        var (status, _, body) = await Get(server, url);
        return (status, (string)JObject.Parse(body)["resource_fail_reason"]);
    }

    /// <summary>
    /// Projection data from the server's proj folder, in part for a range, and from the shared data
    /// folder (copied to the proj folder); an unknown file or one outside the folders is not found.
    /// </summary>
    [Fact]
    public async Task ProjDataServesTheServersAndTheSharedProjectionFiles()
    {
        await using var server = new GraphQLServer();
        var proj = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "proj")).FullName;
        var shared = Directory.CreateDirectory(CatalogAPI.GetUNCBaseFolder(null, "SharedProjData")).FullName;
        File.WriteAllText(Path.Combine(proj, "geoid.gtx"), "0123456789");
        File.WriteAllText(Path.Combine(shared, "grid.tif"), "grid");
        File.Delete(Path.Combine(proj, "grid.tif"));

        Assert.Equal((HttpStatusCode.OK, "image/gtx", "0123456789"), await Get(server, "/projdata/geoid.gtx"));
        Assert.Equal((HttpStatusCode.PartialContent, "image/gtx", "234"), await Get(server, "/projdata/geoid.gtx", "bytes=2-4"));
        Assert.Equal((HttpStatusCode.OK, "image/tiff", "grid"), await Get(server, "/projdata/grid.tif"));
        // The copy runs after the answer, holding the file while it writes: wait until it is whole.
        var copy = Path.Combine(proj, "grid.tif");
        bool Copied() { try { return File.ReadAllText(copy) == "grid"; } catch (IOException) { return false; } }
        for (var i = 0; i < 50 && !Copied(); i++) await Task.Delay(100);
        Assert.Equal("grid", File.ReadAllText(copy));
        foreach (var url in new[] { "/projdata/nosuch.tif", "/projdata/..%2Fappsettings.base.json" })
            Assert.Equal((HttpStatusCode.NotFound, "plain/text", "Item not found"), await Get(server, url));
    }

    /// <summary>
    /// The admin UI's page, the viewer's page and its compressed engine (the site-prefixed page sent to
    /// the site-less one), help and swagger files; a public file of an extension not allowed is refused.
    /// </summary>
    [Fact]
    public async Task StaticFoldersServeTheAdminUIHelpSwaggerAndViewer()
    {
        await using var server = new GraphQLServer();
        Assert.Equal("text/html", (await Get(server, "/admin/")).Type);
        var folder = AppContext.BaseDirectory;
        File.WriteAllText(Path.Combine(folder, "tef", "TE.html"), "viewer");
        File.WriteAllText(Path.Combine(folder, "tef", "TerraExplorerApp.Emscripten.wasm"), "wasm");
        using (var gz = new GZipStream(File.Create(Path.Combine(folder, "tef", "TerraExplorerApp.Emscripten.wasm.gz")), CompressionLevel.Fastest))
            gz.Write("wasm"u8);
        Directory.CreateDirectory(Path.Combine(folder, "SwaggerUI"));
        File.WriteAllText(Path.Combine(folder, "SwaggerUI", "index.html"), "swagger");
        File.WriteAllText(Path.Combine(folder, "WebHelp", "index.html"), "help");
        File.WriteAllText(Path.Combine(folder, "public", "notes.txt"), "notes");

        Assert.Equal((HttpStatusCode.OK, "text/html", "viewer"), await Get(server, "/tef/"));
        var te = await server.Get("/default/tef/te.html");
        Assert.Equal(("/tef/te.html", "viewer"), (te.RequestMessage.RequestUri.AbsolutePath, await te.Content.ReadAsStringAsync()));
        var wasm = await server.Get("/tef/TerraExplorerApp.Emscripten.wasm");
        Assert.Equal(("application/wasm", "gzip"), (wasm.Content.Headers.ContentType.MediaType, wasm.Content.Headers.ContentEncoding.Single()));
        Assert.Equal("wasm", new StreamReader(new GZipStream(await wasm.Content.ReadAsStreamAsync(), CompressionMode.Decompress)).ReadToEnd());
        Assert.Equal("swagger", (await Get(server, "/Admin/SwaggerUI/index.html")).Body);
        Assert.Equal("help", (await Get(server, "/Admin/WebHelp/index.html")).Body);
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(server, "/public/notes.txt")).Status);
    }
}

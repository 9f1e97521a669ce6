using System.Net;
using LanriDor.LicenseManager;
using LanriDor.Settings;
using LanriDor.Tests.Core;

namespace LanriDor.Tests.Web;

/// <summary>The 3D tiles and point cloud paths (b3dm, o3dml, pnts) through the server in this process, behind the licence check, over a catalog layer.</summary>
[Collection("Server core")]
public class B3DMTests
{
    private static async Task<(HttpStatusCode Status, string Type, string Body)> Get(GraphQLServer server, string url)
    {
        var response = await server.Get(url);
        return (response.StatusCode, response.Content.Headers.ContentType?.MediaType, await response.Content.ReadAsStringAsync());
    }

    /// <summary>A tileset and a tile, of a mesh and of a point cloud, go through the converters (empty here) for a signed-in reader.</summary>
    [Fact]
    public async Task B3DMServesTilesetsAndTilesOfACatalogLayer()
    {
        await using var server = new GraphQLServer();
        GraphQLServer.Grant("3D", "PointCloud");
        var id = ServerCoreTests.ImportPointLayer(11, 20.5).Layer.CatalogId;
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);

        Assert.Equal((HttpStatusCode.OK, "application/json", ""), await Get(server, $"/b3dm/{id}/tileset.json"));
        Assert.Equal((HttpStatusCode.OK, "application/octet-stream", ""), await Get(server, $"/o3dml/{id}/tiles/0.b3dm"));
        Assert.Equal((HttpStatusCode.OK, "application/json", ""), await Get(server, $"/pnts/{id}/tileset.json"));
        Assert.Equal((HttpStatusCode.OK, null, ""), await Get(server, $"/pnts/{id}/0.pnts?a=0"));
    }

    /// <summary>
    /// An anonymous reader and an unknown layer get the layer error, an unknown 3D tiles version and a
    /// point cloud tile without its offset their error texts; a path without a resource, or a server without
    /// the licence, an error status.
    /// </summary>
    [Fact]
    public async Task B3DMRefusesWhatTheRequestLacks()
    {
        await using var server = new GraphQLServer();
        GraphQLServer.Grant("3D", "PointCloud");
        var id = ServerCoreTests.ImportPointLayer(11, 20.5).Layer.CatalogId;

        Assert.Contains("\"NotAuthorized\"", (await Get(server, $"/b3dm/{id}/tileset.json")).Body);
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        Assert.Contains("\"NotFound\"", (await Get(server, "/b3dm/nosuch/tileset.json")).Body);
        Assert.Equal("Error (-9): bad or unknown B3DM version (v9)", (await Get(server, $"/b3dm/{id}/tileset.json?ver=v9")).Body);
        Assert.Equal("Error (-7): missing offset", (await Get(server, $"/pnts/{id}/0.pnts")).Body);
        Assert.Equal(HttpStatusCode.InternalServerError, (await Get(server, $"/b3dm/{id}")).Status);
        // A site that turned its point cloud service off refuses it, a preview too.
        var restrictions = SFSSettings.Instance.SettingsBySites[SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem.Name].ServicesRestriction;
        restrictions["PointCloud"] = false;
        try
        {
            Assert.Equal(HttpStatusCode.InternalServerError, (await Get(server, $"/pnts/{id}/tileset.json?preview=1")).Status);
        }
        finally
        {
            restrictions["PointCloud"] = true;
        }
        SGLicenseManager.Instance.CurrentSettings.Services.Remove("3D");
        Assert.Equal(HttpStatusCode.InternalServerError, (await Get(server, $"/b3dm/{id}/tileset.json")).Status);
    }
}

using System.Net;
using System.Xml.Linq;
using Catalog.Model;
using LanriDor.LicenseManager;
using LanriDor.Tests.Core;
using Newtonsoft.Json.Linq;

namespace LanriDor.Tests.Web;

/// <summary>The ArcGIS-style REST services through the server in this process, behind the licence check, over a catalog layer.</summary>
[Collection("Server core")]
public class ArcGISTests
{
    private static async Task<(HttpStatusCode Status, string Body)> Get(GraphQLServer server, string url)
    {
        var response = await server.Get(url);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The portal paths (/sharing/rest rewritten under /arcgis), a mesh layer's item, search result and
    /// scene service, and the thumbnail for a signed-in user; the WMS server path is sent on to the streamer.
    /// </summary>
    [Fact]
    public async Task ArcGISServicesAnswerForACatalogLayer()
    {
        await using var server = new GraphQLServer();
        GraphQLServer.Grant("3D", "Maps");
        var name = ResourcesTests.Item(SpatialItemType.Mesh3DML, "places.geojson").CatalogIDDescription;
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);

        Assert.Contains("currentVersion", (await Get(server, "/sharing/rest?f=json")).Body);
        Assert.Equal("http://localhost/arcgis/sharing/rest/generateToken",
            (string)JObject.Parse((await Get(server, "/arcgis/rest/info?f=json")).Body)["authInfo"]["tokenServicesUrl"]);
        Assert.Equal(GraphQLServer.Admin, (string)JObject.Parse((await Get(server, "/arcgis/sharing/rest/portals/self?f=json")).Body)["user"]["username"]);
        var item = JObject.Parse((await Get(server, $"/arcgis/sharing/rest/content/items/{name}?f=json")).Body);
        Assert.Equal((name, "ann", "[[10,19.5],[12,21.5]]"), ((string)item["id"], (string)item["owner"], item["extent"].ToString(Newtonsoft.Json.Formatting.None)));
        var found = JObject.Parse((await Get(server, "/arcgis/sharing/rest/search?q=(places) and type:\"scene service\"&f=json")).Body)["results"].Single(r => (string)r["id"] == name);
        Assert.Equal(("Scene Service", $"http://localhost/arcgis/rest/services/{name}/SceneServer"), ((string)found["type"], (string)found["url"]));
        Assert.Equal((HttpStatusCode.OK, ""), await Get(server, $"/arcgis/rest/services/{name}/SceneServer/layers/0/nodes/root?f=json"));
        Assert.Equal("image/jpeg", (await server.Get("/arcgis/sharing/rest/thumbnail/x.jpg")).Content.Headers.ContentType.MediaType);

        var wms = await server.Get("/arcgis/services/WMSServer");
        Assert.Equal("/default/streamer?service=WMS&version=1.3.0&request=GetCapabilities&arcgis=1", wms.RequestMessage.RequestUri.PathAndQuery.Replace("?&", "?"));
        Assert.Equal("WMS_Capabilities", XDocument.Parse(await wms.Content.ReadAsStringAsync()).Root.Name.LocalName);
    }

    /// <summary>An anonymous reader is asked for a token, an unknown layer is not found, and nothing answers without the 3D licence.</summary>
    [Fact]
    public async Task ArcGISServicesRefuseAnonymousReadersUnknownLayersAndAnUnlicensedServer()
    {
        await using var server = new GraphQLServer();
        GraphQLServer.Grant("3D");
        var name = ServerCoreTests.ImportPointLayer(11, 20.5).Layer.CatalogIDDescription;

        foreach (var url in new[] { $"/arcgis/sharing/rest/content/items/{name}?f=json", $"/arcgis/rest/services/{name}/SceneServer?f=json" })
            Assert.Equal(499, (int)JObject.Parse((await Get(server, url)).Body)["error"]["code"]);
        Assert.Equal((HttpStatusCode.InternalServerError, "Layer nosuch not found"), await Get(server, "/arcgis/sharing/rest/content/items/nosuch?f=json"));
        SGLicenseManager.Instance.CurrentSettings.Services.Remove("3D");
        Assert.Equal(HttpStatusCode.InternalServerError, (await Get(server, "/arcgis/rest/info?f=json")).Status);
    }
}

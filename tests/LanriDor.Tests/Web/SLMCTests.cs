using Catalog;
using Catalog.API;
using Catalog.Model;
using LanriDor.Settings;

namespace LanriDor.Tests.Web;

/// <summary>The mesh converters (SLMC) through the in-process server's 3D Tiles route, over the converters' stand-in.</summary>
[Collection("Server core")]
public class SLMCTests
{
    /// <summary>A public 3DML layer of the default site whose file is written when present is true.</summary>
    private static SpatialItem ImportMesh(string name, bool present)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        if (present) File.WriteAllText(Path.Combine(folder, name + ".3dml"), "3dml");
        var settings = SFSSettings.Instance;
        var dataSource = new CatalogDataSource { Name = "mesh" + Guid.NewGuid().ToString("N")[..8], Site = settings.Sites.ServerDefaultSite.CatalogItem,
            DataSourceType = CatalogDataSourceType.SG_Scanner, ConnPath = folder };
        ApiDataSource.InsertDataSourcesAsync(new List<CatalogDataSource> { dataSource }).GetAwaiter().GetResult();
        var box = new GeographicalInformation { BoundingBox = new Region(10, 21, 12, 19), ProjectionSource = SpatialReference.WGS84 };
        var mesh = new SpatialItem { Name = name, LayerName = name, RelativePath = name + ".3dml", Type = SpatialItemType.Mesh3DML,
            PublishLevelRead = new PublishLevel { Id = (long)PublishLevelType.All }, PublishLevelWrite = new PublishLevel { Id = 2 },
            SourceGeoInformation = box, LatLonGeoInformation = box };
        return CatalogAPI.Instance.ImportLayers(new List<SpatialItem> { mesh }, dataSource, settings.Users["default:ann"].CatalogItem).Single();
    }

    [Fact]
    public async Task AMeshLayersTilesetIsAnsweredThroughTheConvertersAndAMissingFileIsRefused()
    {
        await using var server = new GraphQLServer();
        // The licence the server core tests grant, with the 3D service and sessions in it.
        GraphQLServer.Grant("3D");

        var response = await server.Get($"/b3dm/{ImportMesh("city", true).Id}/tileset.json");
        Assert.True(200 == (int)response.StatusCode, await response.Content.ReadAsStringAsync());
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);

        response = await server.Get($"/b3dm/{ImportMesh("gone", false).Id}/tileset.json");
        Assert.StartsWith("{ result : 'File gone not exist' }", await response.Content.ReadAsStringAsync());
    }
}

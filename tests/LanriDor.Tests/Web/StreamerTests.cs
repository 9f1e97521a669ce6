using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Catalog;
using Catalog.API;
using Catalog.Model;
using LanriDor.LicenseManager;
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;
using LanriDor.Tests.Core;
using Npgsql;

namespace LanriDor.Tests.Web;

/// <summary>The OGC streamer through the in-process server, behind the licence check, over the server core tests' catalog.</summary>
[Collection("Server core")]
public class StreamerTests : IDisposable
{
    /// <summary>The sessions the streamer counted leave with the test.</summary>
    public void Dispose() => ConcurrentUsersManager.Init();

    /// <summary>
    /// WFS 1.1.0, GML and XML Schema namespaces for reading the answers.
    /// </summary>
    private static readonly XNamespace Wfs = "http://www.opengis.net/wfs", Gml = "http://www.opengis.net/gml", Xsd = "http://www.w3.org/2001/XMLSchema";

    /// <summary>The server, signed in as its administrator, with the licence holding the streamer's services.</summary>
    private static async Task<GraphQLServer> Start()
    {
        var server = new GraphQLServer();
        GraphQLServer.Grant("Features", "Maps", "3D");
        // Every test signs in as the administrator, so publish levels do not hide the layers it
        // imports.
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        return server;
    }

    /// <summary>
    /// Asserts a 200 unless ok is false, showing the body on failure; the body is parsed as XML
    /// either way.
    /// </summary>
    private static async Task<XElement> Xml(Task<HttpResponseMessage> request, bool ok = true)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(!ok || 200 == (int)response.StatusCode, body);
        return XDocument.Parse(body).Root;
    }

    private static Task<XElement> Post(GraphQLServer server, string xml) =>
        Xml(server.Send(new HttpRequestMessage(HttpMethod.Post, "/streamer") { Content = new StringContent(xml, Encoding.UTF8, "text/xml") }));

    /// <summary>The exception code of an OGC error answer.</summary>
    private static async Task<string> ErrorCode(Task<HttpResponseMessage> request)
    {
        var body = await (await request).Content.ReadAsStringAsync();
        // The WMS 1.1.1 report names its DTD.
        var root = XDocument.Load(System.Xml.XmlReader.Create(new StringReader(body), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore })).Root;
        // WFS reports carry the code as exceptionCode and WMS reports as code. First throws if the
        // answer holds neither.
        return root.Descendants().Select(e => (string)e.Attribute("exceptionCode") ?? (string)e.Attribute("code")).First(c => c != null);
    }

    /// <summary>A PostGIS table of two points (alpha, rank 1 at 10.5 20.5; beta, rank 2 at 12 22) imported into the catalog as the database scan does; null without LANRIDOR_TEST_POSTGIS.</summary>
    private static Layer ImportTable(string table)
    {
        var uri = Environment.GetEnvironmentVariable("LANRIDOR_TEST_POSTGIS");
        // Without the variable the PostGIS parts are skipped and the callers return, so the test
        // passes.
        if (string.IsNullOrEmpty(uri)) return null;
        using (var connection = new NpgsqlConnection(uri))
        {
            connection.Open();
            // The table is dropped first, so it always starts with exactly the two rows.
            new NpgsqlCommand($"DROP TABLE IF EXISTS public.{table}; CREATE TABLE public.{table} (id serial PRIMARY KEY, name text, rank integer, geom geometry(Point, 4326));" +
                $"INSERT INTO public.{table} (name, rank, geom) VALUES ('alpha', 1, ST_SetSRID(ST_MakePoint(10.5, 20.5), 4326)), ('beta', 2, ST_SetSRID(ST_MakePoint(12, 22), 4326));", connection).ExecuteNonQuery();
        }
        // The data source takes host, port, user, password and database as separate fields, split
        // from the same connection string.
        var csb = new NpgsqlConnectionStringBuilder(uri);
        var settings = SFSSettings.Instance;
        var dataSource = new CatalogDataSource { Name = "gis" + Guid.NewGuid().ToString("N")[..8], Site = settings.Sites.ServerDefaultSite.CatalogItem,
            DataSourceType = CatalogDataSourceType.PostgreSqlSpatialDatabase, ConnServer = csb.Host, ConnPort = csb.Port.ToString(), ConnUsername = csb.Username,
            ConnPassword = csb.Password, ConnDatabase = csb.Database };
        ApiDataSource.InsertDataSourcesAsync(new List<CatalogDataSource> { dataSource }).GetAwaiter().GetResult();
        // Region takes west, north, east, south: 10.5, 22, 12, 20.5 bounds the two points.
        var box = new GeographicalInformation { BoundingBox = new Region(10.5, 22, 12, 20.5), ProjectionSource = SpatialReference.WGS84 };
        // The relative path names the table with its geometry column in brackets.
        var scanned = new SpatialItem { Name = "public." + table, SourceTableName = "public." + table, RelativePath = $"public.{table}[geom]", Type = SpatialItemType.FeaturePoint,
            DataAdapterType = nameof(SFSDataAdapterPostgreSQL), DataAdapterLayerType = LayerType.Point,
            DataAdapterAttributes = new List<LayerAttribute> { new("name", LayerAttributeType.String), new("rank", LayerAttributeType.Integer) },
            PublishLevelRead = new PublishLevel { Id = 6 }, PublishLevelWrite = new PublishLevel { Id = 6 }, SourceGeoInformation = box, LatLonGeoInformation = box };
        var item = CatalogAPI.Instance.ImportLayers(new List<SpatialItem> { scanned }, dataSource, settings.Users["default:ann"].CatalogItem).Single();
        // The server's Layer for the new item's id is returned, not the catalog item.
        return settings.Layers[item.Id.ToString()];
    }

    private static void DropTable(string table)
    {
        using var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("LANRIDOR_TEST_POSTGIS"));
        connection.Open();
        new NpgsqlCommand($"DROP TABLE IF EXISTS public.{table}", connection).ExecuteNonQuery();
    }

    [Fact]
    public async Task WfsGetCapabilitiesListsTheLayerInBothVersions()
    {
        await using var server = await Start();
        var (layer, _) = ServerCoreTests.ImportPointLayer(11, 20.5);

        var caps = await Xml(server.Get("/streamer?service=WFS&version=1.1.0&request=GetCapabilities"));
        Assert.Equal("1.1.0", (string)caps.Attribute("version"));
        var type = caps.Descendants(Wfs + "FeatureType").Single(t => (string)t.Element(Wfs + "Name") == layer.Name);
        Assert.Equal("10 19.5", (string)type.Descendants(XNamespace.Get("http://www.opengis.net/ows") + "LowerCorner").Single());

        caps = await Xml(server.Get("/streamer?service=WFS&version=1.0.0&request=GetCapabilities"));
        Assert.Equal("1.0.0", (string)caps.Attribute("version"));
        Assert.Contains(caps.Descendants(Wfs + "FeatureType"), t => (string)t.Element(Wfs + "Name") == layer.Name);
    }

    [Fact]
    public async Task WfsDescribeFeatureTypeGivesTheLayersSchema()
    {
        await using var server = await Start();
        var (layer, _) = ServerCoreTests.ImportPointLayer(11, 20.5);

        var schema = await Xml(server.Get($"/streamer?service=WFS&version=1.1.0&request=DescribeFeatureType&typeName={layer.Name}"));
        Assert.Equal(layer.Name, (string)schema.Element(Xsd + "element").Attribute("name"));
        var elements = schema.Descendants(Xsd + "sequence").Single().Elements().ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("type"));
        Assert.Equal("gml:PointPropertyType", elements["Geom"]);
        Assert.Equal("xsd:string", elements["name"]);
    }

    [Fact]
    public async Task WfsGetFeatureAnswersTheFeaturesInTheBoxAndThoseTheFilterKeeps()
    {
        await using var server = await Start();
        var (layer, _) = ServerCoreTests.ImportPointLayer(11, 20.5);

        // The box 10..12 east, 20..21 north holds the point at 11, 20.5; the box at -10..-8 holds
        // none.
        var features = await Xml(server.Get($"/streamer?service=WFS&version=1.1.0&request=GetFeature&typeName={layer.Name}&bbox=10,20,12,21"));
        Assert.Equal("11.0,20.5", (string)features.Descendants(Gml + "coordinates").Last());
        Assert.Equal("a", (string)features.Descendants().Single(e => e.Name.LocalName == "name"));
        features = await Xml(server.Get($"/streamer?service=WFS&version=1.1.0&request=GetFeature&typeName={layer.Name}&bbox=-10,20,-8,21"));
        Assert.Empty(features.Descendants(Gml + "featureMember"));
        // An older catalog's layer (cache version 0) names its blocks through SGSHelper, whose declarations
        // name their marshaler's assembly with its version: the build gives IxvaTo.Common that version.
        var marshaler = typeof(FileNameManager).GetNestedType("NativeMethods", BindingFlags.NonPublic).GetMethod("swprintf64").GetParameters()[1].GetCustomAttribute<MarshalAsAttribute>().MarshalType;
        Assert.Equal(new AssemblyName(marshaler[(marshaler.IndexOf(',') + 1)..]).Version, typeof(IxvaTo.Common.SGStringTCharMarshaller).Assembly.GetName().Version);
        var (older, _) = ServerCoreTests.ImportPointLayer(11, 20.5);
        // Cache version 0 sends the request through the older block naming.
        older.CacheVersion = 0;
        features = await Xml(server.Get($"/streamer?service=WFS&version=1.0.0&request=GetFeature&typeName={older.Name}&bbox=10,20,12,21"));
        Assert.Equal("11.0,20.5", (string)features.Descendants(Gml + "coordinates").Last());

        var table = "streamer_get_" + Guid.NewGuid().ToString("N")[..8];
        var tableLayer = ImportTable(table);
        // Without PostGIS the filter part is skipped.
        if (tableLayer == null) return;
        try
        {
            // Rank greater than 1 keeps only beta, of rank 2.
            var filter = Uri.EscapeDataString("<Filter><PropertyIsGreaterThan><PropertyName>rank</PropertyName><Literal>1</Literal></PropertyIsGreaterThan></Filter>");
            features = await Xml(server.Get($"/streamer?service=WFS&version=1.1.0&request=GetFeature&typeName={tableLayer.Name}&filter={filter}"));
            Assert.Equal(new[] { "beta" }, features.Descendants().Where(e => e.Name.LocalName == "name").Select(e => e.Value));
        }
        finally { DropTable(table); }
    }

    [Fact]
    public async Task WfsTransactionInsertsUpdatesAndDeletesRowsOfAPostGisTable()
    {
        await using var server = await Start();
        var table = "streamer_tx_" + Guid.NewGuid().ToString("N")[..8];
        var layer = ImportTable(table);
        if (layer == null) return;
        try
        {
            string Equal(string name, string value) => $"<ogc:Filter><ogc:PropertyIsEqualTo><ogc:PropertyName>{name}</ogc:PropertyName><ogc:Literal>{value}</ogc:Literal></ogc:PropertyIsEqualTo></ogc:Filter>";
            // One transaction inserts gamma (rank 3 at 11,21), sets alpha's rank to 5 and deletes
            // beta, leaving the two rows asserted below.
            var answer = await Post(server, "<wfs:Transaction service='WFS' version='1.1.0' xmlns:wfs='http://www.opengis.net/wfs' xmlns:gml='http://www.opengis.net/gml' xmlns:ogc='http://www.opengis.net/ogc'>"
                + $"<wfs:Insert><{layer.Name}><name>gamma</name><rank>3</rank><gml:pointProperty><gml:Point srsName='EPSG:4326'><gml:coordinates>11,21</gml:coordinates></gml:Point></gml:pointProperty></{layer.Name}></wfs:Insert>"
                + $"<wfs:Update typeName='{layer.Name}'><wfs:Property><wfs:Name>rank</wfs:Name><wfs:Value>5</wfs:Value></wfs:Property>{Equal("name", "alpha")}</wfs:Update>"
                + $"<wfs:Delete typeName='{layer.Name}'>{Equal("name", "beta")}</wfs:Delete></wfs:Transaction>");
            // Checked first so that an exception report is shown whole instead of failing on
            // Single.
            Assert.True(answer.Descendants(Wfs + "totalInserted").Any(), answer.ToString());
            Assert.Equal(new[] { "1", "1", "1" }, new[] { "totalInserted", "totalUpdated", "totalDeleted" }.Select(n => (string)answer.Descendants(Wfs + n).Single()));

            using var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("LANRIDOR_TEST_POSTGIS"));
            connection.Open();
            // Ordered by name so the rows compare in a fixed order.
            using var reader = new NpgsqlCommand($"SELECT name, rank, ST_AsText(geom) FROM public.{table} ORDER BY name", connection).ExecuteReader();
            var rows = new List<string>();
            while (reader.Read()) rows.Add($"{reader.GetString(0)} {reader.GetInt32(1)} {reader.GetString(2)}");
            // ST_AsText prints whole numbers without decimals: 11,21 reads back as POINT(11 21).
            Assert.Equal(new[] { "alpha 5 POINT(10.5 20.5)", "gamma 3 POINT(11 21)" }, rows);
        }
        finally { DropTable(table); }
    }

    [Fact]
    public async Task WfsLockFeatureLocksTheLayerOnce()
    {
        await using var server = await Start();
        var (layer, _) = ServerCoreTests.ImportPointLayer(11, 20.5);
        var url = $"/streamer?service=WFS&version=1.1.0&request=LockFeature&typeName={layer.Name}&expiry=5";
        try
        {
            var answer = await Xml(server.Get(url));
            Assert.True(Guid.TryParse((string)answer.Element(Wfs + "LockId"), out var lockId) && lockId != Guid.Empty, answer.ToString());
            // A second lock of the same layer is refused while the first holds.
            Assert.Equal("NoApplicableCode", await ErrorCode(server.Get(url)));
        }
        finally { File.Delete(Path.Combine(LanriDor.Web.SGCustomMiddlewares.SGServerInit.SerializationDirectory, layer.Name + ".lock")); }
    }

    [Fact]
    public async Task WfsGetLayerExBaseInfoGivesTheLayersBlockWidthAndProjection()
    {
        await using var server = await Start();
        var (layer, _) = ServerCoreTests.ImportPointLayer(11, 20.5);

        var info = await Xml(server.Get($"/streamer?request=GetLayerExBaseInfo&typeName={layer.Name}"));
        Assert.True(double.Parse((string)info.Element("BlockWidth"), System.Globalization.CultureInfo.InvariantCulture) > 0);
        Assert.Contains("WGS 84", (string)info.Element("WKT"));
    }

    [Fact]
    public async Task WfsInvalidateCacheOfABlockOrOfTheLayerMakesGetFeatureReadTheSourceAgain()
    {
        await using var server = await Start();
        var (layer, file) = ServerCoreTests.ImportPointLayer(11, 20.5);
        var url = $"/streamer?service=WFS&version=1.1.0&request=GetFeature&typeName={layer.Name}&bbox=10,20,12,21";
        // Joins the coordinates of every feature member, so any change in the answer shows.
        Task<string> Coordinates() => Xml(server.Get(url)).ContinueWith(t => string.Join(" ", t.Result.Descendants(Gml + "featureMember").Descendants(Gml + "coordinates").Select(c => c.Value)));
        // The first pass invalidates one block by its box, the second the whole layer. Each pass
        // writes a new x (11.5, then 11.7), so each invalidation is seen.
        foreach (var (x, operation) in new[] { (11.5, "<BoundingBox>10,20 12,21</BoundingBox>"), (11.7, "") })
        {
            var before = await Coordinates();
            // The source's answer is saved to the layer's cache by the actions queue.
            for (var i = 0; i < 100 && !Cached(layer); i++) await Task.Delay(100);
            ServerCoreTests.WritePoint(file, x, 20.5);
            // The rewritten file is not seen yet: the cached answer stands.
            Assert.Equal(before, await Coordinates());

            var response = await server.Send(new HttpRequestMessage(HttpMethod.Post, "/streamer") { Content = new StringContent($"<InvalidateCache service='WFS'><InvalidateCacheOperation typeName='{layer.Name}'>{operation}</InvalidateCacheOperation></InvalidateCache>") });
            Assert.True(200 == (int)response.StatusCode, await response.Content.ReadAsStringAsync());
            // x is formatted with one decimal to match the answer: 11.5 gives "11.5,20.5".
            Assert.Equal(x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ",20.5", await Coordinates());
        }
    }

    private static bool Cached(Layer layer)
    {
        // Opened and disposed on each poll.
        using var cache = LanriDor.CacheRepository.CacheRepositoryFactory.GetCacheRepository(layer);
        cache.OpenConnection();
        return cache.All.Any();
    }

    [Fact]
    public async Task WfsErrorsAnswerAnExceptionReport()
    {
        await using var server = await Start();
        var (layer, _) = ServerCoreTests.ImportPointLayer(11, 20.5);

        Assert.Equal("LayerNotDefined", await ErrorCode(server.Get("/streamer?service=WFS&version=1.1.0&request=GetFeature&typeName=nosuch_0")));
        Assert.Equal("InvalidParameterValue", await ErrorCode(server.Get("/streamer?service=WFS&version=1.1.0&request=Nonsense")));
        Assert.Equal("InvalidFormat", await ErrorCode(server.Get($"/streamer?service=WFS&version=1.1.0&request=GetFeature&typeName={layer.Name}&outputFormat=json")));
        // Version 1.0.0 answers its own report.
        var report = await Xml(server.Get("/streamer?service=WFS&version=1.0.0&request=GetFeature&typeName=nosuch_0"));
        Assert.Equal("ServiceExceptionReport", report.Name.LocalName);
        // A version below the lowest is answered in the lowest.
        Assert.Equal("1.0.0", (string)(await Xml(server.Get("/streamer?service=WFS&version=0.9.0&request=GetCapabilities"))).Attribute("version"));
        // Transactions are posted only.
        Assert.Equal("NoApplicableCode", await ErrorCode(server.Get($"/streamer?service=WFS&version=1.1.0&request=Transaction&typeName={layer.Name}")));
        // A licence without the feature service refuses it.
        SGLicenseManager.Instance.CurrentSettings.Services["Features"].IsEnabledInLicense = false;
        Assert.Equal("NoApplicableCode", await ErrorCode(server.Get("/streamer?service=WFS&version=1.1.0&request=GetCapabilities")));
    }

    /// <summary>A scanned file's catalog item, with the adapter and properties the scan records, in a folder data source of the default site.</summary>
    private static Layer ImportScanned(string file, SpatialItemType type, LayerType layerType, string adapterType, SerializableStringDictionary<object> properties = null, string tileData = null)
    {
        var settings = SFSSettings.Instance;
        var folder = Directory.CreateTempSubdirectory().FullName;
        var dataSource = new CatalogDataSource { Name = "scan" + Guid.NewGuid().ToString("N")[..8], Site = settings.Sites.ServerDefaultSite.CatalogItem,
            DataSourceType = CatalogDataSourceType.SG_Scanner, ConnPath = folder };
        ApiDataSource.InsertDataSourcesAsync(new List<CatalogDataSource> { dataSource }).GetAwaiter().GetResult();
        var box = new GeographicalInformation { BoundingBox = new Region(10, 22, 12, 20), ProjectionSource = SpatialReference.WGS84 };
        var scanned = new SpatialItem { Name = Path.GetFileNameWithoutExtension(file), LayerName = Path.GetFileNameWithoutExtension(file), RelativePath = file, Type = type,
            DataAdapterLayerType = layerType, DataAdapterType = adapterType, DataAdapterProperties = properties, TileData = tileData,
            PublishLevelRead = new PublishLevel { Id = 6 }, PublishLevelWrite = new PublishLevel { Id = 2 }, SourceGeoInformation = box, LatLonGeoInformation = box };
        // Sets the SRS list on the item before import.
        scanned.SetSupportedSRS();
        var item = CatalogAPI.Instance.ImportLayers(new List<SpatialItem> { scanned }, dataSource, settings.Users["default:ann"].CatalogItem).Single();
        return settings.Layers[item.Id.ToString()];
    }

    /// <summary>A 64 by 64 GeoTIFF over 10..12 east, 20..22 north, imported as imagery with the tile engine's description of its pyramid (two levels, 360 and 180 degree tiles).</summary>
    private static Layer ImportRelief()
    {
        // Two levels of 360 and 180 degree tiles; 0.703125 is 180 / 256, the degrees per pixel of
        // the finer level's 256-pixel tiles.
        var tileData = "<MapInfo><BestMpp>0.703125</BestMpp><Levels>2</Levels><Color><MapFormat>png</MapFormat></Color></MapInfo>";
        var layer = ImportScanned("relief.tif", SpatialItemType.Imagery, LayerType.Imagery, nameof(SFSDataAdapterWMSFilesBased),
            new SerializableStringDictionary<object> { [LayerProperties.WMS_TileData] = tileData }, tileData);
        // Written after the import, at the layer's full path in the data source's folder; disposal
        // finishes the file.
        using var tiff = OSGeo.GDAL.Gdal.GetDriverByName("GTiff").Create(layer.FullPath, 64, 64, 1, OSGeo.GDAL.DataType.GDT_Byte, null);
        // Origin at 10 east, 22 north; each pixel is 2 / 64 = 0.03125 degrees, negative
        // northwards, so 64 pixels cover 10..12 and 22..20.
        tiff.SetGeoTransform(new[] { 10, 2 / 64.0, 0, 22, 0, -2 / 64.0 });
        tiff.SetProjection(SpatialReference.WGS84.WellKnownText);
        return layer;
    }

    /// <summary>The width and height of a PNG image.</summary>
    private static async Task<(int Width, int Height)> PngSize(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var image = await response.Content.ReadAsByteArrayAsync();
        Assert.True("image/png" == response.Content.Headers.ContentType?.MediaType, System.Text.Encoding.UTF8.GetString(image));
        // The first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image[..4]);
        // PNG's IHDR holds the big-endian width at byte 16 and height at byte 20: 8 signature
        // bytes, then 4 of length and 4 of chunk type.
        return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20)));
    }

    [Fact]
    public async Task WmsGetCapabilitiesListsTheImageryLayerInBothVersions()
    {
        await using var server = await Start();
        var layer = ImportRelief();

        XNamespace wms = "http://www.opengis.net/wms";
        var caps = await Xml(server.Get("/streamer?service=WMS&version=1.3.0&request=GetCapabilities"));
        // WMS 1.3.0 answers in its namespace; the 1.1.1 answer below has a WMT_MS_Capabilities
        // root and no namespace.
        var entry = caps.Descendants(wms + "Layer").Single(l => (string)l.Element(wms + "Name") == layer.Name + ".I");
        Assert.Equal("22", (string)entry.Descendants(wms + "northBoundLatitude").Single());
        caps = await Xml(server.Get("/streamer?service=WMS&version=1.1.1&request=GetCapabilities"));
        Assert.Equal("WMT_MS_Capabilities", caps.Name.LocalName);
        Assert.Contains(caps.Descendants("Layer"), l => (string)l.Element("Name") == layer.Name + ".E");
    }

    [Fact]
    public async Task WmtsGetCapabilitiesListsTheImageryLayersTileMatrices()
    {
        await using var server = await Start();
        var layer = ImportRelief();

        XNamespace wmts = "http://www.opengis.net/wmts/1.0", ows = "http://www.opengis.net/ows/1.1";
        var caps = await Xml(server.Get("/streamer?service=WMTS&version=1.0.0&request=GetCapabilities"));
        var entry = caps.Descendants(wmts + "Layer").Single(l => (string)l.Element(ows + "Identifier") == layer.Name + ".I");
        Assert.Equal("image/png", (string)entry.Element(wmts + "Format"));
        // The matrix set is found by the identifier the layer links to; its two matrices match the
        // two levels.
        var set = caps.Descendants(wmts + "TileMatrixSet").Single(t => (string)t.Element(ows + "Identifier") == (string)entry.Descendants(wmts + "TileMatrixSet").Single());
        Assert.Equal(2, set.Elements(wmts + "TileMatrix").Count());
    }

    [Fact]
    public async Task WmsGetMapRendersTheBoxOfTheImage()
    {
        await using var server = await Start();
        var layer = ImportRelief();

        // The box is 2 by 1 degrees, so 64 by 32 keeps the image's aspect. CRS:84 takes longitude
        // first.
        var url = $"/streamer?service=WMS&version=1.1.1&request=GetMap&layers={layer.Name}.I&styles=&srs=CRS:84&bbox=10,21,12,22&width=64&height=32";
        Assert.Equal((64, 32), await PngSize(server.Get(url + "&format=image/png")));
        Assert.Equal("InvalidFormat", await ErrorCode(server.Get(url + "&format=image/gif")));
        Assert.Equal("LayerNotDefined", await ErrorCode(server.Get(url.Replace(layer.Name, "nosuch_0") + "&format=image/png")));
    }

    [Fact]
    public async Task WmtsGetTileRendersTheTileOfTheImage()
    {
        await using var server = await Start();
        var layer = ImportRelief();

        var set = "TileMatrixSet:" + layer.Name;
        // With 180-degree tiles a level has two columns and one row. Column 1 of row 0 exists, and
        // row 1 is out of range.
        Assert.Equal((256, 256), await PngSize(server.Get($"/streamer?service=WMTS&version=1.0.0&request=GetTile&layer={layer.Name}.I&style=default&tileMatrixSet={set}&tileMatrix={set}:1&TileRow=0&TileCol=1&format=image/png")));
        Assert.Equal("TileOutOfRange", await ErrorCode(server.Get($"/streamer?service=WMTS&version=1.0.0&request=GetTile&layer={layer.Name}.I&tileMatrixSet={set}&tileMatrix={set}:1&TileRow=1&TileCol=1")));
    }

    [Fact]
    public async Task MeshGetCapabilitiesListsTheMeshLayerAndGetMeshAsksTheConverter()
    {
        await using var server = await Start();
        // The 3DML project's details as the scan records them.
        var guid = Guid.NewGuid();
        var layer = ImportScanned("city", SpatialItemType.Mesh3DML, LayerType.Mesh, nameof(SFSDataAdapter3DMLFolder), new SerializableStringDictionary<object>
        {
            [LayerProperties.Mesh_BestResolution] = 0.5, [LayerProperties.Mesh_WorstResolution] = 64.0, [LayerProperties.Mesh_Version] = 2,
            [LayerProperties.Mesh_GUID] = guid.ToString(), [LayerProperties.Mesh_StartMeshIndexId] = 1
        });

        XNamespace sfs = "urn:lanridor:sfs";
        var caps = await Xml(server.Get("/streamer?service=3dml&request=GetCapabilities"));
        var entry = caps.Descendants(sfs + "MeshLayer").Single(l => (string)l.Element(sfs + "Name") == layer.Name);
        Assert.Equal(guid.ToString(), (string)entry.Element(sfs + "GUID"));
        // The worst resolution, 64.0, is answered as the maximum without decimals.
        Assert.Equal("64", (string)entry.Element(sfs + "Resolution").Attribute("max"));

        // The converter's stand-in opens the source and converts nothing, so no block is found.
        File.WriteAllText(layer.FullPath, "");
        Assert.Equal("InvalidMeshId", await ErrorCode(server.Get($"/streamer?service=3dml&request=GetMesh&layer={layer.Name}&id=1")));
        Assert.Equal("InvalidMeshIndexId", await ErrorCode(server.Get($"/streamer?service=3dml&request=GetMeshIndex&layer={layer.Name}&id=1")));
        // Extract3DML hands its command to the 3DML engine's stand-in, which answers no bytes.
        var extract = await server.Get($"/streamer?service=3dml&request=Extract3DML&layer={layer.Name}&command=info&param=1");
        Assert.Equal(("application/octet-stream", 0L), (extract.Content.Headers.ContentType?.MediaType, (await extract.Content.ReadAsByteArrayAsync()).LongLength));
    }

    [Fact]
    public async Task CswGetCapabilitiesAndDescribeRecordAnswerTheCatalogService()
    {
        await using var server = await Start();
        XNamespace csw = "http://www.opengis.net/cat/csw/2.0.2";
        Assert.Equal(csw + "Capabilities", (await Xml(server.Get("/streamer?service=CSW&version=2.0.2&request=GetCapabilities"))).Name);
        var described = await Xml(server.Get("/streamer?service=CSW&version=2.0.2&request=DescribeRecord"));
        Assert.Contains(described.Descendants(Xsd + "element"), e => (string)e.Attribute("name") == "Record");
        // Only 1.0.0 is accepted, which the 2.0.2 service cannot offer.
        Assert.Equal("VersionNegotiationFailed", await ErrorCode(server.Get("/streamer?service=CSW&request=GetCapabilities&AcceptVersions=1.0.0")));
    }

    [Fact]
    public async Task CswGetRecordsAndGetRecordByIdAnswerTheLayersRecords()
    {
        await using var server = await Start();
        var (layer, _) = ServerCoreTests.ImportPointLayer(11, 20.5);
        XNamespace dc = "http://purl.org/dc/elements/1.1/";

        // The high maxRecords keeps the new layer from being paged out among the catalog's other
        // layers.
        var records = await Xml(server.Get("/streamer?service=CSW&version=2.0.2&request=GetRecords&typeNames=csw:Record&elementSetName=full&resultType=results&maxRecords=1000"));
        var record = records.Descendants(dc + "identifier").Single(i => i.Value == layer.Name).Parent;
        Assert.Equal("10 19.5", record.Descendants().Single(e => e.Name.LocalName == "LowerCorner").Value);

        // Ids are comma-separated. An unknown id is left out, not refused; no id at all is
        // refused.
        record = await Xml(server.Get($"/streamer?service=CSW&version=2.0.2&request=GetRecordById&id={layer.Name},nosuch_0"));
        Assert.Equal(new[] { layer.Name }, record.Descendants(dc + "identifier").Select(i => i.Value));
        Assert.Equal("MissingParameterValue", await ErrorCode(server.Get("/streamer?service=CSW&version=2.0.2&request=GetRecordById")));
    }

    [Fact]
    public async Task CswGetCustomFieldsAnswersTheEnabledFields()
    {
        await using var server = await Start();
        // Opens the catalog's SQLite database directly to add the fields the server reads.
        var context = CatalogContextFactory.BuildContextFromFile(LanriDor.DBTools.Main.Objects.DBObject.BuildDBObject(LanriDor.DBTools.Main.Enums.DBType.SQLite,
            LanriDor.DBTools.Main.Enums.DBSchema.Catalog, "sqlite://" + Tests.Catalog.CatalogApiFixture.Folder).ConnectionString, DatabaseType.Sqlite);
        using (var session = context.DatabaseContext.SessionFactory.OpenSession())
        {
            session.Save(new CustomField { QueryName = "owner", PropertyName = "ItemUser.Username", Enabled = true });
            session.Save(new CustomField { QueryName = "hidden", PropertyName = "Name", Enabled = false });
            session.Flush();
        }
        // Disposed after the flush, so the rows are written and the factory's connections closed
        // before the request.
        context.DatabaseContext.SessionFactory.Dispose();

        var response = await server.Get("/streamer?service=CSW&version=2.0.2&request=GetCustomFields");
        Assert.Equal("application/catalogdata", response.Content.Headers.ContentType.MediaType);
#pragma warning disable SYSLIB0011 // the catalog data answer is a BinaryFormatter stream
        var fields = (List<CustomField>)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(await response.Content.ReadAsStreamAsync());
#pragma warning restore SYSLIB0011
        Assert.Contains(fields, f => f.QueryName == "owner");
        // A disabled field is not answered.
        Assert.DoesNotContain(fields, f => f.QueryName == "hidden");
    }
}

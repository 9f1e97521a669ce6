/*
 * Checks that the folder adapter reads a GeoJSON file in a temporary folder and a spatial table in
 * a hand-built SQLite file, and that the special adapter adds a feature to a WFS transaction file
 * on disk. Each test writes its own source and opens one layer. It then checks the layer's type,
 * attributes and box, and the features GetData returns under an OGC filter or a bounding block.
 * Filter turns a bare fragment into a FilterFactory, and PointWkb builds the geometry blobs the
 * SQLite rows hold.
 */
using System.Data.SQLite;
using System.Xml;
using LanriDor.SFSDataAdapters;
using LanriDor.SFSDataAdapters.Filter;

namespace LanriDor.Tests.Adapters;

/// <summary>
/// The shape folder adapter reads any OGR source through the GDAL replacement.
/// </summary>
public class OgrAdapterTests
{
    /// <summary>
    /// Two point features, at (10.5, 20.5) and (12, 22), with a string and an integer property and
    /// no CRS member.
    /// </summary>
    private const string GeoJson = """
        { "type": "FeatureCollection", "features": [
          { "type": "Feature", "properties": { "name": "alpha", "rank": 1 }, "geometry": { "type": "Point", "coordinates": [10.5, 20.5] } },
          { "type": "Feature", "properties": { "name": "beta", "rank": 2 }, "geometry": { "type": "Point", "coordinates": [12.0, 22.0] } }
        ] }
        """;

    public OgrAdapterTests()
    {
        // xUnit builds a new instance for every test, so the settings load again before each one.
        AdapterSettings.Load();
    }

    internal static FilterFactory Filter(string inner)
    {
        var doc = new XmlDocument();
        // The fragment is wrapped in a Filter root in the OGC namespace, so a call only passes the
        // inner comparison element.
        doc.LoadXml("<Filter xmlns=\"http://www.opengis.net/ogc\">" + inner + "</Filter>");
        return new FilterFactory(doc.DocumentElement);
    }

    [Fact]
    public void ReadsAGeoJsonFileOfAFolder()
    {
        // Each call makes a new, uniquely named folder, so tests never share files.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "places.geojson"), GeoJson);

        using var adapter = new SFSDataAdapterShapeFolder(folder);
        adapter.OpenConnection(new LayerInfo("places.geojson", "places"));

        Assert.Equal(LayerType.Point, adapter.GetLayerType());
        Assert.Equal(2, adapter.GetFeatureCount());
        var attributes = adapter.GetAttributes();
        // Attribute names come back in the order the GeoJSON properties list them.
        Assert.Equal(new[] { "name", "rank" }, attributes.Select(a => a.Name));
        Assert.Equal(new[] { LayerAttributeType.String, LayerAttributeType.Integer }, attributes.Select(a => a.Type));
        var box = adapter.GetBoundingBox();
        // The box is compared as (x1, y1, x2, y2): minimum x, maximum y, maximum x, minimum y. For
        // the two points that gives 10.5 and 12 for x, and 22 and 20.5 for y.
        Assert.Equal((10.5, 22.0, 12.0, 20.5), (box.x1, box.y1, box.x2, box.y2));
        // The file carries no CRS, yet the adapter is expected to offer only EPSG:4326.
        Assert.Equal(new[] { "EPSG:4326" }, adapter.GetSupportedSRSList(null));

        // A block from x 0 to 50 and y 30 down to 0 holds both points, so only the name filter
        // leaves beta out.
        var data = adapter.GetData(new LayerBlock(0, 30, 50, 0, true), attributes, null,
            Filter("<PropertyIsEqualTo><PropertyName>name</PropertyName><Literal>beta</Literal></PropertyIsEqualTo>"));
        Assert.Contains("<name>beta</name>", data.Xml);
        Assert.DoesNotContain("alpha", data.Xml);

        // The box only holds the first point.
        data = adapter.GetData(new LayerBlock(10, 21, 11, 20, true), attributes, null, FilterFactory.Empty);
        // The block spans x 10 to 11 and y 21 down to 20, which holds (10.5, 20.5) but not (12,
        // 22).
        Assert.Contains("<name>alpha</name>", data.Xml);
        Assert.DoesNotContain("beta", data.Xml);
        // Without a box, the earlier box no longer filters.
        Assert.Contains("<name>beta</name>", adapter.GetData(null, attributes, null, FilterFactory.Empty).Xml);
    }

    [Fact]
    public void ReadsATableOfAnSQLiteFile()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "places.sqlite");
        using (var connection = new SQLiteConnection("Data Source=" + file))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The file gets geometry_columns and spatial_ref_sys tables next to the data table, so
            // the reader treats towns as a spatial table with WKB blobs in its geometry column.
            command.CommandText =
                "CREATE TABLE geometry_columns (f_table_name TEXT, f_geometry_column TEXT, geometry_type INTEGER, coord_dimension INTEGER, srid INTEGER, geometry_format TEXT);" +
                "CREATE TABLE spatial_ref_sys (srid INTEGER UNIQUE, auth_name TEXT, auth_srid TEXT, srtext TEXT);" +
                "INSERT INTO geometry_columns VALUES ('towns', 'geometry', 1, 2, 0, 'WKB');" +
                "CREATE TABLE towns (ogc_fid INTEGER PRIMARY KEY, geometry BLOB, name TEXT);";
            command.ExecuteNonQuery();
            foreach (var (name, x, y) in new[] { ("north", 5.0, 50.0), ("south", 6.0, 40.0) })
            {
                command.CommandText = "INSERT INTO towns (geometry, name) VALUES (@g, @n)";
                // The command is reused on each pass, so clearing it keeps only that row's two
                // parameters bound.
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@g", PointWkb(x, y));
                command.Parameters.AddWithValue("@n", name);
                command.ExecuteNonQuery();
            }
        }

        // The folder is empty here because the third LayerInfo argument carries the full file
        // path.
        using var adapter = new SFSDataAdapterShapeFolder("");
        adapter.OpenConnection(new LayerInfo("towns", "towns", file));

        Assert.Equal(LayerType.Point, adapter.GetLayerType());
        var attributes = adapter.GetAttributes();
        // Only name is reported as an attribute; the ogc_fid key and the geometry blob are left
        // out.
        Assert.Equal(new[] { "name" }, attributes.Select(a => a.Name));
        // The block covers x 0 to 10 and y 60 down to 30, so both towns fall inside it and the
        // filter alone drops north.
        var data = adapter.GetData(new LayerBlock(0, 60, 10, 30), attributes, null,
            Filter("<PropertyIsEqualTo><PropertyName>name</PropertyName><Literal>south</Literal></PropertyIsEqualTo>"));
        Assert.Contains("<name>south</name>", data.Xml);
        Assert.DoesNotContain("north", data.Xml);
    }

    [Fact]
    public void CertificationGmlFileTakesAnInsertedFeature()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cite.xml");
        File.WriteAllText(file, """
            <wfs:Transaction xmlns:wfs="http://www.opengis.net/wfs" xmlns:cdf="http://www.opengis.net/cite/data" xmlns:gml="http://www.opengis.net/gml">
              <wfs:Insert><cdf:Inserts><cdf:id>first</cdf:id><gml:pointProperty><gml:Point><gml:coordinates>500050,500050</gml:coordinates></gml:Point></gml:pointProperty></cdf:Inserts></wfs:Insert>
            </wfs:Transaction>
            """);
        // This adapter reads the Inserts features out of the transaction document.
        var adapter = new SFSDataAdapterSpecial(file);
        adapter.OpenConnection(new LayerInfo("cdf:Inserts", "Inserts"));

        // The file already holds one feature, so the inserted one comes back with the id "2".
        Assert.Equal("2", adapter.Insert(adapter.GetAttributes(), new Dictionary<string, string> { ["id"] = "second", ["Geom"] = "<gml:Point><gml:coordinates>500060,500060</gml:coordinates></gml:Point>" }));
        // A second adapter reads the file again, which shows the insert was written to disk and
        // not only kept in memory.
        var data = new SFSDataAdapterSpecial(file);
        data.OpenConnection(new LayerInfo("cdf:Inserts", "Inserts"));
        var xml = data.GetData(null, null, null, FilterFactory.Empty).Xml;
        Assert.Contains("<cdf:id>second</cdf:id>", xml);
        Assert.Contains("500060,500060", xml);
    }

    private static byte[] PointWkb(double x, double y)
    {
        // The blob is 1 + 4 + 8 + 8 = 21 bytes. A leading byte comes first, then the four-byte
        // integer 1 at offset 1, x at offset 5 and y at offset 13, each as BitConverter writes it.
        var bytes = new byte[21];
        bytes[0] = 1;
        BitConverter.GetBytes(1).CopyTo(bytes, 1);
        BitConverter.GetBytes(x).CopyTo(bytes, 5);
        BitConverter.GetBytes(y).CopyTo(bytes, 13);
        return bytes;
    }
}

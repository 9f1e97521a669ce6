using LanriDor.SFSDataAdapters;
using Npgsql;

namespace LanriDor.Tests.Adapters;

/// <summary>
/// Runs against the PostGIS database named by LANRIDOR_TEST_POSTGIS (set by .ci/run); without it
/// the test does nothing.
/// </summary>
public class PostGisAdapterTests
{
    public PostGisAdapterTests()
    {
        AdapterSettings.Load();
    }

    [Fact]
    public void ReadsAPostGisTable()
    {
        var uri = Environment.GetEnvironmentVariable("LANRIDOR_TEST_POSTGIS");
        // Unset or empty, the test returns at once and counts as passed.
        if (string.IsNullOrEmpty(uri))
            return;
        var csb = new NpgsqlConnectionStringBuilder(uri);
        // Eight hex digits of a new Guid keep runs sharing one database from using the same table.
        var table = "places_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using (var connection = new NpgsqlConnection(uri))
        {
            connection.Open();
            // ANALYZE is needed: the box read below is estimated from the table's statistics,
            // which it fills.
            using var command = new NpgsqlCommand(
                $"CREATE TABLE public.{table} (id serial PRIMARY KEY, name text, rank integer, geom geometry(Point, 4326));" +
                $"INSERT INTO public.{table} (name, rank, geom) VALUES ('alpha', 1, ST_SetSRID(ST_MakePoint(10.5, 20.5), 4326)), ('beta', 2, ST_SetSRID(ST_MakePoint(12, 22), 4326));" +
                $"ANALYZE public.{table};",
                connection);
            command.ExecuteNonQuery();
        }

        try
        {
            // The adapter takes host, port, user, password and database apart, so they are split
            // out of the URI.
            using var adapter = new SFSDataAdapterPostgreSQL(csb.Host, csb.Port.ToString(), csb.Username, csb.Password, csb.Database);
            adapter.OpenConnection();
            Assert.Contains(adapter.GetLayersList(), l => l.ID == "public." + table);
            adapter.OpenConnection(new LayerInfo("public." + table, table));

            Assert.Equal(LayerType.Point, adapter.GetLayerType());
            var attributes = adapter.GetAttributes();
            // The id column is dropped before comparing, so the test holds whether or not the
            // adapter lists the key.
            Assert.Equal(new[] { "name", "rank" }, attributes.Select(a => a.Name).Where(n => n != "id"));
            var box = adapter.GetBoundingBox();
            // PostGIS's estimate of the extent, from the table's statistics.
            Assert.Equal(10.5, box.x1, 1);
            Assert.Equal(22, box.y1, 1);

            // Rank greater than 1 leaves only beta.
            var data = adapter.GetData(new LayerBlock(0, 30, 50, 0, true), attributes, null,
                OgrAdapterTests.Filter("<PropertyIsGreaterThan><PropertyName>rank</PropertyName><Literal>1</Literal></PropertyIsGreaterThan>"));
            Assert.Contains("<name>beta</name>", data.Xml);
            Assert.DoesNotContain("alpha", data.Xml);
        }
        finally
        {
            // Runs even when an assert fails, so the table does not stay behind.
            using var connection = new NpgsqlConnection(uri);
            connection.Open();
            new NpgsqlCommand($"DROP TABLE public.{table}", connection).ExecuteNonQuery();
        }
    }
}

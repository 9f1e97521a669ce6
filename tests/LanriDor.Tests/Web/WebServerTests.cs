using System.Data.SQLite;
using System.Net;
using System.Reflection;
using Catalog.Model;
using IxvaTo.Common;
using LanriDor.DBTools.Main;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using LanriDor.Tests.Adapters;
using LanriDor.Tests.Core;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("LanriDor.Tests.Web.WebServerFirst", "LanriDor.Tests")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanriDor.Tests.Web;

/// <summary>
/// The web server's test runs first: the catalog is a process-wide singleton, which the server
/// creates on its first request, and the other tests' background workers reach it too. The tests
/// run one collection at a time.
/// </summary>
public class WebServerFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
    {
        return testCollections.OrderBy(c => c.DisplayName == "Web server" ? 0 : 1);
    }
}

[CollectionDefinition("Web server")]
public class WebServerCollection
{
}

/// <summary>
/// The real web server (its Program) in this process, over a shared data folder of its own; after
/// it the catalog singleton is let go, for the other tests to make theirs.
/// </summary>
[Collection("Web server")]
public class WebServerTests
{
    private static readonly FieldInfo CatalogInstance = typeof(CatalogAPI).GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>The first request of a server over the shared data folder: its status and text.</summary>
    private static async Task<(HttpStatusCode Status, string Text)> FirstRequest(string sharedDataPath)
    {
        LicenceCheckTests.Localize();
        var currentDirectory = Environment.CurrentDirectory;
        Environment.SetEnvironmentVariable("SGS__ServerConfig__SharedDataPath", sharedDataPath);
        try
        {
            await using var factory = new WebApplicationFactory<Program>();
            using var client = factory.CreateClient();
            Assert.Null(CatalogInstance.GetValue(null));

            var response = await client.GetAsync("/");
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("SGS__ServerConfig__SharedDataPath", null);
            CatalogInstance.SetValue(null, null);
            SGConfigurationManager.AppSettings.Set(AdapterSettings.Values);
            Environment.CurrentDirectory = currentDirectory;
        }
    }

    [Fact]
    public async Task FirstRequestCreatesTheDatabasesAndAnswersTheLicenceRefusal()
    {
        var sharedDataPath = Directory.CreateTempSubdirectory("lanridor-web-").FullName;

        var answer = await FirstRequest(sharedDataPath);
        Assert.Equal((HttpStatusCode.InternalServerError, new LicenseException().Message), answer);
        foreach (var file in new[] { "catalog.db", "messages.db", "sgstatistics.db" })
            Assert.True(File.Exists(Path.Combine(sharedDataPath, file)), file);
    }

    /// <summary>
    /// Over databases of the first version whose catalog holds a user and a layer with no lat/lon projection,
    /// the start upgrades them and gives the layer its lat/lon projection before it meets the licence check.
    /// </summary>
    [Fact]
    public async Task StartOverAnOlderCatalogUpgradesItAndGivesItsLayersTheirLatLonProjection()
    {
        var sharedDataPath = Directory.CreateTempSubdirectory("lanridor-web-").FullName;
        var uri = "sqlite://" + sharedDataPath;
        foreach (var schema in new[] { DBSchema.Catalog, DBSchema.Messages, DBSchema.SGStatistics })
            DBToolManager.CreateDB(DBObject.BuildDBObject(DBType.SQLite, schema, uri), "v1.00");
        var catalog = DBObject.BuildDBObject(DBType.SQLite, DBSchema.Catalog, uri).ConnectionString;
        object Scalar(string sql)
        {
            using var connection = new SQLiteConnection(catalog);
            connection.Open();
            using var command = new SQLiteCommand(sql, connection);
            return command.ExecuteScalar();
        }
        Scalar("INSERT INTO SpatialReferences (Id, Description, WellKnownText) VALUES (7, 'WGS 84', '" + SpatialReference.WGS84.WellKnownText + "')");
        Scalar("INSERT INTO Users (Id, Site, GroupId, Username, Permission, ExpireDate) VALUES (3, 1, 1, 'ann', 2, '9999-12-31 00:00:00')");
        Scalar("INSERT INTO SpatialItems (Id, Name, Type, UserId, SourceProjection) VALUES (5, 'roads', 'FeaturePoint', 3, 7)");

        var answer = await FirstRequest(sharedDataPath);
        Assert.Equal((HttpStatusCode.InternalServerError, new LicenseException().Message), answer);
        Assert.Equal("v1.01", Scalar("SELECT Ver FROM Version"));
        Assert.NotNull(Scalar("SELECT LatLonProjection FROM SpatialItems WHERE Id = 5") as long?);
    }
}

using Catalog;
using Catalog.Model;
using IxvaTo.Common.Localization;
using LanriDor.DBTools.Main;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using LanriDor.Tests.Adapters;
using System.Diagnostics;

namespace LanriDor.Tests.Catalog;

/// <summary>
/// The one catalog of the test process behind CatalogAPI.Instance (a process-wide singleton), set
/// up as the server does: localization, settings SharedDataPath and CatalogDBType, the .VER files in the working
/// folder, the three databases made by the database tool, with their preloaded default site, its base KML configuration and its group.
/// </summary>
public class CatalogApiFixture
{
    private static readonly object Lock = new();
    private static CatalogSite _defaultSite;

    public CatalogSite DefaultSite => _defaultSite;

    public static string Folder { get; private set; }

    public CatalogApiFixture()
    {
        lock (Lock)
        {
            if (_defaultSite == null) Prepare();
        }
    }

    private static void Prepare()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lanridor-api-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "en-US.json"), "{ }");
        try { _ = Localization.Current; }
        catch (InvalidOperationException) { Localization.Initialize(new JsonLocalizationEngine(folder, "en-US").ForCulture(new System.Globalization.CultureInfo("en-US"))); }
        AdapterSettings.Load();
        // A child test process (CatalogApiOnPostgreSqlTests) runs the same tests on PostgreSQL.
        var postgres = Environment.GetEnvironmentVariable("LANRIDOR_TEST_CATALOG_ENGINE") == "postgresql";
        var uri = postgres ? Environment.GetEnvironmentVariable("LANRIDOR_TEST_PG_URI") : "sqlite://" + folder;
        var type = postgres ? DBType.PostgreSQL : DBType.SQLite;
        AdapterSettings.Values["SharedDataPath"] = folder;
        AdapterSettings.Values["CatalogDBType"] = postgres ? "postgresql" : "sqlite";
        if (postgres) // as the database tool's -m writes it
            AdapterSettings.Values["CatalogPostgreSqlConnString"] = DBObject.BuildDBObject(type, DBSchema.Catalog, uri).ConnectionStringNoDBParam.Trim(';', ' ') + "; database={0}";
        AdapterSettings.Values["UpdateStatisticsDBPeriodSeconds"] = "1";
        var versions = DBToolManager.GetDBLatestVersions();
        File.WriteAllText("CATALOG_DB.VER", versions[DBSchema.Catalog]);
        File.WriteAllText("MESSAGES_DB.VER", versions[DBSchema.Messages]);
        File.WriteAllText("SGSTATISTICS_DB.VER", versions[DBSchema.SGStatistics]);
        foreach (var schema in new[] { DBSchema.Messages, DBSchema.SGStatistics, DBSchema.Catalog })
        {
            var existing = DBObject.BuildDBObject(type, schema, uri);
            if (DBToolManager.IsDBExists(existing)) DBToolManager.DropDB(existing);
        }
        var db = DBObject.BuildDBObject(type, DBSchema.Catalog, uri);
        DBToolManager.CreateDB(db, versions[DBSchema.Catalog]);
        using (var session = CatalogContextFactory.BuildContextFromFile(db.ConnectionString, postgres ? DatabaseType.PostgreSql : DatabaseType.Sqlite).DatabaseContext.SessionFactory.OpenSession())
            // The create script preloads the default site
            _defaultSite = session.QueryOver<CatalogSite>().Where(s => s.IsDefault).SingleOrDefault();
        Folder = folder;
        _ = CatalogAPI.Instance;
    }
}

[CollectionDefinition("Catalog API")]
public class CatalogApiCollection : ICollectionFixture<CatalogApiFixture>
{
}

/// <summary>
/// CatalogAPI.Instance holds one catalog a process: the catalog API tests run again in a child test
/// process whose fixture makes the catalog on PostgreSQL, when .ci/run gives its URI.
/// </summary>
[Collection("Database servers")]
public class CatalogApiOnPostgreSqlTests
{
    [Fact]
    public void CatalogApiTestsPassOnPostgreSql()
    {
        if (Environment.GetEnvironmentVariable("LANRIDOR_TEST_PG_URI") == null || Environment.GetEnvironmentVariable("LANRIDOR_TEST_CATALOG_ENGINE") != null) return;
        var psi = new ProcessStartInfo("dotnet", ["test", typeof(CatalogApiTests).Assembly.Location, "--filter", "FullyQualifiedName~LanriDor.Tests.Catalog.CatalogApiTests."]) { RedirectStandardOutput = true };
        psi.Environment["LANRIDOR_TEST_CATALOG_ENGINE"] = "postgresql";
        using var process = Process.Start(psi);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        Assert.Matches(@"Passed!.*Passed:\s+[1-9]", output);
    }
}

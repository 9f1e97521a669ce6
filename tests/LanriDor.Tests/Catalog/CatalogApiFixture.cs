using Catalog;
using Catalog.Model;
using IxvaTo.Common.Localization;
using LanriDor.DBTools.Main;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using LanriDor.Tests.Adapters;

namespace LanriDor.Tests.Catalog;

/// <summary>
/// The one catalog of the test process behind CatalogAPI.Instance (a process-wide singleton), set
/// up as the server does: localization, settings SharedDataPath and CatalogDBType, the .VER files in the working
/// folder, the three databases made by the database tool, with their default site.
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
        AdapterSettings.Values["SharedDataPath"] = folder;
        AdapterSettings.Values["CatalogDBType"] = "sqlite";
        var versions = DBToolManager.GetDBLatestVersions();
        File.WriteAllText("CATALOG_DB.VER", versions[DBSchema.Catalog]);
        File.WriteAllText("MESSAGES_DB.VER", versions[DBSchema.Messages]);
        File.WriteAllText("SGSTATISTICS_DB.VER", versions[DBSchema.SGStatistics]);
        var db = DBObject.BuildDBObject(DBType.SQLite, DBSchema.Catalog, "sqlite://" + folder);
        DBToolManager.CreateDB(db, versions[DBSchema.Catalog]);
        using (var session = CatalogContextFactory.BuildContextFromFile(db.ConnectionString, DatabaseType.Sqlite).DatabaseContext.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            // The create script preloads the default site
            _defaultSite = session.QueryOver<CatalogSite>().Where(s => s.IsDefault).SingleOrDefault();
            tx.Commit();
        }
        Folder = folder;
        _ = CatalogAPI.Instance;
    }
}

[CollectionDefinition("Catalog API")]
public class CatalogApiCollection : ICollectionFixture<CatalogApiFixture>
{
}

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
/// folder, the three databases made by the database tool, and a default site with its base KML configuration.
/// </summary>
public class CatalogApiFixture
{
    public CatalogSite DefaultSite { get; }

    public string DefaultKml { get; } = "<kml><Document /></kml>";

    public CatalogApiFixture()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lanridor-api-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "en-US.json"), "{ }");
        try { _ = Localization.Current; }
        catch (InvalidOperationException) { Localization.Initialize(new JsonLocalizationEngine(folder, "en-US").ForCulture(new System.Globalization.CultureInfo("en-US"))); }
        AdapterSettings.Load();
        AdapterSettings.Values["SharedDataPath"] = folder;
        AdapterSettings.Values["CatalogDBType"] = "sqlite";
        AdapterSettings.Values["UpdateStatisticsDBPeriodSeconds"] = "1";
        var versions = DBToolManager.GetDBLatestVersions();
        File.WriteAllText("CATALOG_DB.VER", versions[DBSchema.Catalog]);
        File.WriteAllText("MESSAGES_DB.VER", versions[DBSchema.Messages]);
        File.WriteAllText("SGSTATISTICS_DB.VER", versions[DBSchema.SGStatistics]);
        var db = DBObject.BuildDBObject(DBType.SQLite, DBSchema.Catalog, "sqlite://" + folder);
        DBToolManager.CreateDB(db, versions[DBSchema.Catalog]);
        using (var session = CatalogContextFactory.BuildContextFromFile(db.ConnectionString, DatabaseType.Sqlite).DatabaseContext.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            DefaultSite = new CatalogSite { Name = "Default", IsDefault = true, IsActive = true, ExpireDate = DateTime.MaxValue.Date };
            session.Save(DefaultSite);
            session.Save(new TE4WConfigFile { Name = "DefaultKml", Site = DefaultSite, XmlValue = DefaultKml, IsBaseConfig = true });
            tx.Commit();
        }
        _ = CatalogAPI.Instance;
    }
}

[CollectionDefinition("Catalog API")]
public class CatalogApiCollection : ICollectionFixture<CatalogApiFixture>
{
}

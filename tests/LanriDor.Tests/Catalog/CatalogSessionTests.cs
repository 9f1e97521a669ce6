using Catalog;
using Catalog.Model;
using LanriDor.DBTools.Main;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.Tests.Catalog;

/// <summary>
/// A catalog that the database tool creates opens through CatalogContextFactory, and its entities
/// go through an NHibernate session, on SQLite and on PostgreSQL when .ci/run gives its URI.
/// </summary>
[Collection("Database servers")]
public partial class CatalogSessionTests
{
    public static TheoryData<string> Engines => new() { "sqlite", "postgresql" };

    /// <summary>A new catalog at the latest version, opened; null when the engine's server is not configured.</summary>
    internal static CatalogContext CreateCatalog(string engine)
    {
        // Each SQLite catalog gets its own new temporary folder, so no two runs share a file;
        // PostgreSQL uses the one server whose URI comes from the environment.
        var uri = engine == "sqlite"
            ? "sqlite://" + Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lanridor-catalog-" + Guid.NewGuid().ToString("N"))).FullName
            : Environment.GetEnvironmentVariable("LANRIDOR_TEST_PG_URI");
        // No URI means the PostgreSQL server is not configured; callers then return early and the
        // case passes without checks.
        if (uri == null) return null;
        var type = engine == "sqlite" ? DBType.SQLite : DBType.PostgreSQL;
        var db = DBObject.BuildDBObject(type, DBSchema.Catalog, uri);
        // Dropping first clears a catalog left on the shared server by an earlier run, so every
        // case starts from a new catalog at the latest version.
        if (DBToolManager.IsDBExists(db)) DBToolManager.DropDB(db);
        DBToolManager.CreateDB(db, DBToolManager.GetDBLatestVersions()[DBSchema.Catalog]);
        // Without pooling, server sessions do not outlive the context, so a later drop of this
        // database is not held up by idle pooled connections.
        return CatalogContextFactory.BuildContextFromFile(db.ConnectionString + (type == DBType.SQLite ? "" : ";Pooling=false"),
            type == DBType.SQLite ? DatabaseType.Sqlite : DatabaseType.PostgreSql);
    }

    [Theory, MemberData(nameof(Engines))]
    public void SavesAndReadsBackThroughASession(string engine)
    {
        var context = CreateCatalog(engine);
        if (context == null) return;
        using (var session = context.DatabaseContext.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            session.Save(new LayerAlias { Alias = "roads" });
            session.Save(new ScanningOutputMessage { ScanId = "scan1", RowModifiedAt = new DateTime(2024, 5, 1, 10, 0, 0),
                DataObject = new() { ["found"] = new() { "roads.shp" } } });
            tx.Commit();
        }
        using (var session = context.DatabaseContext.SessionFactory.OpenSession())
        {
            // The alias comes back with the not-deleted flag, which this test never sets.
            Assert.False(session.QueryOver<LayerAlias>().Where(x => x.Alias == "roads").SingleOrDefault().IsDeleted);
            var message = session.QueryOver<ScanningOutputMessage>().Where(x => x.ScanId == "scan1").SingleOrDefault();
            // The nested dictionary in DataObject has to survive its column mapping both ways.
            Assert.Equal("roads.shp", message.DataObject["found"][0]);
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), message.RowModifiedAt);
            // Publish level 6 is a row the creation script writes, and it reads as the site level.
            Assert.Equal(PublishLevelType.Site, session.Get<PublishLevel>(6L).GetPublishLevelType());
            // This is the version row CreateDB writes; it must follow the latest catalog version.
            Assert.Equal("v1.01", session.QueryOver<CatalogVersion>().SingleOrDefault().Ver);
        }
    }
}

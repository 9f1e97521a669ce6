using System.Reflection;
using System.Runtime.InteropServices;
using Catalog;
using Catalog.API;
using Catalog.Model;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using LanriDor.ActionsQueue;
using LanriDor.DBTools.Main;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using LanriDor.LicenseManager;
using LanriDor.LicenseManager.Objects;
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;
using LanriDor.Tests.Adapters;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Tests.Core;

/// <summary>The server core's tests share the licence state and the catalog of the process.</summary>
[CollectionDefinition("Server core", DisableParallelization = true)]
public class ServerCoreCollection
{
}

/// <summary>
/// These cases run with no licence granted, so the licence server's refusal stands.
/// </summary>
[Collection("Server core")]
public class LicenceCheckTests
{
    /// <summary>The server's texts, from an empty locales folder (each reads as its key is missing).</summary>
    internal static void Localize()
    {
        // Localization.Current throws until it is initialised; an engine another test has set is
        // kept.
        try { _ = Localization.Current; }
        catch (InvalidOperationException)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // An empty en-US file: every text reads as its missing key.
            File.WriteAllText(Path.Combine(folder, "en-US.json"), "{}");
            Localization.Initialize(new JsonLocalizationEngine(folder, "en-US").ForCulture(new System.Globalization.CultureInfo("en-US")));
        }
    }

    [Fact]
    public void SettingsThrowTheLicenceServersRefusal()
    {
        Localize();
        // With no licence, reaching the settings throws, and the exception text ends with the
        // refusal message.
        var e = Assert.Throws<LicenseException>(() => SFSSettings.Instance);
        Assert.EndsWith(":" + SGLicenseManager.RefusalMessage, e.ToString());
    }
}

/// <summary>
/// Behind the licence check: each test grants a licence inside this process and takes it back
/// after, over a SQLite catalog the database tool creates with a default site, group and user.
/// </summary>
[Collection("Server core")]
public class ServerCoreTests : IDisposable
{
    /// <summary>
    /// The licence is swapped through this private field; renaming the field breaks every test
    /// here.
    /// </summary>
    private static readonly FieldInfo LicenceField = typeof(SGLicenseManager).GetField("_currentSettings", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly object CatalogLock = new();
    private static string _sharedDataPath;
    private readonly object _refusal;

    public ServerCoreTests()
    {
        PrepareCatalog();
        // The refusal is kept and put back in Dispose, so LicenceCheckTests still sees it. The
        // collection turns off parallel runs, so no test sees another's licence.
        _refusal = LicenceField.GetValue(SGLicenseManager.Instance);
        LicenceField.SetValue(SGLicenseManager.Instance, new GlobalLicense { IsValid = true, LicenseType = "unlimited" });
    }

    public void Dispose()
    {
        LicenceField.SetValue(SGLicenseManager.Instance, _refusal);
    }

    /// <summary>
    /// This runs once per process, under the lock. _sharedDataPath is set last, so a failure part
    /// way leaves it null and the next test tries again.
    /// </summary>
    private static void PrepareCatalog()
    {
        lock (CatalogLock)
        {
            if (_sharedDataPath != null) return;
            // The one catalog of the process (CatalogAPI.Instance is a singleton), with a group and user added.
            var site = new Catalog.CatalogApiFixture().DefaultSite;
            var db = DBObject.BuildDBObject(DBType.SQLite, DBSchema.Catalog, "sqlite://" + Catalog.CatalogApiFixture.Folder);
            var context = CatalogContextFactory.BuildContextFromFile(db.ConnectionString, DatabaseType.Sqlite);
            using (var session = context.DatabaseContext.SessionFactory.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                // A MaxValue expiry keeps the group and the user from expiring during the tests.
                var group = new CatalogGroup { Name = "Editors", Site = site, IsActive = true, ExpireDate = DateTime.MaxValue };
                session.Save(group);
                var ann = new CatalogUser { Username = "ann", Site = site, _Group = group, IsActive = true,
                    ExpireDate = DateTime.MaxValue, Permission = session.Get<UserPermission>(3L) };
                ann.SetNewPassword("secret", passwordNeverExpires: true);
                session.Save(ann);
                tx.Commit();
            }
            // Disposing this factory closes its connections to the SQLite file, which
            // CatalogAPI.Instance then uses.
            context.DatabaseContext.SessionFactory.Dispose();
            // Relative paths the server core opens now resolve against the test output folder.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            _sharedDataPath = Catalog.CatalogApiFixture.Folder;
        }
    }

    [Fact]
    public void SettingsLoadFromTheCatalogAndSaveBack()
    {
        var settings = SFSSettings.Instance;
        // Save writes the value into the catalog's global settings, which are then read back both
        // raw and through ReadGlobalSettings.
        settings.WMSJpegQuality = 60;
        settings.Save();
        var stored = CatalogAPI.Instance.GetGlobalSettings().Single(x => x.Key == "WMSJpegQuality");
        Assert.Equal(60, Convert.ToInt32(stored.Value));
        Assert.Equal(60, SFSSettings.ReadGlobalSettings().WMSJpegQuality);
    }

    [Fact]
    public void ManagersLoadSitesUsersAndLayersFromTheCatalog()
    {
        var settings = SFSSettings.Instance;
        Assert.Equal("Default", settings.Sites.ServerDefaultSite.CatalogItem.Name);
        Assert.Equal("Default", settings.Sites["default"].CatalogItem.Name);
        // Users are looked up as "site:username", with the site name in lower case.
        var user = settings.Users["default:ann"];
        Assert.Equal("Editors", user.CatalogItem.GroupName);
        // An unknown user or layer gives null; it does not throw.
        Assert.Null(settings.Users["default:nobody"]);
        Assert.Null(settings.Layers["0"]);
    }

    [Fact]
    public void ActionsQueueRunsAQueuedDelete()
    {
        var file = Path.Combine(_sharedDataPath, "stale.tmp");
        File.WriteAllText(file, "x");
        ActionsQueueManager.Instance.Enqueue(new DeleteFileAction(file));
        // The queue runs actions on its own thread, so the test polls for up to 100 × 100 ms = 10
        // s.
        for (var i = 0; i < 100 && File.Exists(file); i++) Thread.Sleep(100);
        Assert.False(File.Exists(file));
    }

    /// <summary>
    /// Invariant culture keeps 20.5 from being written as "20,5" under a decimal-comma culture,
    /// which would break the coordinate array.
    /// </summary>
    internal static void WritePoint(string file, double x, double y) => File.WriteAllText(file,
        "{\"type\":\"FeatureCollection\",\"features\":[{\"type\":\"Feature\",\"properties\":{\"name\":\"a\"},\"geometry\":{\"type\":\"Point\",\"coordinates\":["
        + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]}}]}");

    /// <summary>A point shape file (.shp, .shx, .dbf, .prj), converted by GDAL from the GeoJSON WritePoint writes (the scanner reads no GeoJSON).</summary>
    internal static void WriteShapefile(string file, double x, double y)
    {
        // The GeoJSON is written beside the target, converted, then deleted.
        var json = Path.ChangeExtension(file, ".json");
        WritePoint(json, x, y);
        // The drivers must be registered before GDALOpenEx can open the GeoJSON.
        OSGeo.OGR.Ogr.RegisterAll();
        var source = GDALOpenEx(json, 0x04, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // The option list ends with null, as a C argv list must. Closing the output dataset writes
        // the shape files out.
        GDALClose(GDALVectorTranslate(file, IntPtr.Zero, 1, new[] { source }, GDALVectorTranslateOptionsNew(new[] { "-f", "ESRI Shapefile", null }, IntPtr.Zero), out _));
        GDALClose(source);
        File.Delete(json);
    }

    /// <summary>
    /// These bindings load libgdal.so.32 by that exact name, so WriteShapefile needs that library
    /// installed.
    /// </summary>
    [DllImport("libgdal.so.32")] private static extern IntPtr GDALOpenEx([MarshalAs(UnmanagedType.LPUTF8Str)] string path, uint flags, IntPtr drivers, IntPtr options, IntPtr siblings);
    [DllImport("libgdal.so.32")] private static extern IntPtr GDALVectorTranslateOptionsNew([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv, IntPtr binary);
    [DllImport("libgdal.so.32")] private static extern IntPtr GDALVectorTranslate([MarshalAs(UnmanagedType.LPUTF8Str)] string dest, IntPtr dstDS, int count, IntPtr[] srcDS, IntPtr options, out int usageError);
    [DllImport("libgdal.so.32")] private static extern void GDALClose(IntPtr dataset);

    /// <summary>A GeoJSON layer of one point imported into the catalog as the awaiting-layers mutation does, loaded by the layers manager.</summary>
    internal static (Layer Layer, string File) ImportPointLayer(double x, double y)
    {
        var settings = SFSSettings.Instance;
        var folder = Directory.CreateTempSubdirectory().FullName;
        WritePoint(Path.Combine(folder, "places.geojson"), x, y);
        // The catalog is shared by every test in the process, so each import gets its own
        // data-source name.
        var dataSource = new CatalogDataSource { Name = "scan" + Guid.NewGuid().ToString("N")[..8], Site = settings.Sites.ServerDefaultSite.CatalogItem,
            DataSourceType = CatalogDataSourceType.SG_Scanner, ConnPath = folder };
        ApiDataSource.InsertDataSourcesAsync(new List<CatalogDataSource> { dataSource }).GetAwaiter().GetResult();
        // The box spans one degree on each side of the point; for (11, 20.5) it is 10..12 by
        // 19.5..21.5, the extent ArcGISTests expects.
        var box = new GeographicalInformation { BoundingBox = new Region(x - 1, y + 1, x + 1, y - 1), ProjectionSource = SpatialReference.WGS84 };
        // The cache version is taken from the folder as it is now, so the layer starts with a
        // current cache.
        var scanned = new SpatialItem { Name = "places", LayerName = "places", RelativePath = "places.geojson", Type = SpatialItemType.FeaturePoint,
            DataAdapterType = nameof(SFSDataAdapterShapeFolder), DataAdapterLayerType = LayerType.Point, DataAdapterCacheVersion = new SFSDataAdapterShapeFolder(folder).GetCacheVersion(),
            DataAdapterAttributes = new List<LayerAttribute> { new("name", LayerAttributeType.String) }, PublishLevelRead = new PublishLevel { Id = 6 }, PublishLevelWrite = new PublishLevel { Id = 2 },
            SourceGeoInformation = box, LatLonGeoInformation = box };
        // Ann owns the imported layer; the layers-manager test reads her name back as its
        // Username.
        var item = CatalogAPI.Instance.ImportLayers(new List<SpatialItem> { scanned }, dataSource, settings.Users["default:ann"].CatalogItem).Single();
        // The layers manager is keyed by the catalog id as a string.
        return (settings.Layers[item.Id.ToString()], Path.Combine(folder, "places.geojson"));
    }

    [Fact]
    public void LayersManagerLoadsACatalogLayerWhoseDataSourceGivesItsAdapter()
    {
        var (layer, _) = ImportPointLayer(11, 20.5);
        // GetLayer also finds the layer by its name followed by "_" and the catalog id.
        Assert.Equal(layer.CatalogId, SFSSettings.Instance.GetLayer(null, "places_" + layer.CatalogId).CatalogId);
        Assert.Equal("ann", layer.Username);
        using var adapter = layer.DataSource.GetAdapterInstance<SFSDataAdapterShapeFolder>();
        adapter.OpenConnection(layer.ID, layer.Name, layer.FullPath, false);
        Assert.Equal(1, adapter.GetFeatureCount());
    }

    /// <summary>The cache tree asks the layer's adapter once whether a block holds data, and again only after the layer's cache is invalidated.</summary>
    [Fact]
    public void CacheTreeKeepsEmptyBlocksUntilTheLayersCacheIsInvalidated()
    {
        var (layer, file) = ImportPointLayer(11, 20.5);
        var tree = new CacheTree.CacheTree(layer.CatalogId.ToString(), 4); // two 180-degree cells, west and east
        var west = new LayerBlock(-20, 30, -10, 20, true);
        // At first only the east block, with the point at (11, 20.5), holds data.
        Assert.True(tree.IsEmpty(west));
        Assert.False(tree.IsEmpty(new LayerBlock(10, 30, 20, 20, true)));

        WritePoint(file, -15, 25);
        // After the point moves into the west block, the tree still answers from its stored
        // result.
        Assert.True(tree.IsEmpty(west));
        Thread.Sleep(10);
        layer.InvalidateCache(layer.CacheFullPath);
        Assert.False(tree.IsEmpty(west));
    }

    [Fact]
    public void SessionsBeyondTheLicensedMaximumAreRefused()
    {
        // This replaces the constructor's grant with one that allows a single session; Dispose
        // restores the refusal either way.
        LicenceField.SetValue(SGLicenseManager.Instance, new GlobalLicense { IsValid = true, LicenseType = "unlimited", MaxSessions = 1 });
        // Init clears the session table. It runs again at the end, so later tests start with no
        // sessions.
        ConcurrentUsersManager.Init();
        var item = new SpatialItem { ItemUser = new CatalogUser { Site = new Catalog.CatalogApiFixture().DefaultSite } };
        HttpContext Session(string id)
        {
            var context = new Microsoft.AspNetCore.Http.DefaultHttpContext();
            // The session is identified by its SGSession cookie.
            context.Request.Headers.Cookie = "SGSession=" + id;
            return context;
        }

        ConcurrentUsersManager.SessionCheckin(Session("first"), item);
        // The same session checking in twice still counts as one.
        ConcurrentUsersManager.SessionCheckin(Session("first"), item);
        Assert.Throws<SGConcurrentUsersException>(() => ConcurrentUsersManager.SessionCheckin(Session("second"), item));
        Assert.True(ConcurrentUsersManager.IsSessionIdUsable("first", Session("first")));
        Assert.False(ConcurrentUsersManager.IsSessionIdUsable("second", Session("second")));
        ConcurrentUsersManager.Init();
    }
}

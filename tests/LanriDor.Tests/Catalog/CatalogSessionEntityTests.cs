using Catalog.Model;

namespace LanriDor.Tests.Catalog;

public partial class CatalogSessionTests
{
    [Theory, MemberData(nameof(Engines))]
    public void SavesASiteAUserInAGroupAndALayer(string engine)
    {
        var context = CreateCatalog(engine);
        // No catalog for this engine: the test returns and counts as passed.
        if (context == null) return;
        long layerId;
        using (var session = context.DatabaseContext.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            var site = new CatalogSite { Name = "Main", IsActive = true };
            var group = new CatalogGroup { Name = "Editors", Site = site };
            // Permission 3 and publish levels 6 and 2 are preloaded rows, read back below as
            // Publisher and Site.
            var user = new CatalogUser { Username = "ann", Site = site, _Group = group, Permission = session.Get<UserPermission>(3L) };
            var layer = new SpatialItem { Name = "roads", Type = SpatialItemType.FeatureLine, ItemUser = user, GuidId = Guid.NewGuid(),
                PublishLevelRead = session.Get<PublishLevel>(6L), PublishLevelWrite = session.Get<PublishLevel>(2L),
                LatLonGeoInformation = new GeographicalInformation { BoundingBox = new Region(-10, 50, 10, 40) },
                SupportedSRS = new List<string> { "EPSG:4326" } };
            // Saved parents first: each row refers to those saved before it.
            session.Save(site);
            session.Save(group);
            session.Save(user);
            layerId = (long)session.Save(layer);
            tx.Commit();
        }
        // A second session, so the reads come from the database and not from the first session's
        // cache.
        using (var session = context.DatabaseContext.SessionFactory.OpenSession())
        {
            var layer = session.Get<SpatialItem>(layerId);
            Assert.Equal(SpatialItemType.FeatureLine, layer.Type);
            Assert.Equal("Editors", layer.ItemUser._Group.Name);
            Assert.Equal("Main", layer.ItemUser.Site.Name);
            Assert.Equal(UserPermissionType.Publisher, layer.ItemUser.Permission.GetPermissionType());
            Assert.Equal(PublishLevelType.Site, layer.PublishLevelRead.GetPublishLevelType());
            // Region(-10, 50, 10, 40) gives a bottom-right y of 40.
            Assert.Equal(40, layer.LatLonGeoInformation.BoundingBox.BottomRightY);
            Assert.Equal("EPSG:4326", layer.SupportedSRS.Single());
        }
    }
}

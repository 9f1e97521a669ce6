/*
 * Each test builds uniquely named rows through Name and AddUserInGroup, so tests sharing the
 * fixture's catalog never collide. It then takes one object through adding, reading, updating and
 * removing, and checks what each step leaves behind. Messages and statistics are written in the
 * background, so those two tests poll their search calls until the row appears or the tries run
 * out. The layer test imports a scanned item through CatalogAPI, then runs a box search, a user
 * search, soft deletion, restore and purge in that order, because each step reads the state the
 * step before left.
 */
using Catalog;
using Catalog.API;
using Catalog.MessagesAPI;
using Catalog.Model;
using Catalog.StatisticsAPI;
using IxvaTo.Common;
using Messages = Catalog.MessagesAPI.MessagesAPI;
using Statistics = Catalog.StatisticsAPI.StatisticsAPI;

namespace LanriDor.Tests.Catalog;

/// <summary>
/// The catalog's jobs through CatalogAPI, the Api* services, MessagesAPI and StatisticsAPI, as the
/// server calls them, on the one SQLite catalog of CatalogApiFixture. Each test makes its own rows.
/// </summary>
[Collection("Catalog API")]
public class CatalogApiTests(CatalogApiFixture fixture)
{
    private static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Returns the fixture's default site with a new active group and a user in it; other tests use
    /// the user as the acting operator or administrator.
    /// </summary>
    private async Task<(CatalogSite Site, CatalogGroup Group, CatalogUser User)> AddUserInGroup()
    {
        var site = fixture.DefaultSite;
        var group = new CatalogGroup { Name = Name("group"), Site = site, IsActive = true };
        await ApiGroup.AddGroupAsync(group);
        var user = new CatalogUser { Username = Name("user"), Site = site, _Group = group, IsActive = true, Permission = new UserPermission { Id = 3 } };
        await ApiUser.AddUserAsync(user);
        return (site, group, user);
    }

    [Fact]
    public async Task SiteIsReadByNameOrIdAndUpdated()
    {
        // The site is looked up by its name in upper case, so the test expects name lookup to
        // ignore case.
        var site = await ApiSite.GetSiteAsync(fixture.DefaultSite.Name.ToUpperInvariant());
        site.Description = "north";
        await ApiSite.UpdateSiteAsync(site);
        Assert.Equal("north", (await ApiSite.GetSiteAsync(site.Id)).Description);
        // The fixture's site is expected to be the catalog's default site.
        Assert.Equal(site.Id, (await ApiSite.GetDefaultSiteAsync()).Id);
    }

    [Fact]
    public async Task SiteIsAddedWithTheDefaultSiteConfigsUpdatedAndDeleted()
    {
        await ApiSite.AddSiteAsync(new CatalogSite { Name = Name("site"), IsActive = true, ExpireDate = DateTime.MaxValue.Date });
        // The test takes the last site listed as the one just added.
        var site = await ApiSite.GetSiteAsync((await ApiSite.GetAllSitesAsync()).Last().Name);
        // A new site is expected to get exactly one 3D configuration, a KML document, and one JSON
        // configuration holding an empty object.
        Assert.StartsWith("<kml", (await ApiSite.GetTE4WConfigsAsync(site)).Single().XmlValue);
        Assert.Equal("{}", (await ApiSite.GetTEFConfigsAsync(site)).Single().JsonValue.ToString(Newtonsoft.Json.Formatting.None));
        site.Description = "east";
        await ApiSite.UpdateSiteAsync(site);
        Assert.Equal("east", (await ApiSite.GetSiteAsync(site.Id)).Description);

        var (_, _, admin) = await AddUserInGroup();
        // The returned error key becomes the assertion message if the deletion fails.
        var (errorKey, deleted) = await ApiSite.DeleteSiteAsync(site, admin);
        Assert.True(deleted, errorKey);
        Assert.Null(await ApiSite.GetSiteAsync(site.Id));
        // The site's 3D configurations are expected to go with it.
        Assert.Empty(await ApiSite.GetTE4WConfigsAsync(site));
    }

    [Fact]
    public async Task UserInAGroupIsReadUpdatedAndRemovedAndItsGroupAfterIt()
    {
        var (site, group, user) = await AddUserInGroup();
        var read = await ApiUser.GetUserAsync(site, user.Username);
        Assert.Equal(group.Name, read._Group.Name);
        Assert.Equal(UserPermissionType.Publisher, read.Permission.GetPermissionType());
        read.DisplayName = "Ann";
        await ApiUser.UpdateUserAsync(read);
        Assert.Equal("Ann", (await ApiUser.GetUserAsync(site, user.Id)).DisplayName);
        // Without a site, the users of every site are listed.
        Assert.Contains((await ApiUser.GetUsersAsync<CatalogUser>()).Users, x => x.Id == user.Id);

        // A group that still has a user is refused with an exception naming the user link, so the
        // user must be removed first.
        var linked = await Assert.ThrowsAsync<Exception>(() => ApiGroup.RemoveGroupAsync(group.Id));
        Assert.Contains("linked to users", linked.Message);
        await ApiUser.RemoveUserAsync(user.Id);
        Assert.Null(await ApiUser.GetUserAsync(site, user.Id));
        // The group can be removed once its only user is gone.
        await ApiGroup.RemoveGroupAsync(group.Id, true);
        Assert.Null(await ApiGroup.GetGroupAsync(site, group.Id));
    }

    [Fact]
    public async Task UnknownIdsAndAGuestUserAreRefused()
    {
        // No row uses long.MaxValue as an id, so both removals hit the unknown-id path.
        Assert.Contains("does not exist", (await Assert.ThrowsAsync<Exception>(() => ApiUser.RemoveUserAsync(long.MaxValue))).Message);
        Assert.Equal("Group not found", (await Assert.ThrowsAsync<Exception>(() => ApiGroup.RemoveGroupAsync(long.MaxValue))).Message);
        // The username Guest is refused even with a site set.
        await Assert.ThrowsAsync<Exception>(() => ApiUser.AddUserAsync(new CatalogUser { Username = "Guest", Site = fixture.DefaultSite }));
    }

    [Fact]
    public async Task DataSourceAndCategoryAreAddedReadAndRemoved()
    {
        var site = fixture.DefaultSite;
        // The category is added synchronously with only a site and a name, and then read back
        // through the async service.
        var category = CatalogAPI.Instance.AddCategory(site, Name("roads"), null, null, null);
        Assert.Equal(category.Path, (await ApiCategory.GetCategoryAsync(site.Id, category.Id)).Path);

        var dataSource = new CatalogDataSource { Name = Name("folder"), Site = site, DataSourceType = CatalogDataSourceType.SG_Scanner, ConnPath = "/data", DefaultCategory = category };
        await ApiDataSource.InsertDataSourcesAsync(new List<CatalogDataSource> { dataSource });
        var read = await ApiDataSource.GetDataSourceAsync(dataSource.Name, site);
        // The data source's default category is stored as a link and read back with its id.
        Assert.Equal(category.Id, read.DefaultCategory.Id);
        await ApiDataSource.RemoveDataSourceAsync(read.Id, true);
        Assert.Null(await ApiDataSource.GetDataSourceAsync(read.Id, site));
    }

    [Fact]
    public async Task MessageIsWrittenAndFoundThroughASearchString()
    {
        var (site, _, user) = await AddUserInGroup();
        var title = Name("title");
        // The message is queued rather than written at once, so the loop below polls every 200 ms,
        // up to 50 times, or about ten seconds.
        Messages.Instance.AddMessage(MessageLevel.Error, title, "disk full", OperationTypeEnum.System, OperationEnum.General, site, user);

        MessageOutputRow row = null;
        for (var i = 0; i < 50 && row == null; i++)
        {
            await Task.Delay(200);
            // A search string of the form Field=value picks the message by its unique title, and
            // the row is expected to carry the operator and operation it was logged with.
            row = (await Messages.Instance.GetMessagesAsync("MessageTitle=" + title, null, null, null, null, true, true, null, site, user)).DataRows.SingleOrDefault();
        }
        Assert.NotNull(row);
        Assert.Equal(user.Username, row.OperatorUsername);
        Assert.Equal(OperationEnum.General, row.Operation);

        // Skipping the four-character "user" prefix searches by the GUID part alone, so the
        // autocomplete must match a part of the name and return the full username.
        var names = await Messages.Instance.AutoCompleteSearch(site, user, "OperatorUsername", user.Username[4..], null, null, null, null);
        Assert.Equal(user.Username, names.Single().Value);
        // A field with no "=value" part is refused with a ReportsAPIException.
        await Assert.ThrowsAsync<ReportsAPIException>(() => Messages.Instance.GetMessagesAsync("MessageTitle", null, null, null, null, null, null));
    }

    /// <summary>The write loop passes every 21 seconds; the fixture sets its period (UpdateStatisticsDBPeriodSeconds) to 1.</summary>
    [Fact]
    public async Task StatisticsRowIsWrittenAndReadBack()
    {
        var (site, _, user) = await AddUserInGroup();
        var layer = new SpatialItem { Name = Name("layer"), Type = SpatialItemType.FeatureLine, ItemUser = user };
        Statistics.Instance.AddStreamData(layer, SGServiceType.Features, user, "127.0.0.1", "session", null, 100);

        StatisticOutputRow row = null;
        // Polls every 200 ms, up to 300 times, or about a minute, to give the background write
        // loop time to store the row.
        for (var i = 0; i < 300 && row == null; i++)
        {
            await Task.Delay(200);
            row = (await Statistics.Instance.GetReportsAsync("LayerName=" + layer.Name, null, null, null, null, null, null, null, site, user)).DataRows.SingleOrDefault();
        }
        Assert.NotNull(row);
        Assert.Equal(SGServiceType.Features, row.ServiceType);
        Assert.Equal(user.Username, row.Username);
        // The size passed to AddStreamData comes back unchanged in the report row.
        Assert.Equal(100, row.Size);
    }

    [Fact]
    public async Task LayerIsImportedUpdatedDeletedRestoredAndPurged()
    {
        var (site, _, user) = await AddUserInGroup();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A scanner data source is pointed at an empty temporary folder, so the import needs no
        // files there.
        var dataSource = new CatalogDataSource { Name = Name("scan"), Site = site, DataSourceType = CatalogDataSourceType.SG_Scanner, ConnPath = folder };
        await ApiDataSource.InsertDataSourcesAsync(new List<CatalogDataSource> { dataSource });

        // A scanned layer as the awaiting-layers mutation hands it to ImportLayers (the scan itself runs the native import plugins).
        var scanned = new SpatialItem { Name = "places", LayerName = "places", RelativePath = "places.geojson", Type = SpatialItemType.FeaturePoint,
            PublishLevelRead = new PublishLevel { Id = 6 }, PublishLevelWrite = new PublishLevel { Id = 2 },
            SourceGeoInformation = new GeographicalInformation { BoundingBox = new Region(10, 21, 12, 20), ProjectionSource = SpatialReference.WGS84 },
            LatLonGeoInformation = new GeographicalInformation { BoundingBox = new Region(10, 21, 12, 20), ProjectionSource = SpatialReference.WGS84 } };
        // ImportLayers stores the item under the data source and the given user, and it returns
        // the stored layers with their new ids.
        var layer = CatalogAPI.Instance.ImportLayers(new List<SpatialItem> { scanned }, dataSource, user).Single();
        var read = await ApiSpatialItem.GetLayerAsync(site.Id, layer.Id);
        Assert.Equal(SpatialItemType.FeaturePoint, read.Type);
        Assert.Equal(user.Id, read.ItemUser.Id);
        // A box search finds the layer whose box overlaps the searched box.
        Assert.Contains((await ApiSpatialItem.GetLayersAsync<SpatialItem>(site, searchString: "bbox=11,20.5,13,25,intersect")).items, x => x.Id == layer.Id);
        // A user list keeps only those users' layers.
        Assert.Contains((await ApiSpatialItem.GetLayersAsync<SpatialItem>(site, userIdList: new List<long> { user.Id })).items, x => x.Id == layer.Id);
        // A user id of -1 matches no layer, so the same layer must be left out.
        Assert.DoesNotContain((await ApiSpatialItem.GetLayersAsync<SpatialItem>(site, userIdList: new List<long> { -1 })).items, x => x.Id == layer.Id);

        read.Description = "towns";
        await ApiSpatialItem.UpdateLayersAsync(new List<SpatialItem> { read });
        Assert.Equal("towns", (await ApiSpatialItem.GetLayerAsync(site.Id, layer.Id)).Description);

        read.IsDeleted = true;
        // Deleting the layer hides it from the normal read but keeps it in the list of deleted
        // layers.
        await ApiSpatialItem.DeleteLayersAsync(new List<SpatialItem> { read }, site.Id);
        Assert.Null(await ApiSpatialItem.GetLayerAsync(site.Id, layer.Id));
        Assert.Contains(await ApiSpatialItem.GetDeletedLayersAsync(site), x => x.Id == layer.Id);

        read.IsDeleted = false;
        // Saving the layer with IsDeleted cleared brings it back into normal reads.
        await ApiSpatialItem.UpdateLayerAsync(read);
        Assert.NotNull(await ApiSpatialItem.GetLayerAsync(site.Id, layer.Id));

        // The purge records each layer that fails here, keyed by its id, along with a reason; an
        // empty dictionary means every layer went.
        var failed = new Dictionary<long, (SpatialItem, string)>();
        await ApiSpatialItem.DeleteLayersPermanentlyAsync(new List<SpatialItem> { read }, failed);
        Assert.Empty(failed);
        // The read is expected to return null even with the trailing true argument set.
        Assert.Null(await ApiSpatialItem.GetLayerAsync(site.Id, layer.Id, true));
    }
}

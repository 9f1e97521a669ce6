using LanriDor.Settings;

namespace LanriDor.Tests.Web;

/// <summary>The GraphQL settings group through the in-process server.</summary>
[Collection("Server core")]
public class GraphQLSettingsTests
{
    private const string Update = "mutation($s: SettingsInput) { UpdateSettings(settingsInputDto: $s) { successStatus errorMessage } }";

    [Fact]
    public async Task SettingsAreReadUpdatedAndDeleted()
    {
        await using var server = new GraphQLServer();
        var info = (await server.Data("{ ServerInfo { serverVersion selectedLanguage } }")).GetProperty("ServerInfo");
        Assert.False(string.IsNullOrEmpty(info.GetProperty("serverVersion").GetString()));

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        var draco = (await server.Data("{ Settings { settingsSite { isDracoCompression } } }")).GetProperty("Settings").GetProperty("settingsSite").GetProperty("isDracoCompression").GetBoolean();
        var site = new { isDracoCompression = !draco, enableLayerCategories = true, enableLayerCategoriesForGuests = false };
        var updated = (await server.Data(Update, new { s = new { settingsSiteInput = site } })).GetProperty("UpdateSettings");
        Assert.True(updated.GetProperty("successStatus").GetBoolean(), updated.ToString());
        Assert.Equal(!draco, SFSSettings.Instance.SettingsBySites[SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem.Name].IsDracoCompression);
        var read = (await server.Data("{ Settings { settingsSite { isDracoCompression } } }")).GetProperty("Settings");
        Assert.Equal(!draco, read.GetProperty("settingsSite").GetProperty("isDracoCompression").GetBoolean());

        var global = new { serverName = "s", serverTitle = "t", publicAccessUrl = "", sameSiteCookies = "Lax", sgServicesSource = "/nowhere/services.xml", dataLocation = Path.GetTempPath(), language = "en",
            allowDataSourcesAutoScan = false, corsEnabled = false, fadeEnabled = false, wmsJpegQuality = 80, wmsImageQuality = 80, wmsMaximumImageSize = 2048, freeTBPConn = 1, minTBPConn = 1, maxFusersPerTBP = 1, serversIsAvailable = Array.Empty<object>() };
        var badGlobal = (await server.Data(Update, new { s = new { settingsSiteInput = site, settingsGlobalInput = global } })).GetProperty("UpdateSettings");
        Assert.False(badGlobal.GetProperty("successStatus").GetBoolean(), badGlobal.ToString());

        var unknown = (await server.Data("mutation { DeleteSetting(settingsKey: \"NoSuchKey\") { successStatus errorMessage } }")).GetProperty("DeleteSetting");
        Assert.False(unknown.GetProperty("successStatus").GetBoolean(), unknown.ToString());
        var help = (await server.Data("{ HelpSettings { allowExternalLinks knowledgeBaseURL } }")).GetProperty("HelpSettings");
        Assert.Equal(System.Text.Json.JsonValueKind.True == help.GetProperty("allowExternalLinks").ValueKind, !string.IsNullOrEmpty(help.GetProperty("knowledgeBaseURL").GetString()));
        var versions = (await server.Data("{ ProjectVersions(layerId: 999999, timeOffset: 60) { id createdAtOffset } }")).GetProperty("ProjectVersions");
        Assert.Equal(0, versions.GetArrayLength());
        await server.Data(Update, new { s = new { settingsSiteInput = site with { isDracoCompression = draco } } });

        await server.SignIn("ann", "secret");
        Assert.NotNull(await server.Error(Update, new { s = new { settingsSiteInput = site } }));
    }
}

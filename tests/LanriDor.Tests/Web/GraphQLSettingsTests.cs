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
        // ServerInfo is read before any sign-in.
        var info = (await server.Data("{ ServerInfo { serverVersion selectedLanguage } }")).GetProperty("ServerInfo");
        Assert.False(string.IsNullOrEmpty(info.GetProperty("serverVersion").GetString()));

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        // The current value is read so the test can flip it and set it back at the end.
        var draco = (await server.Data("{ Settings { settingsSite { isDracoCompression } } }")).GetProperty("Settings").GetProperty("settingsSite").GetProperty("isDracoCompression").GetBoolean();
        var site = new { isDracoCompression = !draco, enableLayerCategories = true, enableLayerCategoriesForGuests = false };
        var updated = (await server.Data(Update, new { s = new { settingsSiteInput = site } })).GetProperty("UpdateSettings");
        Assert.True(updated.GetProperty("successStatus").GetBoolean(), updated.ToString());
        // The change must reach the site's stored settings, which are keyed by the site name.
        Assert.Equal(!draco, SFSSettings.Instance.SettingsBySites[SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem.Name].IsDracoCompression);
        var read = (await server.Data("{ Settings { settingsSite { isDracoCompression } settingsGlobal { languages { list { key } } } } }")).GetProperty("Settings");
        Assert.Equal(!draco, read.GetProperty("settingsSite").GetProperty("isDracoCompression").GetBoolean());
        // The server's default culture file ships with it.
        Assert.Contains("en-US", read.GetProperty("settingsGlobal").GetProperty("languages").GetProperty("list").EnumerateArray().Select(l => l.GetProperty("key").GetString()));

        var global = new { serverName = "s", serverTitle = "t", publicAccessUrl = "", sameSiteCookies = "Lax", sgServicesSource = "/nowhere/services.xml", dataLocation = Path.GetTempPath(), language = "en",
            allowDataSourcesAutoScan = false, corsEnabled = false, fadeEnabled = false, wmsJpegQuality = 80, wmsImageQuality = 80, wmsMaximumImageSize = 2048, freeTBPConn = 1, minTBPConn = 1, maxFusersPerTBP = 1, serversIsAvailable = Array.Empty<object>() };
        // Global settings sent together with site settings must report failure in successStatus,
        // not as a GraphQL error.
        var badGlobal = (await server.Data(Update, new { s = new { settingsSiteInput = site, settingsGlobalInput = global } })).GetProperty("UpdateSettings");
        Assert.False(badGlobal.GetProperty("successStatus").GetBoolean(), badGlobal.ToString());

        var unknown = (await server.Data("mutation { DeleteSetting(settingsKey: \"NoSuchKey\") { successStatus errorMessage } }")).GetProperty("DeleteSetting");
        Assert.False(unknown.GetProperty("successStatus").GetBoolean(), unknown.ToString());
        var help = (await server.Data("{ HelpSettings { allowExternalLinks knowledgeBaseURL errorMessage } }")).GetProperty("HelpSettings");
        // allowExternalLinks is true exactly when knowledgeBaseURL is non-empty.
        Assert.Equal(System.Text.Json.JsonValueKind.True == help.GetProperty("allowExternalLinks").ValueKind, !string.IsNullOrEmpty(help.GetProperty("knowledgeBaseURL").GetString()));
        // An unknown layer gives an empty list rather than an error.
        var versions = (await server.Data("{ ProjectVersions(layerId: 999999, timeOffset: 60) { id createdAtOffset } }")).GetProperty("ProjectVersions");
        Assert.Equal(0, versions.GetArrayLength());
        // Restores the original value; `with` copies the anonymous object with only
        // isDracoCompression changed.
        await server.Data(Update, new { s = new { settingsSiteInput = site with { isDracoCompression = draco } } });

        await server.SignIn("ann", "secret");
        // "ann" may not update settings.
        Assert.NotNull(await server.Error(Update, new { s = new { settingsSiteInput = site } }));
    }

    /// <summary>The site's TEF profiles: created (the first is the default), renamed, read, deleted down to the one a site must keep.</summary>
    [Fact]
    public async Task TefProfilesAreCreatedUpdatedAndDeletedAndTheRestartIsRefusedBelowSuperAdmin()
    {
        const string Tef = "mutation($t: TefDataInput) { UpdateSettingsTefData(SettingsTefDataInputDto: $t) { successStatus errorMessage } }";
        const string Delete = "mutation($id: Long!) { DeleteTefData(tefId: $id) { successStatus errorMessage } }";
        await using var server = new GraphQLServer();
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        async Task<System.Text.Json.JsonElement> Result(string query, object variables, string field) => (await server.Data(query, variables)).GetProperty(field);
        async Task<System.Text.Json.JsonElement[]> Profiles() => (await server.Data("{ Settings { settingsSite { tefConfigurations { tefDataList { key name isDefault loginMode startupScript } } } } }"))
            .GetProperty("Settings").GetProperty("settingsSite").GetProperty("tefConfigurations").GetProperty("tefDataList").EnumerateArray().ToArray();

        // Field is sent with isDefault false, yet the check below expects it to be the default,
        // because it is the site's first profile.
        Assert.True((await Result(Tef, new { t = new { name = "Field", isDefault = false, loginMode = "none", startupScript = "go()" } }, "UpdateSettingsTefData")).GetProperty("successStatus").GetBoolean());
        Assert.True((await Result(Tef, new { t = new { name = "Office", isDefault = false, loginMode = "force" } }, "UpdateSettingsTefData")).GetProperty("successStatus").GetBoolean());
        // Profile names must be unique; the duplicate is reported in errorMessage with
        // successStatus false.
        Assert.Equal("Common_Name_AlreadyExists", (await Result(Tef, new { t = new { name = "Office", isDefault = false } }, "UpdateSettingsTefData")).GetProperty("errorMessage").GetString());
        // Token login with a whitespace-only token is rejected.
        Assert.Equal("TEFSettings_Token_Empty", (await Result(Tef, new { t = new { name = "Kiosk", isDefault = false, loginMode = "token", loginToken = " " } }, "UpdateSettingsTefData")).GetProperty("errorMessage").GetString());
        var profiles = await Profiles();
        Assert.Equal(("go()", true), (profiles.Single(p => p.GetProperty("name").GetString() == "Field").GetProperty("startupScript").GetString(), profiles.Single(p => p.GetProperty("name").GetString() == "Field").GetProperty("isDefault").GetBoolean()));
        var office = profiles.Single(p => p.GetProperty("name").GetString() == "Office").GetProperty("key").GetInt64();
        // Sending the key of an existing profile updates it in place, so it is renamed rather than
        // added.
        Assert.True((await Result(Tef, new { t = new { key = office, name = "Office2", isDefault = false, loginMode = "none" } }, "UpdateSettingsTefData")).GetProperty("successStatus").GetBoolean());
        Assert.Contains(await Profiles(), p => p.GetProperty("key").GetInt64() == office && p.GetProperty("name").GetString() == "Office2");

        Assert.Equal("Entity_TefSettings_NotExists", (await Result(Delete, new { id = 999999 }, "DeleteTefData")).GetProperty("errorMessage").GetString());
        Assert.True((await Result(Delete, new { id = office }, "DeleteTefData")).GetProperty("successStatus").GetBoolean());
        // Single requires that only Field is left once Office is deleted.
        var last = (await Profiles()).Single().GetProperty("key").GetInt64();
        // A site must keep at least one profile, so deleting the last one is refused.
        Assert.Equal("Entity_TefSettings_AtLeastOneRequired", (await Result(Delete, new { id = last }, "DeleteTefData")).GetProperty("errorMessage").GetString());

        // RestartServer as a super administrator ends the process (Environment.Exit), so only its refusal is run here.
        await server.SignIn("ann", "secret");
        // RestartServer is refused for "ann", and so is deleting a profile.
        Assert.NotNull(await server.Error("{ RestartServer }"));
        Assert.NotNull(await server.Error(Delete, new { id = last }));
    }
}

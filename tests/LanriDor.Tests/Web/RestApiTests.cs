/*
 * Drives the api/v1 endpoints over HTTP against an in-process server that each test starts and
 * disposes. Call sends a GET or a POST and parses the JSON envelope. Ok requires a 200 success and
 * returns the data member, and Refused requires a 400 or 403 failure that carries a message. Most
 * tests first show that an anonymous session and a non-admin session are refused. They then sign
 * in as the admin, check that malformed, missing or duplicate input is refused, and finally create
 * and update a row, checking the change both over the API and directly through CatalogAPI.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.Tests.Core;
using LanriDor.Web.SGCustomMiddlewares;

namespace LanriDor.Tests.Web;

/// <summary>The REST API (api/v1) through the in-process server, behind the licence check, over the server core tests' catalog.</summary>
[Collection("Server core")]
public class RestApiTests
{
    /// <summary>The status code and JSON envelope of one call.</summary>
    private static async Task<(int Code, JsonElement Body)> Call(GraphQLServer server, string path, object body = null, string rawBody = null)
    {
        // With neither body nor raw body the call is a GET. Otherwise it is a POST whose content
        // is the raw string as given, which lets tests send invalid JSON, or the object serialized
        // as JSON.
        var response = body == null && rawBody == null ? await server.Get("/api/v1/" + path)
            : await server.Send(new HttpRequestMessage(HttpMethod.Post, "/api/v1/" + path) { Content = rawBody != null ? new StringContent(rawBody) : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        // Every response, failures included, must be JSON, because a body that is not JSON makes
        // Parse throw and fails the test.
        return ((int)response.StatusCode, JsonDocument.Parse(text).RootElement);
    }

    private static async Task<JsonElement> Ok(GraphQLServer server, string path, object body = null)
    {
        var (code, answer) = await Call(server, path, body);
        // The whole envelope is the assertion message, so a failure shows the server's error text.
        Assert.True(code == 200, answer.ToString());
        Assert.Equal("success", answer.GetProperty("status").GetString());
        return answer.GetProperty("data");
    }

    private static async Task Refused(GraphQLServer server, string path, object body = null, string rawBody = null)
    {
        var (code, answer) = await Call(server, path, body, rawBody);
        // Either 400 or 403 is accepted, so one helper covers both bad input and missing rights.
        Assert.True(code is 400 or 403, answer.ToString());
        Assert.Equal("failed", answer.GetProperty("status").GetString());
        Assert.False(string.IsNullOrEmpty(answer.GetProperty("errorMessage").GetString()), answer.ToString());
    }

    [Fact]
    public async Task VersionAndCheckHealthAnswerAnyone()
    {
        await using var server = new GraphQLServer();
        // Neither call signs in, because both endpoints answer anonymous sessions.
        Assert.Equal(SFSSettings.Instance.Version, (await Ok(server, "Version")).GetString());
        Assert.Equal("Healthy", (await Ok(server, "CheckHealth")).GetString());
    }

    [Fact]
    public async Task SitesAreCreatedReadAndUpdatedBySuperAdminsOnly()
    {
        await using var server = new GraphQLServer();
        await Refused(server, "site/get?siteName=Default");
        // This account is not an administrator, so every site call it makes is refused.
        await server.SignIn("ann", "secret");
        await Refused(server, "site/get?siteName=Default");
        await Refused(server, "site/create", new { siteName = "restsite" });
        await Refused(server, "site/update", new { siteName = "Default", desc = "x" });

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        // A read without a siteName parameter is refused.
        await Refused(server, "site/get");
        await Refused(server, "site/get?siteName=nosuchsite");
        // The body is not JSON, so it must be refused before any field is read.
        await Refused(server, "site/create", rawBody: "not json");
        await Refused(server, "site/create", new { desc = "no name" });
        await Refused(server, "site/create", new { siteName = "Default" });
        // The limit values are sent as strings, and a negative storage limit is refused.
        await Refused(server, "site/create", new { siteName = "restsite", isStorageLimit = "true", storageLimit = "-1" });
        await Refused(server, "site/update", new { siteName = "nosuchsite" });

        // All values go as strings, including the flags and the limit.
        await Ok(server, "site/create", new { siteName = "restsite", desc = "first", isActive = "true", expireDate = "01/01/2099", isSessionsLimit = "true", sessionsLimit = "7" });
        var site = CatalogAPI.Instance.GetSite("restsite");
        Assert.Equal("first", site.Description);
        Assert.Contains("first", (await Ok(server, "site/get?siteName=restsite")).GetRawText());

        await Ok(server, "site/update", new { siteName = "restsite", desc = "second" });
        Assert.Contains("second", (await Ok(server, "site/get?siteName=restsite")).GetRawText());
        Assert.Equal("second", CatalogAPI.Instance.GetSite("restsite").Description);
        // A new limit value alone, with the same date and flag, is saved too.
        await Ok(server, "site/update", new { siteName = "restsite", expireDate = "01/01/2099", isSessionsLimit = "true", sessionsLimit = "8" });
        Assert.Equal(8, CatalogAPI.Instance.GetSite("restsite").LimitSessionsValue);

        // The new site's administrator signs in to it with the password InitNewSite gives it, which must be changed.
        Assert.True(CatalogAPI.Instance.GetUser(CatalogAPI.Instance.GetSite("restsite"), "restsiteSiteAdmin").PasswordChangeRequired);
        // The sign-in is posted as a form to the site's own ConnectSG path, with the password set
        // equal to the username as the site's creation leaves it.
        var signIn = await server.Send(new HttpRequestMessage(HttpMethod.Post, "/restsite/ConnectSG") { Content = new FormUrlEncodedContent(
            new Dictionary<string, string> { ["username"] = "restsiteSiteAdmin", ["password"] = "restsiteSiteAdmin" }) });
        Assert.True(200 == (int)signIn.StatusCode, await signIn.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task GroupsAreCreatedReadAndUpdatedByAdminsOnly()
    {
        await using var server = new GraphQLServer();
        // Each group call is tried first with no session and then with the non-admin account, and
        // all of them are refused.
        await Refused(server, "group/get?groupName=Editors");
        await server.SignIn("ann", "secret");
        await Refused(server, "group/get?groupName=Editors");
        await Refused(server, "group/create", new { groupName = "restgroup" });
        await Refused(server, "group/update", new { groupName = "Editors", desc = "x" });

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        await Refused(server, "group/get");
        await Refused(server, "group/get?groupName=nosuchgroup");
        // A body cut off after "{" is not valid JSON and is refused.
        await Refused(server, "group/create", rawBody: "{");
        await Refused(server, "group/create", new { groupName = "Editors" });
        // A sessions limit that is not a number is refused even with the flag set.
        await Refused(server, "group/create", new { groupName = "restgroup", isSessionsLimit = "true", sessionsLimit = "many" });
        await Refused(server, "group/update", new { groupName = "nosuchgroup" });

        await Ok(server, "group/create", new { groupName = "restgroup", desc = "first", isActive = "true" });
        // Groups made through the API go to the server's default site, which is where they are
        // read back from.
        var site = SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem;
        Assert.Equal("first", CatalogAPI.Instance.GetGroup(site, "restgroup").Description);
        Assert.Contains("first", (await Ok(server, "group/get?groupName=restgroup")).GetRawText());

        await Ok(server, "group/update", new { groupName = "restgroup", desc = "second" });
        Assert.Contains("second", (await Ok(server, "group/get?groupName=restgroup")).GetRawText());
        Assert.Equal("second", CatalogAPI.Instance.GetGroup(site, "restgroup").Description);
    }

    [Fact]
    public async Task UsersAreCreatedReadAndUpdatedByAdminsOnly()
    {
        await using var server = new GraphQLServer();
        await Refused(server, "user/get?username=ann");
        await server.SignIn("ann", "secret");
        await Refused(server, "user/get?username=ann");
        await Refused(server, "user/create", new { username = "restuser", newPassword = "Secret-123" });
        await Refused(server, "user/update", new { username = "ann", displayName = "x" });
        // A non-admin account may not read another user, here the administrator.
        await Refused(server, $"user/get?username={GraphQLServer.Admin}");

        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        await Refused(server, "user/get");
        await Refused(server, "user/get?username=nosuchuser");
        await Refused(server, "user/create", rawBody: "[");
        await Refused(server, "user/create", new { newPassword = "Secret-123" });
        await Refused(server, "user/create", new { username = "ann" });
        // A permission type that is not known is refused.
        await Refused(server, "user/create", new { username = "restuser", permissionType = "Emperor" });
        await Refused(server, "user/update", new { username = "nosuchuser" });
        // An update that sets an empty new password is refused.
        await Refused(server, "user/update", new { username = "ann", newPassword = "" });

        await Ok(server, "user/create", new { username = "restuser", displayName = "First", newPassword = "Secret-123" });
        var site = SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem;
        var created = CatalogAPI.Instance.GetUser(site, "restuser");
        // A user created without a permissionType is expected to get AccessPolicy.
        Assert.Equal(UserPermissionType.AccessPolicy, created.Permission.GetPermissionType());
        // The stored password must check against the one sent at creation.
        Assert.True(created.CheckPassword("Secret-123"));
        Assert.Contains("First", (await Ok(server, "user/get?username=restuser")).GetRawText());

        await Ok(server, "user/update", new { username = "restuser", displayName = "Second" });
        Assert.Contains("Second", (await Ok(server, "user/get?username=restuser")).GetRawText());
        // A new limit value alone, with the flag unchanged, is saved too.
        await Ok(server, "user/update", new { username = "restuser", isSessionsLimit = "true", sessionsLimit = "3" });
        await Ok(server, "user/update", new { username = "restuser", isSessionsLimit = "true", sessionsLimit = "4" });
        Assert.Equal(4, CatalogAPI.Instance.GetUser(site, "restuser").LimitSessionsValue);
    }

    [Fact]
    public async Task IsUserOwnerOfLayerAnswersForTheSignedInUser()
    {
        await using var server = new GraphQLServer();
        var (layer, _) = ServerCoreTests.ImportPointLayer(12, 21.5);
        // Without a session the ownership question itself is refused.
        await Refused(server, "isuserowneroflayer?layer=" + layer.CatalogId);

        await server.SignIn("ann", "secret");
        // The layer was imported for this account, so the answer is true.
        Assert.True((await Ok(server, "isuserowneroflayer?layer=" + layer.CatalogId)).GetBoolean());
        // An unknown layer gives false inside a success envelope and is not refused.
        Assert.False((await Ok(server, "isuserowneroflayer?layer=nosuchlayer")).GetBoolean());
        // A call with no layer parameter is refused.
        await Refused(server, "isuserowneroflayer");
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        // The administrator is not the layer's owner, so the answer is false.
        Assert.False((await Ok(server, "isuserowneroflayer?layer=" + layer.CatalogId)).GetBoolean());
    }

    [Fact]
    public async Task AnExportsStatusAndDownloadAreReadOnceFromTheSitesFolder()
    {
        await using var server = new GraphQLServer();
        var id = Guid.NewGuid().ToString();
        await Refused(server, $"export/reports/status/{id}");

        await server.SignIn("ann", "secret");
        await Refused(server, $"export/pictures/status/{id}");
        await Refused(server, $"export/reports/delete/{id}");
        // An id that is not a GUID is refused.
        await Refused(server, "export/reports/status/not-a-guid");
        // Before any file exists, a valid id is refused as well.
        await Refused(server, $"export/reports/status/{id}");

        var site = SFSSettings.Instance.Sites.ServerDefaultSite;
        // The site's export folder is named from its lower-cased name, an underscore and its
        // catalog id; a site named Default with id 1 gives default_1.
        var folder = Path.Combine(SGServerInit.ExportsReportsFolder, $"{site.Name.ToLower()}_{site.CatalogItem.Id}");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, id + ".csv"), "a,b\n1,2\n");
        // The status file beside the export holds the text the status call reports, here Done.
        File.WriteAllText(Path.Combine(folder, id + ".csv.status"), "Done\n");

        var status = await Ok(server, $"export/reports/status/{id}");
        Assert.Equal("Done", status.GetProperty("status").GetString());
        // The status answer gives a download URL that ends in the export's own path.
        Assert.EndsWith($"/api/v1/export/reports/download/{id}", status.GetProperty("url").GetString());

        // The download returns the CSV as it is, not a JSON envelope, so it goes through the raw
        // Get and not through Call.
        var download = await server.Get($"/api/v1/export/reports/download/{id}");
        Assert.Equal("a,b\n1,2\n", await download.Content.ReadAsStringAsync());
        // The export file is removed after the download, possibly a little later, so this waits up
        // to 50 times 100 ms for it to go.
        for (var i = 0; i < 50 && File.Exists(Path.Combine(folder, id + ".csv")); i++) await Task.Delay(100);
        // Once the file is gone the same id is refused, so each export can be fetched only once.
        await Refused(server, $"export/reports/status/{id}");
    }
}

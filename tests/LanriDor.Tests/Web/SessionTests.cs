using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Catalog.Model;
using IxvaTo.Common;
using LanriDor.LicenseManager;
using LanriDor.LicenseManager.Objects;
using LanriDor.Settings;
using LanriDor.Tests.Adapters;
using LanriDor.Tests.Core;
using Microsoft.AspNetCore.Mvc.Testing;
using LanriDor.Web.Internal.AuthProvider;
using LanriDor.Web.SGCustomMiddlewares;
using Newtonsoft.Json.Linq;

namespace LanriDor.Tests.Web;

/// <summary>
/// Sign-in, access tokens and the GraphQL user fields through the real server in this process,
/// behind the licence check (granted as ServerCoreTests does), over the server core tests' catalog.
/// </summary>
[Collection("Server core")]
public class SessionTests : IDisposable
{
    private readonly ServerCoreTests _core = new();

    public void Dispose() => _core.Dispose();

    /// <summary>
    /// Read once by reflection because the field is private and static; WithServer sets it for its
    /// run and clears it in finally.
    /// </summary>
    private static readonly System.Reflection.FieldInfo CustomAuth = typeof(SGServerInit).GetField("_USE_CUSTOM_AUTH",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

    private static async Task<T> WithServer<T>(Func<HttpClient, Task<T>> run)
    {
        // Restored in finally, so later tests start in the same working folder whatever the server
        // run did to it.
        var currentDirectory = Environment.CurrentDirectory;
        // Double underscores map to the ServerConfig:SharedDataPath configuration key, pointing
        // the server at the catalog fixture's folder.
        Environment.SetEnvironmentVariable("SGS__ServerConfig__SharedDataPath", Catalog.CatalogApiFixture.Folder);
        // The custom authentication's login page, read once as the server starts (from its base folder).
        Environment.SetEnvironmentVariable("SGS__ServerConfig__UseCustomAuth", "true");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "customAuthPagesRedirector.json"),
            "{\"redirectRules\": {\"LoginManager\": {\"targetUrl\": \"/login.html\"}}}");
        // The server starts once a process: whichever test started it, custom authentication is on for these requests.
        CustomAuth.SetValue(null, true);
        // The redirect rule is also set in memory, matching the file, for a server that read its
        // rules before this test.
        SGServerInit.PagesRedirect = new() { [RedirectRule.LoginManager] = "/login.html" };
        try
        {
            await using var factory = new WebApplicationFactory<Program>();
            // No cookie handling, so each request carries only the cookie the test adds. No
            // auto-redirect, so a redirect's status and Location can be asserted.
            using var client = factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false, AllowAutoRedirect = false });
            return await run(client);
        }
        finally
        {
            // Everything set above is undone, so other tests in the "Server core" collection run
            // without custom authentication or the redirect file.
            Environment.SetEnvironmentVariable("SGS__ServerConfig__SharedDataPath", null);
            Environment.SetEnvironmentVariable("SGS__ServerConfig__UseCustomAuth", null);
            CustomAuth.SetValue(null, false);
            SGServerInit.PagesRedirect = new();
            File.Delete(Path.Combine(AppContext.BaseDirectory, "customAuthPagesRedirector.json"));
            // The adapters' app settings are set again after the server run.
            SGConfigurationManager.AppSettings.Set(AdapterSettings.Values);
            Environment.CurrentDirectory = currentDirectory;
        }
    }

    private static Task<HttpResponseMessage> SignIn(HttpClient client, string username, string password) =>
        client.PostAsync("/ConnectSG", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = password }));

    /// <summary>The sign-in cookie ("name=value") the response sets.</summary>
    private static string SignInCookie(HttpResponseMessage response) =>
        response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith(".AspNetCore.Cookies=")).Split(';')[0];

    private static async Task<JObject> GraphQL(HttpClient client, string query, string pathAndQuery = "/graphql", Action<HttpRequestMessage> prepare = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, pathAndQuery)
        {
            Content = new StringContent(new JObject { ["query"] = query }.ToString(), Encoding.UTF8, "application/json")
        };
        // Lets a caller add a cookie or an Authorization header before sending.
        prepare?.Invoke(request);
        var response = await client.SendAsync(request);
        // The body is parsed whatever the status, because failures are asserted from the JSON
        // errors.
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    private const string CurrentUserQuery = "{ CurrentUser { user { username } } }";

    [Fact]
    public async Task SignInChecksPasswordUserAndExpiry()
    {
        var site = new Catalog.CatalogApiFixture().DefaultSite;
        // Guarded so that a later test in the same catalog does not add the users and site a
        // second time.
        if (CatalogAPI.Instance.GetUser("default:old") == null)
        {
            var ann = CatalogAPI.Instance.GetUser("default:ann");
            var old = new CatalogUser { Username = "old", Site = site, _Group = ann._Group, IsActive = true,
                ExpireDate = DateTime.UtcNow.AddDays(-3), Permission = ann.Permission };
            old.SetNewPassword("secret", passwordNeverExpires: true);
            CatalogAPI.Instance.AddUser(old);
            // The site expired, but its group and user never expire, so cid's refusal can only
            // come from the site.
            var closed = new CatalogSite { Name = "closed", IsActive = true, ExpireDate = DateTime.UtcNow.AddDays(-3), DateCreated = DateTime.UtcNow };
            CatalogAPI.Instance.AddSite(closed);
            var group = new CatalogGroup { Name = "Closed", Site = closed, IsActive = true, ExpireDate = DateTime.MaxValue };
            CatalogAPI.Instance.AddGroup(group);
            var cid = new CatalogUser { Username = "cid", Site = closed, _Group = group, IsActive = true, ExpireDate = DateTime.MaxValue, Permission = ann.Permission };
            cid.SetNewPassword("secret", passwordNeverExpires: true);
            CatalogAPI.Instance.AddUser(cid);
        }

        var answers = await WithServer(async client =>
        {
            var list = new List<(HttpStatusCode, string, bool)>();
            foreach (var (user, password) in new[] { ("ann", "secret"), ("ann", "wrong"), ("nobody", "secret"), ("old", "secret"), ("closed/cid", "secret") })
            {
                // "closed/cid" signs in at /closed/ConnectSG; a plain name uses the root route.
                var site = user.Contains('/') ? "/" + user.Split('/')[0] : "";
                var response = await client.PostAsync(site + "/ConnectSG", new FormUrlEncodedContent(
                    new Dictionary<string, string> { ["username"] = user.Split('/').Last(), ["password"] = password }));
                list.Add((response.StatusCode, await response.Content.ReadAsStringAsync(), response.Headers.Contains("Set-Cookie")
                    && response.Headers.GetValues("Set-Cookie").Any(c => c.StartsWith(".AspNetCore.Cookies="))));
            }
            return list;
        });

        Assert.Equal((HttpStatusCode.OK, "{\"success\":true}", true), answers[0]);
        // A wrong password and an unknown user get the same reason.
        Assert.Equal((HttpStatusCode.Unauthorized, "{\"success\":false,\"reason\":\"UserNotFound\"}", false), answers[1]);
        Assert.Equal((HttpStatusCode.Unauthorized, "{\"success\":false,\"reason\":\"UserNotFound\"}", false), answers[2]);
        Assert.Equal((HttpStatusCode.Unauthorized, "{\"success\":false,\"reason\":\"UserExpired\"}", false), answers[3]);
        Assert.Equal((HttpStatusCode.Unauthorized, "{\"success\":false,\"reason\":\"SiteExpired\"}", false), answers[4]);
    }

    /// <summary>
    /// CurrentUser answers for the user of the sign-in cookie, of a token in the query, of a
    /// permanent token and of an Authorization header; without a token it asks for a sign-in.
    /// GenerateAccessToken gives the signed-in user a new permanent-form token.
    /// </summary>
    [Fact]
    public async Task TokensLetASignedInRequestThroughAndStopAnAnonymousOne()
    {
        var ann = CatalogAPI.Instance.GetUser("default:ann");
        // The permanent token is saved on ann before the server starts, so the query token below
        // resolves to her.
        ann.AccessTokenKey = CatalogAPI.Instance.GenerateAccessToken();
        CatalogAPI.Instance.UpdateUser(ann);

        var answers = await WithServer(async client =>
        {
            var cookie = SignInCookie(await SignIn(client, "ann", "secret"));
            // The cookie's value serves as the token, in the query and as a Bearer header.
            var ticket = cookie.Substring(cookie.IndexOf('=') + 1);
            return new[]
            {
                await GraphQL(client, CurrentUserQuery, prepare: r => r.Headers.Add("Cookie", cookie)),
                await GraphQL(client, CurrentUserQuery, "/graphql?token=" + Uri.EscapeDataString(ticket)),
                await GraphQL(client, CurrentUserQuery, "/graphql?token=" + ann.AccessTokenKey),
                await GraphQL(client, CurrentUserQuery, prepare: r => r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ticket)),
                await GraphQL(client, CurrentUserQuery),
                await GraphQL(client, CurrentUserQuery, "/graphql?token=" + CatalogAPI.Instance.GenerateAccessToken()),
                await GraphQL(client, "{ GenerateAccessToken }", prepare: r => r.Headers.Add("Cookie", cookie)),
                await GraphQL(client, "{ GenerateAccessToken }")
            };
        });

        // The first four: cookie, cookie value in the query, permanent token, Bearer header.
        for (var i = 0; i < 4; i++)
            Assert.Equal("ann", (string)answers[i].SelectToken("data.CurrentUser.user.username"));
        // No token at all, and a newly generated token that no user holds.
        for (var i = 4; i < 6; i++)
            Assert.Equal("LoginRequired", (string)answers[i].SelectToken("errors[0].extensions.reasonCode"));
        Assert.Matches("^[0-9a-f]{32}$", (string)answers[6].SelectToken("data.GenerateAccessToken"));
        Assert.Equal("LoginRequired", (string)answers[7].SelectToken("errors[0].extensions.reasonCode"));
    }

    /// <summary>
    /// The ArcGIS-style generateToken signs the user in and answers the sign-in cookie as the
    /// token; a wrong password gets the failure answer and no token.
    /// </summary>
    [Fact]
    public async Task ArcGISGenerateTokenSignsInWithThePassword()
    {
        // The licence the server core tests grant, with the 3D service (the ArcGIS services) in it.
        SGLicenseManager.Instance.CurrentSettings.Services["3D"] = new ServiceLicenseDetails { Name = "3D", IsEnabledInLicense = true };
        var answers = await WithServer(async client =>
        {
            var list = new List<string>();
            foreach (var password in new[] { "secret", "wrong" })
            {
                var response = await client.PostAsync("/ArcGIS/sharing/rest/generateToken", new FormUrlEncodedContent(
                    new Dictionary<string, string> { ["request"] = "getToken", ["username"] = "ann", ["password"] = password }));
                list.Add(await response.Content.ReadAsStringAsync());
            }
            return list;
        });

        Assert.False(string.IsNullOrEmpty((string)JObject.Parse(answers[0])["token"]));
        Assert.Null(JObject.Parse(answers[1])["token"]);
        Assert.Equal(400, (int)JObject.Parse(answers[1])["error"]["code"]);
    }

    /// <summary>
    /// The streamer counts each session that reads a layer and refuses a new one beyond the licensed
    /// maximum; the ArcGIS portal's self page, asked with a token, signs the cookie's user out.
    /// </summary>
    [Fact]
    public async Task SignOutEndsTheCookieAndSessionsAreCountedUpToTheLicence()
    {
        GraphQLServer.Grant("3D", "Features");
        // With a maximum of one, a second distinct session is refused.
        SGLicenseManager.Instance.CurrentSettings.MaxSessions = 1;
        var (layer, _) = ServerCoreTests.ImportPointLayer(3, 4);
        var describe = "/streamer?service=WFS&version=1.1.0&request=DescribeFeatureType&typename=" + layer.Name;
        var answers = await WithServer(async client =>
        {
            var cookie = SignInCookie(await SignIn(client, "ann", "secret"));
            // Reset after the sign-in, so only the streamer requests below are counted.
            ConcurrentUsersManager.Init();
            var list = new List<HttpResponseMessage>();
            // Session "one" twice counts once; "two" would be a second session, beyond the
            // maximum.
            foreach (var session in new[] { "one", "one", "two" })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, describe);
                request.Headers.Add("Cookie", cookie + "; SGSession=" + session);
                list.Add(await client.SendAsync(request));
            }
            // The cookie's value is passed as the token, and the cookie is sent too, so its user
            // is the one signed out.
            var portal = new HttpRequestMessage(HttpMethod.Get, "/ArcGIS/sharing/rest/portals/self?f=json&token=" + Uri.EscapeDataString(cookie.Substring(cookie.IndexOf('=') + 1)));
            portal.Headers.Add("Cookie", cookie);
            list.Add(await client.SendAsync(portal));
            return list;
        });

        Assert.Contains("<xsd:schema", await answers[0].Content.ReadAsStringAsync());
        Assert.Contains("<xsd:schema", await answers[1].Content.ReadAsStringAsync());
        Assert.Contains("The concurrent sessions limit is reached", await answers[2].Content.ReadAsStringAsync());
        // Only session "one" was counted; the refused "two" was not.
        Assert.Equal(1, ConcurrentUsersManager.CurrentServerTotalSession);
        // Sign-out answers the cookie emptied and dated in 1970, so the browser drops it.
        Assert.Contains(answers[3].Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Cookies=;") && c.Contains("1970"));
        // Reset so that the session count and this maximum do not refuse later tests.
        ConcurrentUsersManager.Init();
    }

    /// <summary>With the custom authentication on, the site root sends an anonymous request to the login page, not a signed-in one.</summary>
    [Fact]
    public async Task CustomAuthSendsAnAnonymousRequestForTheRootToTheLoginPage()
    {
        var (anonymous, signedIn) = await WithServer(async client =>
        {
            var cookie = SignInCookie(await SignIn(client, "ann", "secret"));
            var request = new HttpRequestMessage(HttpMethod.Get, "/");
            request.Headers.Add("Cookie", cookie);
            // The redirect keeps the sgsredirect parameter escaped: "/admin" becomes "%2Fadmin".
            return (await client.GetAsync("/?sgsredirect=/admin"), await client.SendAsync(request));
        });

        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.Equal("/login.html?sgsredirect=%2Fadmin", anonymous.Headers.Location.OriginalString);
        // The signed-in request is not redirected.
        Assert.NotEqual(HttpStatusCode.Redirect, signedIn.StatusCode);
    }
}

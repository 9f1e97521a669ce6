using System.Net.Http.Json;
using System.Text.Json;
using Catalog.Model;
using IxvaTo.Common;
using LanriDor.LicenseManager;
using LanriDor.LicenseManager.Objects;
using LanriDor.Settings;
using LanriDor.Tests.Adapters;
using LanriDor.Tests.Core;
using Microsoft.AspNetCore.Mvc.Testing;

namespace LanriDor.Tests.Web;

/// <summary>
/// The real web server in this process over the server core tests' catalog, behind the licence
/// check; POSTs GraphQL requests to its endpoint with the sign-in cookie of a catalog user.
/// </summary>
internal sealed class GraphQLServer : IAsyncDisposable
{
    public const string Admin = "gqladmin", Password = "secret";
    private readonly ServerCoreTests _core = new();
    private readonly string _currentDirectory = Environment.CurrentDirectory;
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _client;

    public GraphQLServer()
    {
        AddUser(Admin, UserPermissionType.SuperAdmin);
        Environment.SetEnvironmentVariable("SGS__ServerConfig__SharedDataPath", Catalog.CatalogApiFixture.Folder);
        _factory = new WebApplicationFactory<Program>();
        _client = _factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
    }

    /// <summary>A user of the default site with the password <see cref="Password"/>, unless it exists.</summary>
    public static void AddUser(string username, UserPermissionType permission)
    {
        var site = SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem;
        if (CatalogAPI.Instance.GetUser(site, username) != null) return;
        var user = new CatalogUser { Username = username, Site = site, _Group = CatalogAPI.Instance.GetGroups(site).First(), IsActive = true,
            ExpireDate = DateTime.MaxValue, Permission = CatalogAPI.Instance.GetUserPermission((long)permission) };
        user.SetNewPassword(Password, passwordNeverExpires: true);
        CatalogAPI.Instance.AddUser(user);
    }

    /// <summary>A GET through the server, with the cookie of the last sign-in.</summary>
    public Task<HttpResponseMessage> Get(string url) => _client.GetAsync(url);

    /// <summary>A GET through the server with no cookie.</summary>
    public Task<HttpResponseMessage> GetWithoutCookie(string url) => _factory.CreateClient().GetAsync(url);

    /// <summary>A request through the server, with the cookie of the last sign-in.</summary>
    public Task<HttpResponseMessage> Send(HttpRequestMessage request) => _client.SendAsync(request);

    /// <summary>Grants the test licence the given services and room for 10 sessions.</summary>
    internal static void Grant(params string[] services)
    {
        SGLicenseManager.Instance.CurrentSettings.MaxSessions = 10;
        foreach (var name in services)
            SGLicenseManager.Instance.CurrentSettings.Services[name] = new ServiceLicenseDetails { Name = name, IsEnabledInLicense = true };
    }

    /// <summary>Signs in (POST /ConnectSG); the client keeps the cookie.</summary>
    public async Task SignIn(string username, string password)
    {
        var response = await _client.PostAsync("/ConnectSG", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = password }));
        Assert.True(200 == (int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>The JSON answer of one GraphQL request.</summary>
    public async Task<JsonElement> Post(string query, object variables = null)
    {
        var response = await _client.PostAsJsonAsync("/graphql", new { query, variables });
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>The data of a request that must succeed.</summary>
    public async Task<JsonElement> Data(string query, object variables = null)
    {
        var answer = await Post(query, variables);
        Assert.False(answer.TryGetProperty("errors", out var errors), errors.ToString());
        return answer.GetProperty("data");
    }

    /// <summary>The first error's message of a request that must fail.</summary>
    public async Task<string> Error(string query, object variables = null)
    {
        var answer = await Post(query, variables);
        Assert.True(answer.TryGetProperty("errors", out var errors), answer.ToString());
        return errors[0].GetProperty("message").GetString();
    }

    public async ValueTask DisposeAsync()
    {
        _client.Dispose();
        await _factory.DisposeAsync();
        Environment.SetEnvironmentVariable("SGS__ServerConfig__SharedDataPath", null);
        SGConfigurationManager.AppSettings.Set(AdapterSettings.Values);
        Environment.CurrentDirectory = _currentDirectory;
        _core.Dispose();
    }
}

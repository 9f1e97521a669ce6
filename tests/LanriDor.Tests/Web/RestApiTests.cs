using System.Security.Claims;
using System.Text.Json;
using Catalog.Model;
using LanriDor.Settings;
using LanriDor.Tests.Core;
using LanriDor.Web.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace LanriDor.Tests.Web;

/// <summary>The REST API (api/v1) behind the licence check, over the server core tests' catalog.</summary>
[Collection("Server core")]
public class RestApiTests
{
    private static async Task<JsonElement> Call(Func<APIController, Task> action, string query, string userName, string body = null)
    {
        var context = new DefaultHttpContext();
        context.Items["site"] = "default";
        context.Request.QueryString = new QueryString(query);
        if (body != null)
        {
            context.Request.Method = "POST";
            context.Request.Body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body));
        }
        context.Response.Body = new MemoryStream();
        if (userName != null)
            context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName) }, "Cookies"));
        var controller = new APIController(new ConfigurationManager()) { ControllerContext = new ControllerContext { HttpContext = context } };
        await action(controller);
        Assert.Equal(200, context.Response.StatusCode);
        context.Response.Body.Position = 0;
        return JsonDocument.Parse(context.Response.Body).RootElement;
    }

    /// <summary>The super admin "root" of the default site, whom the API calls are signed in as.</summary>
    private static CatalogSite AddSuperAdmin()
    {
        var site = SFSSettings.Instance.Sites.ServerDefaultSite.CatalogItem;
        if (CatalogAPI.Instance.GetUser(site, "root") == null)
            CatalogAPI.Instance.AddUser(new CatalogUser { Username = "root", Site = site, _Group = CatalogAPI.Instance.GetGroups(site).First(),
                IsActive = true, ExpireDate = DateTime.MaxValue, Permission = CatalogAPI.Instance.GetUserPermission((long)UserPermissionType.SuperAdmin) });
        return site;
    }

    [Fact]
    public async Task VersionAnswersAndASuperAdminGetsTheDefaultSite()
    {
        using var core = new ServerCoreTests();
        var site = AddSuperAdmin();

        var version = await Call(c => c.Version(), "", null);
        Assert.Equal("success", version.GetProperty("status").GetString());
        Assert.Equal(SFSSettings.Instance.Version, version.GetProperty("data").GetString());

        var siteAnswer = await Call(c => c.GetSite(), "?siteName=Default", "root");
        Assert.Equal("success", siteAnswer.GetProperty("status").GetString());
        Assert.Contains("Default", siteAnswer.GetProperty("data").GetRawText());
    }

    [Fact]
    public async Task AUserCreatedWithoutAPermissionTypeGetsTheAccessPolicy()
    {
        using var core = new ServerCoreTests();
        var site = AddSuperAdmin();

        await Call(c => c.CreateUser(), "", "root", "{\"username\":\"dora\",\"newPassword\":\"Secret-123\"}");

        var dora = CatalogAPI.Instance.GetUser(site, "dora");
        Assert.Equal(UserPermissionType.AccessPolicy, dora.Permission.GetPermissionType());
        Assert.True(dora.CheckPassword("Secret-123"));
    }
}

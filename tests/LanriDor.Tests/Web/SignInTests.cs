using System.Text;
using LanriDor.Tests.Core;
using LanriDor.Web.Internal.AuthProvider;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace LanriDor.Tests.Web;

/// <summary>Sign-in (ConnectSG) behind the licence check, over the server core tests' catalog.</summary>
[Collection("Server core")]
public class SignInTests
{
    [Fact]
    public async Task SignInChecksThePasswordAndTheCookieReadsBackAsTheUser()
    {
        using var core = new ServerCoreTests();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDataProtection();
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
        using var provider = services.BuildServiceProvider();
        var connect = new ConnectSG(null, provider.GetRequiredService<IDataProtectionProvider>(),
            provider.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>());
        HttpContext Post(string password)
        {
            var context = new DefaultHttpContext { RequestServices = provider };
            context.Items["site"] = "default";
            context.Request.Method = "POST";
            context.Request.ContentType = "application/x-www-form-urlencoded";
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("username=ann&password=" + password));
            context.Response.Body = new MemoryStream();
            return context;
        }

        var refused = Post("wrong");
        await connect.ProcessRequest(refused, false);
        Assert.Equal(401, refused.Response.StatusCode);
        Assert.Equal(0, refused.Response.Headers.SetCookie.Count);

        var signedIn = Post("secret");
        await connect.ProcessRequest(signedIn, true);
        Assert.Equal(200, signedIn.Response.StatusCode);
        var next = new DefaultHttpContext { RequestServices = provider };
        next.Request.Headers.Cookie = signedIn.Response.Headers.SetCookie.ToString().Split(';')[0];
        var details = ConnectSG.GetAuthCookieDetails(next);
        Assert.Equal("ann", details.Name);
        Assert.False(details.IsExpired);
    }
}

using System.Xml.Linq;
using LanriDor.LicenseManager;
using LanriDor.LicenseManager.Objects;
using LanriDor.Tests.Core;
using LanriDor.Web.Internal.StreamerProvider;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace LanriDor.Tests.Web;

/// <summary>The OGC streamer behind the licence check, over the server core tests' catalog.</summary>
[Collection("Server core")]
public class StreamerTests
{
    [Fact]
    public async Task WfsGetCapabilitiesAnswersTheCapabilitiesXml()
    {
        using var core = new ServerCoreTests();
        // The licence the server core tests grant, with the feature service (WFS) in it.
        SGLicenseManager.Instance.CurrentSettings.Services["Features"] = new ServiceLicenseDetails { Name = "Features", IsEnabledInLicense = true };
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDataProtection();
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
        using var provider = services.BuildServiceProvider();
        var context = new DefaultHttpContext { RequestServices = provider };
        context.Items["site"] = "default";
        context.Request.Method = "GET";
        context.Request.Path = "/streamer";
        context.Request.QueryString = new QueryString("?service=WFS&version=1.1.0&request=GetCapabilities");
        context.Response.Body = new MemoryStream();

        await new Streamer(new ConfigurationBuilder().Build()).ProcessRequest(context);

        context.Response.Body.Position = 0;
        var body = await new StreamReader(context.Response.Body).ReadToEndAsync();
        Assert.True(200 == context.Response.StatusCode, body);
        Assert.True("WFS_Capabilities" == XDocument.Parse(body).Root.Name.LocalName, body);
    }
}

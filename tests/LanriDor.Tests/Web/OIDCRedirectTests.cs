using System.Net;
using System.Net.Sockets;
using System.Text;
using LanriDor.Tests.Core;
using LanriDor.Web.Internal.AuthProvider;
using LanriDor.Web.SGCustomMiddlewares;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace LanriDor.Tests.Web;

/// <summary>
/// Sign-in through an identity provider (oauth/redirect), behind the licence check; the provider is
/// a small token and user-info server on 127.0.0.1.
/// </summary>
[Collection("Server core")]
public class OIDCRedirectTests
{
    [Fact]
    public async Task TheProvidersCodeSignsItsUserInAndAWrongCodeIsRefused()
    {
        using var core = new ServerCoreTests();
        // Binding port 0 lets the system pick a free loopback port; it is released at once so
        // HttpListener, which needs an explicit port in its prefix, can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var idp = new HttpListener();
        idp.Prefixes.Add($"http://127.0.0.1:{port}/");
        idp.Start();
        var posted = new List<string>();
        _ = Task.Run(async () =>
        {
            while (idp.IsListening)
            {
                var call = await idp.GetContextAsync();
                string answer = null;
                if (call.Request.Url.AbsolutePath == "/token")
                {
                    string body = new StreamReader(call.Request.InputStream).ReadToEnd();
                    posted.Add(body);
                    // EndsWith works because the redirect appends "&code=..." after
                    // AuthTokenURLRequestBody, as the check on the posted body below asserts.
                    answer = body.EndsWith("code=good") ? "{\"access_token\":\"at-1\",\"token_type\":\"Bearer\",\"id_token\":\"x.y.z\"}" : null;
                }
                else if (call.Request.Headers["Authorization"] == "Bearer at-1")
                {
                    answer = "{\"sub\":\"42\",\"preferred_username\":\"ann\",\"email\":\"ann@example.org\"}";
                }
                call.Response.StatusCode = answer == null ? 400 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "{\"error\":\"invalid_grant\"}");
                call.Response.ContentType = "application/json";
                await call.Response.OutputStream.WriteAsync(bytes);
                call.Response.Close();
            }
        });
        // SSOLoginSetting is static and shared by the whole collection, so the finally block
        // removes this entry again.
        SGServerInit.SSOLoginSetting["idp"] = new IDPSettings { Name = "idp", AuthTokenURL = $"http://127.0.0.1:{port}/token",
            AuthTokenURLRequestBody = "grant_type=authorization_code&client_id=lanridor", GetUserInfoURL = $"http://127.0.0.1:{port}/userinfo" };
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDataProtection();
        // Data protection and the cookie scheme are registered so that OIDCRedirect can get the
        // protector and cookie options it is built with.
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
        using var provider = services.BuildServiceProvider();
        try
        {
            // Each call gets a fresh context and its own response body, so the refused call's
            // status and headers cannot leak into the signed-in one.
            HttpContext Redirect(string code)
            {
                var context = new DefaultHttpContext { RequestServices = provider };
                context.Items["site"] = "default";
                context.Request.Path = "/oauth/redirect/idp";
                context.Request.QueryString = new QueryString("?code=" + code);
                context.Response.Body = new MemoryStream();
                return context;
            }
            var redirect = new OIDCRedirect(null, provider.GetRequiredService<IDataProtectionProvider>(),
                provider.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>());

            var refused = Redirect("bad");
            await redirect.ProcessRequest(refused);
            // A refused code must end in 401 with no cookie set.
            Assert.Equal(401, refused.Response.StatusCode);
            Assert.Equal(0, refused.Response.Headers.SetCookie.Count);

            var signedIn = Redirect("good");
            await redirect.ProcessRequest(signedIn);
            Assert.Equal(302, signedIn.Response.StatusCode);
            Assert.Equal("grant_type=authorization_code&client_id=lanridor&code=good", posted.Last());
            var next = new DefaultHttpContext { RequestServices = provider };
            // Only the name=value part before the first ';' goes back, as a browser would send it;
            // the rest are cookie attributes.
            next.Request.Headers.Cookie = signedIn.Response.Headers.SetCookie.ToString().Split(';')[0];
            Assert.Equal("ann", ConnectSG.GetAuthCookieDetails(next).Name);
        }
        finally
        {
            SGServerInit.SSOLoginSetting.Remove("idp");
            idp.Stop();
        }
    }
}

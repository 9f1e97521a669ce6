using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;

namespace LanriDor.Web.Internal.AuthProvider
{
    /// <summary>
    /// The return of a sign-in through an identity provider of loginAuthSettings.json (OAuth 2.0 /
    /// OpenID Connect authorization code): oauth/redirect/{provider}?code=... (the provider's name
    /// may come as the state instead). The code is exchanged at the provider's AuthTokenURL (the
    /// posted form is AuthTokenURLRequestBody with the code), the user-info answer of
    /// GetUserInfoURL (with the access_token as bearer) names the user (preferred_username, else
    /// email, else sub), and that catalog user of the request's site, when the security provider
    /// lets them in, is signed in with the server's cookie and sent to the site. Anything else
    /// answers 401 with the reason.
    /// </summary>
    public class OIDCRedirect
    {
        private static readonly HttpClient Http = new HttpClient();

        private readonly ConnectSG _connectSG;

        public OIDCRedirect(IConfiguration configuration, IDataProtectionProvider dataProtectionProvider, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
        {
            _connectSG = new ConnectSG(configuration, dataProtectionProvider, optionsMonitor);
        }

        public async Task ProcessRequest(HttpContext context)
        {
            string path = context.Request.Path.Value ?? "";
            int at = path.IndexOf("oauth/redirect", StringComparison.OrdinalIgnoreCase);
            string name = at < 0 ? "" : path.Substring(at + "oauth/redirect".Length).Trim('/');
            if (name == "")
            {
                name = context.Request.Query["state"].FirstOrDefault() ?? "";
            }
            string code = context.Request.Query["code"].FirstOrDefault();
            string site = context.Items["site"]?.ToString();

            string username = null;
            if (SGServerInit.SSOLoginSetting.TryGetValue(name, out IDPSettings idp) && !string.IsNullOrEmpty(code))
            {
                username = await GetUsername(idp, code);
            }
            // The provider vouches for the user: the security provider checks the user's and the
            // site's state, without a password.
            LoginFailReason reason = LoginFailReason.UserNotFound;
            if (username == null || SecurityProvider.Current.Authenticate(site, username, null, out reason, noPasswordCheck: true) == null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(new JObject { ["success"] = false, ["reason"] = reason.ToString() }.ToString(Newtonsoft.Json.Formatting.None));
                return;
            }

            User user = SFSSettings.Instance.FindUserBySiteAndUsername(site, username);
            await _connectSG.SetCookie(context, user.CatalogItem);
            context.Response.Redirect(SFSSettings.Instance.GetPublicSiteAccessUrl(site));
        }

        /// <summary>
        /// The user the provider signed in, or null when the token or user-info request fails.
        /// </summary>
        private static async Task<string> GetUsername(IDPSettings idp, string code)
        {
            string body = idp.AuthTokenURLRequestBody ?? "";
            string escapedCode = Uri.EscapeDataString(code);
            body = body.Contains("{code}") ? body.Replace("{code}", escapedCode) : body + (body == "" ? "" : "&") + "code=" + escapedCode;
            using var tokenResponse = await Http.PostAsync(idp.AuthTokenURL, new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded"));
            if (!tokenResponse.IsSuccessStatusCode)
            {
                return null;
            }
            string accessToken = JObject.Parse(await tokenResponse.Content.ReadAsStringAsync())["access_token"]?.ToString();

            using var request = new HttpRequestMessage(HttpMethod.Get, idp.GetUserInfoURL);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var infoResponse = await Http.SendAsync(request);
            if (!infoResponse.IsSuccessStatusCode)
            {
                return null;
            }
            JObject info = JObject.Parse(await infoResponse.Content.ReadAsStringAsync());
            return (info["preferred_username"] ?? info["email"] ?? info["sub"])?.ToString();
        }
    }
}

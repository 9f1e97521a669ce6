using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using Catalog.Model;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.AuthProvider
{
    /// <summary>
    /// Sign-in of catalog users and the server's sign-in cookie: signs a user in (the security
    /// provider checks the password, the user's and site's state), reads and replaces the cookie,
    /// turns a user's permanent access token (CatalogUser.AccessTokenKey) into a full cookie, and
    /// sets the cookies' SameSite mode and domain from the settings.
    /// </summary>
    public class ConnectSG
    {
        private static readonly Regex PermanentTokenRegex = new Regex("^[0-9a-f]{32}$");

        private readonly IConfiguration _configuration;
        private readonly IDataProtectionProvider _dataProtectionProvider;
        private readonly IOptionsMonitor<CookieAuthenticationOptions> _optionsMonitor;

        public ConnectSG(IConfiguration configuration, IDataProtectionProvider dataProtectionProvider, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
        {
            _configuration = configuration;
            _dataProtectionProvider = dataProtectionProvider;
            _optionsMonitor = optionsMonitor;
        }

        /// <summary>
        /// Signs a catalog user in to the request's site from the posted username and password
        /// (form or query) and sets the sign-in cookie. With checkUpload the user must also be
        /// allowed to publish (Publisher or above). Answers JSON: success, and the reason on failure
        /// (status 401, or 403 when the user may not upload).
        /// </summary>
        public async Task ProcessRequest(HttpContext context, bool checkUpload)
        {
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            string username = form?["username"].FirstOrDefault() ?? context.Request.Query["username"].FirstOrDefault();
            string password = form?["password"].FirstOrDefault() ?? context.Request.Query["password"].FirstOrDefault();
            string site = context.Items["site"]?.ToString();

            var result = new JObject();
            if (SecurityProvider.Current.Authenticate(site, username, password, out LoginFailReason reason) == null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                result["success"] = false;
                result["reason"] = reason.ToString();
            }
            else
            {
                CatalogUser user = SFSSettings.Instance.FindUserBySiteAndUsername(site, username).CatalogItem;
                if (checkUpload && (user.Permission?.Id ?? 0) < (long)UserPermissionType.Publisher)
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    result["success"] = false;
                    result["reason"] = LoginFailReason.Failed.ToString();
                }
                else
                {
                    await SetCookie(context, user);
                    result["success"] = true;
                }
            }

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(result.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Signs the user in: the sign-in cookie goes on the response.
        /// </summary>
        public async Task SetCookie(HttpContext context, CatalogUser user)
        {
            var options = _optionsMonitor.Get(CookieAuthenticationDefaults.AuthenticationScheme);
            var ticket = CreateTicket(user, options);
            await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, ticket.Principal, ticket.Properties);
        }

        /// <summary>
        /// Signs a user in from a username and password given to another service (source names
        /// which), through the custom authentication where it applies, and sets the sign-in
        /// cookie. False when the sign-in fails.
        /// </summary>
        public async Task<bool> Login(HttpContext context, string username, string password, ConnectSourceEnum source)
        {
            string site = context.Items["site"]?.ToString();
            string siteUserString = null;
            LoginFailReason reason = LoginFailReason.None;
            if (IsCustomAuthLogin(context, SFSSettings.Instance.GetSGUser(SFSSettings.Instance.BuildSiteUserString(site, username))))
            {
                var result = await ValidateCustomAuth(context, false, null, username, password);
                if (result.Status == SG.StatusEnum.Authorize)
                {
                    siteUserString = SecurityProvider.Current.Authenticate(site, result.ResultValue, null, out reason, true);
                }
            }
            else
            {
                siteUserString = SecurityProvider.Current.Authenticate(site, username, password, out reason);
            }

            User user = string.IsNullOrEmpty(siteUserString) ? null : SFSSettings.Instance.GetSGUser(siteUserString);
            if (user == null)
            {
                Logger.Info(source + " sign-in failed", siteName: site, message: username + ": " + reason);
                return false;
            }

            await SetCookie(context, user.CatalogItem);
            return true;
        }

        /// <summary>
        /// Whether the user signs in through the custom authentication: it is on and the catalog
        /// holds no password of the user's own (unknown users, and those the plug-in made).
        /// </summary>
        public static bool IsCustomAuthLogin(HttpContext context, User sgUser)
        {
            return SGServerInit.USE_CUSTOM_AUTH && string.IsNullOrEmpty(sgUser?.CatalogItem?.PasswordHash);
        }

        /// <summary>
        /// Runs the custom authentication plug-in (SFSSettings.m_AuthDllName beside the server)
        /// on the username and password; Deny when no plug-in is there.
        /// </summary>
        public Task<SG.AuthorizeResult> ValidateCustomAuth(HttpContext context, bool isManagerAccess, string externalValue, string username, string password)
        {
            string path = Path.Combine(AppContext.BaseDirectory, SFSSettings.m_AuthDllName);
            Type type = File.Exists(path)
                ? Assembly.LoadFrom(path).GetTypes().FirstOrDefault(t => typeof(SG.ISGCustomAuthorize).IsAssignableFrom(t) && !t.IsAbstract)
                : null;
            if (type == null)
            {
                return Task.FromResult(new SG.AuthorizeResult { Status = SG.StatusEnum.Deny });
            }

            var helper = new SGHelper(context) { IsManagerAccess = isManagerAccess, ExternalValue = externalValue, InputUsername = username, InputPassword = password };
            return Task.FromResult(((SG.ISGCustomAuthorize)Activator.CreateInstance(type)).Validate(helper));
        }

        /// <summary>
        /// The message shown for a failed sign-in; args fill the message's placeholders.
        /// </summary>
        public static string GetLoginErrorMessage(LoginFailReason reason, string[] args)
        {
            return Localization.L._("LoginFailReason_" + reason, args);
        }

        /// <summary>
        /// Whether the request's sign-in cookie is valid and holds a permanent token, which it
        /// gives.
        /// </summary>
        public static bool IsPermanentCookieAndValid(HttpContext context, out string token)
        {
            var details = GetAuthCookieDetails(context);
            token = details?.UserData?["PermanentToken"]?.ToString();
            return details != null && details.IsValid && !details.IsExpired && IsTokenPermanentlyType(token);
        }

        /// <summary>
        /// A permanent token has the form CatalogAPI.GenerateAccessToken gives: 32 lowercase hex
        /// characters.
        /// </summary>
        public static bool IsTokenPermanentlyType(string token)
        {
            return !string.IsNullOrEmpty(token) && PermanentTokenRegex.IsMatch(token);
        }

        /// <summary>
        /// The first segment of the request path that is a permanent token, or null.
        /// </summary>
        public static string FindPermanentlyTokenInRequest(HttpContext context)
        {
            var segments = (context.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            return segments.FirstOrDefault(IsTokenPermanentlyType);
        }

        /// <summary>
        /// The sign-in cookie value of the user that holds this permanent token, or null when no
        /// user holds it.
        /// </summary>
        public static string GetFullToken(HttpContext context, string permanentToken)
        {
            CatalogUser user = CatalogAPI.Instance.GetUserByToken(permanentToken);
            if (user == null)
            {
                return null;
            }

            var options = GetCookieOptions(context);
            return options.TicketDataFormat.Protect(CreateTicket(user, options));
        }

        /// <summary>
        /// The sign-in ticket of a catalog user, with the claims SecurityHelper.ParseCookie reads.
        /// </summary>
        private static AuthenticationTicket CreateTicket(CatalogUser user, CookieAuthenticationOptions options)
        {
            var userData = new JObject { ["PermanentToken"] = user.AccessTokenKey, ["UserId"] = user.Id, ["Site"] = user.Site?.Name };
            var expires = DateTimeOffset.UtcNow.Add(options.ExpireTimeSpan);
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.UserData, userData.ToString(Newtonsoft.Json.Formatting.None)),
                new Claim(ClaimTypes.Expiration, expires.UtcDateTime.ToString("o")),
                new Claim(ClaimTypes.IsPersistent, true.ToString()),
                new Claim("LoginDate", DateTime.UtcNow.ToString("o"))
            }, CookieAuthenticationDefaults.AuthenticationScheme);
            var properties = new AuthenticationProperties { IsPersistent = true, ExpiresUtc = expires };
            return new AuthenticationTicket(new ClaimsPrincipal(identity), properties, CookieAuthenticationDefaults.AuthenticationScheme);
        }

        /// <summary>
        /// Replaces (or adds) one cookie of the request, so the authentication that follows reads
        /// the new value.
        /// </summary>
        public static void ReplaceCookieValue(HttpContext context, string cookieName, string value)
        {
            var cookies = context.Request.Cookies
                .Where(c => !string.Equals(c.Key, cookieName, StringComparison.OrdinalIgnoreCase))
                .Select(c => $"{c.Key}={c.Value}")
                .Append($"{cookieName}={value}");
            context.Request.Headers.Cookie = string.Join("; ", cookies);
        }

        /// <summary>
        /// The request body as text; the body stays readable for the handlers after this one.
        /// </summary>
        public static async Task<string> GetRequestInputString(HttpContext context)
        {
            context.Request.EnableBuffering();
            context.Request.Body.Position = 0;
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true);
            string body = await reader.ReadToEndAsync();
            context.Request.Body.Position = 0;
            return body;
        }

        /// <summary>
        /// The details of the request's sign-in cookie, or null when it has none.
        /// </summary>
        public static CookieDetails GetAuthCookieDetails(HttpContext context)
        {
            var options = GetCookieOptions(context);
            if (!context.Request.Cookies.TryGetValue(options.Cookie.Name, out string cookie) || string.IsNullOrEmpty(cookie))
            {
                return null;
            }

            var details = SecurityHelper.ParseCookie(options.TicketDataFormat.Unprotect(cookie));
            details.Cookie = cookie;
            return details;
        }

        /// <summary>
        /// The permanent token of the signed-in user, or null.
        /// </summary>
        public static string GetPermanentToken(HttpContext context)
        {
            return GetAuthCookieDetails(context)?.UserData?["PermanentToken"]?.ToString();
        }

        /// <summary>
        /// The custom authentication's redirect rule of the request: the login manager for the
        /// site root while no one is signed in, when a target is set for it.
        /// </summary>
        public static RedirectRule GetRedirectRule(HttpContext context)
        {
            if (SGServerInit.PagesRedirect == null || !SGServerInit.PagesRedirect.ContainsKey(RedirectRule.LoginManager))
            {
                return RedirectRule.None;
            }

            bool isRoot = (context.Request.Path.Value ?? "").Trim('/') == "";
            var details = GetAuthCookieDetails(context);
            bool signedIn = details != null && details.IsValid && !details.IsExpired;
            return isRoot && !signedIn ? RedirectRule.LoginManager : RedirectRule.None;
        }

        /// <summary>
        /// The target customAuthPagesRedirector.json names for the rule, or null.
        /// </summary>
        public static string GetRuleRedirectUrl(RedirectRule rule)
        {
            if (rule == RedirectRule.None || SGServerInit.PagesRedirect == null)
            {
                return null;
            }

            return SGServerInit.PagesRedirect.TryGetValue(rule, out string url) ? url : null;
        }

        /// <summary>
        /// Gives the cookies set on this response the SameSite mode of the settings (None only
        /// together with Secure).
        /// </summary>
        public static void SetSameSiteCookie(HttpContext context)
        {
            var mode = SFSSettings.Instance.SameSiteCookies;
            string attribute = "samesite=" + mode.ToString().ToLowerInvariant();
            if (mode == SameSiteMode.None && SFSSettings.Instance.IsSameSiteNoneSecure)
            {
                attribute += "; secure";
            }

            RewriteSetCookies(context, c => Regex.Replace(c, @";\s*samesite=[^;]*", "", RegexOptions.IgnoreCase) + "; " + attribute);
        }

        /// <summary>
        /// Gives the cookies set on this response the base domain of the request's host.
        /// </summary>
        public static void SetCookieDomain(HttpContext context)
        {
            string domain = SecurityHelper.GetBaseDomain(context.Request.Host.Host, context.Request.Headers.UserAgent.ToString());
            if (string.IsNullOrEmpty(domain))
            {
                return;
            }

            RewriteSetCookies(context, c => Regex.IsMatch(c, @";\s*domain=", RegexOptions.IgnoreCase) ? c : c + "; domain=" + domain);
        }

        private static void RewriteSetCookies(HttpContext context, Func<string, string> rewrite)
        {
            var setCookies = context.Response.Headers.SetCookie.ToArray();
            context.Response.Headers.SetCookie = setCookies.Select(c => rewrite(c)).ToArray();
        }

        private static CookieAuthenticationOptions GetCookieOptions(HttpContext context)
        {
            return context.RequestServices.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>()
                .Get(CookieAuthenticationDefaults.AuthenticationScheme);
        }
    }

    /// <summary>
    /// The service a sign-in comes from.
    /// </summary>
    public enum ConnectSourceEnum
    {
        ArcGIS
    }
}

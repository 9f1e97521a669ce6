/*
 * Imitates part of an ArcGIS Portal and sharing REST API on top of the site catalog. Static
 * handlers answer portal, community, sharing, search, token and content-item requests by filling
 * `{json_...}` placeholders in JSON templates. WMS/WMTS requests are redirected to the site's
 * streamer endpoint. The static constructor loads every template once from embedded resources into
 * public static strings that all handlers read, and most handlers check the filled text with
 * Settings.IsJsonValid before writing it. Identity comes from the auth cookie through ConnectSG,
 * with anonymous cookies mapped to user "Guest" and id "0". Scene-layer data goes through
 * SLMC.WriteData, with SetLayerNameToJson rewriting names, and each such request is then recorded
 * in statistics.
 */
using Catalog.Model;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using LanriDor.Security;
using LanriDor.Settings;
using IxvaTo.Common.Localization;
using LanriDor.Web.Internal.AuthProvider;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using LanriDor.Web.Internal.SLMCProvider;
using Catalog.API;
using Catalog;
using IxvaTo.Common;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication;
using LanriDor.Web.Internal.ArcGISProvider;
using LanriDor.Web.SGCustomMiddlewares;
using Catalog.StatisticsAPI;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace LanriDor.Web.Internal.ArcGISProvider
{
    /// <summary>
    /// Every member is static apart from WriteFileToResponse, so no state is held per request; the
    /// template fields below are the only shared state, and they are read-only in practice after
    /// the static constructor has run.
    /// </summary>
    public class ArcGIS
    {
        #region Data 

        /// <summary>
        /// Raw template text for one response type, decoded from an embedded resource. Handlers
        /// never modify these strings; they call Replace on them, which returns a new string, so
        /// each request fills its own copy of the template.
        /// </summary>
        public static string DATA_arcgisuris_xml = null;
        public static string DATA_community_users_json = null;
        public static string DATA_community_groups_json = null;
        public static string DATA_protal_self_json_auth = null;
        public static string DATA_protal_self_json = null;
        public static string DATA_SceneServerLayers_json = null;
        public static string DATA_sharing_rest_info_json = null;
        public static string DATA_sharing_rest_json = null;
        public static string DATA_sharing_rest_search_json = null;
        public static string DATA_sharing_rest_search_singleitem_json = null;
        public static string DATA_sharing_rest_content_users_json = null;
        public static string DATA_token_required_json = null;
        public static string DATA_sharing_generate_token = null;
        public static string DATA_oauth_token = null;
        public static string DATA_sharing_rest_content_items_json = null;
        public static string DATA_sharing_rest_content_items_data_json = null;
        public static string DATA_auth_failed_json = null;

        /// <summary>
        /// Runs once, before the first use of any static member, so every handler sees loaded
        /// templates. Registering the code-pages provider makes legacy code-page encodings
        /// available through Encoding.GetEncoding on .NET Core, which ships only the Unicode and
        /// ASCII encodings by default.
        /// </summary>
        static ArcGIS()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Init();
        }

        /// <summary>
        /// Each field is loaded only while it is still null, so calling this again leaves
        /// already-loaded text untouched. Resource bytes are decoded as UTF-8.
        /// </summary>
        private static void Init()
        {
            if (DATA_protal_self_json == null)
            {
                DATA_protal_self_json = Encoding.UTF8.GetString(Properties.Resources.protal_self_json);
            }
            if (DATA_protal_self_json_auth == null)
            {
                DATA_protal_self_json_auth = Encoding.UTF8.GetString(Properties.Resources.protal_self_json_auth);
            }
            if (DATA_arcgisuris_xml == null)
            {
                DATA_arcgisuris_xml = Encoding.UTF8.GetString(Properties.Resources.arcgisuris_xml);
            }
            if (DATA_community_users_json == null)
            {
                DATA_community_users_json = Encoding.UTF8.GetString(Properties.Resources.community_users_json);
            }
            if (DATA_community_groups_json == null)
            {
                DATA_community_groups_json = Encoding.UTF8.GetString(Properties.Resources.community_groups_json);
            }
            if (DATA_SceneServerLayers_json == null)
            {
                DATA_SceneServerLayers_json = Encoding.UTF8.GetString(Properties.Resources.SceneServerLayers_json);
            }
            if (DATA_sharing_rest_info_json == null)
            {
                DATA_sharing_rest_info_json = Encoding.UTF8.GetString(Properties.Resources.sharing_rest_info_json);
            }
            if (DATA_sharing_rest_json == null)
            {
                DATA_sharing_rest_json = Encoding.UTF8.GetString(Properties.Resources.sharing_rest_json);
            }
            if (DATA_sharing_rest_search_json == null)
            {
                DATA_sharing_rest_search_json = Encoding.UTF8.GetString(Properties.Resources.sharing_rest_search_json);
            }
            if (DATA_sharing_rest_search_singleitem_json == null)
            {
                DATA_sharing_rest_search_singleitem_json = Encoding.UTF8.GetString(Properties.Resources.sharing_rest_search_singleitem_json);
            }
            if (DATA_sharing_rest_content_users_json == null)
            {
                DATA_sharing_rest_content_users_json = Encoding.UTF8.GetString(Properties.Resources.sharing_rest_content_users_json);
            }
            if (DATA_token_required_json == null)
            {
                DATA_token_required_json = Encoding.UTF8.GetString(Properties.Resources.token_required_json);
            }
            if (DATA_sharing_generate_token == null)
            {
                DATA_sharing_generate_token = Encoding.UTF8.GetString(Properties.Resources.sharing_generate_token_json);
            }
            if (DATA_oauth_token == null)
            {
                DATA_oauth_token = Encoding.UTF8.GetString(Properties.Resources.oauth2_token_json);
            }
            if (DATA_sharing_rest_content_items_json == null)
            {
                DATA_sharing_rest_content_items_json = Encoding.UTF8.GetString(Properties.Resources.sharing_rest_content_items_json);
            }
            if (DATA_sharing_rest_content_items_data_json == null)
            {
                DATA_sharing_rest_content_items_data_json = Encoding.UTF8.GetString(Properties.Resources.sharing_rest_content_items_data_json);
            }
            if (DATA_auth_failed_json == null)
            {
                DATA_auth_failed_json = Encoding.UTF8.GetString(Properties.Resources.auth_failed_json);
            }
        }
        #endregion
        /// <summary>
        /// Turns an ArcGIS-style WMS/WMTS URL into a 302 redirect to "/{site}/streamer", keeping
        /// the original query string and adding only the parameters it lacks. Group 2 of the path
        /// regex is the optional service name in front of "wmsserver" or "mapserver", and group 3
        /// is everything after it. Example:
        /// "/arcgis/rest/services/City/MapServer/WMTS/1.0.0/WMTSCapabilities.xml" with no query
        /// gives
        /// "/{site}/streamer?&amp;service=WMTS&amp;version=1.0.0&amp;request=GetCapabilities&amp;layer=City&amp;arcgis=1".
        /// </summary>
        public static async Task HandleRequest_WMSServer(HttpContext context, IConfiguration configuration, IDataProtectionProvider dataProtectionProvider, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
        {
            Match match = Regex.Match(context.Request.Path, @"^\/arcgis(?:\/rest)?\/services\/(([^\/]+)\/)?(?:wmsserver|mapserver)([^?]*)", RegexOptions.IgnoreCase);
            // A path that does not fit the ArcGIS services pattern is rejected with an exception
            // instead of a redirect.
            if (!match.Success)
                throw new Exception("Cannot parse request");
            // context.Items["site"] must already be set by earlier middleware; a null value would
            // leave an empty path segment.
            string newPath = $"/{context.Items["site"]}/streamer" + context.Request.QueryString.ToString();
            // With no original query the path ends in "?", so every later "&name=value" still
            // appends correctly, giving a harmless "?&" start.
            if (!newPath.Contains("?"))
                newPath += "?";

            string service = context.Request.Query["service"];
            if (string.IsNullOrEmpty(service))
            {
                // When the query gives no service, a capabilities file name in the path decides
                // first; otherwise any "wmts" in the trailing path selects WMTS, and WMS is the
                // fallback.
                if (context.Request.Path.Value.Contains("WMTSCapabilities.xml", StringComparison.OrdinalIgnoreCase)
                    || context.Request.Path.Value.Contains("WMSCapabilities.xml", StringComparison.OrdinalIgnoreCase))
                {
                    service = context.Request.Path.Value.Contains("WMTSCapabilities.xml", StringComparison.OrdinalIgnoreCase)
                        ? "wmts"
                        : "wms";
                }
                else
                {
                    service = match.Groups[3].Value.ToLower().Contains("wmts") ? "wmts" : "wms";
                }
                newPath += "&service=" + service.ToUpper();
            }
            string version = context.Request.Query["version"];
            if (string.IsNullOrEmpty(version))
            {
                // A version such as "1.0.0" embedded in the trailing path wins; without one, WMTS
                // defaults to 1.0.0 and WMS to 1.3.0.
                var matchVersion = Regex.Match(match.Groups[3].Value, @"\d+[.]\d+[.]\d+");
                if (matchVersion.Success)
                {
                    version = matchVersion.Value;
                }
                else
                {
                    version = (service.ToLower() == "wmts") ? "1.0.0" : "1.3.0";
                }
                newPath += "&version=" + version;
            }
            string request = context.Request.Query["request"];
            if (string.IsNullOrEmpty(request))
            {
                // A request with no operation is treated as a capabilities request.
                request = "GetCapabilities";
                newPath += "&request=" + request;
            }
            if (match.Groups[2].Value != "")
            {
                // WMTS names a single "layer" while WMS takes a "layers" list, so the parameter
                // name follows the chosen service.
                newPath += (service.ToLower() == "wmts" ? "&layer=" : "&layers=") + match.Groups[2].Value;
            }
            // Always appended so the streamer can tell the request arrived through the ArcGIS
            // route.
            newPath += "&arcgis=1";
            string username = context.Request.Query["username"];
            string password = context.Request.Query["password"];
            // Credentials in the query trigger a login before the cookie token is read; the
            // login's return value is discarded, and only what GetAuthCookieDetails returns
            // afterwards decides whether a token is appended.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                ConnectSG connectSG = new ConnectSG(configuration, dataProtectionProvider, optionsMonitor);
                _ = await connectSG.Login(context, username, password, ConnectSourceEnum.ArcGIS);
            }
            // The token comes from the cookie's "PermanentToken" user data; with no cookie details
            // the chain yields null and no token parameter is added.
            string token = ConnectSG.GetAuthCookieDetails(context)?.UserData["PermanentToken"]?.ToString();
            if (!string.IsNullOrEmpty(token))
            {
                newPath += "&token=" + token;
            }
            // Only the status and Location header are set; no body is written.
            context.Response.StatusCode = 302;
            context.Response.Headers.Location = newPath;
        }
        /// <summary>
        /// Serves the portal "self" description. It chooses the authenticated or anonymous template
        /// from the request's identity, fills user and site placeholders, and points the hostname
        /// at this server's "/arcgis" root.
        /// </summary>
        public static async Task HandleRequest_Portals(HttpContext context, User sgUser, string rawUrl)
        {

            string json_protal_self_json = "";
            bool isAuthenticated = context.User?.Identity?.IsAuthenticated ?? false;
            if (isAuthenticated)
            {
                json_protal_self_json = DATA_protal_self_json_auth;
            }
            else
            {
                json_protal_self_json = DATA_protal_self_json;
            }

            // For "/portals/self" an explicit token, or an unauthenticated identity, signs the
            // current cookie session out so that a fresh cookie is issued later in the flow.
            if (rawUrl.Contains("/portals/self"))
            {
                context.Response.Headers.Add("Expires", "-1");
                // HEAD requests stop before sign-out, because cookie handling is not needed to
                // answer them.
                if (context.Request.Method?.ToString() == "HEAD")
                {
                    //don't need to process auth cookie for HEAD,  context.User.Identity.IsAuthenticated is true for Apache per test so exit the process
                    return;
                }
                string accessToken = context.Request.Query["token"];
                //a valid token is provided, not auth flow.
                if (!isAuthenticated || (accessToken != null && accessToken != ""))
                {
                    await context.SignOutAsync();
                    //Always assign a new cookie.
                }
            }

            // Any HEAD request to a portal path ends here with status 200 and an empty body, which
            // clients read as a reachable, authenticated portal.
            if (context.Request.Method?.ToString() == "HEAD")
            {
                //ArcGIS Portal returns 200 OK for HEAD, return here to treat the request is authenticated 
                //and return the correct content-length(0) and empty content for testing. 
                return;
            }


            // An anonymous cookie forces name "Guest" and id "0" whatever sgUser holds; with no
            // cookie at all the values come from sgUser, or empty strings when it is null.
            CookieDetails cookieDetails = ConnectSG.GetAuthCookieDetails(context);
            //When cookie is anonymous, always append 0 to service id.
            bool isAnonymous = cookieDetails?.IsAnonymous ?? false;
            var username = cookieDetails != null && isAnonymous
                ? "Guest"
                : sgUser?.Username ?? "";
            var userId = cookieDetails != null && isAnonymous
                ? "0"
                : sgUser?.CatalogItem?.Id.ToString() ?? "";
            var fullname = cookieDetails != null && isAnonymous
                ? "Guest"
                : sgUser?.LoggedInDisplayName ?? "";
            var sitename = sgUser?.CatalogItem.Site.Name ?? "";

            // Last name and email are always blank, and first name repeats the display name.
            json_protal_self_json = json_protal_self_json.Replace("{json_username}", username)
                .Replace("{json_userid}", HttpUtility.JavaScriptStringEncode(userId))
                .Replace("{json_fullname}", HttpUtility.JavaScriptStringEncode(fullname))
                .Replace("{json_firstname}", HttpUtility.JavaScriptStringEncode(fullname))
                .Replace("{json_lastname}", "")
                .Replace("{json_email}", "")
                .Replace("{json_sitename}", HttpUtility.JavaScriptStringEncode(sitename));

            string originName = context.Items["originalSiteName"]?.ToString();
            string publicUrl = GetPublicUrl(context) + (string.IsNullOrEmpty(originName) ? "" : "/" + originName);
            json_protal_self_json = json_protal_self_json.Replace("{json_hostname}", publicUrl + "/arcgis");

            // Placeholder values could break the JSON, so an invalid result throws instead of
            // being sent.
            if (!Settings.IsJsonValid(json_protal_self_json))
            {
                throw new Exception("\"ArcGIS portal self\" source does not a valid Json");
            }

            // No-cache headers make clients fetch fresh identity data after each sign-in or
            // sign-out.
            context.Response.Headers.Append("Cache-Control", "no-cache, no-store, must-revalidate");
            context.Response.Headers.Append("Pragma", "no-cache");
            context.Response.Headers.Append("Expires", "-1");
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(json_protal_self_json);
        }
        private static string GetPublicUrl(HttpContext context)
        {
            // The pattern needs a "/" after the host; a display URL without one throws.
            var match = Regex.Match(context.Request.GetDisplayUrl(), @"^http[s]?[:]\/\/([^\/]+)\/", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new Exception("Request url is not valid");
            }
            string applicationProtocol = "https://";
            Match matchApp = Regex.Match(SFSSettings.Instance.PublicAccessUrl, @"^(http[s]?[:]\/\/)", RegexOptions.IgnoreCase);
            if (matchApp.Success)
            {
                applicationProtocol = matchApp.Groups[1].Value;
            }
            return applicationProtocol + match.Groups[1].Value;
        }
        /// <summary>
        /// Writes the arcgisuris XML with the site's public access URL substituted for the
        /// template's "{0}". The URL includes the permanent token as GetPublicSiteAccessUrl applies
        /// it, and has leading and trailing slashes and backslashes trimmed.
        /// </summary>
        public static async Task HandleRequest_Arcgisuris(HttpContext context)
        {
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);
            string tokenPermanent = ConnectSG.GetPermanentToken(context);
            string accessUrl = SFSSettings.Instance.GetPublicSiteAccessUrl(context.Items["originalSiteName"]?.ToString(), tokenPermanent).Trim('/', '\\');
            // string.Format treats every other brace in the template as a format item, so literal
            // braces in the XML resource must be doubled.
            string json_arcgisuris_xml = string.Format(DATA_arcgisuris_xml, accessUrl);
            context.Response.ContentType = "application/xml";
            await context.Response.WriteAsync(json_arcgisuris_xml);
        }
        /// <summary>
        /// Answers an OAuth authorize call with a 302 to the site's admin login page and carries
        /// the original query in "sgsredirect" so that login can resume the flow. Example: query
        /// "?client_id=a&amp;x=1" gives "?sgsredirect=%3fclient_id%3da%26x%3d1".
        /// </summary>
        public static async Task HandleRequest_Authorize(HttpContext context)
        {
            context.Response.StatusCode = 302;
            var queryString = context.Request.QueryString.Value;
            string redirectUrl = "?sgsredirect=" + HttpUtility.UrlEncode(queryString ?? string.Empty);
            if (ConnectSG.IsPermanentCookieAndValid(context, out string token))
            {
                // The token is added only when a valid permanent cookie exists and the request
                // flag's string form is exactly "true" in lower case.
                if (context.Items["IsTokenFoundInRequestUrl"]?.ToString() == true.ToString().ToLower())
                    redirectUrl += "&token=" + token;
            }
            // Clients whose User-Agent contains "ArcGISEarth" are sent to a notice page instead of
            // the normal login form.
            bool isArcgisEarth = Regex.IsMatch(context.Request.Headers.UserAgent.ToString(), "ArcGISEarth", RegexOptions.IgnoreCase);
            context.Response.Headers.Location = $"/Admin/{context.Items["site"]}/{(isArcgisEarth ? "ArcGISLoginNotice" : "Login")}{redirectUrl}";
            await Task.CompletedTask;
        }
        // our own login url
        public static async Task HandleRequest_ConnectSG(HttpContext context)
        {
            // Completes without writing a body or setting a status, so the response keeps its
            // defaults.
            await Task.CompletedTask;
        }

        // oAuth redirect url used by ArGIS Earth
        public static async Task HandleRequest_OAuthRedirect(HttpContext context)
        {
            // Like the login handler above, it returns without touching the response.
            await Task.CompletedTask;
        }

        // oAuth approval url
        public static async Task HandleRequest_OAuthApproval(HttpContext context)
        {
            // Echoes the OAuth "code" query value as plain text. The nosniff header stops browsers
            // from guessing another content type for the echoed text.
            context.Response.ContentType = "text/plain";
            context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
            await context.Response.WriteAsync(context.Request.Query["code"]);
        }

        // oAuth token url
        public static async Task HandleRequest_OAuthToken(HttpContext context, User sgUser, string cookieName, IConfiguration configuration, IDataProtectionProvider dataProtectionProvider, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
        {
            // Issues an OAuth token response. The value returned as both access and refresh token
            // is the auth cookie when present, otherwise the posted "refresh_token". Because "??"
            // short-circuits, the form is read only when the cookie is missing, and ASP.NET Core
            // throws when that request is not form-encoded.
            string token = context.Request.Cookies[cookieName] ?? context.Request.Form["refresh_token"];
            CookieDetails cookieDetails = SecurityHelper.ParseCookie(context);
            string username = cookieDetails?.Name;
            // The user name is resolved in this order: sgUser, then the configured user named in
            // the cookie, then "Guest" for a cookie named "anonymous" in any case. If all fail,
            // the token-required JSON is returned instead.
            string user_fullname = sgUser?.Username ??
                (username != null ? SFSSettings.Instance.Users[username]?.Username : null);
            if (user_fullname == null && username?.ToLower() == "anonymous")
            {
                user_fullname = "Guest";
            }
            if (user_fullname == null)
            {
                await SendTokenRequiredError(context);
                return;
            }

            string permanentToken = cookieDetails?.UserData["PermanentToken"]?.ToString();
            // "{json_ssl}" becomes "true" or "false" depending on whether the request scheme is
            // https.
            string jsonText = DATA_oauth_token
                .Replace("{json_access_token}", token)
                .Replace("{json_username}", user_fullname)
                .Replace("{json_ssl}", (context.Request.Scheme?.ToLower() == "https").ToString().ToLower())
                .Replace("{json_refresh_token}", token);

            if (!Settings.IsJsonValid(jsonText))
            {
                throw new Exception("\"ArcGIS OAuth2 Token\" source does not a valid Json");
            }
            context.Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            context.Response.Headers.Add("Pragma", "no-cache");
            context.Response.Headers.Add("Expires", "-1");
            context.Response.ContentType = "text/plain";
            // The session cookie is set before the body is written, because response headers can
            // no longer change once writing has started.
            if (sgUser != null)
            {
                //Set session
                var connectSG = new ConnectSG(configuration, dataProtectionProvider, optionsMonitor);
                await connectSG.SetCookie(context, sgUser.CatalogItem);
            }
            await context.Response.WriteAsync(jsonText);
        }
        /// <summary>
        /// Always reports that no custom redirect was performed, so callers continue with their
        /// normal handling.
        /// </summary>
        public static async Task<bool> HandleRequest_CustomAuthPageRedirect(HttpContext context)
        {
            await Task.CompletedTask; return false;
        }

        /// <summary>
        /// Returns the community user record for the cookie's identity, or an empty plain-text body
        /// when there is no auth cookie.
        /// </summary>
        public static async Task HandleRequest_CommunityUsers(HttpContext context, User sgUser)
        {
            CookieDetails cookieDetails = ConnectSG.GetAuthCookieDetails(context);
            if (cookieDetails == null)
            {
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync("");
                return;
            }

            //Testing showed that Esri REST api consistently converts id to '0' for anonymous user, regardless of the actual user name / id encoded in the request 
            //So here we need to return '0' for id instead of the actual id in the DB, otherwise we will break an user's "favourites" setting. 
            bool isAnonymous = cookieDetails?.IsAnonymous ?? false;
            // For a non-anonymous cookie, sgUser and its CatalogItem are dereferenced without null
            // checks, so callers must supply a resolved user in that case.
            var username = cookieDetails != null && isAnonymous
                ? "Guest"
                : sgUser.Username;
            var userId = cookieDetails != null && isAnonymous
                ? "0"
                : sgUser.CatalogItem.Id.ToString();
            var sitename = cookieDetails != null && isAnonymous
                ? "Guest"
                : sgUser.CatalogItem.Site.Name;
            // The single name fills username, full name, first and last name alike, and email is
            // always blank.
            string json_community_users_json = DATA_community_users_json.Replace("{json_username}", username)
                .Replace("{json_userid}", userId)
                .Replace("{json_fullname}", username)
                .Replace("{json_firstname}", username)
                .Replace("{json_lastname}", username)
                .Replace("{json_email}", "")
                .Replace("{json_sitename}", sitename);
            if (!Settings.IsJsonValid(json_community_users_json))
            {
                throw new Exception("\"community_users.json.DATA\" source is not a valid Json");
            }
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(json_community_users_json);
        }

        /// <summary>
        /// Serves the groups template unchanged, after confirming it parses as JSON.
        /// </summary>
        public static async Task HandleRequest_CommunityGroups(HttpContext context)
        {
            string jsonText = DATA_community_groups_json;
            if (!Settings.IsJsonValid(jsonText))
            {
                throw new Exception("\"community_groups.json.DATA\" source is not a valid Json");
            }
            context.Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            context.Response.Headers.Add("Pragma", "no-cache");
            context.Response.Headers.Add("Expires", "-1");
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(jsonText);
        }

        /// <summary>
        /// Serves the sharing root template exactly as loaded, with no placeholders and no
        /// validation.
        /// </summary>
        public static async Task HandleRequest_SharingRest(HttpContext context)
        {
            context.Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            context.Response.Headers.Add("Pragma", "no-cache");
            context.Response.Headers.Add("Expires", "-1");
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(DATA_sharing_rest_json);
        }

        /// <summary>
        /// Fills the sharing info template with the public "/arcgis" URL and the raw auth cookie
        /// value as token. A request without that cookie gets an empty token string.
        /// </summary>
        public static async Task HandleRequest_SharingRestInfo(HttpContext context, string cookieName)
        {
            string originName = context.Items["originalSiteName"]?.ToString();
            string publicUrl = GetPublicUrl(context) + (originName == "" ? "" : "/" + originName);
            CookieDetails cookieDetails = ConnectSG.GetAuthCookieDetails(context);
            bool isAnonymous = cookieDetails?.IsAnonymous ?? false;

            string url_token = context.Request.Cookies[cookieName]?.ToString();

            string json_sharing_rest_info_json = DATA_sharing_rest_info_json
                .Replace("{server_url}", publicUrl + "/arcgis")
                .Replace("{token}", url_token ?? "");

            if (!Settings.IsJsonValid(json_sharing_rest_info_json))
            {
                throw new Exception("\"sharing_rest_info.json.DATA\" source is not a valid Json");
            }
            context.Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            context.Response.Headers.Add("Pragma", "no-cache");
            context.Response.Headers.Add("Expires", "-1");
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(json_sharing_rest_info_json);
        }

        /// <summary>
        /// Implements item search. Catalog layers are fetched only for scene-type queries, the
        /// current user's owner query, or content/users paths; every other query returns zero
        /// results. The caller-supplied jsonBase provides the outer envelope, and each layer is
        /// rendered from the single-item template into a JSON array.
        /// </summary>
        public static async Task HandleRequest_SharingRestSearch(HttpContext context, User sgUser, string jsonBase, string cookieName, Metadata metadata)
        {

            string json_rest_singleitem = DATA_sharing_rest_search_singleitem_json;
            // The query is JavaScript-escaped before any matching, so the patterns below see the
            // escaped text.
            string query = HttpUtility.JavaScriptStringEncode(context.Request.Query["q"]);
            // "start" defaults to 1 and "num" to 50; a non-numeric value makes int.Parse throw.
            int start = context.Request.Query["start"].Count == 0 ? 1 : int.Parse(context.Request.Query["start"]);
            int numOfResults = context.Request.Query["num"].Count == 0 ? 50 : int.Parse(context.Request.Query["num"]);

            List<SpatialItem> items = new List<SpatialItem>();
            long total = 0;
            // Example of the owner check: with user "Ann" only the query "owner:ann" matches; with
            // no user the comparison string is just "owner:".
            if (query.ToLower().Contains("scene service") || query.ToLower().Contains("livingatlas") || query.ToLower().Contains("scene document") || query.ToLower() == $"owner:{sgUser?.Username.ToLower()}"
                || context.Request.Path.Value.ToLower().Contains("/sharing/rest/content/users/"))
            {
                //Get only ones that have ScenServer flag set for the current site 
                ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);
                long defaultSiteId = CatalogAPI.Instance.GetDefaultSite().Id;

                // Takes a filter term from the first matching pattern: "(roads) rest" gives
                // "roads", "roads and ..." gives "roads", and "... and (roads)" gives "roads".
                // With no match the filter is empty, and the term is passed in lower case.
                Match queryMatch = Regex.Match(query, @"^\(([^\(]+)\)\s");
                if (!queryMatch.Success)
                {
                    queryMatch = Regex.Match(query, @"^(\S+)\s+and", RegexOptions.IgnoreCase);
                }
                if (!queryMatch.Success)
                {
                    queryMatch = Regex.Match(query, @"and\s+\(([^\)]+)\)\s*$", RegexOptions.IgnoreCase);
                }
                (items, total, _, _, _) = await ApiSpatialItem.GetLayersAsync<SpatialItem>(site.CatalogItem, metadata, false,
                    queryMatch.Success ? queryMatch.Groups[1].Value.ToLower() : "",
                    numOfResults, start, "id", true,
                    layerTypes: new List<string> { "Mesh", "Open 3DML" },
                    requestingUser: sgUser?.CatalogItem,
                    isArcGISRequesting: true
                    );
            }


            //When cookie is anonymous, always append 0 to service id.
            CookieDetails cookieDetails = ConnectSG.GetAuthCookieDetails(context);
            bool isAnonymous = cookieDetails?.IsAnonymous ?? false;
            var username = cookieDetails != null && isAnonymous
                ? "Guest"
                : sgUser?.Username ?? "";
            // Example: start 1, num 50, 50 items of total 120 gives next start 51; start 1 with 20
            // items of total 20 gives -1, which marks the last page.
            string json_rest_search = jsonBase
                .Replace("{json_query}", HttpUtility.JavaScriptStringEncode(query))
                .Replace("{json_total}", total.ToString())
                .Replace("{json_start}", start.ToString())
                .Replace("{json_num}", numOfResults.ToString())
                .Replace("{json_next_start}", ((start + items.Count) > total) ? "-1" : (start + numOfResults).ToString())
                .Replace("{json_username}", username);

            JArray jArrayResults = JArray.Parse("[]");
            DateTime startDate = new DateTime(1970, 1, 1);

            foreach (var item in items)
            {
                string type = GetESRILayerType(item);
                string url = GetItemURL(context, item);
                // LayerCreatedAt and LayerModifiedAt are read with .Value, so every returned item
                // needs both dates. The bounding box is written as left = top-left X, bottom =
                // bottom-right Y, right = bottom-right X, top = top-left Y. Access is "public"
                // only when read publishing is set to All, and "org" otherwise.
                string singleItem = DATA_sharing_rest_search_singleitem_json
                    .Replace("{json_id}", HttpUtility.JavaScriptStringEncode(item.CatalogIDDescription))
                    .Replace("{json_owner}", !string.IsNullOrEmpty(item.ItemUser.DisplayName) ? item.ItemUser.DisplayName : item.ItemUser.Username)
                    .Replace("{json_created}", GetTimeFrom1970(item.LayerCreatedAt.Value.ToUniversalTime()).ToString())
                    .Replace("{json_modified}", GetTimeFrom1970(item.LayerModifiedAt.Value.ToUniversalTime()).ToString())
                    .Replace("{json_title}", HttpUtility.JavaScriptStringEncode(item.CatalogIDDescription))
                    .Replace("{json_description}", HttpUtility.JavaScriptStringEncode(item.CatalogIDDescription))
                    .Replace("{json_tags}", HttpUtility.JavaScriptStringEncode(item.LayerTags))
                    .Replace("{json_left_x}", item.SourceGeoInformation.BoundingBox.TopLeftX.ToString())
                    .Replace("{json_bottom_y}", item.SourceGeoInformation.BoundingBox.BottomRightY.ToString())
                    .Replace("{json_right_x}", item.SourceGeoInformation.BoundingBox.BottomRightX.ToString())
                    .Replace("{json_top_y}", item.SourceGeoInformation.BoundingBox.TopLeftY.ToString())
                    .Replace("{json_url}", url)
                    .Replace("{json_access}", item.PublishLevelRead.LevelEnum ==
                        PublishLevelType.All ? "public" : "org")
                    .Replace("{json_name_id}", HttpUtility.JavaScriptStringEncode(item.CatalogIDDescription))
                    .Replace("{json_score_completeness}", numOfResults.ToString())
                    .Replace("{json_type}", type);
                // Each filled item is cleaned and parsed on its own, so one malformed item throws
                // here before the page is assembled.
                singleItem = Methods.CleanJson(singleItem);
                jArrayResults.Add(JToken.Parse(singleItem));
            }

            // The array is serialized and substituted as text, and the whole document is then
            // validated once more.
            json_rest_search = json_rest_search.Replace("{json_results}", jArrayResults.ToString());
            if (!Settings.IsJsonValid(json_rest_search))
            {
                throw new Exception("\"DATA_sharing_rest_search_json\" source is not a valid Json");
            }
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(json_rest_search);
        }

        /// <summary>
        /// Returns the same embedded image as the thumbnail for every request. It is decoded with
        /// ImageSharp and re-encoded to JPEG in memory before being written, and a missing resource
        /// makes the load throw.
        /// </summary>
        public static async Task HandleRequest_Thumbnail(HttpContext context)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (var resourceStream = asm.GetManifestResourceStream("LanriDor.Web.Resources.ESRISkyline.jpg"))
            using (Image<Rgba32> logo = Image.Load<Rgba32>(resourceStream))
            {
                context.Response.ContentType = "image/jpeg";
                using (var stream = new MemoryStream())
                {
                    logo.SaveAsJpeg(stream);
                    await context.Response.Body.WriteAsync(stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Handles generateToken. A posted token is echoed back as is. Otherwise a "gettoken"
        /// request with username and password is authenticated, a session cookie is set, and that
        /// cookie's value becomes the token. The expiry is reported 30 minutes ahead, counted in
        /// epoch milliseconds. ReadFormAsync throws for requests that are not form-encoded.
        /// </summary>
        public static async Task HandleRequest_SharingGenerateToken(HttpContext context, string cookieName, IConfiguration configuration, IDataProtectionProvider dataProtectionProvider, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
        {
            var tokenDict = await context.Request.ReadFormAsync();
            string inToken = tokenDict["token"];
            string request = tokenDict["request"];
            string username = tokenDict["username"];
            string password = tokenDict["password"];

            string inputToken = "";

            if (!string.IsNullOrEmpty(inToken))
            {
                inputToken = inToken;
            }

            // When no token was posted and the request is not a complete gettoken call, inputToken
            // stays empty and the response carries an empty token.
            if (inputToken == "")
            {
                if (!string.IsNullOrEmpty(request) && request.Equals("gettoken", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    LoginFailReason loginFailReason = LoginFailReason.None;
                    // The bare user name is tried first, then the site-qualified form built from
                    // the current site.
                    User sgUser = SFSSettings.Instance.GetSGUser(username);
                    if (sgUser == null)
                    {
                        sgUser = SFSSettings.Instance.GetSGUser(SFSSettings.Instance.BuildSiteUserString(context.Items["site"]?.ToString(), username));
                    }
                    string siteUserString = null;
                    // Users under custom authentication are validated through ConnectSG first, and
                    // only an Authorize status leads to SecurityProvider.Authenticate with the
                    // validated value and no password; any other status leaves siteUserString null
                    // and falls into the failure response.
                    bool isCustomAuthLogin = ConnectSG.IsCustomAuthLogin(context, sgUser);
                    if (isCustomAuthLogin)
                    {
                        var connectSG = new ConnectSG(configuration, dataProtectionProvider, optionsMonitor);
                        var customAuthValidResult = await connectSG.ValidateCustomAuth(context, false, null, username, password);
                        if (customAuthValidResult.Status == SG.StatusEnum.Authorize)
                        {
                            siteUserString = SecurityProvider.Current.Authenticate(
                                context.Items["site"]?.ToString(),
                                customAuthValidResult.ResultValue, null, out loginFailReason, true);
                        }
                    }
                    else
                    {
                        siteUserString = SecurityProvider.Current.Authenticate(
                                context.Items["site"]?.ToString(),
                                username, password, out loginFailReason);
                    }
                    // The earlier lookup only chose the login path; the user that gets a cookie is
                    // resolved again from the authenticated site-user string.
                    sgUser = null;
                    if (!string.IsNullOrEmpty(siteUserString))
                    {
                        sgUser = SFSSettings.Instance.GetSGUser(siteUserString);
                        if (sgUser != null)
                        {
                            var connectSG = new ConnectSG(configuration, dataProtectionProvider, optionsMonitor);
                            await connectSG.SetCookie(context, sgUser.CatalogItem);

                            // Reads the new cookie's value back out of the Set-Cookie header that
                            // SetCookie just produced. Example: "auth=abc123; path=/" with
                            // cookieName "auth" gives "abc123". If the pattern fails, the token
                            // stays empty.
                            Match matchToken = Regex.Match(context.Response.Headers["Set-Cookie"].ToString(), @"(;\s*)?" + cookieName + "=([^; ]+)", RegexOptions.IgnoreCase);
                            if (matchToken.Success)
                            {
                                inputToken = matchToken.Groups[2].Value;
                            }
                        }
                    }
                    else
                    {
                        // A failed login returns the auth-failed template, with a localized reason
                        // built from loginFailReason and any unknown site name, and ends the
                        // request.
                        string jsonAuthFailed = DATA_auth_failed_json
                            .Replace("{json_failure_details}", ConnectSG.GetLoginErrorMessage(loginFailReason, new string[] { context.Items["UnknownSiteName"]?.ToString() }));
                        if (!Settings.IsJsonValid(jsonAuthFailed))
                        {
                            throw new Exception("\"json_failure_details\" source is not a valid Json");
                        }
                        context.Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                        context.Response.Headers.Add("Pragma", "no-cache");
                        context.Response.Headers.Add("Expires", "-1");
                        context.Response.ContentType = "text/plain";
                        await context.Response.WriteAsync(jsonAuthFailed);
                        return;
                    }
                }
            }
            // Example: at 1970-01-01 00:00:00 UTC the expiry would be 1800000, which is 30 minutes
            // in milliseconds; nothing here enforces that expiry.
            string jsonText = DATA_sharing_generate_token
                .Replace("{json_token}", inputToken)
                .Replace("{json_expire}", GetTimeFrom1970(DateTime.UtcNow.AddMinutes(30)).ToString());

            if (!Settings.IsJsonValid(jsonText))
            {
                throw new Exception("\"DATA_sharing_generate_token_json\" source is not a valid Json");
            }
            context.Response.Headers.Append("Expires", "-1");
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(jsonText);
        }

        /// <summary>
        /// Returns one content item's description for a layer of the current site. Unknown sites or
        /// layers and Open3DML layers throw, and a layer the caller may not read gets the
        /// token-required JSON instead.
        /// </summary>
        public static async Task HandleRequest_ContentItems(HttpContext context, string layerName)
        {
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);
            if (site == null)
            {
                throw new Exception("Unknown site (URL: " + context.Request.Path.Value + ")");
            }
            Layer layer = SFSSettings.Instance.GetLayer(site, layerName);
            if (layer == null)
            {
                throw new Exception(string.Format("Layer {0} not found", layerName));
            }
            if (layer.CatalogItem.Type == SpatialItemType.Open3DML || layer.CatalogItem.IsO3DMLVirtualLayer)
            {
                throw new Exception(String.Format(Localization.L._("ArcGIS_LayerSpecificTypeNotSupported"), layerName));
            }
            if (!SFSSettings.Instance.IsLayerAllowed(context, LayerAccessType.Read, layer.CatalogItem, false))
            {
                await SendTokenRequiredError(context);
                return;
            }

            string originName = context.Items["originalSiteName"]?.ToString();
            string publicUrl = GetPublicUrl(context) + (originName == "" ? "" : "/" + originName);
            string type = GetESRILayerType(layer.CatalogItem);
            string url = GetItemURL(context, layer.CatalogItem);
            // Fills the same fields as a search result plus "{json_size}" from FileSize. The
            // created and modified dates must be present, as in search.
            string singleItem = DATA_sharing_rest_content_items_json
                .Replace("{json_id}", HttpUtility.JavaScriptStringEncode(layer.CatalogItem.CatalogIDDescription))
                .Replace("{json_owner}", !string.IsNullOrEmpty(layer.CatalogItem.ItemUser.DisplayName) ? layer.CatalogItem.ItemUser.DisplayName : layer.CatalogItem.ItemUser.Username)
                .Replace("{json_created}", GetTimeFrom1970(layer.CatalogItem.LayerCreatedAt.Value.ToUniversalTime()).ToString())
                .Replace("{json_modified}", GetTimeFrom1970(layer.CatalogItem.LayerModifiedAt.Value.ToUniversalTime()).ToString())
                .Replace("{json_title}", HttpUtility.JavaScriptStringEncode(layer.CatalogIDDescription))
                .Replace("{json_description}", HttpUtility.JavaScriptStringEncode(layer.CatalogIDDescription))
                .Replace("{json_tags}", HttpUtility.JavaScriptStringEncode(layer.CatalogItem.LayerTags))
                .Replace("{json_left_x}", layer.CatalogItem.SourceGeoInformation.BoundingBox.TopLeftX.ToString())
                .Replace("{json_bottom_y}", layer.CatalogItem.SourceGeoInformation.BoundingBox.BottomRightY.ToString())
                .Replace("{json_right_x}", layer.CatalogItem.SourceGeoInformation.BoundingBox.BottomRightX.ToString())
                .Replace("{json_top_y}", layer.CatalogItem.SourceGeoInformation.BoundingBox.TopLeftY.ToString())
                .Replace("{json_url}", url)
                .Replace("{json_access}", layer.CatalogItem.PublishLevelRead.LevelEnum ==
                    PublishLevelType.All ? "public" : "org") // For security reasons never allow write access level to be set directly
                .Replace("{json_name_id}", HttpUtility.JavaScriptStringEncode(layer.CatalogIDDescription))
                .Replace("{json_size}", layer.CatalogItem.FileSize.ToString())
                .Replace("{json_type}", type);

            // Unlike the other JSON handlers, this one sends "text/json" and does not validate the
            // filled template.
            context.Response.ContentType = "text/json";
            await context.Response.WriteAsync(singleItem);
        }

        /// <summary>
        /// Serves the item-data template unchanged for any item.
        /// </summary>
        public static async Task HandleRequest_ContentItemsData(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(DATA_sharing_rest_content_items_data_json);
        }

        /// <summary>
        /// Streams I3S scene-layer resources for the layer named by group 1 of the caller's route
        /// match, then records a statistics entry. Group 2 holds the sub-path after the service and
        /// group 6 its node part.
        /// </summary>
        public static async Task HandleRequest_StreamData(HttpContext context, User sgUser,
            Stopwatch stopwatch, Match match)
        {
            string tileId = match.Groups[1].Value;
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);
            if (site == null)
                throw new Exception("Unknown site (URL: " + context.Request.GetDisplayUrl() + ")");

            Layer layer = SFSSettings.Instance.GetLayer(site, tileId);
            if (layer == null)
                throw new Exception(string.Format("Layer {0} not found", tileId));

            if (layer.CatalogItem.Type == SpatialItemType.Open3DML
                || layer.CatalogItem.IsO3DMLVirtualLayer)
            {
                throw new Exception(String.Format(Localization.L._("ArcGIS_LayerSpecificTypeNotSupported"), tileId));
            }

            // The session is checked in before the read-access test, and the test receives true as
            // its last argument where HandleRequest_ContentItems passes false.
            ConcurrentUsersManager.SessionCheckin(context, layer.CatalogItem);
            if (!SFSSettings.Instance.IsLayerAllowed(context, LayerAccessType.Read, layer.CatalogItem, true))
            {
                await SendTokenRequiredError(context);
                return;
            }

            // Examples of the mapping: group 6 "0" or "layers/0" gives "layers/0/"; group 6
            // "/12/geometries/0/" gives "layers/0/nodes/12/geometries/0/"; an empty group 2 gives
            // "/".
            string path = "";
            if (match.Groups[2].Value == "")
            {
                path = "";
            }
            else if (match.Groups[6].Value == "")
            {
                path = match.Groups[2].Value.TrimEnd('/');
            }
            else if (match.Groups[6].Value.TrimEnd('/') == "0" ||
                     match.Groups[6].Value.TrimEnd('/') == "layers/0")
            {
                path = "layers/0";
            }
            else // Make sure it's node path request
            {
                path = path + "layers/0/nodes/" + match.Groups[6].Value.Trim('/');
            }

            // The elapsed time is logged before and after WriteData, which brackets how long the
            // data write took.
            Logger.Debug("I3S request", siteName: site.Name, message: "B3DMWrapper.ConvertToI3S " + stopwatch.ElapsedMilliseconds + " ms");

            path = path + "/";
            long payload_size = 0;

            // SetLayerNameToJson is passed as a callback for WriteData to apply to response
            // content, so returned documents show the catalog name.
            TaskResponseDetails response = await SLMC.WriteData(context,
                SLMCRequestType.I3S, layer.CatalogItem, path, SetLayerNameToJson, false);
            Logger.Debug("I3S request", siteName: site.Name, message: "B3DMWrapper.ConvertToI3S " + stopwatch.ElapsedMilliseconds + " ms");

            // A session id that ConcurrentUsersManager does not accept is recorded as null in
            // statistics.
            string sessionId = context.Items["SGSession"]?.ToString();
            if (!ConcurrentUsersManager.IsSessionIdUsable(sessionId, context))
            {
                sessionId = null;
            }
            string ip = Methods.GetIPAddress(context, CatalogAPI.Instance.ServerHostIP);
            StatisticsAPI.Instance.AddStreamData(
                layer.CatalogItem, Catalog.StatisticsAPI.SGServiceType._3D,
                    sgUser?.CatalogItem, ip, sessionId, SFSSettings.Instance.GetPublicProjectLayer(context), payload_size);
        }

        /// <summary>
        /// Callback for WriteData. It gunzips a JSON document, replaces name, alias, serviceItemId
        /// and serviceName, plus each layer's name and alias, with the item's escaped catalog
        /// description, and gzips the result again. Any failure, including input that is not gzip
        /// or not a JSON object, is logged and the original bytes are returned unchanged.
        /// </summary>
        private static byte[] SetLayerNameToJson(byte[] inputData, SpatialItem item)
        {
            try
            {
                byte[] bytArr = null;

                using (var ms = new MemoryStream(inputData))
                using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                using (var msOutput = new MemoryStream())
                {
                    gzip.CopyTo(msOutput);
                    bytArr = msOutput.ToArray();
                }

                string jsonString = Encoding.UTF8.GetString(bytArr);

                JObject jsonObject = null;
                // When the first parse fails, every backslash is doubled and parsing is tried once
                // more. Example: a bare Windows path "C:\data" becomes "C:\\data", which is valid
                // JSON. If the second parse also fails, the outer catch returns the input.
                try
                {
                    jsonObject = JObject.Parse(jsonString);
                }
                catch
                {
                    jsonString = jsonString.Replace("\\", "\\\\");
                    jsonObject = JObject.Parse(jsonString);
                }


                string encodedStr = HttpUtility.JavaScriptStringEncode(item.CatalogIDDescription);
                // Only keys already present are replaced, so the document keeps its shape.
                if (jsonObject.ContainsKey("name"))
                {
                    jsonObject["name"] = encodedStr;
                }
                if (jsonObject.ContainsKey("alias"))
                {
                    jsonObject["alias"] = encodedStr;
                }
                if (jsonObject.ContainsKey("serviceItemId"))
                {
                    jsonObject["serviceItemId"] = encodedStr;
                }
                if (jsonObject.ContainsKey("serviceName"))
                {
                    jsonObject["serviceName"] = encodedStr;
                }
                if (jsonObject.ContainsKey("layers"))
                {
                    // ToArray takes a snapshot of the layer entries before they are changed in the
                    // loop.
                    foreach (var layer in jsonObject["layers"].ToArray())
                    {
                        if (layer["name"] != null)
                        {
                            layer["name"] = encodedStr;
                        }
                        if (layer["alias"] != null)
                        {
                            layer["alias"] = encodedStr;
                        }
                    }
                }

                bytArr = Encoding.UTF8.GetBytes(jsonObject.ToString());
                byte[] compressed;
                // The inner using closes the gzip stream so its final block and trailer are
                // flushed before ToArray reads the buffer; leaveOpen keeps the MemoryStream
                // readable after that.
                using (MemoryStream outStream = new MemoryStream())
                {
                    using (var gzip = new GZipStream(outStream, CompressionMode.Compress, true))
                    {
                        gzip.Write(bytArr, 0, bytArr.Length);
                    }
                    compressed = outStream.ToArray();
                }
                return compressed;
            }
            catch (Exception e)
            {
                Logger.Admin("Function: SetLayerNameToJson, Item: " + item?.CatalogIDDescription, e);
                return inputData;
            }
        }

        /// <summary>
        /// Writes the token-required template pointing at this server's "/arcgis" root. The status
        /// code is left as it was, so the error travels only in the JSON body.
        /// </summary>
        public static async Task SendTokenRequiredError(HttpContext context)
        {
            string originName = context.Items["originalSiteName"]?.ToString();
            string publicUrl = GetPublicUrl(context) + (originName == "" ? "" : "/" + originName);
            string json_text = DATA_token_required_json.Replace("{server_url}", publicUrl + "/arcgis");
            if (!Settings.IsJsonValid(json_text))
            {
                throw new Exception("\"token_required.json.DATA\" source does not a valid Json");
            }
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(json_text);
        }

        #region esri services
        /// <summary>
        /// Returns milliseconds since 1970-01-01. A null input, or a value not after the epoch,
        /// gives 0. Example: 1970-01-01 00:00:01 gives 1000. The DateTime Kind is ignored, so
        /// callers convert to UTC first.
        /// </summary>
        private static long GetTimeFrom1970(DateTime? input)
        {
            DateTime epoch = new DateTime(1970, 1, 1);
            if (input > epoch)
            {
                return (long)(input - epoch).Value.TotalMilliseconds;
            }
            return 0;
        }

        /// <summary>
        /// back convert request path to I3S format
        /// </summary>
        /// <param name="entryPath"></param>
        /// <returns></returns>
        private static string TranslatePath(string entryPath)
        {
            // Maps an entry path to the file name inside an I3S package, with backslashes as
            // separators. "" gives "3dSceneLayer.json.gz". "nodes\5\features\0" first becomes
            // "nodes\5\features\0\0.json.gz", and the final rewrite drops the "\0" to give
            // "nodes\5\features\0.json.gz". A path with no resource folder, such as "nodes\5",
            // gives "nodes\5\3dNodeIndexDocument.json.gz".
            string path = "";
            //i3s path: layers/0
            if (entryPath == "")
            {
                path = Path.Combine(entryPath, "3dSceneLayer.json.gz");
            }
            else if (Regex.IsMatch(entryPath, @"features(\\0_0|\\0)?$", RegexOptions.IgnoreCase))
            {
                path = Path.Combine(entryPath, "0.json.gz");
            }
            else if (Regex.IsMatch(entryPath, @"geometries(\\0_0|\\0)?$", RegexOptions.IgnoreCase))
            {
                path = Path.Combine(entryPath, "0.bin.gz");
            }
            else if (Regex.IsMatch(entryPath, @"shared(\\0_0|\\0)?$", RegexOptions.IgnoreCase))
            {
                path = Path.Combine(entryPath, "sharedResource.json.gz");
            }
            else if (Regex.IsMatch(entryPath, @"textures(\\0_0|\\0)?$", RegexOptions.IgnoreCase))
            {
                path = Path.Combine(entryPath, "0_0.bin.gz");
            }
            else
            {
                path = Path.Combine(entryPath, "3dNodeIndexDocument.json.gz");
            }

            // Removes a "\0" or "\0_0" segment after a resource folder. Example:
            // "nodes\5\textures\0_0\0_0.bin.gz" becomes "nodes\5\textures\0_0.bin.gz". The pattern
            // matches only backslash separators.
            path = Regex.Replace(path, @"(.+(features|geometries|shared|textures))\\(0_0|0)(\\.+)$", "$1$4", RegexOptions.IgnoreCase);

            return path;
        }

        /// <summary>
        /// write the i3s file with content type
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entryStream"></param>
        /// <returns></returns>
        private async Task WriteFileToResponse(HttpContext context, Stream entryStream)
        {
            // The buffer is sized from entryStream.Length, so the stream must support Length, as
            // seekable streams do.
            byte[] byteArr = new byte[entryStream.Length];
            int read;
            while ((read = entryStream.Read(byteArr, 0, byteArr.Length)) > 0)
            {
                await context.Response.Body.WriteAsync(byteArr);
            }
        }
        #endregion


        #region Json

        /// <summary>
        /// Maps the catalog type to an ArcGIS item type: feature, imagery and elevation become
        /// "WMS", and the 3D types become "Scene Service". Any other type gives an empty string.
        /// </summary>
        private static string GetESRILayerType(SpatialItem layer)
        {
            string type = "";
            switch (layer.Type)
            {
                case SpatialItemType.FeatureComplex:
                case SpatialItemType.Imagery:
                case SpatialItemType.Elevation:
                    type = "WMS";
                    break;
                case SpatialItemType.Open3DML:
                case SpatialItemType.Mesh3DML:
                case SpatialItemType.MeshPhotoMesh:
                    type = "Scene Service";
                    break;
            }
            return type;
        }

        /// <summary>
        /// Builds the item's service URL using the same type split as GetESRILayerType. WMS items
        /// point to "/arcgis/services/{name}/WMSServer", which HandleRequest_WMSServer parses back
        /// to a layer name. Scene items point to "/arcgis/rest/services/{name}/SceneServer". Other
        /// types give an empty URL, and the name is HTML-encoded.
        /// </summary>
        private static string GetItemURL(HttpContext context, SpatialItem layer)
        {
            string originName = context.Items["originalSiteName"]?.ToString();
            string publicUrl = GetPublicUrl(context) + (originName == "" ? "" : "/" + originName);

            string url = "";
            switch (layer.Type)
            {
                case SpatialItemType.FeatureComplex:
                case SpatialItemType.Imagery:
                case SpatialItemType.Elevation:
                    url = publicUrl + "/arcgis/services/" + HttpUtility.HtmlEncode(layer.CatalogIDDescription) + "/WMSServer";
                    break;

                case SpatialItemType.Open3DML:
                case SpatialItemType.Mesh3DML:
                case SpatialItemType.MeshPhotoMesh:
                    url = publicUrl + "/arcgis/rest/services/" + HttpUtility.HtmlEncode(layer.CatalogIDDescription) + "/SceneServer";
                    break;
            }
            return url;
        }

        #endregion
    }
}

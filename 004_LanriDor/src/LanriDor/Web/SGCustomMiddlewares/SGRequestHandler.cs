using AutoMapper.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Catalog.Model;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using LanriDor.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.DataProtection;

using LanriDor.Web.Internal;
using IxvaTo.Common;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Authentication.Cookies;
using Newtonsoft.Json.Linq;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public static class SGRequestHandlerExtensions
    {
        public static IApplicationBuilder UseSGRequestHandler(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<SGRequestHandler>();
        }
    }

    /// <summary>
    /// Pre-processes each request: normalizes the path, strips the old virtual path, resolves the
    /// site, moves any found token into the auth cookie, sets the culture and adds configured
    /// headers. It always calls _next afterwards.
    /// </summary>
    public class SGRequestHandler
    {
        private readonly RequestDelegate _next;
        private IOptionsMonitor<CookieAuthenticationOptions> _optionsMonitor;
        private Microsoft.Extensions.Configuration.ConfigurationManager _configuration = new ConfigurationManager();
        //Combination of these 2 props replace Session in the old implementation.
        private System.Collections.Concurrent.ConcurrentDictionary<string, object> _applicationState = new ConcurrentDictionary<string, object>();
        private IDataProtectionProvider _dataProtectionProvider;
        public SGRequestHandler(RequestDelegate next, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
        {
            _next = next;
            _optionsMonitor = optionsMonitor;
        }

        /// <summary>
        /// Middleware is built once, so these fields hold whichever request ran last and are shared
        /// across concurrent requests. The casts throw InvalidCastException if the registered
        /// services are not these concrete types.
        /// </summary>
        public Task Invoke(HttpContext context, Microsoft.Extensions.Configuration.IConfiguration configuration, IDictionary<string, object> applicationState, IDataProtectionProvider dataProtectionProvider)
        {
            _configuration = (Microsoft.Extensions.Configuration.ConfigurationManager)configuration;
            _applicationState = (System.Collections.Concurrent.ConcurrentDictionary<string, object>)applicationState;
            _dataProtectionProvider = dataProtectionProvider;
            // Server setup runs lazily on the first request or requests seen while IsServerInit is
            // false.
            if (!SGServerInit.IsServerInit)
            {
                SGServerInit serverInit = new SGServerInit(_configuration, _applicationState, _dataProtectionProvider);
                serverInit.InitServer();
            }
            HandleRequest(context);
            return _next(context);
        }

        private JObject CustomReponseHeaders
        {
            get;  set;
        }

        /// <summary>
        /// These static fields are shared by every instance and request in the process.
        /// </summary>
        private static string ServerDesc = null;
        private static HashSet<string> m_SourceNamesCache = new HashSet<string>();

        public const int MAX_CACHE_FOR_ERRORS = 10;

        private Stopwatch DEBUG_STOP_WATCH;

        private void HandleRequest(HttpContext context)
        {
            if (SGServerInit.DEBUG_3DML_REQUESTS)
            {
                context.Items.Add("DEBUG_IDENTIFIER", $"{context.Request.GetDisplayUrl()}|thread{Thread.CurrentThread.ManagedThreadId}|{Guid.NewGuid()}");
                DEBUG_STOP_WATCH = new Stopwatch();
                DEBUG_STOP_WATCH.Start();
            }

            #region url manipulations - remove old vp if requested, verify site
            // Keeps only the text before any '?' or '#', then collapses slash runs: "/a//b///c"
            // becomes "/a/b/c".
            var path = context.Request.Path.Value?.Split(new[] { '?', '#' })[0] ?? "";
            context.Request.Path = (PathString)Regex.Replace(path, @"\/{2,}", @"/", RegexOptions.IgnoreCase);

            //Redirect old virtual path to new one
            string oldVirtualpath = _configuration["ServerConfig:OldVirtualPath"]?.ToString();

            if (string.IsNullOrEmpty(oldVirtualpath))
            {
                oldVirtualpath = "/sg";
            }

            oldVirtualpath = Regex.Escape(oldVirtualpath);
            // The name is escaped and anchored, so only a whole leading segment matches. "/sg" and
            // "/sg/x" match, "/sgx" does not. "/sg/site/map" becomes "/site/map", and the new URL
            // is stored for DefaultRouteMiddleware's 302 redirect.
            string regexPath = $"^{oldVirtualpath}(\\/|$)";

            if (Regex.IsMatch(context.Request.Path.Value, regexPath, RegexOptions.IgnoreCase))
            {
                //Existence of old virtualpath detected!
                context.Items["isOldVirtualPathFound"] = true;
                context.Request.Path = (PathString)Regex.Replace(context.Request.Path.Value, $"^{oldVirtualpath}(\\/|$)", "/", RegexOptions.IgnoreCase);
                context.Items["urlWithoutVirtualPath"] = $"{context.Request.Path}{context.Request.QueryString}";
            }
            
            // Any path containing "TELayers" gets an "/admin" prefix unless it already starts with
            // "/admin/". For example, "/site/TELayers/x" becomes "/admin/site/TELayers/x". This
            // runs before site detection.
            context.Request.Path = (PathString)Regex.Replace(context.Request.Path.Value,
                                 @"^(?!\/admin\/)(.*\/TELayers[\/?#]?.*)$",
                                 "/admin$1",
                                 RegexOptions.IgnoreCase);

            // HandleRequestSite always returns true, so processing continues.
            if (!HandleRequestSite(context))
            {
                return;
            }

            /*
             * Change path from /sharing/rest to /arcgis/sharing/rest.
             * NG portal is requesting self calls without /arcgis segment.
             */
            context.Request.Path = (PathString)Regex.Replace(context.Request.Path, //Path is not empty at this stage.
                                 @"^(.*?)(?<!arcgis)(\/sharing\/rest.*)$",
                                 "$1/arcgis$2",
                                  RegexOptions.IgnoreCase);

            #endregion

            // Runs after the site segment has been stripped, so any path edits here work on the
            // site-less path.
            HandleRequestToken(context);

            #region IVM hardcoded attack attempt
            //Ignore IVM external requests
            if (Regex.IsMatch(context.Request.Path, @"\/ConnectSG", RegexOptions.IgnoreCase))
            {
                // The regex matches anywhere in the path. Any such path with more than one
                // segment, such as "/x/ConnectSG/y", collapses to "/ConnectSG".
                if (context.Request.Path.ToString().Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries).Length > 1)
                {
                    context.Request.Path = (PathString)"/ConnectSG";
                }
            }
            #endregion

            #region Language initialization

            // The culture is set on the current thread only. An invalid Language name throws
            // inside the try, and the empty catch leaves the culture unchanged.
            try
            {
                var currentSite = SFSSettings.Instance.GetCurrentServerSite(context) ?? SFSSettings.Instance.Sites.ServerDefaultSite;
                if (string.IsNullOrEmpty(SFSSettings.Instance.Language) == false)
                {
                    var currentCulture = new CultureInfo(SFSSettings.Instance.Language);
                    Thread.CurrentThread.CurrentCulture = currentCulture;
                    Thread.CurrentThread.CurrentUICulture = currentCulture;
                }
            }
            catch { }

            #endregion

            CheckServerRequest(context);

            #region Set Response Headers
            // Each child key of CustomResponseHeaders becomes a header name. Append adds to an
            // existing header instead of replacing it.
            IConfigurationSection section = _configuration.GetSection("CustomResponseHeaders");
            foreach (IConfigurationSection child in section.GetChildren())
            {
                var respKey = child.Key;
                var respValue = child.Value;
                context.Response.Headers.Append(respKey, respValue);
            }

            #endregion
        }

        private void HandleRequestToken(HttpContext context)
        {
            var authCookie = LanriDor.Web.Internal.AuthProvider.ConnectSG.GetAuthCookieDetails(context);
            context.Items.Add("SGAuthCookieExists", (authCookie != null).ToString());
            bool isTokenFoundInRequestUrl = false;

            string requestToken = "";

            var requestTokenOutOfRequest = GetTokenOutOfRequest(context, out requestToken, out isTokenFoundInRequestUrl);
            context.Items.Add("IsTokenFoundInRequestUrl", isTokenFoundInRequestUrl.ToString().ToLower());

            CookieAuthenticationOptions authOptions = _optionsMonitor.Get(CookieAuthenticationDefaults.AuthenticationScheme);
            string sgAuthCookieKey = authOptions.Cookie.Name;

            if (!string.IsNullOrEmpty(requestTokenOutOfRequest))
            {
                // A short token was expanded into a different full token. Every "/"+short-token
                // occurrence is removed from the path, not just a whole segment.
                if (requestToken != null && requestToken != requestTokenOutOfRequest)
                {
                    //This is the case when we found in GetTokenOutOfRequest a full token, based on a short token named token
                    context.Request.Path = (PathString)context.Request.Path.ToString().Replace("/" + requestToken, ""); 
                }

                // Putting the token into the auth cookie lets the cookie scheme authenticate the
                // request with it.
                LanriDor.Web.Internal.AuthProvider.ConnectSG.ReplaceCookieValue(context, sgAuthCookieKey, requestTokenOutOfRequest);
            }

            // Below condition added to handle the request from sg-metrics 
            // Use token from "Authorization" header in case no token was detected in the cookie, query string, form, etc.
            if (string.IsNullOrEmpty(requestTokenOutOfRequest))
            {
                // Only used when no other token was found. Matches any header name ending in
                // "authorization", ignoring case. The last whitespace-separated word is the token:
                // "Bearer abc" gives "abc". A value without whitespace does not match. The first
                // match wins.
                var tokenHeaders = context.Request.Headers.Where(h => h.Key.ToString().ToLower().EndsWith("authorization"));
                foreach (var item in tokenHeaders)
                {
                    StringValues authValue = context.Request.Headers[item.Key.ToString()];

                    if (!string.IsNullOrEmpty(authValue))
                    {
                        Match m = Regex.Match(authValue, @"\s+(\S+)$");
                        if (m.Success)
                        {
                            requestToken = m.Groups[1].Value;
                            LanriDor.Web.Internal.AuthProvider.ConnectSG.ReplaceCookieValue(context, sgAuthCookieKey, requestToken);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Search order: "code" in the body (paths containing "/arcgis" only), then the "token"
        /// query value, then a permanent token in the URI, then the auth cookie. Permanent-type
        /// tokens are returned only after GetFullToken expands them; a null expansion moves on to
        /// the next source. Returns null when nothing is found.
        /// </summary>
        private string GetTokenOutOfRequest(HttpContext context, out string requestToken, out bool isTokenFoundInRequestUrl)
        {
            requestToken = "";
            isTokenFoundInRequestUrl = false;

            string token = null;

            //Form
            if (Regex.IsMatch(context.Request.Path, @"\/([^\/]+\/)?(arcgis)", RegexOptions.IgnoreCase))
            {
                // The body is read by blocking, because this path is synchronous. Any failure is
                // swallowed and the search falls through to the query.
                try
                {
                    string contentType = (context.Request.ContentType ?? "").ToLowerInvariant();
                    if (contentType != null && contentType.StartsWith("application/x-www-form-urlencoded"))
                    {
                        var form = context.Request.ReadFormAsync().GetAwaiter().GetResult();
                        requestToken = (string)form["code"];
                    }
                    else
                    {
                        string strRequestBody = LanriDor.Web.Internal.AuthProvider.ConnectSG.GetRequestInputString(context).GetAwaiter().GetResult();
                        NameValueCollection requestParams = HttpUtility.ParseQueryString(strRequestBody);
                        requestToken = requestParams.Get("code");
                    }

                    if (!string.IsNullOrEmpty(requestToken))
                    {
                        // Non-permanent codes are returned as they are.
                        if (!LanriDor.Web.Internal.AuthProvider.ConnectSG.IsTokenPermanentlyType(requestToken))
                        {
                            return requestToken;
                        }

                        token = LanriDor.Web.Internal.AuthProvider.ConnectSG.GetFullToken(context, requestToken);
                        if (token != null)
                        {
                            return token;
                        }
                    }
                }
                catch { }
            }

            //Query
            requestToken = (string)context.Request.Query["token"];
            if (!string.IsNullOrEmpty(requestToken)
                && !requestToken.Contains("dummy"))//ignored tokens loop in /identity endpoint.
            {
                isTokenFoundInRequestUrl = true;
                // Repeated values arrive comma-joined, so "?token=a&token=b" yields "a,b" and only
                // "a" is used.
                requestToken = requestToken.Split(',')[0];

                if (!LanriDor.Web.Internal.AuthProvider.ConnectSG.IsTokenPermanentlyType(requestToken))
                {
                    return requestToken;
                }

                token = LanriDor.Web.Internal.AuthProvider.ConnectSG.GetFullToken(context, requestToken);
                if (token != null)
                {
                    return token;
                }
            }

            //URI.
            requestToken = LanriDor.Web.Internal.AuthProvider.ConnectSG.FindPermanentlyTokenInRequest(context);
            if (requestToken != null)
            {
                isTokenFoundInRequestUrl = true;

                token = LanriDor.Web.Internal.AuthProvider.ConnectSG.GetFullToken(context, requestToken);
                if (token != null)
                {
                    return token;
                }
            }

            //Cookie
            var settingsAuth = _optionsMonitor.Get(CookieAuthenticationDefaults.AuthenticationScheme);
            string sgAuthCookieKey = settingsAuth.Cookie.Name;
            // token stays null when the cookie is absent.
            context.Request.Cookies.TryGetValue(sgAuthCookieKey, out token);


            return token;
        }


        /// <summary>
        /// Resolves the site once per context. It stores "originalUrlPath", "originalSiteName", the
        /// lowercased "site" and, for unknown names, "unknownSiteName", and removes a resolved site
        /// name from the path.
        /// </summary>
        private bool HandleRequestSite(HttpContext context)
        {
            if (!context.Items.ContainsKey("originalUrlPath"))
                context.Items.Add("originalUrlPath", context.Request.Path.Value?.ToString() ?? "");

            if (!context.Items.ContainsKey("site"))
            {
                #region try to detect site from url or return url
                // Uses the first usable segment of the path, else of the returnurl query value.
                string siteName = ExtractSiteName(context.Request.Path.Value?.ToString() ?? "", context.Request.Query["returnurl"]);
                context.Items.Add("originalSiteName", siteName??"");

                bool isIvmRequest = Regex.IsMatch(context.Request.Path, @"\/ConnectSG", RegexOptions.IgnoreCase);

                if (siteName != null)
                {
                    var serverSite = SFSSettings.Instance.GetServerSite(siteName);
                    if (serverSite == null)
                    {
                        //It can be the real path or the bs path
                        if (LanriDor.Web.Internal.AuthProvider.ConnectSG.IsTokenPermanentlyType(siteName.ToLower())
                            || Lists.ReservedWords.Contains(siteName.ToLower())
                            || Regex.IsMatch(siteName, @"^\s*[0-9]")
                            )
                        {
                            // Names that look like tokens, reserved words or start with a digit
                            // fall back to the default site. RemoveSegment then removes the
                            // default name, not this segment, so the original segment stays in the
                            // path.
                            siteName = SFSSettings.Instance.Sites.ServerDefaultSite.Name.ToLower();
                        }
                        else
                        {
                            context.Items.Add("unknownSiteName", siteName);

                            // ConnectSG requests keep the unknown name as their site and have it
                            // stripped from the path. Other requests use the default site and keep
                            // their path.
                            if (!isIvmRequest)
                            {
                                siteName = null;
                            }
                        }
                    }
                }

                if (siteName != null)
                {
                    context.Items.Add("site", siteName.ToLower());

                    //remove site name from request path once it's unnecessary
                    var newPath = RemoveSegment(context.Request.Path.Value, siteName);
                    context.Request.Path = (PathString)newPath;
                }
                else
                {
                    context.Items.Add("site", SFSSettings.Instance.Sites.ServerDefaultSite.Name.ToLower());
                }
                #endregion
            }
            return true;
        }

        /// <summary>
        /// Only the first segment of each path is considered. "/site/x" gives "site", while
        /// "/123/site" is skipped entirely. Null input, or no usable path, returns null.
        /// </summary>
        public static string ExtractSiteName(params string[] paths)
        {
            if (paths == null)
            {
                return null;
            }

            foreach (var path in paths)
            {
                if (path == null)
                {
                    continue;
                }

                var parts = path.Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 0 && !string.IsNullOrEmpty(parts[0]) && !char.IsDigit(parts[0][0]) && !Lists.ReservedWords.Contains(parts[0].ToLower()))
                {
                    return parts[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Paths ending in "default" skip the check. An unknown server is registered as allowed,
        /// and one stored as false throws.
        /// </summary>
        public static void CheckServerAllowed(HttpContext context)
        {
            if (context.Request.Path.Value?.ToLower().EndsWith("default") ?? false)
            {
                return;
            }

            // The description is read once and then cached for the whole process.
            if (ServerDesc == null)
            {
                ServerDesc = CatalogAPI.Instance.ServerHostDesc;
            }

            if (!SFSSettings.Instance.ServersAllowed.ContainsKey(ServerDesc))
            {
                AssignServer();
            }
            else if (!SFSSettings.Instance.ServersAllowed[ServerDesc])
            {
                throw new Exception("server " + ServerDesc + " is not allowed");
            }
        }

        public static void AssignServer()
        {
            if (ServerDesc == null)
            {
                ServerDesc = CatalogAPI.Instance.ServerHostDesc;
            }

            if (!SFSSettings.Instance.ServersAllowed.ContainsKey(ServerDesc))
            {
                // The key is checked again under the collection's SyncRoot, so the entry is added
                // and the settings saved only once.
                lock (((System.Collections.ICollection)SFSSettings.Instance.ServersAllowed).SyncRoot)
                {
                    if (!SFSSettings.Instance.ServersAllowed.ContainsKey(ServerDesc))
                    {
                        SFSSettings.Instance.ServersAllowed.Add(ServerDesc, true);
                        SFSSettings.Instance.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Copy-on-write cache. Readers never see a set that is being modified. Two concurrent adds
        /// can lose one entry, which only costs a later disk check. Lookups are lowercased but the
        /// disk check uses the original casing. Misses are never cached.
        /// </summary>
        private bool IsSourceOnDisk(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Take a snapshot of the cache, which is a HashSet of source names
            // known to exist on disk. Since the cache is replaced, instead of augmented,
            // at below updates, the HashSet filled below during enumeration,
            // even while it is concurretly modified, won't be affected by the modifications
            // brought by concurrent threads executing below methods, when they are done.
            var sourceNamesCache = m_SourceNamesCache;

            // Check the cache first, and exit early if the source name is found.
            if (sourceNamesCache.Contains(path.ToLower()))
            {
                return true;
            }

            // Check the file system once, after you couldn't find the source name in the cache.
            if (System.IO.File.Exists(path) || System.IO.Directory.Exists(path))
            {
                // Clone the cache HashSet and add to the clone, in case of initial miss
                // on first access(s), rather than writing direct to the cache.
                // This is to keep the cache not polluted, since a cache miss, on first access(s)
                // should not be taken as final verdict about whether a source is on disk or not;
                // instead, after a cache miss, it's the file system that should be checked,
                // to make a decision - thus allowing some extra accesses to account for the miss rather than
                // directly writing to the cache on first access(s).
                sourceNamesCache = new HashSet<string>(sourceNamesCache);

                // Add path to the clone... since it is found on disk at this point
                // (even when it was legitimately missed in the cache on its first access(s),
                // Eg an unloaded ES source becomes built, while the cache is not updated yet
                // with the miss, so it's the file system that we are checking.), so
                // it'll be probably be looked up on disk multiple times in the future,
                // rather than consulting the cache.
                sourceNamesCache.Add(path.ToLower());

                // Now, replace the contents of the cache with the updated
                // clone.
                m_SourceNamesCache = sourceNamesCache;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every whole "/segment" match, ignoring case. "/Site/map" gives "/map", "/a/site"
        /// gives "/a", and "/sitex" is unchanged. A path of just "/site" becomes an empty string.
        /// </summary>
        public string RemoveSegment(string path, string segment)
        {
            if (string.IsNullOrEmpty(segment))
            {
                return path;
            }

            MatchEvaluator me = new MatchEvaluator(delegate (Match m)
            {
                return m.Groups[1].Value == "/" ? "/" : "";
            });
            return System.Text.RegularExpressions.Regex.Replace(path, "\\/" + Regex.Escape(segment) + "(\\/|$)", me, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private void CheckServerRequest(HttpContext context)
        {
            // check for server request
            string checkServer = (string)context.Request.Query["checkserver"];
            // Only "checkserver=1", after trimming, reroutes to /settings.ashx. It runs after
            // token handling, so the auth cookie is already set.
            if (!string.IsNullOrEmpty(checkServer) && checkServer.Trim() == "1")
            {
                context.Request.Path = (PathString)"/settings.ashx";
            }
        }
    }
}

/*
 * Serves 3D tiles (b3dm and o3dml routes) and point clouds (pnts route) for a layer named in the
 * URL. A request passes server, service, site-restriction and license checks. It then resolves the
 * layer and its read permission and checks in the concurrent-user session. Next it streams tile
 * data or point-cloud data and sets cache expiry and statistics from the number of bytes written.
 * When debugging is enabled, a stopwatch stored in HttpContext.Items times each stage. Every
 * exception is rendered as a StreamerException body with a ten-second cache expiry.
 */
using Catalog.Model;
using Catalog.StatisticsAPI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using NHibernate.Util;
using LanriDor.Settings;
using LanriDor.Web.Internal.B3DMProvider;
using LanriDor.Web.Internal.SLMCProvider;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanriDor.Web.Controllers
{
	/// <summary>
	/// All three prefixes reach the same action, and the service is told apart later by the path
	/// segment.
	/// </summary>
	[Route("b3dm")]
	[Route("o3dml")]
	[Route("pnts")]
	[ApiController]
	public class B3DMController : ControllerBase
	{
        IConfiguration _appConfig;

        public B3DMController(IConfiguration configuration)
        {
            // The cast throws if the injected configuration is not a ConfigurationManager.
            _appConfig = (ConfigurationManager)configuration;
        }
        
        [HttpGet()]
        [Route("{*all}")]
        public async Task<IActionResult> Get()
		{
            HttpContext context = HttpContext;
            try
            {
                System.Diagnostics.Stopwatch sw = null;
                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    sw = new System.Diagnostics.Stopwatch();
                    // The stopwatch is stored in Items so later stages of the same request can
                    // read it back by key.
                    context.Items["DEBUG_3DML_REQUESTS"] = sw;
                    // This logs before Start, so the elapsed time shown is zero and marks the
                    // start.
                    LanriDor.Logger.Admin($"Debug B3DM request [B3DM.Start B3DM.ProcessRequest]: {sw.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                    sw.Start();
                }

                SGRequestHandler.CheckServerAllowed(context);
                Internal.StreamerProvider.Streamer.CheckServiceAllowed(context, "3D");

                TaskResponseDetails responseDetails = new TaskResponseDetails();

                string serviceName = null;
                string url = context.Request.Path.Value?.ToLower();
                // "/b3dm/" and "/o3dml/" both map to the "3D" service, and "/pnts/" maps to
                // "PointCloud". The service name keys the site-restriction and license tables
                // below.
                if (url.Contains("/b3dm/") || url.Contains("/o3dml/"))
                    serviceName = "3D";
                else if (url.Contains("/pnts/"))
                    serviceName = "PointCloud";

                if (serviceName == null)
					throw new Exception("Bad request, check URL");

                string siteName = Methods.GetSiteName(context);

                // The per-site restriction is checked before the license. Both failures raise
                // StreamerException with a localized message naming the service.
                if (!SFSSettings.Instance.SettingsBySites[siteName].ServicesRestriction[serviceName])
                    throw new LanriDor.Web.Internal.StreamerProvider.RequestProcessing.StreamerException(
                        string.Format(Localization.L._("ServiceNotAllowed"), serviceName));

                if (!SFSSettings.Instance.ServicesLicenseAllowed[serviceName].IsAvailable)
                    throw new LanriDor.Web.Internal.StreamerProvider.RequestProcessing.StreamerException(
                        string.Format(Localization.L._("ServiceNotAllowedByLicense"), serviceName));

                // Anonymous or unauthenticated requests look up the user under the empty name.
                string username = context.User != null && context.User.Identity != null && context.User.Identity.IsAuthenticated ? context.User.Identity.Name : "";
                LanriDor.Settings.User user = SFSSettings.Instance.Users[username];

                // GetLayer writes its own JSON error body when it fails. Returning Ok() then keeps
                // that body with a 200 status.
                var item = await GetLayer(context);
                if (item == null)
                {
                    return Ok();
                }

                ConcurrentUsersManager.SessionCheckin(context, item);

                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    sw = (System.Diagnostics.Stopwatch)context.Items["DEBUG_3DML_REQUESTS"];
                    LanriDor.Logger.Admin($"Debug B3DM request [B3DM.SGSInitDone B3DM.ProcessRequest]: {sw.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                }

                // To show notification popup to enable default auth (only once)
                if (item.PublishLevelRead.GetPublishLevelType() == PublishLevelType.All)
                {
                    // Headers.Add throws on a duplicate key, so the ContainsKey guard lets the
                    // marker be added only once.
                    if (!context.Response.Headers.ContainsKey("X-AnonymousLayer"))
                        context.Response.Headers.Add("X-AnonymousLayer", string.Empty);
                }

                if (serviceName == "3D")
                {
                    // IndexOf returns a position above 0 when ".json" appears anywhere after the
                    // start of the display URL, including the query. That selects the JSON tileset
                    // response over a tile.
                    bool json = context.Request.GetDisplayUrl().IndexOf(".json", 0, StringComparison.OrdinalIgnoreCase) > 0;
                    string path = "";

                    Match matchUrl = Regex.Match(context.Request.GetDisplayUrl() ?? "", "\\/(b3dm|o3dml)\\/[^\\/]+(\\/.+)$", RegexOptions.IgnoreCase);
                    if (matchUrl.Success)
                    {
                        path = matchUrl.Groups[2].Value;
                    }
                    else
                    {
                        throw new Exception(Localization.L._("B3DM_CannotParseB3DMPath"));
                    }

                    responseDetails = await SLMC.WriteData(context, json ? SLMCRequestType.Json : SLMCRequestType.Tile, item, path);
                }
                else if (serviceName == "PointCloud")
                {
                    // After either branch, an OutputSize above 1 sets a public expiry of 61320
                    // hours (about seven years), and above 0 records statistics. A one-byte
                    // response is therefore counted but not long-cached.
                    responseDetails.OutputSize = await B3DMWrapper.WritePNTSResponse(context, user, item);
                }

                // Setting public cache expiration
                if (responseDetails.OutputSize > 1)
                    Settings.SetCacheExpiration(context, DateTime.UtcNow.AddHours(61320));

                // Stat
                if (responseDetails.OutputSize > 0)
                    UpdateStatistics(context, serviceName, user, item, responseDetails.OutputSize);

                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    sw = (System.Diagnostics.Stopwatch)context.Items["DEBUG_3DML_REQUESTS"];
                    sw.Stop();
                    LanriDor.Logger.Admin($"Debug B3DM request [B3DM.End B3DM.ProcessRequest]: {sw.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                }

                return Ok();
            }
            catch (Exception ex)
            {
                // Setting cache expiration in case of exception - to reduce time of stalls
                Settings.SetCacheExpiration(context, DateTime.UtcNow.AddSeconds(10));

                // Any other exception is wrapped by its message, so the client always gets the
                // StreamerException rendering. The default Problem() result is then returned.
                if (ex is LanriDor.Web.Internal.StreamerProvider.RequestProcessing.StreamerException)
                    (ex as LanriDor.Web.Internal.StreamerProvider.RequestProcessing.StreamerException).RenderToHttpContext(context);
                else
                    new LanriDor.Web.Internal.StreamerProvider.RequestProcessing.StreamerException(ex.Message).RenderToHttpContext(context);
                return Problem();
            }
        }

        /// <summary>
        /// Returns the catalog item for the layer in the URL, or null after writing a JSON error
        /// body when the layer is missing or not readable by the current user.
        /// </summary>
        public async Task<SpatialItem> GetLayer(HttpContext context)
        {
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);

            string resourceName = GetResourceNameFromURL((string)context.Request.Path);

            // A layer configured on the current site takes priority. Otherwise the catalog is
            // searched under the site's catalog item.
            var layer = SFSSettings.Instance.GetLayer(site, resourceName);
            SpatialItem item = null;

            if (layer != null)
            {
                item = layer.CatalogItem;
            }
            else
            {
                item = CatalogAPI.Instance.GetLayer(site.CatalogItem, resourceName);
            }

            if (item == null)
            {
                await context.Response.WriteAsync(JObject.FromObject(
                    new
                    {
                        error = LayerErrorType.NotFound.ToString(),
                        reason = string.Format(Localization.L._("B3DM_LayerNotFound"), resourceName)
                    }).ToString());
                return null;
            }

            // Read access is checked only after the item exists, so an unknown name reports
            // NotFound rather than NotAuthorized.
            if (!SFSSettings.Instance.IsLayerAllowed(context, LayerAccessType.Read, item, true))
            {
                await context.Response.WriteAsync(JObject.FromObject(
                    new
                    {
                        error = LayerErrorType.NotAuthorized.ToString(),
                        reason = string.Format(Localization.L._("B3DM_LayerNotAuthorized"), resourceName)
                    }).ToString());
                return null;
            }

            return item;
        }

        /// <summary>
        /// Takes the path segment after the first matching prefix. The offsets 6 and 7 are the
        /// lengths of "/b3dm/", "/pnts/" and "/o3dml/". For "/b3dm/City/tiles/0.b3dm", the text
        /// after the prefix is "City/tiles/0.b3dm".
        /// </summary>
        private string GetResourceNameFromURL(string url)
        {
            string resource;

            int index = url.IndexOf("/b3dm/", 0, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                resource = url.Substring(index + 6);
            }
            else
            {
                index = url.IndexOf("/o3dml/", 0, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    resource = url.Substring(index + 7);
                }
                else
                {
                    resource = url.Substring(url.IndexOf("/pnts/", 0, StringComparison.OrdinalIgnoreCase) + 6);
                }
            }
            // Cutting at the first "/" leaves the layer name, "City" in the example. With no
            // further "/", the whole remainder is kept.
            index = resource.IndexOf("/", 0);
            if (index > 0)
                resource = resource.Substring(0, index);

            return resource;
        }

        /// <summary>
        /// Records one stream-data entry with the byte count, service type, user's catalog item,
        /// client IP, session and public project layer.
        /// </summary>
        private static void UpdateStatistics(HttpContext context, string serviceName, LanriDor.Settings.User user, SpatialItem item, long outputSize)
        {
            var principal = context.User;
            long timestamp = 0;
            SGServiceType serviceType = Catalog.StatisticsAPI.StatisticsAPI.ParseServiceType(serviceName);

            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(context);

            string sessionId = LanriDor.Web.SGCustomMiddlewares.SGSession.GetSession(context);
            // A session id the concurrent-user manager rejects is recorded as null instead.
            if (!ConcurrentUsersManager.IsSessionIdUsable(sessionId, context))
                sessionId = null;

            string ip = Methods.GetIPAddress(context, CatalogAPI.Instance.ServerHostIP);
            StatisticsAPI.Instance.AddStreamData(item, serviceType, user?.CatalogItem, ip, sessionId, SFSSettings.Instance.GetPublicProjectLayer(context), outputSize);
        }
    }
}

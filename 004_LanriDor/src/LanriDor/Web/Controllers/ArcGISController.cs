/*
 * Acts as a catch-all endpoint for ArcGIS-style portal, sharing, OAuth, map-service and
 * scene-service URLs and forwards each request to a matching ArcGIS handler. The lowercased full
 * request URL is tested against a fixed sequence of substring and regex checks, and the first
 * match picks the handler. The scene-server stream check runs afterwards on its own, outside that
 * sequence. The configuration, data protection provider and cookie options injected into the
 * constructor are passed through to the handlers that issue or check tokens.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using LanriDor.Settings;
using LanriDor.Web.Internal.ArcGISProvider;
using LanriDor.Web.SGCustomMiddlewares;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanriDor.Web.Controllers
{
	[Route("[controller]")]
	[ApiController]
	public class ArcGISController : ControllerBase
	{
		IConfiguration _appConfig;
		IDataProtectionProvider _dataProtectionProvider;
		IOptionsMonitor<CookieAuthenticationOptions> _optionsMonitor;

		public ArcGISController(IConfiguration configuration, IDataProtectionProvider dataProtectionProvider, IOptionsMonitor<CookieAuthenticationOptions> optionsMonitor)
		{
			// The cast requires the injected IConfiguration to be a ConfigurationManager; any
			// other implementation makes construction throw InvalidCastException.
			_appConfig = (ConfigurationManager)configuration;
			_dataProtectionProvider = dataProtectionProvider;
			_optionsMonitor = optionsMonitor;
		}

		/// <summary>
		/// Every HTTP method and sub-path under the controller route arrives here, because of the
		/// catch-all "{*all}" segment.
		/// </summary>
		[HttpHead, HttpGet, HttpPost]
		[Route("{*all}")]
		public async Task Get()
		{
			//To respond to the Cesium script which does a HEAD request for the token-shared resource
			if (HttpContext.Request.Method == "HEAD")
			{
				// HEAD returns at once with an empty response, before the server and service
				// checks, so those checks never reject a HEAD probe.
				await Task.CompletedTask;
				return;
			}

			// These checks run before any handler, so a disallowed server or 3D service stops the
			// request before routing.
			SGRequestHandler.CheckServerAllowed(HttpContext);
			Internal.StreamerProvider.Streamer.CheckServiceAllowed(HttpContext, "3D");

			//hardcoding it this way because it's not available anywhere yet at this point.
			string cookieAuthSchemeName = _optionsMonitor.Get("Cookies").Cookie.Name;

			var sgUser = SFSSettings.Instance.GetSGUser(HttpContext);
			// GetDisplayUrl includes scheme, host, path and query, so every test below is a
			// case-insensitive match that can also hit the query string.
			var rawUrl = HttpContext.Request.GetDisplayUrl().ToLower();


			// Order matters: the first matching branch wins, so the specific OAuth tests come
			// before the generic "/sharing/oauth2/" test.
			if (rawUrl.Contains("/wmsserver") || rawUrl.Contains("/mapserver"))
			{
				await ArcGIS.HandleRequest_WMSServer(HttpContext, _appConfig, _dataProtectionProvider, _optionsMonitor);
			}
			else if (rawUrl.Contains("/portals"))
			{
				await ArcGIS.HandleRequest_Portals(HttpContext, sgUser, rawUrl);
			}
			else if (rawUrl.EndsWith("/arcgisuris.xml"))
			{
				await ArcGIS.HandleRequest_Arcgisuris(HttpContext);
			}
			else if (rawUrl.Contains("auth2/authorize"))
			{
				// The substring "auth2/authorize" also matches "oauth2/authorize".
				await ArcGIS.HandleRequest_Authorize(HttpContext);
			}
			else if (rawUrl.Contains("/connectsg"))
			{
				await ArcGIS.HandleRequest_ConnectSG(HttpContext);
			}
            else if (rawUrl.Contains("oauth2/redirect"))
            {
                await ArcGIS.HandleRequest_OAuthRedirect(HttpContext);
            }
            else if (rawUrl.Contains("oauth2/approval"))
            {
                await ArcGIS.HandleRequest_OAuthApproval(HttpContext);
            }
            else if (rawUrl.Contains("oauth2/token"))
			{
				await ArcGIS.HandleRequest_OAuthToken(HttpContext, sgUser, cookieAuthSchemeName, _appConfig, _dataProtectionProvider, _optionsMonitor);
			}
			else if (rawUrl.Contains("/sharing/oauth2/"))
			{
				// This branch only sees OAuth URLs not claimed above. When the handler returns
				// true the method exits and skips the scene-server check below.
				var res = await ArcGIS.HandleRequest_CustomAuthPageRedirect(HttpContext);
				if (res) return;
			}
			else if (rawUrl.Contains("community/users"))
			{
				await ArcGIS.HandleRequest_CommunityUsers(HttpContext, sgUser);
			}
            else if (rawUrl.Contains("community/groups"))
            {
                await ArcGIS.HandleRequest_CommunityGroups(HttpContext);
            }
			else if (Regex.IsMatch(rawUrl, "\\/sharing\\/rest[\\/]?[?]"))
			{
				// This matches only the bare sharing root followed by a query, such as
				// "/sharing/rest?f=json" or "/sharing/rest/?f=json", and not deeper paths.
				await ArcGIS.HandleRequest_SharingRest(HttpContext);
			}
			else if (rawUrl.Contains("/rest/info?"))
			{
				await ArcGIS.HandleRequest_SharingRestInfo(HttpContext, cookieAuthSchemeName);
			}
			else if (rawUrl.Contains("/sharing/rest/search?"))
			{
				var metadata = Internal.GraphQLProvider.Schema.Queries.QueryLayer.GetMetaData();
				// Search and user-content requests share one handler and differ only in the JSON
				// template. Both fetch layer metadata fresh on each request.
				await ArcGIS.HandleRequest_SharingRestSearch(HttpContext, sgUser, ArcGIS.DATA_sharing_rest_search_json, cookieAuthSchemeName, metadata);
			}
			else if (rawUrl.Contains("/sharing/rest/content/users/"))
			{
				var metadata = Internal.GraphQLProvider.Schema.Queries.QueryLayer.GetMetaData();
				await ArcGIS.HandleRequest_SharingRestSearch(HttpContext, sgUser, ArcGIS.DATA_sharing_rest_content_users_json, cookieAuthSchemeName, metadata);
			}
			else if (rawUrl.Contains("/thumbnail/"))
			{
				await ArcGIS.HandleRequest_Thumbnail(HttpContext);
			}
			else if (rawUrl.Contains("sharing/generatetoken") || rawUrl.Contains("sharing/rest/generatetoken"))
			{
				await ArcGIS.HandleRequest_SharingGenerateToken(HttpContext, cookieAuthSchemeName, _appConfig, _dataProtectionProvider, _optionsMonitor);
			}
			else
			{
				// For ".../sharing/rest/content/items/abc123?f=json", group 1 is "abc123". A
				// "/data" suffix fails here because the item id cannot contain "/", and is caught
				// by the next test.
				var mSRC = Regex.Match(rawUrl, "\\/sharing\\/rest\\/content\\/items\\/([^\\/?]+)[?]", RegexOptions.IgnoreCase);
				if (mSRC != null && mSRC.Success)
				{
					await ArcGIS.HandleRequest_ContentItems(HttpContext, mSRC.Groups[1].Value);
				}
				else if (Regex.IsMatch(rawUrl, "\\/sharing\\/rest\\/content\\/items\\/([^\\/]+)\\/data[?]", RegexOptions.IgnoreCase))
				{
					await ArcGIS.HandleRequest_ContentItemsData(HttpContext);
				}
			}

			// This runs after the branch chain whatever it matched. For
			// ".../rest/services/city/sceneserver/layers/0/nodes/12/geometries/0", group 1 is
			// "city", group 4 is "layers/0" and group 5 is "12/geometries/0". Without "/nodes/",
			// group 6 holds the rest of the path.
			var matchScene = Regex.Match(rawUrl, "\\/rest\\/services\\/([^\\/]+)\\/sceneserver\\/?(((.+)\\/nodes\\/([^?]+))|([^?]*))", RegexOptions.IgnoreCase);
			if (matchScene != null && matchScene.Success)
			{
				// The stopwatch is always created and passed on, but it only runs when 3D request
				// debugging is on.
				Stopwatch sw = new Stopwatch();
				if (SGServerInit.DEBUG_3DML_REQUESTS)
				{
					sw.Start();
				}

				await ArcGIS.HandleRequest_StreamData(HttpContext, sgUser, sw, matchScene);
			}
        }
	}
}

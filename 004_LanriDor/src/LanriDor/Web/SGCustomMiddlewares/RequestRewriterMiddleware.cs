/*
 * Turns ArcGIS-style tile requests from a map viewer into WMTS GetTile requests on "/streamer" by
 * rewriting the request path and query string in place. It then hands the request to the next
 * middleware. Requests that lack either "/arcgis" or "/TileMatrixSet", or that don't match the
 * tile pattern, pass through unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LanriDor.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.DataProtection;

using LanriDor.Web.Internal;
using IxvaTo.Common;
using System.Linq;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Options;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public static class RequestRewriterMiddlewareExtensions
    {
        public static IApplicationBuilder UseRequestRewriterMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<RequestRewriterMiddleware>();
        }
    }

    public class RequestRewriterMiddleware
    {
        private readonly RequestDelegate _next;
        private IOptionsMonitor<CookieAuthenticationOptions> _optionsMonitor;
        public RequestRewriterMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// The rewrite runs synchronously before the next middleware, so everything later in the
        /// pipeline sees only the rewritten path and query.
        /// </summary>
        public Task Invoke(HttpContext httpContext)
        {
            ESRIMapViewerWMTSRewrite(httpContext);
            return _next(httpContext);
        }

        private void ESRIMapViewerWMTSRewrite(HttpContext httpContext)
        {
            if(httpContext == null || string.IsNullOrEmpty(httpContext.Request.Path.Value))
            {
                return;
            }
            string urlPath = httpContext.Request.Path.Value;
            // Both cheap substring checks must pass before the regex is tried.
            bool matchArcGIS = urlPath.Contains("/arcgis", StringComparison.OrdinalIgnoreCase);
            bool matchTileMatrixSet = urlPath.Contains("/TileMatrixSet", StringComparison.OrdinalIgnoreCase);
            if(!matchArcGIS || !matchTileMatrixSet)
            {
                return;
            }
            //Example of request URL format coming from ESRIMapViewer:
            // /arcgis/rest/services/Hosted/NEW_SENTINEL2_NO_CLOUD_MOSAIC/MapServer/tile/12666/TileMatrixSet13/2739/6034.jpeg            
            Match match = Regex.Match(urlPath, @"\/TileMatrixSet\:([^:]+)\:(\d+)\/(\d+)\/(\d+)(\.jpeg|\.png)", RegexOptions.IgnoreCase);
            // Regex groups, matched case-insensitively: 1 is the layer name (no colons), 2 the
            // tile matrix level, 3 the row, 4 the column and 5 the .jpeg or .png extension.
            if(!match.Success)
            {
                return;
            }         
            //Rewrite the path to /streamer, to be formatted into WMTS int WMTSRequestHandler.cs
            httpContext.Request.Path = (PathString)"/streamer";
            //Build new query part
            string queryTxt = "?SERVICE=WMTS";
            queryTxt += "&VERSION=1.0.0";
            queryTxt += "&REQUEST=GetTile";
            // For example, "/TileMatrixSet:Roads:12/2739/6034.png" gives LAYER=Roads.I.mpt,
            // FORMAT=image/png, TILEMATRIXSET=TileMatrixSet:Roads,
            // TILEMATRIX=TileMatrixSet:Roads:12, TILEROW=2739 and TILECOL=6034.
            queryTxt += $"&LAYER={match.Groups[1].Value}.I.mpt";//"NEW_SENTINEL2_NO_CLOUD_MOSAIC.I.mpt"
            queryTxt += "&STYLE=default";
            string queryFormat =  match.Groups[5].Value.Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
            queryTxt += $"&FORMAT={queryFormat}";
            queryTxt += $"&TILEMATRIXSET={"TileMatrixSet:" + match.Groups[1].Value}";
            queryTxt += $"&TILEMATRIX={"TileMatrixSet:" + match.Groups[1].Value + ":" + match.Groups[2].Value}";
            queryTxt += $"&TILEROW={match.Groups[3].Value}";
            queryTxt += $"&TILECOL={match.Groups[4].Value}";
            // Any query string the original request carried is replaced entirely, not merged.
            httpContext.Request.QueryString = new QueryString(queryTxt);              
        }
    }
}

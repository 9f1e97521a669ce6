/*
 * Adds CORS response headers chosen per request when CORSEnabled is set in SFSSettings, then
 * passes the request on. The allowed origin comes from the Origin header, or else from the
 * Referer's scheme and authority, or else is the literal "null" for TerraExplorer user agents.
 * Requests with none of these get no CORS headers, and an explicit "Origin: null" is answered with
 * 403 without reaching later middleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using LanriDor.Settings;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public static class DynamicCorsMiddlewareExtensions
    {
        public static IApplicationBuilder UseDynamicCorsMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<DynamicCorsMiddleware>();
        }
    }

    public class DynamicCorsMiddleware
    {
        private readonly RequestDelegate _next;
        public DynamicCorsMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // When CORS is switched off, the request passes through with no headers added.
            if (SFSSettings.Instance.CORSEnabled == false)
            {
                await _next(context);
                return;
            }

            string originHeader = context.Request.Headers["Origin"].FirstOrDefault();
            Microsoft.AspNetCore.Http.Headers.RequestHeaders typedHeaders = context.Request.GetTypedHeaders();
            Uri refererHeader = typedHeaders.Referer;
            string userAgentHeader = context.Request.Headers["User-Agent"].FirstOrDefault() ?? "";

            string allowedOrigin = null;

            if (!string.IsNullOrEmpty(originHeader))
            {
                if (string.Equals(originHeader, "null", StringComparison.OrdinalIgnoreCase))
                {
                    // Reject requests that carry "Origin: null"
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsync("Blocked null origin");
                    return;
                }

                allowedOrigin = originHeader; // Normal explicit Origin
            }
            else if (refererHeader != null && refererHeader.IsAbsoluteUri)
            {
                allowedOrigin = refererHeader.Scheme + "://" + refererHeader.Authority; // Fallback to Referer
            }
            else if (userAgentHeader.Contains("TerraExplorer", StringComparison.OrdinalIgnoreCase))
            {
                allowedOrigin = "null"; // TE fat-client fix - no Origin, Referer, but UA is TerraExplorer
            }
            else
            {
                await _next(context);
                return;  // Non-browser (fat-client or tool): skip CORS, avoid server protection errors
            }

            // These headers are added before the next middleware runs, because headers can't be
            // changed once downstream code starts the response. The allowed origin echoes whatever
            // the caller sent rather than checking a fixed list, and credentials are permitted
            // alongside it.
            context.Response.Headers.Add("Access-Control-Allow-Origin", allowedOrigin);
            context.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
            context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type,sgsinfo");
            // Browsers may cache the preflight result for 86400 seconds, which is one day.
            context.Response.Headers.Add("Access-Control-Max-Age", "86400");
            context.Response.Headers.Add("Vary", "Origin");  // For any proxies

            await _next(context);
        }
    }
}

/*
 * Runs after the rest of the pipeline and acts as a fallback page server. When no endpoint matched
 * and the result is a 404 for a path without a file extension, it answers the request instead of
 * leaving the 404. It honours the "unknownSiteName" and "urlWithoutVirtualPath" items that
 * SGRequestHandler puts in HttpContext.Items, and otherwise sends an HTML page from the UI base
 * folder.
 */
using Microsoft.AspNetCore.Http;
using IxvaTo.Common;
using System;
using System.IO;
using System.Threading.Tasks;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public class DefaultRouteMiddleware
    {
        private readonly RequestDelegate _next;
        public DefaultRouteMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // The next middleware is called first, so every check below judges the finished
            // response rather than the incoming request.
            await _next(context);

            var endpoint = context.GetEndpoint();
            if (endpoint != null)
            {
                return;
            }

            // Only extensionless 404s fall through: "/maps/view" gets index.html, while a missing
            // "/app.js" stays a 404.
            if (context.Response.StatusCode != StatusCodes.Status404NotFound || Path.HasExtension(context.Request.Path.Value))
            {
                return;
            }

            string uiBaseFolder = Web.Internal.StaticFilesInitializer.GetUIBaseFolder();
            string userAgentName = context.Request.Headers.UserAgent.ToString();

            // The path is lower-cased, so the "telayers" and "/account" checks below match any
            // casing.
            var reqestPath = context.Request.Path.Value?.ToLower() ?? string.Empty;
            if (reqestPath.EndsWith("/iscustomauth", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = StatusCodes.Status200OK;
                await context.Response.WriteAsJsonAsync(new { custom = SGServerInit.USE_CUSTOM_AUTH.ToString().ToLower(), customLogin = "" });
                return;
            }

            // An unknown site name leaves the 404 in place unless the lower-cased path is in the
            // allowed list.
            if (context.Items.ContainsKey("unknownSiteName") && !Lists.AllowedPaths.Contains(reqestPath))
            {
                return;
            }

            else if (context.Items.TryGetValue("urlWithoutVirtualPath", out var urlWithoutVirtualPathItem))
            {
                if (!string.IsNullOrEmpty(urlWithoutVirtualPathItem?.ToString()))
                {
                    // A request that arrived under the old virtual path is sent to the same URL
                    // without that prefix.
                    context.Response.StatusCode = StatusCodes.Status302Found;
                    context.Response.Headers.Location = urlWithoutVirtualPathItem.ToString();
                    return;
                }
            }

            // Internet Explorer user agents get dedicated pages for TE layer and account paths.
            // Every other request, including other IE paths, gets index.html.
            if (userAgentName.Contains("rv:11.0", StringComparison.OrdinalIgnoreCase) || userAgentName.Contains("Trident/", StringComparison.OrdinalIgnoreCase))
            {
                if (reqestPath.Contains("telayers"))
                {
                    await SendHtmlAsync(context, Path.Combine(uiBaseFolder, "utils", "telayers.html"));
                    return;
                }
                else if (reqestPath.EndsWith("/account"))
                {
                    await SendHtmlAsync(context, Path.Combine(uiBaseFolder, "utils", "account.html"));
                    return;
                }
            }
            await SendHtmlAsync(context, Path.Combine(uiBaseFolder, "index.html"));
            return;
        }

        static async Task SendHtmlAsync(HttpContext context, string filePath)
        {
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "text/html";
            await context.Response.SendFileAsync(filePath);
        }
    }
}

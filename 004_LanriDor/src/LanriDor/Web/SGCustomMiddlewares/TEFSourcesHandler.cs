/*
 * Middleware for the TEF folder that runs ahead of the static file middleware. A te.html request
 * that arrived under a site prefix is redirected to the current path. For the two listed
 * Emscripten sources, the path is rewritten to a precompressed .gz sibling when one exists and the
 * response is marked gzip-encoded. After the rest of the pipeline runs, the content type is set
 * from the original name. Other requests pass straight through.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Text.RegularExpressions;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public static class TEFSourcesHandlerExtensions
    {
        public static IApplicationBuilder UseTEFSourcesHandler(this IApplicationBuilder builder, string tefBasePath)
        {
            // tefBasePath is handed to the constructor after the RequestDelegate.
            return builder.UseMiddleware<TEFSourcesHandler>(tefBasePath);
        }
    }

    /// <summary>
    /// An ASP.NET Core middleware for handling TEF sources (like wasm).
    /// Sets necessary response headers.
    /// </summary>
    public class TEFSourcesHandler
    {
        private readonly RequestDelegate _next;
        private readonly string _tefBasePath;
        private List<string> _sourcesToGzip = [
            "TerraExplorerApp.Emscripten.wasm",
            "TerraExplorerApp.Emscripten.data" ];

        public TEFSourcesHandler(RequestDelegate next, string tefBasePath)
        {
            _next = next;
            _tefBasePath = tefBasePath;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            string relativeUrl = httpContext.Request.Path.Value;

            // Captures the last path segment: "/tef/a/TE.html" gives "TE.html", and a path ending
            // in a slash does not match.
            var match = Regex.Match(relativeUrl, @"[\/\\]([^\/\\]+)$");
            if(!match.Success)
            {
                // not a file request, skip middleware
                await _next(httpContext);
                return;
            }

            if(relativeUrl.EndsWith("/te.html", StringComparison.OrdinalIgnoreCase))
            {
                var site = httpContext.Items["site"]?.ToString();
                // if it's URL with site
                if(!string.IsNullOrEmpty(site))
                {
                    var originalUrl = httpContext.Items["originalUrlPath"]?.ToString() ?? "";
                    // The path comes from Items["originalUrlPath"]; a missing entry counts as
                    // empty and never matches.
                    if(originalUrl.StartsWith($"/{site}", StringComparison.OrdinalIgnoreCase))
                    {
                        // if the initially requested url was with site, 
                        // then redirect to the site absolute url
                        httpContext.Response.Redirect(relativeUrl + httpContext.Request.QueryString.ToString());
                        await httpContext.Response.CompleteAsync();
                        return;
                    }
                }
            }

            // check each of the sources to gzip
            string sourceName = match.Groups[1].Value;
            // The comparison ignores case, so "terraexplorerapp.emscripten.WASM" also qualifies.
            bool isSourceToGzip = _sourcesToGzip.Any(s => s.Equals(sourceName, StringComparison.OrdinalIgnoreCase));
            if(!isSourceToGzip)
            {
                await _next(httpContext);
                return;
            }


            var sourceFileFullPath = Path.Combine(_tefBasePath, sourceName);
            if (sourceName.Equals("TerraExplorerApp.Emscripten.wasm", StringComparison.OrdinalIgnoreCase))
            {
                // Without a .gz sibling, the uncompressed file is served unchanged.
                if (File.Exists(sourceFileFullPath + ".gz"))
                {
                    SetGZipSource(httpContext);
                }
            }
            else if (sourceName.Equals("TerraExplorerApp.Emscripten.data", StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(sourceFileFullPath + ".gz"))
                {
                    SetGZipSource(httpContext);
                }

            }
            else
            {
                // that should never happen, but...
                throw new FileNotFoundException("", sourceName);
            }

            // The content type is set after the downstream call, since the static file middleware
            // would otherwise pick it from the .gz extension.
            await _next(httpContext);

            // set correct content-type
            if (sourceName.Equals("TerraExplorerApp.Emscripten.wasm", StringComparison.OrdinalIgnoreCase))
            {
                httpContext.Response.ContentType = "application/wasm";
            }
            else if (sourceName.Equals("TerraExplorerApp.Emscripten.data", StringComparison.OrdinalIgnoreCase))
            {
                httpContext.Response.ContentType = "application/octet-stream";
            }
        }

        private void SetGZipSource(HttpContext httpContext)
        {
            httpContext.Response.Headers.Append("Content-Encoding", "gzip");
            // Rewriting Request.Path makes the downstream static file middleware read the .gz file
            // while the client keeps the original URL.
            httpContext.Request.Path = httpContext.Request.Path + ".gz";
        }
    }
}

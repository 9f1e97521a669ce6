/*
 * Maps folders under the application base directory to URL prefixes: the admin UI at /admin,
 * Swagger UI and web help under /Admin, the TEF client at /tef and public resources at /public.
 * Most folders are created if missing so the file providers have a directory to read. Where
 * UseDefaultFiles is used, it is registered before UseStaticFiles on the same folder. It only
 * rewrites a directory request to the default file name and relies on the static file middleware
 * that follows to serve it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common;

namespace LanriDor.Web.Internal
{
    public static class StaticFilesInitializer
    {
        public static void ConfigureAdminUI(WebApplication app)
        {
            var defaultFile = "index.html";
            var uiBaseFolder = GetUIBaseFolder();
            _ = Directory.CreateDirectory(uiBaseFolder);
            app.UseDefaultFiles(new DefaultFilesOptions
            {
                FileProvider = new ExtendedPhysicalFileProvider(uiBaseFolder),
                RequestPath = "/admin",
                DefaultFileNames = [defaultFile]
            });

            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new ExtendedPhysicalFileProvider(uiBaseFolder),
                RequestPath = "/admin",
                OnPrepareResponse = ctx =>
                {
                    // The section is read on each response, so headers follow the current
                    // configuration. Each child key is a header name: for example,
                    // CustomResponseHeaders:X-Frame-Options = DENY sends X-Frame-Options: DENY.
                    var customHeaders = app.Configuration.GetSection("CustomResponseHeaders")
                                                   .GetChildren();
                    foreach (var header in customHeaders)
                    {
                        ctx.Context.Response.Headers[header.Key] = header.Value;
                    }
                },
            });

            // create default page if the directory is empty
            var htmlPath = Path.Combine(uiBaseFolder, defaultFile);
            // This runs after registration, which works because the provider looks files up at
            // request time. An existing index.html is never overwritten.
            if (!File.Exists(htmlPath))
            {
                File.WriteAllText(htmlPath, "<html><head></head><body></body></html>");
            }
        }

        public static void ConfigureSwaggerAndHelp(WebApplication app)
        {
            var swaggerUIBasePath = GetSwaggerUIBaseFolder();
            _ = Directory.CreateDirectory(swaggerUIBasePath);
            // Serves files only, with no default document, so a bare /Admin/SwaggerUI path is not
            // mapped to a page here.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new ExtendedPhysicalFileProvider(swaggerUIBasePath),
                RequestPath = "/Admin/SwaggerUI"
            });

            // GetWebHelpBaseFolder creates this folder itself.
            var webHelpBaseFolder = GetWebHelpBaseFolder();
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new ExtendedPhysicalFileProvider(webHelpBaseFolder),              
                RequestPath = "/Admin/WebHelp"
            });
        }

        public static void ConfigureTEF(WebApplication app)
        {
            var defaultFile = "TE.html";
            var tefBasePath = GetTEFBaseFolder();
            _ = Directory.CreateDirectory(tefBasePath);
            // special handling for sources, per requirements
            app.UseTEFSourcesHandler(tefBasePath);

            // Extensions this provider does not know are not served by the static file middleware,
            // so .data and .xpl2 are added by hand.
            FileExtensionContentTypeProvider provider = new FileExtensionContentTypeProvider();

            // map the extension to the MIME type
            provider.Mappings[".data"] = "application/octet-stream";
            provider.Mappings[".xpl2"] = "application/octet-stream";

            // These are registered after the sources handler, so a path it rewrites to a .gz file
            // is the one these middlewares see.
            app.UseDefaultFiles(new DefaultFilesOptions
            {
                FileProvider = new ExtendedPhysicalFileProvider(tefBasePath),
                RequestPath = "/tef",
                DefaultFileNames = [defaultFile]
            });

            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new ExtendedPhysicalFileProvider(tefBasePath),
                RequestPath = "/tef",
                ContentTypeProvider = provider
            });
        }

        public static void ConfigurePublicResources(WebApplication app, IConfiguration configuration)
        {
            // The settings are bound once at startup, so later configuration changes do not update
            // the allowed list.
            var staticFilesSettings = new StaticFilesOptions();
            configuration.GetSection("StaticFiles").Bind(staticFilesSettings);
            string basePath = GetPublicBaseFolder();
            _ = Directory.CreateDirectory(basePath);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new ExtendedPhysicalFileProvider(basePath),
                RequestPath = "/public",
                OnPrepareResponse = ctx =>
                {
                    // The extension includes the dot. For example, "photo.PNG" yields ".PNG",
                    // which matches a ".png" list entry. A file with no extension gives an empty
                    // string.
                    string ext = Path.GetExtension(ctx.File.Name);
                    bool extension_allowed = staticFilesSettings.AllowedExtensionsList.Contains(ext, StringComparer.OrdinalIgnoreCase);

                    if (!extension_allowed)
                    {
                        // Headers are not yet sent at this point, so the status becomes 403. The
                        // body stream is swapped for Stream.Null, which discards the file bytes
                        // the middleware then writes.
                        ctx.Context.Response.StatusCode = 403;
                        ctx.Context.Response.ContentLength = 0;
                        ctx.Context.Response.Body = Stream.Null;
                    }
                },
            });
        }

        /// <summary>
        /// This helper is public, unlike the others. All of them resolve against
        /// AppContext.BaseDirectory rather than the working directory.
        /// </summary>
        public static string GetUIBaseFolder()
        {
            var path = "ui";
            string basePath = Path.Combine(AppContext.BaseDirectory, path);
            return basePath;
        }

        private static string GetSwaggerUIBaseFolder()
        {
            var path = "SwaggerUI";
            string basePath = Path.Combine(AppContext.BaseDirectory, path);
            return basePath;
        }

        private static string GetWebHelpBaseFolder()
        {
            var path = "WebHelp";
            string basePath = Path.Combine(AppContext.BaseDirectory, path);
            Directory.CreateDirectory(basePath);
            return basePath;
        }

        private static string GetTEFBaseFolder()
        {
            var path = "tef";
            string basePath = Path.Combine(AppContext.BaseDirectory, path);
            return basePath;
        }

        private static string GetPublicBaseFolder()
        {
            var path = "public";
            string basePath = Path.Combine(AppContext.BaseDirectory, path);
            return basePath;
        }
    }
}

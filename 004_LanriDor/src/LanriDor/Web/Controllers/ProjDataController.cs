/*
 * Serves files requested under the projdata route. Only the last path segment is used as the file
 * name, and its extension sets the content type. The file is streamed with support for a single
 * byte range. It is looked up first in a proj folder under the process's current directory, then
 * in a shared folder obtained from the catalog. A file found in the shared folder is also copied
 * into the local folder in the background. Any failure becomes a 404 with a short text body.
 */
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using LanriDor.Security;
using Catalog.Tools;
using System.Text.RegularExpressions;
using IxvaTo.Common.Localization;
using LanriDor.Web.Internal;
using Microsoft.Extensions.Primitives;
using LanriDor.ObjectsManager;
using System.Linq.Expressions;
using System.Resources;

using ProjMd = Catalog.Model.SpatialItem;
using CryptID = System.String;
using NameSpace = System.String; // GUID
using PubID = System.UInt64;
using UserGroupID = System.UInt64;
using UserID = System.UInt64;
namespace LanriDor.Web.Controllers
{
    [ApiController]
    [Route("projdata")]
    public class ProjDataController : ControllerBase
    {
        IConfiguration _appConfig;
        public ProjDataController(IConfiguration configuration)
        {
            // The cast throws if the injected configuration is not a ConfigurationManager, so the
            // controller cannot be constructed in that case.
            _appConfig = (ConfigurationManager)configuration;
        }


        [HttpGet]
        [Route("{*all}")]
        public async Task Get()
        {
            try
            {
                // Only the text after the final slash is kept, so /projdata/a/b/grid.tif resolves
                // to grid.tif. A null path gives an empty name, which lists no file in either
                // folder and ends in 404.
                string requestedFile = this.HttpContext.Request.Path.Value?.Split('/')?.Last() ?? "";
                if (requestedFile.ToLower().EndsWith(".tif") || requestedFile.ToLower().EndsWith(".tiff"))
                {
                    HttpContext.Response.ContentType = "image/tiff";
                }
                else if (requestedFile.ToLower().EndsWith(".gtx"))
                {
                    HttpContext.Response.ContentType = "image/gtx";
                }
                else if (requestedFile.ToLower().EndsWith(".gsb"))
                {
                    HttpContext.Response.ContentType = "application/x-ogc-gsbg";
                }
                var baseProjPath = System.IO.Path.Combine(Environment.CurrentDirectory, "proj");

                // The check succeeds only when the combined path is an existing file somewhere
                // below the folder, so a missing local copy falls through to the shared folder.
                if (ResourcesController.IsSubPathOfBasePath(baseProjPath, System.IO.Path.Combine(baseProjPath, requestedFile)))
                {
                    await ResponseFileContent(System.IO.Path.Combine(baseProjPath, requestedFile), HttpContext);
                }
                else 
                {
                    // If this returns an empty value or a folder that does not exist, the check
                    // below fails and the request ends in 404.
                    var sharedProjDataFolder = Catalog.Model.CatalogAPI.GetUNCBaseFolder(null, "SharedProjData");

                    if (ResourcesController.IsSubPathOfBasePath(sharedProjDataFolder, System.IO.Path.Combine(sharedProjDataFolder, requestedFile)))
                    {
                        await ResponseFileContent(System.IO.Path.Combine(sharedProjDataFolder, requestedFile), HttpContext);
                        // The copy starts after the response is written and is not awaited, so
                        // later requests for the same name can be served from the local folder.
                        // Its outcome is not seen by this request.
                        _ = Task.Run(() =>
                        {
                            System.IO.File.Copy(System.IO.Path.Combine(sharedProjDataFolder, requestedFile), System.IO.Path.Combine(baseProjPath, requestedFile));
                        });
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure lands here and is answered with 404 and the same body. This
                // includes a range number too large for long.Parse.
                HttpContext.Response.ContentType = "plain/text";
                HttpContext.Response.StatusCode = 404;
                await HttpContext.Response.WriteAsync("Item not found");
            }


        }
        /// <summary>
        /// With no Range header the whole file is sent. A range outside the bytes=N-M form, or one
        /// starting past the end, gets 416 with the total length. Example: for a 1000-byte file,
        /// bytes=100-5000 clamps the end to 999, then sends 900 bytes with 206 and Content-Range
        /// bytes 100-999/1000.
        /// </summary>
        public async Task ResponseFileContent(string fullPath, HttpContext context)
        {
            string range = context.Request.Headers["range"].ToString();

            if (range == "")
            {
                await context.Response.SendFileAsync(fullPath);
                return;
            }

            FileInfo file = new FileInfo(fullPath);

            // Open-ended or multi-part forms such as bytes=100- or bytes=0-1,5-9 do not match and
            // get 416.
            Match match = Regex.Match(range.ToLower(),
                @"^bytes=(\d+)\-(\d+)$", RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                context.Response.StatusCode = 416;
                context.Response.Headers.Append("Content-Range", $"bytes */{file.Length}");
                return;
            }

            long from = long.Parse(match.Groups[1].Value);

            long to = Math.Min(long.Parse(match.Groups[2].Value), file.Length - 1);

            if (from > to || from > file.Length - 1)
            {
                context.Response.StatusCode = 416;
                context.Response.Headers.Append("Content-Range", $"bytes */{file.Length}");
                return;
            }

            string etag = GetETag(file);
            string lastModified = file.LastWriteTimeUtc.ToString("R");

            context.Response.Headers.Append("ETag", etag);
            context.Response.Headers.Append("Last-Modified", lastModified);

            // If-Range is compared as plain text with the unquoted ETag built below. Any other
            // value, such as an HTTP date, makes the full file go out with 200.
            if (HttpContext.Request.Headers.ContainsKey("If-Range"))
            {
                string ifRange = context.Request.Headers["If-Range"].ToString();
                if (etag != ifRange)
                {
                    context.Response.StatusCode = 200;
                    await context.Response.SendFileAsync(fullPath);
                    return;
                }
            }

            context.Response.Headers.Append("Content-Range", $"bytes {from}-{to}/{file.Length}");
            context.Response.StatusCode = 206;
            await context.Response.SendFileAsync(fullPath, from, Math.Min(to - from + 1, file.Length));
        }

        /// <summary>
        /// Joins the last write time in ticks and the length with a dash, so the tag changes when
        /// either one changes.
        /// </summary>
        private string GetETag(FileInfo file)
        {
            return String.Format("{0}-{1}", file.LastWriteTimeUtc.Ticks, file.Length);
        }
    }
}

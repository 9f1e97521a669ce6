/*
 * Answers GET requests under the resources and projects prefixes, plus a third prefix that returns
 * a static viewer HTML page. A catalog item is resolved from a numeric id, a display name ending
 * in digits, or a site alias. Read permission is then checked, and the item's own file or a file
 * beneath its folder is streamed. The route and item type decide the file and its bounding folder.
 * The extension picks the content type, the download disposition and, for .fly, an encoded header.
 * Failures go out as JSON with a localized message.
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
using Newtonsoft.Json;
using System.Net;
using System.Collections.Generic;
using LanriDor.Security;

using ProjMd = Catalog.Model.SpatialItem;

using LanriDor.Web.Internal;
using System.Reflection;
using Catalog.Tools;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using IxvaTo.Common.Localization;
using static IxvaTo.Common.Localization.Localization;

namespace LanriDor.Web.Controllers
{
    /// <summary>
    /// Serves project and resource files of catalog items.
    /// </summary>
    /// 
    [Route("resources")]
    [Route("projects")]
    [ApiController]
    public class ResourcesController : ControllerBase
    {
        /// <summary>
        /// Appended to the refid to form the XOR key in GetTefHeaderValue, so anything reading that
        /// header must use the same value.
        /// </summary>
        private const string TEF_KEY_SECRET = "YOUR_TEF_KEY_SECRET";

        IConfiguration _appConfig;
        public ResourcesController(IConfiguration configuration)
        {
            _appConfig = (ConfigurationManager)configuration;
        }

        [HttpGet]
        [Route("{*all}")]
        public async Task Get()
        {
            var httpContext = base.HttpContext;
            try
            {
                // Runs before any path parsing; an exception raised here is caught below and
                // answered with 500.
                SGRequestHandler.CheckServerAllowed(httpContext);

                // The prefix tests run in sequence and a later match overwrites an earlier one.
                // The three prefixes are distinct, so at most one matches, and a path with none of
                // them gets 400.
                string requestPath = "";
                if (HttpContext.Request.Path.Value?.ToLower().StartsWith("/terraexplorerweb") ?? false)
                {
                    requestPath = "terraexplorerweb";
                }
                if (HttpContext.Request.Path.Value?.ToLower().StartsWith("/resources") ?? false)
                {
                    requestPath = "resources";
                }
                if (HttpContext.Request.Path.Value?.ToLower().StartsWith("/projects") ?? false)
                {
                    requestPath = "projects";
                }

                if (requestPath == "")
                {
                    await WriteErrorResult(httpContext, ResourceFailReason.UnknownRequestType, HttpStatusCode.BadRequest);
                    return;
                }

                if (requestPath == "terraexplorerweb")
                {
                    httpContext.Response.ContentType = "text/html";
                    // The page is looked for beside the executing assembly, then in a folder one
                    // level up, then as a bare file beside the assembly. The last is sent without
                    // an existence check, so a miss there ends in the general-error branch.
                    var htmlFilePath0 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", @"TerraExplorerWeb\TerraExplorer.html");
                    if (System.IO.File.Exists(htmlFilePath0))
                    {
                        await httpContext.Response.SendFileAsync(htmlFilePath0);
                        return;
                    }
                    else
                    {
                        try
                        {
                            var filePathtt = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", @"..\TerraExplorerWeb\TerraExplorer.html");
                            if (System.IO.File.Exists(filePathtt))
                            {
                                await httpContext.Response.SendFileAsync(filePathtt);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        var htmlFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", @"TerraExplorer.html");
                        await httpContext.Response.SendFileAsync(htmlFilePath);
                        return;
                    }

                }

                string? projectId = null;

                SpatialItem spatialItem = null;
                // The id and relpath query values take precedence. Only when id is absent is the
                // path parsed as /prefix/{id}/{sub/path}. Example: /projects/42/textures/a.png
                // gives id 42 and subPath textures and a.png joined with the platform separator.
                projectId = httpContext.Request.Query["id"];
                string subPath = httpContext.Request.Query["relpath"];
                if (projectId == null)
                {
                    string reqPath = HttpContext.Request.Path.Value?.ToString() ?? "";
                    string subPathx = "";
                    if (reqPath.Length > ("/" + requestPath).Length)
                    {
                        subPathx = reqPath.Substring(("/" + requestPath).Length);
                    }
                    string[] parmts = subPathx.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Where(x => x.Trim() != "").ToArray();
                    if(parmts.Length > 0)
                    {
                        projectId = parmts[0];
                    }
                    if(parmts.Length > 1)
                    {
                        subPath = string.Join(Path.DirectorySeparatorChar, parmts.Skip(1));
                    }
                }

                if (string.IsNullOrEmpty(projectId))
                {
                    await WriteErrorResult(httpContext, ResourceFailReason.QueryMissingKey, HttpStatusCode.BadRequest);
                    return;
                }

                long keyId = 0;
                // A non-numeric id may end with the special display character followed by digits,
                // optionally with trailing spaces, and those digits become keyId. Otherwise keyId
                // stays 0 and the raw id is tried as an alias below.
                if (!string.IsNullOrEmpty(projectId) && !long.TryParse(projectId, out keyId))
                {
                    var match = Regex.Match(projectId, $@".*[{SpatialItem.SpecialDisplayChar}]([0-9]+)\s*$");
                    if (match.Success)
                    {
                        keyId = long.Parse(match.Groups[1].Value);
                    }
                }


                // Zero or negative values skip the catalog lookup.
                if (keyId > 0)
                {
                    spatialItem = CatalogAPI.Instance.GetLayer(keyId);
                }

              
                if(spatialItem == null)
                {
                    // When the alias lookup succeeds, keyId is reset to the found item's id.
                    var _session = SFSSettings.Instance.GetCurrentServerSite(httpContext);
                    // search only inside the current site layers:
                    var curLayer = SFSSettings.Instance.GetLayerByAlias(_session,  projectId);
                    
                    if (curLayer != null)
                    {
                        spatialItem = curLayer.CatalogItem;
                        keyId = spatialItem.Id;
                    }

                }

                // special case where the project is actually a container (folder)
                if(requestPath == "projects" && spatialItem != null && spatialItem.Type == SpatialItemType.ResourcesFolder && SGServerInit.FORCE_FLY_PROJECT)
                {
                    // took the first child if exists
                    spatialItem = CatalogAPI.Instance.GetLayersByDatasourceIdAndType(spatialItem.ResourcesFolderId?.Id ?? 0, SpatialItemType.TerraExplorerProject);
                    // The folder has been replaced by a project looked up by the folder's
                    // datasource id. If none exists the item is now null and the request ends with
                    // UnknownProject.
                    if(spatialItem != null)
                    {
                        keyId = spatialItem.Id;
                    }   
                }

                if (spatialItem == null)
                {
                    await WriteErrorResult(httpContext, ResourceFailReason.UnknownProject, HttpStatusCode.NotFound);
                    return;
                }

                // Permission is checked before the route-specific type checks, so an item the
                // caller cannot read gets 401 with its site URL rather than 404.
                if (!CheckPermissions(httpContext, spatialItem))
                {
                    await WriteErrorResult(httpContext, ResourceFailReason.NoPermissions, HttpStatusCode.Unauthorized, spatialItem);
                    return;
                }

                if(requestPath == "resources")
                {
                    // Under the resources prefix only folder items are served; the null test
                    // repeats the earlier guard.
                    if (spatialItem == null || (spatialItem.Type != SpatialItemType.ResourcesFolder))
                    {
                        await WriteErrorResult(httpContext, ResourceFailReason.UnknownResource, HttpStatusCode.NotFound);
                        return;
                    }
                }

                if(spatialItem.Type == SpatialItemType.ResourcesFolder) {

                    // A folder with no live project mapped to it is reported as an unknown
                    // resource.
                    if (IsResourceFolderDeleted(spatialItem))
                    {
                        await WriteErrorResult(httpContext, ResourceFailReason.UnknownResource, HttpStatusCode.NotFound);
                        return;
                    }

                }

                if (requestPath == "projects")
                {
                    // A type passes when all its bits lie within the combined project, web
                    // project, folder and KML flags, or within the all-projects mask, or when it
                    // equals the builder-project type. For example, a plain KML item passes, while
                    // a type with a bit outside these masks gets 404.
                    var isAllowLink = spatialItem != null && (
                        (spatialItem.Type & (
                               SpatialItemType.TerraExplorerProject |
                               SpatialItemType.TerraExplorerProjectWeb |
                               SpatialItemType.ResourcesFolder |
                               SpatialItemType.KML)) == spatialItem.Type
                        || (spatialItem.Type & SpatialItemType.TerraExplorerProjectAll) == spatialItem.Type
                        || spatialItem.Type == SpatialItemType.TerraExplorerProjectWeb // special case - when project is a container (server)
                        || spatialItem.Type == SpatialItemType.TerraBuilderProject
                        );

                    if (!isAllowLink)
                    {
                        await WriteErrorResult(httpContext, ResourceFailReason.UnknownProject, HttpStatusCode.NotFound);
                        return;
                    }
                }

                // filePath starts as the item's own file and filePath0 as the bounding folder: the
                // item path itself for resources, its directory otherwise. With a subPath, the
                // target is resolved under that folder. Example: an item at /data/p/a.fly with
                // subPath img/x.png gives /data/p/img/x.png.
                var filePath = Path.Combine(new string[] { spatialItem.GetFullPath() });
                var filePath0 = Path.Combine(new string[] { spatialItem.GetFullPath() });
                if (requestPath != "resources")
                {
                    filePath0 = Path.GetDirectoryName(filePath0);
                }
                if (requestPath == "projects" && !string.IsNullOrEmpty(subPath))
                {
                    filePath = Path.GetDirectoryName(filePath);
                }
                if (!string.IsNullOrEmpty(subPath))
                {
                    filePath = Path.Combine(filePath0, subPath.Replace('/', Path.DirectorySeparatorChar));
                }


                //get doc path:
                if (!IsSubPathOfBasePath(filePath0, filePath))
                {
                    // For projects without subPath, the item's own file is checked inside its
                    // directory. For resources without subPath, filePath equals the folder itself,
                    // which is never listed as a file, so a resources request must name a file.
                    await WriteErrorResult(httpContext, ResourceFailReason.UnknownResource, HttpStatusCode.NotFound);
                    return;
                }


                // Extension matching is lowercase, so A.KML and a.kml are treated alike.
                string extension = Path.GetExtension(filePath).ToLower();
                switch (extension)
                {
                    case ".kml":
                    case ".kmz":
                        httpContext.Response.ContentType = "application/vnd.google-earth.kml";
                        break;


                    case ".fly":
                        httpContext.Response.ContentType = "application/fly";

                        // Only .fly responses carry the X-Server-Log header built from the item
                        // and the caller's session.
                        var value = GetTefHeaderValue(httpContext, spatialItem);

                        httpContext.Response.Headers.Add("X-Server-Log", value);
                        break;
                    case ".html":
                        httpContext.Response.ContentType = "text/html";
                        break;
                    case ".tbp":
                        httpContext.Response.ContentType = "application/tbp";
                        break;
                    default:
                        //try to get format from spatial item
                        if (string.IsNullOrEmpty(subPath))
                        {
                            // Without subPath the served file is the item itself, so its catalog
                            // type picks the content type. With a subPath, common image, video and
                            // audio extensions are mapped, .smpt is sent as JPEG, and anything
                            // else is octet-stream.
                            switch (spatialItem.Type)
                            {
                                case SpatialItemType.TerraBuilderProject:
                                    httpContext.Response.ContentType = "application/tbp";
                                    break;
                                case SpatialItemType.TerraExplorerProject:
                                case SpatialItemType.TerraExplorerProjectWeb:
                                    httpContext.Response.ContentType = "application/fly";
                                    break;
                                case SpatialItemType.KML:
                                    httpContext.Response.ContentType = "application/vnd.google-earth.kml";
                                    break;
                                default:
                                    httpContext.Response.ContentType = "application/octet-stream";
                                    break;
                            }


                        }
                        else
                        {
                            if (extension == ".png")
                            {
                                httpContext.Response.ContentType = "image/png";
                            }
                            else if (extension == ".jpeg" || extension == ".jpg" || extension == ".smpt")
                            {
                                httpContext.Response.ContentType = "image/jpeg";
                            }
                            else if (extension == ".bmp")
                            {
                                httpContext.Response.ContentType = "image/bmp";
                            }
                            else if (extension == ".gif")
                            {
                                httpContext.Response.ContentType = "image/gif";
                            }
                            else if (extension == ".webp")
                            {
                                httpContext.Response.ContentType = "image/webp";
                            }
                            //video
                            else if (extension == ".avi")
                            {
                                httpContext.Response.ContentType = "video/x-msvideo";
                            }
                            else if (extension == ".mp4")
                            {
                                httpContext.Response.ContentType = "video/mp4";
                            }
                            //audio
                            else if (extension == ".mp3")
                            {
                                httpContext.Response.ContentType = "audio/mp3";
                            }
                            else
                            {
                                httpContext.Response.ContentType = "application/octet-stream";
                            }
                        }

                        break;
                }

                // Marks items whose read publish level is All. ContainsKey guards the Add, which
                // would throw on a duplicate header name.
                if (spatialItem.PublishLevelRead.GetPublishLevelType() == PublishLevelType.All &&
                    !httpContext.Response.Headers.ContainsKey("X-AnonymousLayer")
                    )
                {
                    httpContext.Response.Headers.Add("X-AnonymousLayer", "");
                }


                String contentDisposition = null;

                // Files with these extensions are shown inline. Every other extension, including
                // .kml, .fly and .tbp, gets an attachment disposition naming the file.
                var nonDownloadableExtentions = new List<string>() { ".html", ".pdf", ".png", ".jpeg", ".jpg", ".bmp", ".gif", ".webp", ".avi", ".mp4", ".mp3", ".smpt" };
                if (!nonDownloadableExtentions.Contains(extension))
                {

                    contentDisposition = $"attachment; filename=\"{Path.GetFileName(filePath)}\"";



                }

                if (contentDisposition != null && !httpContext.Response.Headers.ContainsKey("content-disposition"))
                {
                    httpContext.Response.Headers.Add("content-disposition", contentDisposition);
                }

                // A .smpt file is not sent whole; one tile is extracted from it.
                if (extension == ".smpt")
                {

                    await TransmitSMPT(filePath, httpContext);


                }
                else
                {
                    await httpContext.Response.SendFileAsync(filePath);
                }

            }
            catch (Exception ex)
            {
                // A cache expiry ten seconds ahead is set, the error is logged with the full
                // request URL, and a 500 JSON result is written.
                Settings.SetCacheExpiration(httpContext, DateTime.UtcNow.AddSeconds(10));
                // sometimes the exception is file not found in system (projects or resource)
                Logger.Error(string.Format(L.@_("SGResources_GeneralError") + ", requested URL: {0}", Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(httpContext.Request)), ex);

                await WriteErrorResult(httpContext, ResourceFailReason.GeneralError, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Create the encoded value for the fly response header
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        private string GetTefHeaderValue(HttpContext httpContext, SpatialItem item)
        {



            // The refid query value, or a fresh GUID when absent, is joined with the secret to
            // form the XOR key. The item id and the SGSession value are protected and placed in
            // JSON with two flags and the refid. That JSON text is XORed with the key, then
            // Base64-encoded from its UTF-8 bytes.
            string refId = httpContext.Request.Query["refid"].ToString().Trim();

            if (string.IsNullOrEmpty(refId))
            {
                refId = System.Guid.NewGuid().ToString();
            }

            // compute key for decrypt
            string key = $"{refId}{TEF_KEY_SECRET}";

            var cryptData = CatalogAPI.Protect(JObject.FromObject(new { Id = (item?.Id ?? 0), User = httpContext.Items["SGSession"]?.ToString() }).ToString());

            // Each flag needs both the global setting and the item's site setting; isPublic also
            // needs the item itself marked public.
            var isTefPlus = (SFSSettings.Instance.IsTefPlusAllowed && (item?.ItemUser.Site.IsTefPlusAllowed ?? false));
            var isPublic = (SFSSettings.Instance.IsPublicProjectAllowed && (item?.ItemUser.Site.IsPublicProjectAllowed ?? false) && (item?.IsPublicProject ?? false));
            isTefPlus &= !isPublic; // isTeFPlus is not allowed if isPublic is true

            // The flags are sent as lowercase strings, and Id holds the refid rather than the item
            // id.
            var json = JObject.FromObject(new { isTefPlus = isTefPlus.ToString().ToLower(), isPublic = isPublic.ToString().ToLower(), Id = refId, cryptInfo = cryptData, method = "SGSInfo" });

            string xorText = json.ToString();
            string xordText = Methods.XorStringByKey(key, xorText);

            // Base64 output is ASCII, so the header value holds no characters the XOR step might
            // have produced.
            xordText = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xordText));

            return xordText;
        }

        /// <summary>
        /// Returns true only when fullPath equals, ignoring case, the path of an existing file
        /// anywhere beneath basePath. Directories never match, and null, empty or missing base
        /// folders give false. The match is textual, so a path with unresolved .. segments does not
        /// match even if it names a listed file. Every call walks the whole tree.
        /// </summary>
        public static bool IsSubPathOfBasePath(string basePath, string fullPath)
        {
            if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(fullPath))
                return false;

            if (!Directory.Exists(basePath))
                return false;

            // Get all files and directories inside the basePath
            var allPaths = Directory.GetFiles(basePath, "*.*", SearchOption.AllDirectories).ToList();


            return allPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase);

        }


        private async Task TransmitSMPT(string fullPath, HttpContext context)
        {
            // The tile is chosen by the level, x and y query values. A missing or non-numeric
            // value makes int.Parse throw, which Get answers with 500.
            int level = int.Parse((string)context.Request.Query["level"]);
            int x = int.Parse((string)context.Request.Query["x"]);
            int y = int.Parse((string)context.Request.Query["y"]);

            var imageBytes = SMPTTool.ReadSmpt(fullPath, level, x, y);
            await context.Response.Body.WriteAsync(imageBytes, 0, imageBytes.Length);

        }

        /// <summary>
        /// A folder is readable if any project mapped to it is readable, checked by recursion.
        /// Otherwise, and for every other type, the item's own read access decides.
        /// </summary>
        private bool CheckPermissions(HttpContext context, ProjMd item)
        {
            if (item.Type == SpatialItemType.ResourcesFolder)
            {
                var projs = SFSSettings.Instance.ResourceFolderToProjects[item.Id];
                if (projs != null && projs.Count > 0)
                {
                    if (projs.Any(x => CheckPermissions(context, x)))
                    {
                        return true;
                    }
                }

            }

            if (!SFSSettings.Instance.IsLayerAllowed(context, LayerAccessType.Read, item, true))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A folder counts as deleted when it has no mapped projects or all of them are deleted.
        /// Any non-folder item also returns true, so callers test the type first, as Get does.
        /// </summary>
        private bool IsResourceFolderDeleted(ProjMd item)
        {
            if (item.Type == SpatialItemType.ResourcesFolder)
            {
                var projs = SFSSettings.Instance.ResourceFolderToProjects[item.Id];
                if (projs == null || projs.Count == 0)
                {
                    return true;
                }
                if (projs.All(x => x.IsDeleted == true))
                {
                    return true;
                }
                
                return false;

            }
            return true;
        }

        private async Task WriteErrorResult(HttpContext httpContext, ResourceFailReason resourceFailReason, HttpStatusCode statusCode = HttpStatusCode.BadRequest, ProjMd spatialItem = null, string[] errorMessageParams = null)
        {
            // The status and JSON content type are set before the body is written.
            httpContext.Response.StatusCode = (int)statusCode;
            httpContext.Response.ContentType = "application/json";


            // set site publish url
            var curSiteName = spatialItem?.ItemUser.Site.Name;

            // site_url holds the item's public site URL only when an item with a site name is
            // passed; in Get only the NoPermissions path passes one, so other errors get an empty
            // string.
            var errorResultContent = JsonConvert.SerializeObject(new
            {
                status = "failed",
                resource_fail_reason = resourceFailReason.ToString(),
                resource_error_message = GetResourceErrorMessage(resourceFailReason, errorMessageParams),
                site_url = string.IsNullOrEmpty(curSiteName) ? "" : SFSSettings.Instance.GetPublicSiteAccessUrl(curSiteName)
            }).ToString();

            await httpContext.Response.WriteAsync(errorResultContent);
        }

        public string GetResourceErrorMessage(ResourceFailReason resourceFailReason, params string[] errorMessageParams)
        {
            string message = "";
            // GeneralError and any unlisted reason share the same localized text.
            switch (resourceFailReason)
            {
                case ResourceFailReason.UnknownRequestType:
                    message = L.@_("SGResources_UnknownRequestType");
                    break;
                case ResourceFailReason.QueryMissingKey:
                    message = L.@_("SGResources_QueryMissingKey");
                    break;
                case ResourceFailReason.UnknownProject:
                    message = L.@_("SGResources_UnknownProject");
                    break;
                case ResourceFailReason.NoPermissions:
                    message = L.@_("SGResources_NoPermissions");
                    break;
                case ResourceFailReason.UnknownResource:
                    message = L.@_("SGResources_UnknownResource");
                    break;
                case ResourceFailReason.GeneralError:
                default:
                    message = L.@_("SGResources_GeneralError");
                    break;
            }

            // Parameters fill format placeholders in the localized text. When WriteErrorResult
            // passes null, the message is returned unchanged.
            if (errorMessageParams != null && errorMessageParams.Length > 0)
            {
                return string.Format(message, errorMessageParams);
            }

            return message;
        }
    }
}

/*
 * Handles streamed service requests (WFS, WMS, WMTS, CSW and 3D mesh processors). It builds a
 * request processor from the HTTP context, checks the mapped service against site settings and
 * license, lets the processor handle the request, then records one statistics entry per layer. The
 * processor is kept in a field so error rendering can hand errors to it once it exists; failures
 * before that render through the exception itself. StreamerException and NotSupportedException are
 * rendered without logging, while any other exception is first logged with the URL or POST body.
 * Static helpers convert field values for the FieldsTranslate lookup table.
 */
using System;
using System.IO;
using IxvaTo.Common;
using LanriDor.Settings;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using Catalog.Model;
using IxvaTo.Common.Localization;
using LanriDor.Security;
using System.Runtime.CompilerServices;
using System.Net.Http;
using LanriDor.Web.Internal.AuthProvider;
using System.Text.RegularExpressions;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing.Mesh;
using System.Linq;
using Catalog.StatisticsAPI;
using FieldDetails = Catalog.Model.FieldDetails;
using LanriDor.Web.SGCustomMiddlewares;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMS;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMTS;
using LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW;
using Microsoft.Extensions.Configuration;

namespace LanriDor.Web.Internal.StreamerProvider
{
    public class Streamer
    {
        public const int MAX_CACHE_FOR_ERRORS = 10;

        /// <summary>
        /// Set inside ProcessRequest and read by RenderError; while it is still null, errors are
        /// rendered by the exception rather than by a processor.
        /// </summary>
        private RequestProcessor _requestProcessor;

        private IConfiguration _appConfig;

        public Streamer(IConfiguration configuration)
        {
            _appConfig = configuration;
        }

        /// <summary>
        /// Process the request and fill the response.
        /// </summary>
        /// <param name="context">Http context used to retrieve the request string from and write
        /// the results to.</param>
        public async Task ProcessRequest(HttpContext context)
        {
            // Declared outside the try so LogAndRenderError can log the POST body; it stays empty
            // when the failure happens before the processor is created.
            string postBodyString = "";

            try
            {
                Logger.Debug("Streamer.ProcessRequest() start: " + context.Request?.GetDisplayUrl(), logLevel: LogLevel.Debug);

                var serviceValue = context.Request.Query["service"].ToString().Trim().ToLower();
                // A path ending in /wmsserver serves only WMS: with service=wfs, or with no
                // service parameter at all (serviceValue is then ""), the response is a bare 404
                // and no other step runs.
                if (Regex.IsMatch(context.Request.Path.Value?.ToLower() ?? "", @"\/wmsserver$", RegexOptions.IgnoreCase) &&
                    serviceValue != null && serviceValue != "wms")
                {
                    context.Response.StatusCode = 404;
                    await Task.CompletedTask;
                    return;
                }

                SGRequestHandler.CheckServerAllowed(context);
                _requestProcessor = await RequestProcessorFactory.CreateRequestProcessor(context);
                // Copied out now so the general catch can still log the body if a later step
                // throws.
                postBodyString = _requestProcessor.PostBodyString;

                string serviceName;
                // Throws a plain Exception for an unknown processor type or a disallowed or
                // unlicensed service, which falls into the general catch and is logged.
                this.CheckServiceAllowed(context, _requestProcessor, out serviceName);

                // The header is added only when exactly one layer is authorized and that layer is
                // anonymous.
                if(_requestProcessor.AuthorizedLayers != null && _requestProcessor.AuthorizedLayers.Count == 1 && _requestProcessor.AuthorizedLayers[0].IsAnonymousLayer)
                {
                    context.Response.Headers.Add("X-AnonymousLayer", "");
                }

                await _requestProcessor.HandleRequest();

                // If HandleRequest did not demand permission itself, DemandPermission(null) runs
                // here, so no request finishes without that call.
                if (!_requestProcessor.PermissionDemanded)
                {
                    _requestProcessor.DemandPermission(null);
                }

                string? sessionId = SGSession.GetSession(context);
                // A session id the concurrent-user manager rejects is recorded in statistics as
                // null.
                if (!ConcurrentUsersManager.IsSessionIdUsable(sessionId, context))
                {
                    sessionId = null;
                }

                // Each entry adds one statistics record: the key supplies the layer's catalog item
                // and the value is passed as the last argument. For CSW the service name stays
                // "Unknown".
                foreach (var pair in _requestProcessor.LayersForStatistics)
                {
                    User? user = SFSSettings.Instance.GetSGUser(context);
                    var serverSite = SFSSettings.Instance.GetCurrentServerSite(context);

                    string userIP = IxvaTo.Common.Methods.GetIPAddress(context, CatalogAPI.Instance.ServerHostIP);
                    StatisticsAPI.Instance.AddStreamData(pair.Key.CatalogItem, StatisticsAPI.ParseServiceType(serviceName), user?.CatalogItem, userIP, sessionId, SFSSettings.Instance.GetPublicProjectLayer(context), pair.Value);
                }

                Logger.Debug("Streamer.ProcessRequest() end: " + context.Request?.GetDisplayUrl(), logLevel: LogLevel.Debug);
            }
            catch (NotSupportedException nsEx)
            {
                await RenderError(new StreamerException(nsEx.Message), context);
            }
            catch (StreamerException ex)
            { 
                await RenderError(ex, context);
            }
            catch (Exception ex)
            {
                await LogAndRenderError(ex, context, postBodyString);
            }
        }

        private async Task RenderError(StreamerException ex, HttpContext context)
        {
            // A 301 status means a redirect is already set, so the response is left untouched.
            if (context.Response.StatusCode == 301)
            {
                return;
            }

            // A ten-second expiry keeps the error response from being cached for long.
            Settings.SetCacheExpiration(context, DateTime.UtcNow.AddSeconds(10));


            // Once a processor exists it renders the error in its own service format.
            if (_requestProcessor != null)
            {
                await _requestProcessor.HandleError(ex);
            }
            else
            {
                await ex.RenderToHttpContext(context);
            }
        }

        private async Task LogAndRenderError(Exception ex, HttpContext context, string postBodyString)
        {
            // Compared by type name: exceptions named SGConcurrentUsersException are not logged,
            // but they are still rendered below.
            if (ex.GetType().Name != typeof(SGConcurrentUsersException).Name)
            {
                // GET requests log the full URL; other methods log the POST body captured earlier.
                if (context.Request.Method.ToLower() == "get")
                {
                    Logger.Error(string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Localization.L._("Streaming_UnexpectedError"),
                        context.Request.GetDisplayUrl()
                    ), ex, Methods.GetSiteName(context));
                }
                else
                {
                    Logger.Error(string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Localization.L._("Streaming_UnexpectedError"),
                        postBodyString
                    ), ex, Methods.GetSiteName(context));
                }
            }

            // Only the message reaches the client, wrapped as a StreamerException.
            await RenderError(new StreamerException(ex.Message), context);
        }

        public static String ParseSizeValue(object obj)
        {
            // Multiplies by 1024 twice: "5" becomes 5242880. Null or non-numeric input makes
            // long.Parse throw.
            return ((long.Parse(obj?.ToString() ?? "", System.Globalization.CultureInfo.InvariantCulture) * 1024) * 1024).ToString();
        }

        public static String ParseValue(object obj)
        {
            // Maps a stored value to its publish-level text when the table has it; for example, a
            // value with no entry is returned as its own string.
            if (StreamerCommon.PublishLevelTypesByValue.ContainsKey(obj.ToString()))
            {
                return StreamerCommon.PublishLevelTypesByValue[obj.ToString()];
            }

            return obj.ToString();
        }

        private void CheckServiceAllowed(HttpContext context, RequestProcessor request, out string serviceName)
        {
            // CSW returns early with "Unknown" and skips both the site and the license checks.
            serviceName = "Unknown";

            if (request is WFSRequestProcessor)
            {
                serviceName = "Features";
            }
            else if (request is WMSRequestProcessor || request is WMTSRequestProcessor)
            {
                serviceName = "Maps";
            }
            else if (request is MeshRequestProcessor)
            {
                serviceName = "3D";
            }
            else if (request is CSWRequestProcessor)
            {
                return;
            }
            else
            {
                // Unrecognized processor types are rejected rather than passed on unchecked.
                throw new Exception("Unknown service type: " + request);
            }

            CheckServiceAllowed(context, serviceName);
        }

        public static void CheckServiceAllowed(HttpContext context, string serviceName)
        {
            String notAllowedReasonTemplate = Localization.L._("ServiceNotAllowed");
            String notAllowedByLicenseReasonTemplate = Localization.L._("ServiceNotAllowedByLicense");

            // The site name falls back to the server's default site name and then to "".
            String siteName = IxvaTo.Common.Methods.GetSiteName(context) ?? SFSSettings.Instance.Sites.ServerDefaultSite?.Name ?? "";

            // The site restriction is checked before the license; the first one that fails throws,
            // with the service name filled into the localized template.
            if (!SFSSettings.Instance.SettingsBySites[siteName].ServicesRestriction[serviceName])
            {
                throw new Exception(string.Format(notAllowedReasonTemplate, serviceName));
            }

            if (!SFSSettings.Instance.ServicesLicenseAllowed[serviceName].IsAvailable)
            {
                throw new Exception(string.Format(notAllowedByLicenseReasonTemplate, serviceName));
            }
        }

        /// <summary>
        /// Keyed by lowercase field name. The viewaccess and editaccess entries convert values
        /// through ParseValue, and size converts through ParseSizeValue.
        /// </summary>
        public static Dictionary<string, FieldDetails> FieldsTranslate = new Dictionary<string, FieldDetails>() {
            { "id", new FieldDetails("id", "ID", "Id") },
            { "alias", new FieldDetails("alias", "Alias", "LayerAliases.Alias") },
            { "name", new FieldDetails("name", "Name", "Name") },
            { "description", new FieldDetails("description", "Description", "Description") },
            { "layername", new FieldDetails("layername", "LayerName", "CatalogIDDescription") },
            { "datasource", new FieldDetails("datasource", "DataSource", "DataSourceName") },
            { "type", new FieldDetails("type", "Type", "Type") },
            { "tags", new FieldDetails("tags", "Tags", "LayerTags") },
            { "viewaccess", new FieldDetails("viewaccess", "ViewAccess", "PublishLevelRead.LevelDescription", (obj) => ParseValue(obj)) },
            { "editaccess", new FieldDetails("editaccess", "EditAccess", "PublishLevelWrite.LevelDescription", (obj) => ParseValue(obj)) },
            { "size", new FieldDetails("size", "Size (MB)", "FileSize", (obj) => ParseSizeValue(obj)) }
        };
    }
}

/*
 * Handles one request by stripping the leading slash and optional site segment from the path,
 * resolving the caller's session and running an AsynchOperation. The operation's bytes are kept
 * for GetResponseData, so ProcessRequest must be awaited first; otherwise that call returns an
 * empty array.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;
using LanriDor.Web.SGCustomMiddlewares;
using System.Text.RegularExpressions;

namespace LanriDor.Web.Internal.TGProvider
{
    public class TG
    {
        private Microsoft.Extensions.Configuration.IConfiguration _appConfig;
        private byte[] _resultDataBytes = Array.Empty<byte>();

        public TG(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // Because of the cast, only a ConfigurationManager is accepted, and any other
            // IConfiguration throws InvalidCastException.
            _appConfig = (Microsoft.Extensions.Configuration.ConfigurationManager)configuration;
        }

        public async Task ProcessRequest(HttpContext context, string internalRequest = null)
        {
            Logger.Debug("TGHandler.BeginProcessRequest: " + UriHelper.GetDisplayUrl(context.Request), null, null, null, LogLevel.Debug);

            SGRequestHandler.CheckServerAllowed(context);

            context.Response.ContentType = "image/gif";

            // With site "Demo", the pattern becomes ^(/(demo/)?), and "/Demo/x/1?a=2" turns into
            // "x/1?a=2" with case ignored. This expects "site" in context.Items; a missing entry
            // throws.
            string absolutePath = "/";

            string siteParameter = context.Items["site"].ToString().ToLower() + "/";

            // allow nested calls
            var request = internalRequest ??
                          Regex.Replace(context.Request.Path +
                                        context.Request.QueryString,
                                        string.Format("^({0}({1})?)", absolutePath, siteParameter), "",
                                        RegexOptions.IgnoreCase);

            var currentSession = SGSession.GetSession(context);

            if (!ConcurrentUsersManager.IsSessionIdUsable(currentSession, context))
            {
                // An unusable session is dropped, so the work runs without one.
                currentSession = null;
            }

            // The arguments are the path without a leading slash, the session or null, and whether
            // this is a nested call.
            var asynch = new AsynchOperation(context, 
                new object[] { request.TrimStart('/'),
                               currentSession,
                               internalRequest != null });

            await asynch.StartAsyncWork();

            _resultDataBytes = asynch.GetResponseData();

        }

        public byte[] GetResponseData()
        {
            return _resultDataBytes;
        }
    }
}

/*
 * Bridges one request to native processing through TGWrapper and exposes it as an IAsyncResult.
 * The constructor unpacks the state array (request text, optional session id, internal flag).
 * StartAsyncWork passes the request and two callbacks to TGWrapper.ProcessRequest and awaits a
 * TaskCompletionSource. The check callback resolves the map name to a layer, enforces session,
 * service, license and read access, and returns a status code and the layer's file path. The
 * completed callback copies the native result bytes, sets response details and statistics, then
 * completes the task. Internal requests skip the access checks and the response writing, leaving
 * the bytes for GetResponseData.
 */
using LanriDor.Web.Internal.AuthProvider;
using LanriDor.Settings;
using LanriDor.Security;
using Catalog.Model;
using Catalog.StatisticsAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using System.Threading.Tasks;
using IxvaTo.Common;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common.Localization;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;

namespace LanriDor.Web.Internal.TGProvider
{
    public class AsynchOperation : IAsyncResult
    {
        private bool _completed;
        bool IAsyncResult.IsCompleted { get { return _completed; } }

        /// <summary>
        /// There is no wait handle, so callers must rely on IsCompleted or await StartAsyncWork.
        /// </summary>
        WaitHandle IAsyncResult.AsyncWaitHandle { get { return null; } }

        private object _state;
        object IAsyncResult.AsyncState { get { return _state; } }

        bool IAsyncResult.CompletedSynchronously { get { return false; } }

        private string _request;

        /// <summary>
        /// Starts empty, so WriteResultAsync and GetResponseData yield nothing before
        /// DoComletedWork has copied a result.
        /// </summary>
        private byte[] _resultDataBytes = new byte[0];
        private TaskCompletionSource? _TaskCompletionSource;
        private HttpContext _context;
        private TGWrapper.RequestCompletedCallbackDelegate completedCallback;
        private TGWrapper.CheckRequestCallbackDelegate checkCallback;
        /// <summary>
        /// Set by DoCheckWork and read by DoComletedWork. Every failed check resets it to null, so
        /// the completed callback then adds no anonymous header and no statistics.
        /// </summary>
        private Layer _layer;
        private string? _sessionId;
        private bool _internalRequest;

        public AsynchOperation(HttpContext context, object state)
        {
            _context = context;
            _state = state;
            _completed = false;
            // State must be an object array of at least three elements: a string, a string or
            // null, and a bool. Any other shape throws a cast or index exception here.
            object[] args = (object[])state;
            _request = (string)args[0];
            _sessionId = args[1] == null ? null : (string)args[1];
            _internalRequest = (bool)args[2];
        }

        public async Task StartAsyncWork()
        {
            // A fresh source for each call; only DoComletedWork completes it.
            _TaskCompletionSource = new TaskCompletionSource();

            Task t = _TaskCompletionSource.Task;
            try
            {
                // Storing the delegates in fields keeps them referenced by this object, so they
                // are not collected while native code may still call them.
                completedCallback = DoComletedWork;
                checkCallback = DoCheckWork;
                TGWrapper.ProcessRequest(IntPtr.Zero, _request, completedCallback, checkCallback);
            }
            catch (Exception ex)
            {
                Logger.Error("StartAsyncWork: " + Logger.ParseException(ex));
                throw;
            }

            // Completes only when DoComletedWork calls SetResult; a ProcessRequest that throws
            // before the callback runs goes to the caller instead.
            await t;
            // Internal requests stop after completion; their bytes are read through
            // GetResponseData instead.
            if (!_internalRequest)
            {
                await WriteResultAsync();
            }
        }

        private void DoComletedWork(IntPtr context, IntPtr result, int dataSize, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string contentType, int httpStatus)
        {
            try
            {
                Logger.Debug("AsynchOperation.DoComletedWork start: " + _context.Request.GetDisplayUrl(), logLevel: LogLevel.Debug);
                // The native result is copied into managed memory first, and the array's length is
                // later reported as the streamed size.
                _resultDataBytes = new byte[dataSize];
                Marshal.Copy(result, _resultDataBytes, 0, dataSize);

                // Internal requests return here, but the finally block still completes the task.
                if(_internalRequest)
                {
                    return;
                }

                _context.Response.ContentType = contentType;
                if (_layer?.IsAnonymousLayer == true)
                {
                    _context.Response.Headers.Add("X-AnonymousLayer", "");
                }
                _context.Response.StatusCode = httpStatus;

                // Only the auth cookie identifies the user here; credentials checked in
                // DoCheckWork are not consulted.
                var cookieDetails = ConnectSG.GetAuthCookieDetails(_context);
                User? user = null;
                if (!string.IsNullOrEmpty(cookieDetails?.Name))
                {
                    user = SFSSettings.Instance.Users[cookieDetails?.Name!];
                }

                var serverSite = SFSSettings.Instance.GetCurrentServerSite(_context);

                if (_layer != null)
                {
                    // Defaults to Terrain. A PointCloud type is then applied, and the raster flag
                    // is checked last, so it wins here.
                    string serviceName = "Terrain";
                    if (_layer.CatalogType == SpatialItemType.PointCloud)
                    {
                        serviceName = "PointCloud";
                    }
                    if ((_layer.CatalogType & SpatialItemType.Raster) != 0) // rasters served as they are (DirectConnect)
                    {
                        serviceName = "DirectConnect";
                    }

                    var serviceEnum = Catalog.StatisticsAPI.StatisticsAPI.ParseServiceType(serviceName);

                    string userIP = IxvaTo.Common.Methods.GetIPAddress(_context, CatalogAPI.Instance.ServerHostIP);
                    StatisticsAPI.Instance.AddStreamData(_layer.CatalogItem, serviceEnum, user?.CatalogItem, userIP, SGSession.GetSession(_context) ?? "", SFSSettings.Instance.GetPublicProjectLayer(_context), _resultDataBytes.Length);
                }
            }
            catch (Exception ex)
            {
                Settings.SetCacheExpiration(_context, DateTime.UtcNow.AddSeconds(10));
                Logger.Error("DoComletedWork", ex, Methods.GetSiteName(_context));
            }
            finally
            {
                // Runs on success, failure and the internal early return alike, so StartAsyncWork
                // always resumes. SetResult can be called only once per source, so this callback
                // must run at most once per start.
                _completed = true;
                _TaskCompletionSource!.SetResult();
                Logger.Debug("AsynchOperation.DoComletedWork end: " + _context.Request.GetDisplayUrl(), logLevel: LogLevel.Debug);
            }
        }

        private int DoCheckWork(IntPtr context, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string mapName, IntPtr fullName, string username, string password)
        {
            try
            {
                Logger.Debug("AsynchOperation.DoCheckWork start: " + _context?.Request.GetDisplayUrl() + ", map name: " + mapName, logLevel: LogLevel.Debug);
                if (_internalRequest)
                {
                    return 0;
                }

                string mapNameTmp = mapName;
                // A trailing dotted number followed by dots is trimmed: "roads.3.." becomes
                // "roads.3" before the lookup.
                if (Regex.IsMatch(mapNameTmp, @"^.*\.\d+\.+$"))
                {
                    mapNameTmp = mapNameTmp.TrimEnd('.');
                }

                String? fullPath = "";
                List<Layer> layers = TGWrapper.GetLayersByMapName(mapNameTmp, _context!);
                // When several layers match the map name, only the first is used.
                _layer = layers.FirstOrDefault();

                if (_layer == null)
                {
                    // No matching layer gives 50002.
                    return 50002;
                }

                try
                {
                    // A failed session check-in is logged and answered with 50006.
                    ConcurrentUsersManager.SessionCheckin(_context!, _layer.CatalogItem);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    fullName = IntPtr.Zero;
                    _layer = null;
                    return 50006;
                }

                fullPath = _layer.CatalogItem.GetFullPath();

                // Here the raster flag is checked first and the PointCloud equality last, so
                // PointCloud wins in this method.
                String serviceName = "Terrain";
                if ((_layer.CatalogType & SpatialItemType.Raster) != 0) // rasters served as they are (DirectConnect)
                {
                    serviceName = "DirectConnect";
                }
                if (_layer.CatalogType == SpatialItemType.PointCloud)
                {
                    serviceName = "PointCloud";
                }
                if (!CheckServiceAllowed(serviceName))
                {
                    _layer = null;
                    return 50002;
                }

                // Layers published with no read level are refused with 50001 before any user is
                // resolved.
                if (_layer.PublishLevelRead == PublishLevelType.None)
                {
                    _layer = null;
                    return 50001;
                }

                if (_layer != null)
                {
                    SpatialItem spatialItem = _layer.CatalogItem;
                    if (spatialItem == null)
                    {
                        _layer = null;
                        return 50002;
                    }

                    User? user = null;

                    // Explicit credentials are tried only when both the username and the password
                    // are non-empty; if they are missing or fail, the auth cookie is used.
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        var loginFailReason = LoginFailReason.None;

                        var friendlyUserName = SecurityProvider.Current.Authenticate(_context.Items["site"]?.ToString(), username, password, out loginFailReason);
                        if (friendlyUserName != null)
                        {
                            user = SFSSettings.Instance.Users[friendlyUserName!];
                        }
                    }
                    if (user == null)
                    {
                        var cookieDetails = ConnectSG.GetAuthCookieDetails(_context);
                        if (!string.IsNullOrEmpty(cookieDetails?.Name))
                        {
                            user = SFSSettings.Instance.Users[cookieDetails?.Name!];
                        }
                    }

                    var serverSite = SFSSettings.Instance.GetServerSite(_context.Items["site"]?.ToString());
                    // Read access is checked for the resolved user, which may be null; a refusal
                    // returns 50001.
                    if (!SFSSettings.Instance.IsLayerAllowed(_context, LayerAccessType.Read, spatialItem, user, true))
                    {
                        //deleted, unpublished
                        _layer = null;
                        return 50001;
                    }
                }

                // The path is written back to the native side only when the file exists; a missing
                // file is logged and answered with 50002.
                bool fileExist = File.Exists(fullPath);

                if (fileExist)
                {
                    SGStringTCharMarshaller.StringToIntPtr(fullPath, ref fullName);
                }
                else
                {
                    var msg = string.Format("Layer {0} is missing resource files on disk", mapName, Methods.GetSiteName(_context));
                    Logger.Error(msg);
                }

                Logger.Debug($"AsynchOperation.DoCheckWork end: {_context?.Request.GetDisplayUrl()}, full path: {fullPath}, file exist: {fileExist}", logLevel: LogLevel.Debug);
                if (fileExist)
                {
                    return 0;
                }
                _layer = null;
                return 50002;
            }
            catch (Exception ex)
            {
                // Any unexpected exception resets the layer, shortens caching to ten seconds and
                // returns 2.
                _layer = null;
                Settings.SetCacheExpiration(_context!, DateTime.UtcNow.AddSeconds(10));
                Logger.Error("DoCheckWork", ex, Methods.GetSiteName(_context));
                return 2; //Unexpected error
            }
        }

        /// <summary>
        /// Mirrors Streamer.CheckServiceAllowed but logs and returns false instead of throwing, and
        /// uses the context's site name with no default-site fallback.
        /// </summary>
        private bool CheckServiceAllowed(string serviceName)
        {
            var siteName = IxvaTo.Common.Methods.GetSiteName(_context);
            if (!SFSSettings.Instance.SettingsBySites[siteName].ServicesRestriction[serviceName])
            {
                Logger.Error(String.Format(Localization.L._("ServiceNotAllowed"), serviceName));
                return false;
            }

            if (!SFSSettings.Instance.ServicesLicenseAllowed[serviceName].IsAvailable)
            {
                Logger.Error(String.Format(Localization.L._("ServiceNotAllowedByLicense"), serviceName));
                return false;
            }

            return true;
        }

        public async Task WriteResultAsync()
        {
            // Writes the bytes copied by DoComletedWork; called only for non-internal requests.
            await _context.Response.Body.WriteAsync(_resultDataBytes);
        }

        /// <summary>
        /// Returns the stored array itself, empty until the completed callback has run.
        /// </summary>
        public byte[] GetResponseData()
        {
            return _resultDataBytes;
        }
    }
}

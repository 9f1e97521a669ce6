/*
 * Binds the native "tg" library through P/Invoke and wraps its exports as static methods, together
 * with the two callbacks the library calls back into. The static constructor runs before any
 * member is used. It creates the log and map-path callback delegates, forwards configuration with
 * SetParam, SetLang and SetCacheDir, then calls Init with the callbacks and throws if Init returns
 * nonzero. DoLogWork turns native log messages into Logger calls, and DoGetMptPath resolves a map
 * handle and map name to a layer file path by searching layer tile data. Callers run requests
 * through ProcessRequest with their own completion and check callbacks.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.Collections.Generic;
using IxvaTo.Common;
using LanriDor.Settings;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace LanriDor
{
    public class TGWrapper
    {
        /// <summary>
        ///  return value  when  user directly call function  open()
        /// </summary>
        public const int TERRAGATE_ERROR_USER_PASS = 50001;

        /// <summary>
        ///  return value  when  mpt file cannot find
        /// </summary>
        public const int TERRAGATE_ERROR_CANNOT_FIND_FILE = 50002;

        /// <summary>
        ///  return value  when  Out of License
        /// </summary>
        public const int TERRAGATE_ERROR_OUT_OF_LICENSES = 50006;
        #region
        /// <summary>
        /// Called by native code with a severity code and message text; DoLogWork is the
        /// implementation registered at Init. Strings cross the boundary through
        /// SGStringTCharMarshaller, as they do in the other string bindings here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public delegate void LogCallbackDelegate
   (int severity,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string errorMessage);

        /// <summary>
        /// Called by native code for a request with the caller's context pointer, the map name, a
        /// fullName pointer and the supplied username and password; its int result goes back to the
        /// library.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public delegate int CheckRequestCallbackDelegate
        (IntPtr context, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string mapName,
            IntPtr fullName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string username, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string password);

        /// <summary>
        /// Delivers the outcome of a ProcessRequest call for the same context pointer: a result
        /// pointer, its size, the content type and an HTTP status code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public delegate void RequestCompletedCallbackDelegate
                            (IntPtr context, // context from request
                            IntPtr result, // result of the operation
                            int dataSize,  // size of the result in case of fiels
                            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string contentType, // http content type for the data, text/xml for xml text
                            int httpStatus); // http error code for handling


        /// <summary>
        /// Lets native code ask for a file path given a map handle and map name. The returned
        /// string is marshalled back with the same custom marshaler, and DoGetMptPath returns "\0"
        /// when nothing is found.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))]
        public delegate string GetMptPathDelegate
                ([MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string pGuid,
                 [MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string MapName);

        /// <summary>
        /// Kept in static fields so the delegates passed to Init stay reachable for the garbage
        /// collector while native code holds their function pointers.
        /// </summary>
        static private LogCallbackDelegate m_LogCallbackDelegate;
        static private GetMptPathDelegate m_GetMptPathDelegate;

        /// <summary>
        /// Extern binding for the library's Init export; the static constructor treats a nonzero
        /// result as failure.
        /// </summary>
        [DllImport("tg", EntryPoint = "Init", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int m_InitDelegate(
            LogCallbackDelegate errorLogCallback,
            GetMptPathDelegate getMptPathDelegate);

        [DllImport("tg", EntryPoint = "Uninit", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void m_UnInitDelegate();

        [DllImport("tg", EntryPoint = "SetParam", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void m_SetParamDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string param,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string paramValue);

        [DllImport("tg", EntryPoint = "SetLang", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void m_SetLangDelegate(int langId);

        [DllImport("tg", EntryPoint = "SetCacheDir", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void m_SetCacheDirDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string path);

        /// <summary>
        /// The callbacks are passed per call and not stored here, so the caller must keep them
        /// reachable for as long as the library may invoke them.
        /// </summary>
        [DllImport("tg", EntryPoint = "ProcessRequest", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int m_ProcessRequestDelegate(IntPtr context,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string Request,
            RequestCompletedCallbackDelegate completedCallback,
             CheckRequestCallbackDelegate checkRequestCallback);

        /// <summary>
        /// These cache-removal exports return a pointer that the public wrappers below discard.
        /// </summary>
        [DllImport("tg", EntryPoint = "RemoveTbpCache", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr m_RemoveTbpCacheDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string tbpFileName);

        [DllImport("tg", EntryPoint = "RemoveOldCache", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr m_RemoveOldCacheDelegate(int nDays);

        [DllImport("tg", EntryPoint = "RemoveTbpCachePrevious", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr m_RemoveTbpCachePreviousDelegate();

        [DllImport("tg", EntryPoint = "RemoveRemoteCache", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr m_RemoveRemoteCacheDelegate(int nDays);

        /// <summary>
        /// The XML comes back through an out parameter marshalled as a BSTR by
        /// SGStringBStrMarshaller; GetTbpInfo is bound the same way.
        /// </summary>
        [DllImport("tg", EntryPoint = "GetMptInfo", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int m_GetMptInfoDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string mptFileName,
                                                       [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))] out string pXml);

        /// <summary>
        /// The LayerRemoved export, reached through RemoveLayer.
        /// </summary>
        [DllImport("tg", EntryPoint = "LayerRemoved", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void m_DeleteLayerDelegate(
                        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string layerFileName);

        [DllImport("tg", EntryPoint = "GetTbpInfo", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int m_GetTbpInfoDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string tbpFileName,
                                                       [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))] out string pXml);
        #endregion
        /// <summary>
        /// Makes concurrent DoLogWork calls log one at a time.
        /// </summary>
        private static object o_log_locker = new object();
        /// <summary>
        /// A second binding of the Init export, with no arguments, the default calling convention
        /// and CharSet.Auto; the static constructor uses m_InitDelegate instead.
        /// </summary>
        [DllImport("tg", EntryPoint = "Init", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern void Init();

        /// <summary>
        /// Windows kernel32 functions for loading a module, looking up an export by name and
        /// releasing the module.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string dllToLoad);
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, String procedureName);
        [DllImport("kernel32")]
        public static extern int FreeLibrary(IntPtr hModule);

        #region TG Dll Wrapper calls
        /// <summary>
        /// Returns whatever the native call wrote to pXml; the int status is discarded.
        /// </summary>
        public static string  GetMptInfo(string fullPath)
        {
            m_GetMptInfoDelegate(fullPath, out string pXml);
            return pXml;
        }
        public static void RemoveLayer(string fullPath)
        {
            m_DeleteLayerDelegate(fullPath);
        }
        public static string GetTbpInfo(string fullPath)
        {
            m_GetTbpInfoDelegate(fullPath, out string pXml);
            return pXml;
        }
        /// <summary>
        /// Order matters here. The delegates must exist before Init receives them, and parameters,
        /// language and cache folder are set before Init runs. An exception thrown here surfaces as
        /// a TypeInitializationException, and later uses of the type fail as well.
        /// </summary>
        static TGWrapper()
        {
            m_LogCallbackDelegate = new LogCallbackDelegate(DoLogWork);
            m_GetMptPathDelegate = new GetMptPathDelegate(DoGetMptPath);
            LoadConfigParams();
            if (m_InitDelegate(m_LogCallbackDelegate, m_GetMptPathDelegate) != 0)
            {
                throw new Exception("init tg dll failed");
            }
        }

        static void LoadConfigParams()
        {
            // Every appSettings key is forwarded to the library as a parameter of the same name,
            // with keys and values cast to string.
            foreach (var key in SGConfigurationManager.AppSettings.Keys)
            {
                SetParam((string)key, (string)SGConfigurationManager.AppSettings[key]);
            }

            // After the settings come a fixed language id, the cache folder and the connection
            // settings from SFSSettings.
            SetLang((int)1033);
            SetCacheDir();
            LoadDCParams();
        }

        /// <summary>
        /// Public, so it can be called again to push changed values. Minutes become seconds: a
        /// FreeTBPConnMinutes of 5 sends "300" for TBUnloadTbpTime.
        /// </summary>
        public static void LoadDCParams()
        {
            SetParam("TBUnloadTbpTime", (SFSSettings.Instance.FreeTBPConnMinutes * 60).ToString());
            SetParam("TBMinTbpLoaded", SFSSettings.Instance.MinTBPConn.ToString());
            SetParam("TBAgentCount", SFSSettings.Instance.MaxFusersPerTBP.ToString());
        }

        public static void Uninit()
        {
            m_UnInitDelegate();

        }

        public static void SetParam(string param, string paramValue)
        {
            m_SetParamDelegate(param, paramValue);
        }

        public static void SetLang(int langId)
        {
            m_SetLangDelegate(langId);
        }

        public static void SetCacheDir()
        {
            // The cache folder comes from SGSCacheManager.TGCacheFolder, not from a parameter.
            m_SetCacheDirDelegate(SGSCacheManager.TGCacheFolder);
        }

        /// <summary>
        /// The native int result is discarded.
        /// </summary>
        public static void ProcessRequest(IntPtr context, string request, RequestCompletedCallbackDelegate requestCompletedCallback, CheckRequestCallbackDelegate checkRequestCallback)
        {
            m_ProcessRequestDelegate(context, request, requestCompletedCallback, checkRequestCallback);
        }

        public static void RemoveTbpCache(string tbpFileName)
        {
            m_RemoveTbpCacheDelegate(tbpFileName);
        }

        public static void RemoveOldCache(int nDays)
        {
            m_RemoveOldCacheDelegate(nDays);
        }

        public static void RemoveTbpCachePrevious()
        {
            m_RemoveTbpCachePreviousDelegate();
        }

        public static void RemoveRemoteCache(int nDays)
        {
            m_RemoveRemoteCacheDelegate(nDays);
        }

        #endregion

        #region TG Callbacks
        /// <summary>
        /// Success codes return before the lock is taken. A code not defined in TgMessageCode is
        /// logged as an error naming the raw code. Information is dropped, Warning goes to
        /// Logger.Warn with TGWarning, and Error or any other defined code goes to Logger.Error
        /// with TGError.
        /// </summary>
        static private void DoLogWork(int severity,
                    string message)
        {
            try
            {
                if (severity == (int)TgMessageCode.Success)
                {
                    return; //Do nothing if TG reports Successful status, since this message is unnecessary (as SFS either reports Info, Warn or Exception).
                }
                lock (o_log_locker)
                {
                    var strErrorMessage = message;
                    if (!System.Enum.IsDefined(typeof(TgMessageCode), severity))
                    {
                        var unknownMsg = String.Format("Unknown TG message code '{0}'. Message: {1}", severity, strErrorMessage);
                        Logger.Error("TG dll error", message: unknownMsg);
                    }
                    else
                    {
                        TgMessageCode pubLogseverity = (TgMessageCode)severity;
                        // The native message text serves both as the title suffix and as the
                        // detail.
                        var title = "TG dll " + strErrorMessage;
                        switch (pubLogseverity)
                        {
                            case TgMessageCode.Information:
                                //Do nothing because we don't care about TG's "Information" messages.
                                break;
                            case TgMessageCode.Warning:
                                Logger.Warn(title, message: strErrorMessage, messageAsDetail: strErrorMessage, operationType: OperationTypeEnum.System, operation: OperationEnum.TGWarning);
                                break;
                            case TgMessageCode.Error:
                            default:
                                Logger.Error(title, message: strErrorMessage, messageAsDetail: strErrorMessage, operationType: OperationTypeEnum.System, operation: OperationEnum.TGError);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex) //Must catch all exceptions to avoid exceptions passing back to TG.
            {
                Logger.Error("tg.dll - DoLogWork: " + Logger.ParseException(ex), message: null);
            }
        }
        /// <summary>
        /// Resolves a map handle to a layer file path for the library. An empty handle or name, no
        /// matching layer, an empty path or any exception all give "\0"; a match returns the path
        /// with a trailing NUL. Example: a layer whose TileData holds
        /// &lt;maphandle&gt;abc&lt;/maphandle&gt;, asked for handle "abc", returns its
        /// GetFullPath() plus NUL.
        /// </summary>
        static private string DoGetMptPath(string pGuid, string MapName)
        {
            try
            {
                Logger.Debug("Start DoGetMptPath: guid " + pGuid + ", MapName " + MapName, logLevel: LogLevel.Debug);
                if (string.IsNullOrEmpty(pGuid) || string.IsNullOrEmpty(MapName))
                {
                    return "\0";
                }
                // No HttpContext exists in a native callback, so the lookup runs without a current
                // site.
                var layers = GetLayersByMapName(MapName, null);

                string FETCH_MAPHANDLE_REGEX = @"<maphandle>([^<]+)</maphandle>";

                Match guidMatch;
                foreach (var layer in layers)
                {
                    // TileData is trimmed and the tag match ignores case, but the captured handle
                    // must equal pGuid exactly.
                    guidMatch = Regex.Match((layer.CatalogItem.TileData ?? "").Trim(), FETCH_MAPHANDLE_REGEX, RegexOptions.IgnoreCase);
                    if (guidMatch.Success && pGuid == guidMatch.Groups[1].Value)
                    {
                        var fullPath = layer.CatalogItem.GetFullPath();
                        if (!string.IsNullOrEmpty(fullPath))
                        {
                            Logger.Debug($"Return DoGetMptPath: guid {pGuid}, MapName {MapName}, fullPath {fullPath}", logLevel: LogLevel.Debug);
                            return fullPath + "\0";
                        }
                    }
                }
            }
            catch (Exception ex) //Must catch all exceptions to avoid exceptions passing back to TG.
            {
                Logger.Error($"tg.dll - DoGetMptPath, Map Name: {MapName}, Guid: {(pGuid == null ? "NULL" : pGuid.ToString())}", ex);
            }
            Logger.Debug($"Return2 DoGetMptPath: guid {pGuid}, MapName {MapName}, fullPath ", logLevel: LogLevel.Debug);
            return "\0";
        }

        #endregion

        #region TG Helper Methods
        /// <summary>
        /// Strips one trailing .mpt, .tbp or .cpt, ignoring case, before the lookup: "City.MPT"
        /// becomes "City" and "a.b.tbp" becomes "a.b", while other names pass through unchanged. An
        /// empty name gives an empty list.
        /// </summary>
        public static List<Layer> GetLayersByMapName(string mapName, HttpContext context)
        {
            List<Layer> layers = new List<Layer>();
            if (string.IsNullOrEmpty(mapName))
                return layers;

            var mptMatch = Regex.Match(mapName, @"^([\s\S]+)(\.mpt|\.tbp|\.cpt)$", RegexOptions.IgnoreCase);
            if (mptMatch.Success)
            {
                layers = GetLayersByMapNameInternal(mptMatch.Groups[1].Value, context);
            }
            else
            {
                layers = GetLayersByMapNameInternal(mapName, context);
            }
            return layers;
        }

        private static List<Layer> GetLayersByMapNameInternal(string mapName, HttpContext context)
        {
            // The site comes from the request only when a context is given; the result holds at
            // most one layer.
            var site = context != null ? SFSSettings.Instance.GetCurrentServerSite(context) : null;
            var layer = SFSSettings.Instance.GetLayer(site, mapName);
            return layer != null ? new List<Layer> { layer } : new List<Layer>();
        }
        #endregion
    }
}

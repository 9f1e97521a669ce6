/*
 * Serves WMS and WMTS image blocks from a Terragate server. It reads the server's WMS 1.3.0
 * capabilities XML for layer metadata and hands each image request to a native proxy library. The
 * static constructor runs once before any use of the class. It loads that library, binds its three
 * exports, loads an optional client certificate and pushes the rendering parameters through
 * SetParam, in that order. Each instance turns its URL into a host string and an SSL flag,
 * downloads the capabilities document on demand and keeps the matching Layer element for the
 * bounding box, property, SRS and GUID queries. GetData marshals a request into the native
 * GetBlock call and turns its result code into bytes or an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.SFSDataAdapters
{
    [DataAdapter]
    [LocalizedName("Terragate_Name")]
    public class SFSDataAdapterTerragate : SFSDataAdapter, IWMSDataProvider, IWMTSDataProvider
    {
        /// <summary>
        /// Used when the matching app setting is missing or is not an integer; the value is passed
        /// through SetParam to the native library unchanged.
        /// </summary>
        const int DEFAULT_THREAD_COUNT = -1;
        const int DEFAULT_MEMORY_USAGE = -1;
        const int DEFAULT_RETRIES = -1;

        /// <summary>
        /// Bit flags and result codes shared with the native GetBlock; GetData treats
        /// WMS_ERROR_IS_INFLATED and WMS_ERROR_NOT_OPTIMIZED_FORMAT differently from every other
        /// nonzero code.
        /// </summary>
        const int WMS_FLAG_PREVIEW = 1;
        const int WMS_FLAG_OPTIMIZED_ONLY = 2;
        const int WMS_ERROR_GENERIC = -1;
        const int WMS_ERROR_IS_INFLATED = -2;
        const int WMS_ERROR_NOT_OPTIMIZED_FORMAT = -3;

        /// <summary>
        /// Sequential layout so the four doubles match the rectangle that GetBlock receives by
        /// reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct dRect2D
        {
            public double x1;
            public double y1;
            public double x2;
            public double y2;

            /// <summary>
            /// Normalizes the corners so that x1 &lt;= x2 and y1 &lt;= y2, whatever the LayerBlock
            /// order. For example, a block built as (10, 50, 20, 40) becomes x1=10, x2=20, y1=40,
            /// y2=50.
            /// </summary>
            public dRect2D(LayerBlock layerBlock)
            {
                x1 = Math.Min(layerBlock.x1, layerBlock.x2);
                x2 = Math.Max(layerBlock.x1, layerBlock.x2);
                y1 = Math.Min(layerBlock.y1, layerBlock.y2);
                y2 = Math.Max(layerBlock.y1, layerBlock.y2);
            }
        }

        /// <summary>
        /// GetBlock fills pOutBuffer and overwrites pOutBufferSize with the byte count it wrote,
        /// either image data or an error message. String arguments go through the custom TChar
        /// marshaller, and a zero return means success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private delegate int GetBlockDelegate(byte[] pOutBuffer, ref int pOutBufferSize, out IntPtr pContentType, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string pOutputFormat, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string MapName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string ServerName, bool useSSL, int Width, int Height, ref dRect2D requestedBBox, ref dRect2D bbox, bool transparent, int bgColor, int langID, int flags, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "IxvaTo.Common.SGStringTCharMarshaller, IxvaTo.Common")] string QueryString);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private delegate int SetParamDelegate(int ThreadCount, int MemUsage, int JpegQuality, int ImageQuality,int MaxImageSize, int Retries);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private delegate int UnInitDelegate();


        /// <summary>
        /// Bound once by InitializeWMSProxy and shared by every instance; they stay null until the
        /// static constructor has run.
        /// </summary>
        static GetBlockDelegate GetBlock;
        static UnInitDelegate UnInit;
        static SetParamDelegate SetParam;
        static IntPtr _wmsProxyDll = IntPtr.Zero;
        private static int _threadCount = DEFAULT_THREAD_COUNT;
        private static int _memUsage = DEFAULT_MEMORY_USAGE;
        private static int _retries = DEFAULT_RETRIES;
        /// <summary>
        /// Starts empty, so requests carry no client certificate unless InitializeCertificate finds
        /// one.
        /// </summary>
        private static X509Certificate2Collection _certificateCollection = new X509Certificate2Collection();

        /// <summary>
        /// Settings are read first so SetParam later gets the configured values. On Linux the bare
        /// library name is resolved through the loader's search path, while on Windows a full path
        /// under NativeHelper.NativeDirectory is used.
        /// </summary>
        static void InitializeWMSProxy()
        {
            _memUsage = GetAppSettingOrDefault("WMSMemoryUsage", DEFAULT_MEMORY_USAGE);
            _retries = GetAppSettingOrDefault("WMSRetries", DEFAULT_RETRIES);
            _threadCount = GetAppSettingOrDefault("WMSThreadCount", DEFAULT_THREAD_COUNT);

            DllLoadUtils loaderImpl = !RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ?
                (DllLoadUtils)new DllLoadUtilsWindows() :
                new DllLoadUtilsLinux();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                _wmsProxyDll = loaderImpl.LoadLibrary("libWmsProxy.so");
            }
            else
            {
                _wmsProxyDll = loaderImpl.LoadLibrary(Path.Combine(NativeHelper.NativeDirectory, "wmsProxy.dll"));
            }

            if (_wmsProxyDll == IntPtr.Zero)
            {
                // A zero handle means the load failed; the last Win32 error is wrapped so the OS
                // reason survives.
                throw new Exception("Error loading wmsProxy.dll.", new Win32Exception(Marshal.GetLastWin32Error()));
            }

            // Each lookup throws if its export is missing, which aborts the static constructor and
            // leaves the class unusable.
            GetBlock = GetFunctionPointer<GetBlockDelegate>(_wmsProxyDll, "GetBlock");
            UnInit = GetFunctionPointer<UnInitDelegate>(_wmsProxyDll, "WmsUnInit");
            SetParam = GetFunctionPointer<SetParamDelegate>(_wmsProxyDll, "WmsSetParam");
        }

        /// <summary>
        /// Loads a function pointer of the specified type from the unmanaged dll.
        /// </summary>
        static T GetFunctionPointer<T>(IntPtr dll, string functionName)
        {
            DllLoadUtils loaderImpl = !RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ?
                (DllLoadUtils)new DllLoadUtilsWindows() :
                new DllLoadUtilsLinux();

            IntPtr functionPointer = loaderImpl.GetProcAddress(dll, functionName);

            if (functionPointer == IntPtr.Zero)
            {
                throw new Exception("Error loading " + functionName + " function.", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            // The double cast through object is needed because a Delegate cannot be converted
            // directly to an unconstrained generic T.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(T));
        }

        //
        // Summary: Returns the value of the specified setting, expressed
        // as an int. If the setting does not exist, or if the setting value
        // not parseable as an int, returns the passed default value.
        static int GetAppSettingOrDefault(string settingName, int defaultValue)
        {
            try
            {
                int value = defaultValue;

                // TryParse also returns false for a null setting. For example, "abc" or a missing
                // key yields defaultValue, while "4" yields 4.
                if (!int.TryParse(SGConfigurationManager.AppSettings[settingName], out value))
                {
                    return defaultValue;
                }

                return value;
            }
            catch (ConfigurationErrorsException)
            {
                // the required setting doesn't exist, return default
                return defaultValue;
            }
        }

        /// <summary>
        /// Combines the per-call quality values with the static thread, memory and retry settings;
        /// SetParam must already be bound, which the static constructor ensures.
        /// </summary>
        public static void UpdateParameters(int jpegQuality, int imageQuality, int maxImageSize)
        {
            SetParam(_threadCount, _memUsage, jpegQuality, imageQuality, maxImageSize, _retries);
        }

        /// <summary>
        /// UnInit is checked for null in case binding never completed; the library handle is then
        /// released through the platform loader.
        /// </summary>
        public static void Teardown()
        {
            if (UnInit != null)
            {
                UnInit();
            }

            DllLoadUtils loaderImpl = !RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ?
                (DllLoadUtils)new DllLoadUtilsWindows() :
                new DllLoadUtilsLinux();

            loaderImpl.FreeLibrary(_wmsProxyDll);
        }

        /// <summary>
        /// The proxy must be loaded before UpdateParameters because that calls SetParam, and the
        /// certificate must be loaded before any download attaches it. An exception here surfaces
        /// as a TypeInitializationException on every later use of the class.
        /// </summary>
        static SFSDataAdapterTerragate()
        {
            InitializeWMSProxy();

            InitializeCertificate();

            //This will call SetParam
            UpdateParameters(
                (int)GlobalSettings.Settings["WMSJpegQuality"],
                (int)GlobalSettings.Settings["WMSImageQuality"],
                (int)GlobalSettings.Settings["WMSMaximumImageSize"]);
        }

        /// <summary>
        /// Runs only when WMSCertificateName is set. The store name defaults to My, and any failure
        /// to parse WMSCertificateStore is swallowed so the default stays in place.
        /// </summary>
        private static void InitializeCertificate()
        {
            string subject = SGConfigurationManager.AppSettings["WMSCertificateName"];
            if (!string.IsNullOrEmpty(subject))
            {

                StoreName storeName = StoreName.My;
                try
                {
                    if (ExtensionMethods.TryEnumParse<StoreName>(SGConfigurationManager.AppSettings["WMSCertificateStore"], out StoreName s))
                    {
                        storeName = s;
                    }
                }
                catch
                {
                }

                X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
                // OpenExistingOnly makes Open throw instead of creating the LocalMachine store
                // when it does not exist.
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly is false, so certificates matching the subject name are kept even if
                // they fail chain validation.
                _certificateCollection = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false);
            }
        }

        /// <summary>
        /// Shared across all instances and changed only through Interlocked, so concurrent GetData
        /// calls report a consistent count.
        /// </summary>
        private static int currentActiveRequests = 0;
        string TerragateServer { get; set; }
        string TerragateUrl { get; set; }
        bool UseSSL {get; set; }

        public SFSDataAdapterTerragate([LocalizedName("Terragate_Url")] string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                // nothing to do
                return;
            }

            string updatedUrl = url;
            if (!updatedUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                updatedUrl = "http://" + url;
            }
            var uri = new Uri(updatedUrl, UriKind.Absolute);
            TerragateUrl = uri.AbsoluteUri;

            if (uri.IsDefaultPort)
            {
                TerragateServer = uri.Host;
            }
            else
            {
                TerragateServer = uri.Host + ":" + uri.Port;
            }

            UseSSL = uri.Scheme == "https";
        }
        /// <summary>
        /// Reads the four EX_GeographicBoundingBox children of the cached Layer element and passes
        /// them as west, north, east, south with invariant-culture parsing.
        /// </summary>
        public override LayerBlock GetLatLonBoundingBox()
        {
            if (_layer == null)
                ReadLayerData();

            var bbox =  _layer.SelectSingleNode("wms:EX_GeographicBoundingBox", _nsManager);
            if (bbox == null)
                throw new Exception(Localization.L._("Terragate_ErrorReadingBBox"));


            return new LayerBlock(
                    double.Parse(bbox.SelectSingleNode("wms:westBoundLongitude", _nsManager).InnerText,
                    CultureInfo.InvariantCulture),
                    double.Parse(bbox.SelectSingleNode("wms:northBoundLatitude", _nsManager).InnerText,
                    CultureInfo.InvariantCulture),
                    double.Parse(bbox.SelectSingleNode("wms:eastBoundLongitude", _nsManager).InnerText,
                    CultureInfo.InvariantCulture),
                    double.Parse(bbox.SelectSingleNode("wms:southBoundLatitude", _nsManager).InnerText,
                    CultureInfo.InvariantCulture),
                    true);
        }

        /// <summary>
        /// _layer holds the Layer element, the parent of the matching Name, not the Name node
        /// itself.
        /// </summary>
        XmlDocument _capabilitiesXml;
        XmlNamespaceManager _nsManager;
        XmlNode _layer;
        /// <summary>
        /// Uses the first BoundingBox child of the layer; the final flag is true only when its CRS
        /// attribute is exactly "EPSG:4326".
        /// </summary>
        public override LayerBlock GetBoundingBox()
        {
            if (_layer == null)
                ReadLayerData();

            var bbox =  _layer.SelectSingleNode("wms:BoundingBox", _nsManager);

            return new LayerBlock(
                    double.Parse(bbox.Attributes["minx"].Value, CultureInfo.InvariantCulture),
                    double.Parse(bbox.Attributes["maxy"].Value, CultureInfo.InvariantCulture),
                    double.Parse(bbox.Attributes["maxx"].Value, CultureInfo.InvariantCulture),
                    double.Parse(bbox.Attributes["miny"].Value, CultureInfo.InvariantCulture),
                    bbox.Attributes["CRS"].Value == "EPSG:4326");
        }

        /// <summary>
        /// The suffix test is case-sensitive: "dem.E.mpt" is elevation, "dem.e.mpt" is imagery.
        /// </summary>
        public override LayerType GetLayerType()
        {
            if (_layerInfo.ID.EndsWith(".E.mpt") || _layerInfo.ID.EndsWith(".E.tbp"))
            {
                return LayerType.Elevation;
            }
            return LayerType.Imagery;
        }

        public override List<LayerAttribute> GetAttributes()
        {
            return new List<LayerAttribute>();
        }
        public override void OpenConnection()
        {
            ReadCapabilitiesDocument();
        }

        /// <summary>
        /// Uses a 30-second timeout. The "wms" prefix must be registered because every XPath query
        /// in this class is namespace-qualified.
        /// </summary>
        void ReadCapabilitiesDocument()
        {
            string wmsCapabilities = DownloadStringWithTimeout(
                this.TerragateUrl + "WMS_Capabilities?request=GetCapabilities&Version=1.3.0&Service=WMS", 30 * 1000);

            _capabilitiesXml = new XmlDocument();
            _capabilitiesXml.LoadXml(wmsCapabilities);
            _nsManager = new XmlNamespaceManager(_capabilitiesXml.NameTable);
            _nsManager.AddNamespace("wms", "http://www.opengis.net/wms");
        }

        /// <summary>
        /// Results sit in the process-wide MemoryCache keyed by the full URL for one minute, so
        /// instances opened within that window share one download. The response is always decoded
        /// as UTF-8, and default credentials plus any loaded client certificates are sent.
        /// </summary>
        private static string DownloadStringWithTimeout(string url, int timeout)
        {
            string cachedResult = System.Runtime.Caching.MemoryCache.Default.Get(url) as string;
            if (cachedResult != null)
            {
                return cachedResult;
            }

            HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(url);
            wReq.Method = "GET";
            wReq.UseDefaultCredentials = true;
            wReq.Timeout = timeout;

            wReq.ClientCertificates.AddRange(_certificateCollection);
            wReq.Credentials = CredentialCache.DefaultCredentials;

            using (Stream s = wReq.GetResponse().GetResponseStream())
            {
                string result = new StreamReader(s, Encoding.UTF8).ReadToEnd();
                // MemoryCache.Add leaves an existing entry in place, so a concurrent download of
                // the same URL does not replace the cached string.
                System.Runtime.Caching.MemoryCache.Default.Add(url, result, new System.Runtime.Caching.CacheItemPolicy
                {
                    AbsoluteExpiration = new DateTimeOffset(DateTime.UtcNow).AddMinutes(1)
                });
                return result;
            }
        }

        /// <summary>
        /// Clearing both fields makes the next metadata call fetch the capabilities and layer
        /// again, served from the cache if within a minute.
        /// </summary>
        public override void CloseConnection()
        {
            _capabilitiesXml = null;
            _layer = null;
        }

        /// <summary>
        /// Walks Layer elements at any depth. Group layers without a Name are skipped, and the name
        /// text serves as both ID and display name.
        /// </summary>
        public override List<LayerInfo> GetLayersList()
        {
            if (_capabilitiesXml == null)
                ReadCapabilitiesDocument();

            List<LayerInfo> layerIds = new List<LayerInfo>();
            foreach (XmlNode layerNode in _capabilitiesXml.SelectNodes("//wms:Layer", _nsManager))
            {
                var nameNode = layerNode.SelectSingleNode("wms:Name", _nsManager);
                if (nameNode == null)
                    continue;
                var id = nameNode.InnerText;
                layerIds.Add(new LayerInfo(id, id));
            }
            return layerIds;
        }

        /// <summary>
        /// Reports the adapter as usable without any check and with an empty reason.
        /// </summary>
        public override bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Adds the resx and resy attributes of the first BoundingBox and the layer GUID to the
        /// base properties.
        /// </summary>
        public override SerializableStringDictionary<object> GetLayerProperties()
        {
            var result = base.GetLayerProperties();

            if (_layer == null)
                ReadLayerData();

            var bbox = _layer.SelectSingleNode("wms:BoundingBox", _nsManager);
            result.Add(LayerProperties.WMS_ResolutionX, double.Parse(bbox.Attributes["resx"].Value, CultureInfo.InvariantCulture));
            result.Add(LayerProperties.WMS_ResolutionY, double.Parse(bbox.Attributes["resy"].Value, CultureInfo.InvariantCulture));

            result.Add(LayerProperties.WMS_GUID, GetGuid());

            return result;
        }

        /// <summary>
        /// Takes the first Name whose text equals the layer ID exactly, then steps up to its parent
        /// Layer. A missing layer raises a localized error that includes the ID.
        /// </summary>
        private void ReadLayerData()
        {
            if (_capabilitiesXml == null)
            {
                OpenConnection();
            }

            _layer = null;
            foreach (XmlNode nameNode in _capabilitiesXml.SelectNodes("//wms:Layer/wms:Name", _nsManager))
            {
                if (nameNode.InnerText == _layerInfo.ID)
                {
                    _layer = nameNode;
                    break;
                }
            }

            if (_layer == null)
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Localization.L._("Terragate_LayerNotFound"), _layerInfo.ID));
            }
            _layer = _layer.ParentNode;
        }

        /// <summary>
        /// Only CRS elements directly under this layer are listed, and CRS:84 is excluded.
        /// </summary>
        public override List<string> GetSupportedSRSList(string defaultWKT)
        {
            if (_layer == null)
                ReadLayerData();

            List<string> result = new List<string>();
            foreach (XmlNode crsNode in _layer.SelectNodes("wms:CRS", _nsManager))
            {
                if (crsNode.InnerText != "CRS:84")
                {
                    result.Add(crsNode.InnerText);
                }
            }

            return result;
        }

        /// <summary>
        /// The buffer allows 3 bytes per pixel plus 8 KB: for 256x256 that is 196608 + 8192 =
        /// 204800 bytes. Only the first id and the first clipping box are used.
        /// </summary>
        public byte[] GetData(List<string> ids, LayerBlock requestedBoundingBox, List<LayerBlock> clippingBBoxes, string format, int width, int height, bool transparent, int bgColor, string queryParams, out string contentType, string fullUrl = null, int? flags = 0)
        {
            int outBufferSize = width * height * 3 + 1024 * 8;
            Byte[] outBuffer = new Byte[outBufferSize];
            IntPtr iPtrContentType = IntPtr.Zero;
            contentType = null;

            dRect2D bbox = new dRect2D(requestedBoundingBox);
            dRect2D clippingBBox = new dRect2D(clippingBBoxes[0]);

            if (flags == null)
            {
                flags = 0;
            }

            string layer = ids[0].Trim();
            // If the layer name is an existing local file, "." is sent as the server name instead
            // of TerragateServer.
            bool isFilePath = File.Exists(layer);

            Match match = Regex.Match(layer ?? "", @"\.(mpt|tbp|xml)$", RegexOptions.IgnoreCase);
            string elevSuffix = ".I";

            // Picks ".E" when queryParams holds a layer or layers value ending in ".e", optionally
            // followed by .mpt, .tbp or .xml; for example "?layers=dem.e.mpt" matches.
            if (!string.IsNullOrWhiteSpace(queryParams) &&
                Regex.Match(queryParams, @"[?&]layers?[=][^&]+[.][e]([.](mpt|tbp|xml))?([&]|$)", RegexOptions.IgnoreCase).Success)

            {
                elevSuffix = ".E";
            }

            if (match.Success)
            {
                // Inserts the suffix before the four-character extension: "terrain.mpt" becomes
                // "terrain.I.mpt".
                layer = layer.Substring(0, layer.Length - 4) + elevSuffix +
                    layer.Substring(layer.Length - 4);
            }

            Logger.Debug(string.Format("SFSDataAdapterTerragate.GetData() start: {0}, bbox: {1}", layer, requestedBoundingBox.ToString()), logLevel: LogLevel.Debug);

            if (fullUrl != null)
            {
                // The active-request counter is incremented and decremented only when fullUrl is
                // given, bracketing the native call.
                Logger.Admin("Total Active WMS Requests: " + Interlocked.Increment(ref currentActiveRequests) + ", WMS request start: " + fullUrl);
            }

            // The current thread culture's LCID is passed as the language ID, and flags has
            // already been defaulted from null to 0.
            int res = GetBlock(outBuffer, ref outBufferSize, out iPtrContentType, format, layer, isFilePath ? "." : TerragateServer, UseSSL, width, height, ref bbox, ref clippingBBox, transparent, bgColor,
                System.Threading.Thread.CurrentThread.CurrentCulture.LCID, flags.Value, queryParams);

            try
            {
                // The content type comes back as a native UTF-16 pointer; a read failure is
                // ignored and contentType stays null.
                contentType  = Marshal.PtrToStringUni(iPtrContentType);
            }
            catch
            {
            }

            if (fullUrl != null)
            {
                Logger.Admin("Total Active WMS Requests: " + Interlocked.Decrement(ref currentActiveRequests) + ", WMS request end: " + fullUrl);
            }

            Logger.Debug(string.Format("SFSDataAdapterTerragate.GetData() end: {0}, bbox: {1}", layer, requestedBoundingBox.ToString()), logLevel: LogLevel.Debug);


            if (res != 0)
            {
                // On failure the buffer holds a UTF-16 error message whose byte length GetBlock
                // wrote into outBufferSize.
                string error = Encoding.Unicode.GetString(outBuffer, 0, outBufferSize);
                if (res != WMS_ERROR_IS_INFLATED && res != WMS_ERROR_NOT_OPTIMIZED_FORMAT)
                {
                    Logger.Error("wmsproxy error: " + res.ToString(), null, error);
                    throw new Exception(error);
                }
                else
                {
                    // The inflated and not-optimized codes are not logged here, and the
                    // IgnoreSGLogger flag marks the exception so callers can skip logging it.
                    Exception ex = new Exception(error);
                    ex.Data["IgnoreSGLogger"] = true;
                    throw ex;
                }
            }

            // Trims the buffer to the byte count GetBlock reported.
            Array.Resize(ref outBuffer, outBufferSize);
            return outBuffer;
        }

        public byte[] GetData(string id, LayerBlock bbox, int width, int height, string format, string queryParams, out string contentType, int? flags = null)
        {
            // Uses the request box as the clip box, transparency on and background 0. fullUrl is
            // null, so this path is not counted in the active-request log.
            return GetData(new List<string>() { id }, bbox, new List<LayerBlock> { bbox }, format, width, height, true, 0, queryParams, out contentType, null, flags: flags);
        }

        /// <summary>
        /// Looks for a keyword starting with "MptGuid=" and parses the rest as a GUID, which throws
        /// if malformed. Without such a keyword it falls back to the base GUID.
        /// </summary>
        public override Guid GetGuid()
        {
            if (_layer == null)
                ReadLayerData();

            foreach (XmlNode keywordNode in _layer.SelectNodes("wms:KeywordList/wms:Keyword", _nsManager))
            {
                if (keywordNode.InnerText.StartsWith("MptGuid="))
                {
                    return Guid.Parse(keywordNode.InnerText.Substring("MptGuid=".Length));
                }
            }
            return base.GetGuid();
        }

        /// <summary>
        /// No well-known text is provided for this adapter.
        /// </summary>
        public override string GetWellKnowText()
        {
            return null;
        }
    }
}

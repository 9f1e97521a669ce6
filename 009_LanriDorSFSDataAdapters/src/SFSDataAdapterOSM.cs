/*
 * Serves imagery by passing requests to a native library that is loaded once per process. The
 * static constructor reads three integer tuning values from application settings, loads
 * wmsProxy.dll from the native directory and binds its exports to delegates held in static fields.
 * UpdateParameters pushes the stored values into the library along with the caller's quality
 * limits. GetData calls the bound block function with a buffer that it allocates, and Teardown
 * uninitialises and frees the library. Instances hold only a folder path, whose XML files, found
 * recursively, become the layer list; bounds and layer type are fixed, and layer properties fall
 * back to fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This Class is used by SFS to get OSM imagery data.
    /// </summary>
    [DataAdapter]
    [LocalizedName("OSM")]
    public class SFSDataAdapterOSM : SFSDataAdapter, IWMTSDataProvider
    {
        /// <summary>
        /// Delegates bound to the library's exports by InitializeWMSProxy; being static, they are
        /// shared by every instance of the adapter.
        /// </summary>
        private static GetBlockDelegate GetBlock;
        private static GetOsmBlockDelegate GetOsmBlock;
        private static UnInitDelegate UnInit;
        private static SetParamDelegate SetParam;
        /// <summary>
        /// Module handle returned by LoadLibrary and released in Teardown.
        /// </summary>
        private static IntPtr _wmsProxyDll = IntPtr.Zero;

        /// <summary>
        /// -1 is what reaches the native side when a setting is missing or not an integer.
        /// </summary>
        private const int DEFAULT_THREAD_COUNT = -1;
        private const int DEFAULT_MEMORY_USAGE = -1;
        private const int DEFAULT_RETRIES      = -1;

        /// <summary>
        /// Read once during type initialisation and reused on every UpdateParameters call.
        /// </summary>
        private static int _threadCount = DEFAULT_THREAD_COUNT;
        private static int _memUsage = DEFAULT_MEMORY_USAGE;
        private static int _retries = DEFAULT_RETRIES;

        private static void InitializeWMSProxy()
        {
            _memUsage = GetAppSettingOrDefault("WMSMemoryUsage", DEFAULT_MEMORY_USAGE);
            _retries = GetAppSettingOrDefault("WMSRetries", DEFAULT_RETRIES );
                 
            _threadCount = GetAppSettingOrDefault("WMSThreadCount", DEFAULT_THREAD_COUNT);

            // Load WMSProxy library
            _wmsProxyDll = NativeMethods.LoadLibrary(Path.Combine(NativeHelper.NativeDirectory, "wmsProxy.dll"));
            if (_wmsProxyDll == IntPtr.Zero)
            {
                // LoadLibrary is declared with SetLastError, so the Win32 error read here belongs
                // to the failed load.
                throw new Exception("Error loading wmsProxy.dll.", new Win32Exception(Marshal.GetLastWin32Error()));
            }

            // The strings are the library's export names and can differ from the field names, as
            // with GetOSMBlock and WmsUnInit; any missing export throws, which ends the static
            // constructor with an exception.
            GetBlock = GetFunctionPointer<GetBlockDelegate>(_wmsProxyDll, "GetBlock");
            GetOsmBlock = GetFunctionPointer<GetOsmBlockDelegate>(_wmsProxyDll, "GetOSMBlock");
            UnInit = GetFunctionPointer<UnInitDelegate>(_wmsProxyDll, "WmsUnInit");
            SetParam = GetFunctionPointer<SetParamDelegate>(_wmsProxyDll, "WmsSetParam");
        }

        private static T GetFunctionPointer<T>(IntPtr dll, string functionName)
        {
            IntPtr ptr = NativeMethods.GetProcAddress(dll, functionName);
            if (ptr == IntPtr.Zero)
            {
                throw new Exception("Error loading " + functionName + " function.", new Win32Exception(Marshal.GetLastWin32Error()));
            }

            // GetDelegateForFunctionPointer returns Delegate, so the cast passes through object to
            // reach the generic T.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(ptr, typeof(T));
        }

        /// <summary>
        /// Returns the setting parsed as an int, or defaultValue when the value is null or
        /// non-numeric or the configuration cannot be read; for example "4" gives 4 and "four"
        /// gives the default.
        /// </summary>
        private static int GetAppSettingOrDefault(string settingName, int defaultValue)
        {
            int resultValue = defaultValue;

            try
            {
                // TryParse sets resultValue to 0 on failure, which is why the default is returned
                // explicitly instead of resultValue.
                if (!int.TryParse(SGConfigurationManager.AppSettings[settingName], out resultValue))
                    return defaultValue;

                return resultValue;
            }
            catch (ConfigurationErrorsException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Only the three quality arguments come from the caller; thread count, memory usage and
        /// retries are the values read at type initialisation, passed in the order the native
        /// signature declares.
        /// </summary>
        public static void UpdateParameters(int jpegQuality, int imageQuality, int maxImageSize)
        {
            SetParam(_threadCount, _memUsage, jpegQuality, imageQuality, maxImageSize, _retries);
        }

        /// <summary>
        /// Passed by reference to the native block call; C# structs default to sequential layout,
        /// so the four doubles must stay in this order to match the native rectangle.
        /// </summary>
        private struct dRect2D
        {
#pragma warning disable 649
            public double x1;
            public double y1;
            public double x2;
            public double y2;
#pragma warning restore 649

            /// <summary>
            /// Normalises corners so that x1&lt;=x2 and y1&lt;=y2 whatever order the block uses;
            /// for example x1=10, x2=-5 gives x1=-5, x2=10.
            /// </summary>
            public dRect2D(LayerBlock layerBlock)
            {
                this.x1 = Math.Min(layerBlock.x1, layerBlock.x2);
                this.x2 = Math.Max(layerBlock.x1, layerBlock.x2);
                this.y1 = Math.Min(layerBlock.y1, layerBlock.y2);
                this.y2 = Math.Max(layerBlock.y1, layerBlock.y2);
            }
        }

       
        /// <summary>
        /// Calls the library's uninit export, then unloads it; afterwards the bound delegates point
        /// into freed memory, so nothing may call into the library again.
        /// </summary>
        public static void Teardown()
        {
            if (UnInit != null)
            {
                UnInit();
            }

            NativeMethods.FreeLibrary(_wmsProxyDll);
        }

        /// <summary>
        /// Runs once before first use of the type, so a missing DLL or export surfaces as a
        /// TypeInitializationException at that first use.
        /// </summary>
        static SFSDataAdapterOSM()
        {
            InitializeWMSProxy();
        }

        #region Properties

        private string FolderPath { get; set; }

        #endregion

        #region Abstract Methods Implementation

        public override void CloseConnection()
        {
        }

        /// <summary>
        /// Only checks that the folder exists and keeps no handle, which is why CloseConnection has
        /// nothing to release.
        /// </summary>
        public override void OpenConnection()
        {
            if (!Directory.Exists(FolderPath))
                throw new DirectoryNotFoundException(string.Format(
                    CultureInfo.CurrentCulture,
                    Localization.L._("FolderBase_DirectoryDoesNotExists"),
                    FolderPath));
        }

        /// <summary>
        /// A null or empty path leaves FolderPath unset.
        /// </summary>
        public SFSDataAdapterOSM([LocalizedName("Path")]string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            FolderPath = path;
        }

        /// <summary>
        /// Reports the whole globe, -180 to 180 and 90 to -90, regardless of the folder contents.
        /// </summary>
        public override LayerBlock GetLatLonBoundingBox()
        {
            return new LayerBlock(-180, 90, 180, -90);
        }

        public override LayerBlock GetBoundingBox()
        {
            return new LayerBlock(-180, 90, 180, -90);
        }

        public override LayerType GetLayerType()
        {
            return LayerType.Imagery;
        }

        public override List<LayerAttribute> GetAttributes()
        {
            return new List<LayerAttribute>();
        }

        /// <summary>
        /// Each XML file under the folder becomes a layer whose ID is its path relative to the
        /// folder and whose name is the file name without extension; for example, folder C:\maps\
        /// and file C:\maps\a\roads.xml give ID a\roads.xml and name roads.
        /// </summary>
        public override List<LayerInfo> GetLayersList()
        {
            List<LayerInfo> layerInfos = new List<LayerInfo>();
            // The trailing backslash lets the Replace below strip the separator too, so IDs do not
            // start with one; this also changes FolderPath for later calls.
            if (!FolderPath.EndsWith("\\")) FolderPath += "\\";
            string[] filePaths = Directory.GetFiles(FolderPath, "*.xml", SearchOption.AllDirectories);

            foreach (var path in filePaths)
            {
                string name = Path.GetFileNameWithoutExtension(path);
                var id = path.Replace(FolderPath, string.Empty);
                layerInfos.Add(new LayerInfo {ID = id, Name = name});
            }

            return layerInfos;
        }

        /// <summary>
        /// Performs no check and always reports the adapter as usable.
        /// </summary>
        public override bool CanBeUsed(out string failReason)
        {
            failReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Below default properties were calculated from
        /// https://api.os.uk/maps/raster/v1/zxy/Road_3857/%7Bz%7D/%7Bx%7D/%7By%7D.png test layer 
        /// </summary>
        public override SerializableStringDictionary<object> GetLayerProperties()
        {
            // Defaults are added only for keys the base properties lack, so values already present
            // win; both resolutions default to 0.
            var baseProperties = base.GetLayerProperties();
            const string defaultMapInfo = "<MapInfo>" +
                                       "<BestMpp>6.7055225372314453E-007</BestMpp>" +
                                       "<Levels>22</Levels>" +
                                       "<MapFormat>png</MapFormat>" +
                                       "</MapInfo>";

            if (!baseProperties.ContainsKey(LayerProperties.WMS_TileData))
                baseProperties.Add(LayerProperties.WMS_TileData, defaultMapInfo);

            if (!baseProperties.ContainsKey(LayerProperties.WMS_ResolutionX))
                baseProperties.Add(LayerProperties.WMS_ResolutionX, 0);

            if (!baseProperties.ContainsKey(LayerProperties.WMS_ResolutionY))
                baseProperties.Add(LayerProperties.WMS_ResolutionY, 0);

            return baseProperties;
        }

        /// <summary>
        /// With a WKT the list holds only the authority code derived from it; with null it holds
        /// EPSG:4326.
        /// </summary>
        public override List<string> GetSupportedSRSList(string defaultWKT)
        {
            List<string> supportedSRSList = new List<string>();

            if (defaultWKT != null)
            {
                string srsCode = GdalLayer.GetProjecitonAuthorityNameAndCode(defaultWKT);
                supportedSRSList.Add(srsCode);
            }
            else
            {
                supportedSRSList.Add("EPSG:4326");
            }

            return supportedSRSList;
        }

        /// <summary>
        /// Allocates a buffer, lets the native GetOSMBlock fill it and report the used length
        /// through imageBufferSize, then trims the array to that length; format, queryParams and
        /// flags are not passed on, and contentType is always returned null.
        /// </summary>
        public byte[] GetData(string id, LayerBlock bbox, int width, int height, string format, string queryParams, out string contentType,
            int? flags = null)
        {
            if (width < 0)
                throw new ArgumentOutOfRangeException("width");
            if (height < 0)
                throw new ArgumentOutOfRangeException("height");

            // Computed as long so large sizes do not overflow int; for example 256x256 gives
            // 196608 + 8192 = 204800 bytes. Values above Array.MaxLength are rejected, so the int
            // cast below cannot truncate.
            long requiredBufferSize = (long)width * height * 3 + 8192;
            if (requiredBufferSize > Array.MaxLength)
                throw new ArgumentOutOfRangeException("width", "The requested image size is too large.");

            int imageBufferSize = (int)requiredBufferSize;

            byte[] imageBuffer = new byte[imageBufferSize];
            contentType = null;

            var rect = new dRect2D(bbox);
            const int NO_ERROR = 0;

            // On a non-zero return, the first imageBufferSize bytes of the buffer are decoded as
            // UTF-16 and become the exception message.
            if (GetOsmBlock(imageBuffer, ref imageBufferSize, id, width, height, ref rect) != NO_ERROR)
                throw new Exception(Encoding.Unicode.GetString(imageBuffer, 0, imageBufferSize));


            // Trims the array to the byte count the native call reported, so callers receive only
            // the written data.
            Array.Resize(ref imageBuffer, imageBufferSize);

            return imageBuffer;
        }

        public override string GetWellKnowText()
        {
            return null;
        }

        /// <summary>
        /// Win32 module calls used to bind wmsProxy.dll at runtime rather than through fixed
        /// DllImport entries.
        /// </summary>
        private class NativeMethods
        {
            [DllImport("kernel32",  EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibrary(string dllToLoad);

            [DllImport("kernel32", EntryPoint = "GetProcAddress", SetLastError = true)]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

            [DllImport("kernel32", EntryPoint = "FreeLibrary")]
            public static extern int FreeLibrary(IntPtr hModule);

            private NativeMethods()
            {
            }
        }

        /// <summary>
        /// Each delegate must match its native export: cdecl calling convention, with Unicode
        /// marshalling so that MapName is passed as a wide string.
        /// </summary>
        [   UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private delegate int GetBlockDelegate([MarshalAs(UnmanagedType.LPArray)] byte[] pOutBuffer, ref Int32 pOutBufferSize, String MapName, Int32 Width, Int32 Height, ref dRect2D requestedBBox);

        [   UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private delegate int GetOsmBlockDelegate([MarshalAs(UnmanagedType.LPArray)] byte[] pOutBuffer, ref Int32 pOutBufferSize, String MapName, Int32 Width, Int32 Height, ref dRect2D requestedBBox);

        [   UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        private delegate int SetParamDelegate(Int32 ThreadCount, Int32 MemUsage, Int32 JpegQuality, Int32 ImageQuality, Int32 MaxImageSize, Int32 Retries);

        [   UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true), ]
        private delegate int UnInitDelegate();

        #endregion Abstract Methods Implementation
    }
}

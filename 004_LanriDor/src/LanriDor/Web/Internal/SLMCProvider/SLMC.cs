/*
 * Serves 3D tile data and capability or info documents over HTTP by calling a native conversion
 * library through P/Invoke. A static constructor opens the native conversion system once and
 * starts a background loop before any member can be used. WriteData first tries an on-disk cache
 * for B3DM mesh requests; otherwise it gets or opens a per-layer native handle from a shared
 * dictionary, fetches the bytes, copies them out of the native buffer (which is then released),
 * sets content type and encoding from the returned mimetype, caches the result and writes the
 * body. Handles are keyed by layer, output format, tiles version, vertical datum and Draco flag,
 * guarded by one lock, and closed by the background loop after ten idle minutes. Native calls
 * report failure with a positive return value, which becomes an exception that the HTTP-facing
 * methods turn into a 500 response carrying the message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using LanriDor.ObjectsManager;
using LanriDor.Settings;
using LanriDor.Web.Internal.B3DMProvider;
using LanriDor.Web.SGCustomMiddlewares;
using Catalog.Model;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.SLMCProvider
{
    /// <summary>
    /// All members are static, so every request shares one native conversion system, one handle
    /// dictionary and one cache-error flag for the life of the process.
    /// </summary>
    public class SLMC
    {
        /// <summary>
        /// Hook that WriteData applies to the raw native output only for I3S requests whose query
        /// has f=json; it receives the copied bytes and returns the bytes that are cached and sent.
        /// </summary>
        public delegate byte[] PostDataProcessingDelegate(byte[] inputData, SpatialItem item);

        /// <summary>
        /// Copy of the settings passed to SLOpenConvertSystem, stored only after the native open
        /// succeeded.
        /// </summary>
        static tConvertSettings m_tConvertSettings;
        private static HashSet<string> _Supported3DTilesVersions = null;
        /// <summary>
        /// Open native handles keyed by GetSLMCDictionaryKey; read and written by GetSLMCItem and
        /// pruned by CloseUnusedSLMCHandles, always under o_SLMCDictionaryLocker.
        /// </summary>
        private static Dictionary<string, SLMCItem> SLMCDictionary = new Dictionary<string, SLMCItem>();
        /// <summary>
        /// Single lock for SLMCDictionary and for each item's LastTimeUsed, so the cleanup loop
        /// cannot close a handle while a request is picking it up.
        /// </summary>
        private static object o_SLMCDictionaryLocker = new object();

        /// <summary>
        /// Set on the first failed cache write; only that first failure is logged and rethrown, and
        /// later failures are silently ignored.
        /// </summary>
        private static bool CacheCreationError = false;

        static readonly IList<char> invalidFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Receives a pointer to a tConvertSettings copy in unmanaged memory; a positive result
        /// means the conversion system did not start.
        /// </summary>
        [DllImport("SLFormatFactory", EntryPoint = "SLOpenConvertSystem", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern long SLOpenConvertSystem(IntPtr settings);

        [DllImport("SLFormatFactory", EntryPoint = "SLMC_Open", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SLMC_Open(ref SLMC_OPEN_STRUCT openstruct);

        /// <summary>
        /// Fills bufferOut and buffersizeOut with a native-owned buffer that must be handed back
        /// through SLMC_ReleaseData; the mimetype comes back as a BSTR via the custom marshaler.
        /// </summary>
        [DllImport("SLFormatFactory", EntryPoint = "SLMC_GetData", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SLMC_GetData(IntPtr handle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string request,
            ref IntPtr bufferOut, ref int buffersizeOut,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))] out string mimetype);

        [DllImport("SLFormatFactory", EntryPoint = "SLMC_Close", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern long SLMC_Close(IntPtr handle);

        [DllImport("SLFormatFactory", EntryPoint = "SLCloseConvertSystem", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern long SLCloseConvertSystem(ref tConvertSettings settings);

        /// <summary>
        /// Frees a buffer returned by the GetData, Command, GetCapabilities or GetInfo calls;
        /// ConvertBufferToBytesArray calls it after copying.
        /// </summary>
        [DllImport("SLFormatFactory", EntryPoint = "SLMC_ReleaseData", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern long SLMC_ReleaseData(IntPtr bufferOut, int bufferOutSize);

        [DllImport("SLFormatFactory", EntryPoint = "SLMC_Command", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern long SLMC_Command(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string request,
            ref IntPtr bufferOut, ref int buffersizeOut,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] out string mimetype);

        [DllImport("SLFormatFactory", EntryPoint = "SLMC_GetCapabilities", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern long SLMC_GetCapabilities(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string source,
            int param, ref IntPtr bufferOut, ref int bufferOutSize,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))] out string mimetype);

        [DllImport("SLFormatFactory", EntryPoint = "SLMC_GetInfo", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern long SLMC_GetInfo(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string source,
            int param, ref IntPtr bufferOut, ref int bufferOutSize,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringBStrMarshaller))] out string mimetype);

        /// <summary>
        /// Runs once on first use of SLMC; if InitSLMC throws, the runtime surfaces it as a
        /// TypeInitializationException and the type stays unusable for the rest of the process.
        /// </summary>
        static SLMC()
        {
            InitSLMC();
        }

        /// <summary>
        /// Returns the bytes written and their size; an OutputSize of zero signals that nothing
        /// useful was produced (error or empty). With ignoreResponseWriting the data is still
        /// fetched, cached and returned, but the body is not written.
        /// </summary>
        public static async Task<TaskResponseDetails> WriteData(HttpContext context, SLMCRequestType requestType, SpatialItem item, String pathToData, PostDataProcessingDelegate postDataProcessingFunction = null, Boolean ignoreResponseWriting = false)
        {
            try
            {
                // When request debugging is on, this and the matching blocks below log elapsed
                // time from a Stopwatch that the caller is expected to have placed in
                // context.Items.
                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    Stopwatch debug_3dml = (Stopwatch)context.Items["DEBUG_3DML_REQUESTS"];
                    Logger.Admin($"Debug B3DM request [B3DM.WriteData.Start B3DM.ProcessRequest]: {debug_3dml.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                }

                // Only B3DMData and B3DMJson requests have their requested B3DM version validated.
                if (IsB3DMRequest(requestType))
                {
                    B3DMWrapper.ValidateRequestedB3DMVersion(context);
                }

                // Set before anything else so a JSON tileset keeps this content type when the
                // returned mimetype matches none of the cases in SetResponseHeaders.
                if (requestType == SLMCRequestType.B3DMJson)
                {
                    context.Response.ContentType = "application/json";
                }

                string mimetype = "";

                // A cache hit has already sent the file and reports its length, so a cached file
                // of zero bytes counts as a miss and the data is regenerated.
                TaskResponseDetails cacheResponseDetails = await TryWriteFromCache(context, requestType, item);
                if (cacheResponseDetails.OutputSize > 0)
                {
                    return cacheResponseDetails;
                }

                // The layer description is consulted for the vertical datum only for I3S, and
                // COPY_Z is the fallback.
                VDatumEnum requestedVDatum = B3DMWrapper.GetVerticalDatum(context, requestType == SLMCRequestType.I3S ? item.Description : null, VDatumEnum.COPY_Z);
                bool isDracoCompression = IsDracoCompression(context, item);

                // Reuses an open native handle when layer, format, tiles version, datum and Draco
                // flag all match; otherwise a new one is opened and registered.
                SLMCItem slmcItem = GetSLMCItem(context, item, GetSLFormat(requestType), requestedVDatum, isDracoCompression);
                if (slmcItem == null)
                {
                    await context.Response.WriteAsync("Error (-6): could not find project info");
                    return new TaskResponseDetails();
                }

                int outBufSize = 0;
                IntPtr outBuff = IntPtr.Zero;


                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    Stopwatch debug_3dml = (Stopwatch)context.Items["DEBUG_3DML_REQUESTS"];
                    Logger.Admin($"Debug B3DM request [B3DM.WriteData.SLMC_GetData.Start B3DM.ProcessRequest]: {debug_3dml.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                }

                // Only a positive return counts as failure; zero and negative values are treated
                // as success and the returned buffer is read.
                if (0 < SLMC_GetData(slmcItem.hSLMCStruct, pathToData, ref outBuff, ref outBufSize, out mimetype))
                {
                    throw new Exception("Failed to run SLMC_GetData for layer " + item.CatalogIDDescription);
                }

                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    Stopwatch debug_3dml = (Stopwatch)context.Items["DEBUG_3DML_REQUESTS"];
                    Logger.Admin($"Debug B3DM request [B3DM.WriteData.SLMC_GetData.End B3DM.ProcessRequest]: {debug_3dml.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                }

                // Copies the native buffer into managed memory and releases the native buffer, so
                // outBuff must not be touched after this.
                byte[] responseData = ConvertBufferToBytesArray(outBuff, outBufSize);

                // Post-processing applies only to I3S JSON responses, and only when the caller
                // supplied a delegate.
                if (requestType == SLMCRequestType.I3S && context.Request.Query["f"].FirstOrDefault() == "json" && postDataProcessingFunction != null)
                {
                    responseData = postDataProcessingFunction(responseData, item);
                }

                // Content type and gzip encoding are chosen from the native mimetype, for example
                // "json.gz" gives application/json with Content-Encoding gzip.
                SetResponseHeaders(context, mimetype);

                // The cache is written before the body is sent; if this is the first cache
                // failure, it is rethrown and the catch below answers with 500 instead of the
                // data.
                TryWriteToCache(context, requestType, item, responseData, outBufSize);


                if (!ignoreResponseWriting)
                {
                    await context.Response.BodyWriter.WriteAsync(responseData);
                }

                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    Stopwatch debug_3dml = (Stopwatch)context.Items["DEBUG_3DML_REQUESTS"];
                    Logger.Admin($"Debug B3DM request [B3DM.WriteData.End B3DM.ProcessRequest]: {debug_3dml.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                }

                // OutputSize is the native buffer size, which differs from Data.Length when the
                // post-processing delegate changed the bytes.
                return new TaskResponseDetails() { Data = responseData, OutputSize = outBufSize };
            }
            catch (Exception e)
            {
                // Any failure along the way, including native errors and missing files, ends as
                // status 500 with the exception message as the body.
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync(e.Message);
                return new TaskResponseDetails();
            }
        }

        /// <summary>
        /// Sends a free-form request straight to the native command entry point without a layer
        /// handle, and writes the result with headers derived from its mimetype.
        /// </summary>
        public static async Task<TaskResponseDetails> RunCommand(HttpContext context, String request)
        {
            TaskResponseDetails response = new TaskResponseDetails();
            try
            {
                int outBufSize = 0;
                IntPtr outBuff = IntPtr.Zero;
                string mimetype = "";
                // On a positive return the catch below writes a 500 response, and the returned
                // details stay empty.
                if (0 < SLMC_Command(request, ref outBuff, ref outBufSize, out mimetype))
                {
                    throw new Exception("Failed to run SLMC_Command");
                }

                response.Data = ConvertBufferToBytesArray(outBuff, outBufSize);
                SetResponseHeaders(context, mimetype);
                response.OutputSize = outBufSize;
                response.Mimetype = mimetype;
                await context.Response.BodyWriter.WriteAsync(response.Data);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync(e.Message);
            }

            return response;
        }

        /// <summary>
        /// Writes capabilities produced by GetCapabilitiesBak; on failure the status is 500, the
        /// message becomes the body, and the returned details are empty.
        /// </summary>
        public static async Task<TaskResponseDetails> WriteGetCapabilities(HttpContext context, string source, int param)
        {
            TaskResponseDetails response = new TaskResponseDetails();
            try
            {
                response = GetCapabilitiesBak(source, param);
                SetResponseHeaders(context, response.Mimetype);
                await context.Response.BodyWriter.WriteAsync(response.Data);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync(e.Message);
            }

            return response;
        }

        /// <summary>
        /// Returns raw capability bytes with size and mimetype through out parameters, throwing
        /// with the native code when the call reports failure.
        /// </summary>
        public static byte[] GetCapabilities(string source, int param, out long outputSize, out string mimetype)
        {
            outputSize = 0;
            Int32 outBufSize = 0;
            IntPtr outBuff = IntPtr.Zero;
            mimetype = "";

            // A null source is passed to the native call as an empty string.
            long res = SLMC_GetCapabilities(source ?? "", param, ref outBuff, ref outBufSize, out mimetype);
            if (0 < res)
            {
                throw new Exception("Failed to run SLMC_GetCapabilities: " + res.ToString());
            }

            byte[] bytes = ConvertBufferToBytesArray(outBuff, outBufSize);
            outputSize = outBufSize;
            return bytes;
        }

        public static string GetCapabilities(string source, int param)
        {
            long outputSize = 0;
            string mimetype = "";
            var capabilitiesBytes = GetCapabilities(source, param, out outputSize, out mimetype);
            // ASCII decoding turns every byte above 127 into '?', so the string form holds only
            // 7-bit text faithfully.
            var str = System.Text.Encoding.ASCII.GetString(capabilitiesBytes);
            return str;
        }


        /// <summary>
        /// Makes the same native capabilities call as GetCapabilities but packages data, size and
        /// mimetype into one TaskResponseDetails for WriteGetCapabilities.
        /// </summary>
        public static TaskResponseDetails GetCapabilitiesBak(string source, int param)
        {
            TaskResponseDetails responseDetails = new TaskResponseDetails();
            responseDetails.Mimetype = "";
            Int32 outBufSize = 0;
            IntPtr outBuff = IntPtr.Zero;
            String mimetype = "";

            long res = SLMC_GetCapabilities(source ?? "", param, ref outBuff, ref outBufSize, out mimetype);
            if (0 < res)
            {
                throw new Exception("Failed to run SLMC_GetCapabilities: " + res.ToString());
            }

            responseDetails.Data = ConvertBufferToBytesArray(outBuff, outBufSize);
            responseDetails.OutputSize = outBufSize;
            responseDetails.Mimetype = mimetype;

            return responseDetails;
        }

        /// <summary>
        /// Same pattern as WriteGetCapabilities, backed by the native GetInfo call.
        /// </summary>
        public static async Task<TaskResponseDetails> WriteGetInfo(HttpContext context, string source, int param)
        {
            TaskResponseDetails response = new TaskResponseDetails();
            try
            {
                response = GetInfo(source, param);
                SetResponseHeaders(context, response.Mimetype);
                await context.Response.BodyWriter.WriteAsync(response.Data);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync(e.Message);
            }

            return response;
        }

        /// <summary>
        /// Throws on a positive native result; otherwise the buffer is copied and released and
        /// returned with its size and mimetype.
        /// </summary>
        public static TaskResponseDetails GetInfo(string source, int param)
        {
            TaskResponseDetails responseDetails = new TaskResponseDetails();
            Int32 outBufSize = 0;
            IntPtr outBuff = IntPtr.Zero;
            String mimetype = "";

            long res = SLMC_GetInfo(source ?? "", param, ref outBuff, ref outBufSize, out mimetype);
            if (0 < res)
            {
                throw new Exception("Failed to run SLMC_GetInfo: " + res.ToString());
            }

            responseDetails.Data = ConvertBufferToBytesArray(outBuff, outBufSize);
            responseDetails.OutputSize = outBufSize;
            responseDetails.Mimetype = mimetype;

            return responseDetails;
        }

        /// <summary>
        /// Fills the native conversion settings, opens the conversion system once per process and
        /// starts the idle-handle cleanup loop; any failure is logged and rethrown wrapped with a
        /// fixed message.
        /// </summary>
        private static void InitSLMC()
        {
            try
            {
                var settings = new tConvertSettings();
                settings.maxNumThreads = 100;
                settings.NumCacheI3SData = 1000;
                settings.NumCache3DMLNode = 10000;
                settings.maxErrorFactor = 0.0;
                settings.LimitLevels = 0;
                settings.LimitResolution = 0.0;
                settings.FloorToMesh = 0.0;
                settings.MaxNodesInMiniTree = 0;
                settings.ManagePolygons = 0;
                settings.CutInSrc = 0;
                settings.PolyIDX = 0;
                settings.UI = 0;
                settings.NumThreads = 0;
                settings.draco_bits = 14;

                settings.TBPlugsBaseDir = IntPtr.Zero;
                // The plug-ins path is marshaled into unmanaged memory and only its pointer is
                // stored in the struct.
                SGStringTCharMarshaller.StringToIntPtr(Methods.GuessPlugsPath(), ref settings.TBPlugsBaseDir);

                // The struct is copied into CoTaskMem because the native open takes a pointer
                // rather than the managed struct.
                IntPtr lptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(settings));
                Marshal.StructureToPtr(settings, lptr, false);
                // A positive result is turned into an exception so the catch below logs and
                // rethrows it with the init message.
                if (0 < SLOpenConvertSystem(lptr))
                {
                    throw new Exception();
                }
                m_tConvertSettings = settings;
                // The cleanup loop is started only after the native system opened successfully,
                // and it runs for the rest of the process.
                Task.Run(CloseUnusedSLMCHandles);
                
            }
            catch (Exception e)
            {
                var errorMessage = "Failed to init I3S convertor";
                Logger.Error(errorMessage, e);
                throw new Exception(errorMessage, e);

            }

            

        }

        /// <summary>
        /// Looks up or opens the native handle for one layer and output variant, stamps its
        /// last-use time under the lock, and rethrows any error after logging it with the site
        /// name.
        /// </summary>
        private static SLMCItem GetSLMCItem(HttpContext context, SpatialItem item, SLFormat slFormatOut, VDatumEnum vDatum, bool IsDracoCompression)
        {
            SLMCItem SLMCItem = null;
            try
            {
                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    Stopwatch debug_3dml = (Stopwatch)context.Items["DEBUG_3DML_REQUESTS"];
                    Logger.Admin($"Debug B3DM request [B3DM.WriteData.GetSLMCItem.Start B3DM.ProcessRequest]: {debug_3dml.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                }

                // The query parameter ver wins; otherwise the site's default 3D Tiles version is
                // used.
                string _3DTilesVersion = GetRequestedB3DMVersion(context) ?? B3DMWrapper.GetDefault3DTilesVersion(SFSSettings.Instance.GetCurrentServerSite(context));
                // Example: CatalogIDDescription "A", FORMAT_B3DM, version "1.0", COPY_Z and no
                // Draco give "A_FORMAT_B3DM_1.0_COPY_Z_False". The key uses the version as
                // requested, so "v1.0" and "1.0" get separate handles.
                string SLMCDictionaryKey = GetSLMCDictionaryKey(item, slFormatOut, _3DTilesVersion, vDatum, IsDracoCompression);
                // The native open happens inside the lock, so concurrent first requests for the
                // same key wait instead of each opening a handle.
                lock (o_SLMCDictionaryLocker)
                {
                    if (SLMCDictionary.ContainsKey(SLMCDictionaryKey))
                    {
                        SLMCItem = SLMCDictionary[SLMCDictionaryKey];

                    }
                    if (SLMCItem == null)
                    {
                        string strFullPath = item.GetFullPath();

                        // A missing source file ends the lookup with an exception that reaches
                        // WriteData's catch.
                        if (!File.Exists(strFullPath))
                        {
                            context.Response.WriteAsync("{ result : 'File " + item.Name + " not exist' }");
                            throw new Exception("File " + strFullPath + " not exist");
                        }

                        SLMC_OPEN_STRUCT openstruct = new SLMC_OPEN_STRUCT();
                        openstruct.Name = IntPtr.Zero;
                        SGStringTCharMarshaller.StringToIntPtr(strFullPath, ref openstruct.Name);
                        openstruct.formatOut = slFormatOut;
                        openstruct.wktIn = IntPtr.Zero;
                        openstruct.wktOut = IntPtr.Zero;
                        // bCopyZ is set only for COPY_Z; any other datum passes false.
                        openstruct.bCopyZ = (vDatum == VDatumEnum.COPY_Z) ? true : false;
                        openstruct.bDraco = IsDracoCompression;
                        // Normalizes the version for the native side: "V1.0" becomes "v1.0" and
                        // then "1.0"; Trim strips 'v' from both ends.
                        _3DTilesVersion = _3DTilesVersion.ToLower().Trim('v');
                        openstruct.Version = IntPtr.Zero;
                        SGStringTCharMarshaller.StringToIntPtr(_3DTilesVersion, ref openstruct.Version);
                        openstruct.ServerInfo = IntPtr.Zero;
                        SGStringTCharMarshaller.StringToIntPtr(item.Description, ref openstruct.ServerInfo);


                        // The marshaled strings are needed only during the open call and are freed
                        // immediately after it returns.
                        var hSLMCStruct = SLMC_Open(ref openstruct);
                        SGStringTCharMarshaller.FreeIntPtr(openstruct.Name);
                        SGStringTCharMarshaller.FreeIntPtr(openstruct.wktIn);
                        SGStringTCharMarshaller.FreeIntPtr(openstruct.wktOut);
                        SGStringTCharMarshaller.FreeIntPtr(openstruct.Version);
                        SGStringTCharMarshaller.FreeIntPtr(openstruct.ServerInfo);
                        // A zero handle means the native open failed; the error names the layer
                        // and the request URL.
                        if (hSLMCStruct == IntPtr.Zero)
                        {
                            throw new Exception(string.Format("Failed to init SLMC for layer {0} (URL: {1})",
                                item.CatalogIDDescription, context.Request.GetDisplayUrl()));
                        }
                        SLMCItem = new SLMCItem() { catalogId = item.Id, catalogIDDescription = item.CatalogIDDescription, VDatum = vDatum };
                        SLMCItem.hSLMCStruct = hSLMCStruct;
                        if (SLMCDictionary.ContainsKey(SLMCDictionaryKey))
                        {
                            SLMCItem = SLMCDictionary[SLMCDictionaryKey];
                        }
                        else
                        {
                            SLMCDictionary.Add(SLMCDictionaryKey, SLMCItem);
                        }
                    }

                    // Refreshed on every lookup, hit or miss, so a handle in steady use never
                    // reaches the ten-minute idle limit.
                    SLMCItem.LastTimeUsed = DateTime.Now;
                }

                if (SGServerInit.DEBUG_3DML_REQUESTS)
                {
                    Stopwatch debug_3dml = (Stopwatch)context.Items["DEBUG_3DML_REQUESTS"];
                    Logger.Admin($"Debug B3DM request [B3DM.WriteData.GetSLMCItem.End B3DM.ProcessRequest]: {debug_3dml.Elapsed}, IDENTIFIER: {context.Items["DEBUG_IDENTIFIER"]}");
                }

                return SLMCItem;
            }
            catch (Exception ex)
            {
                Logger.Error("SLMC provider error in GetSLMCItem", ex, Methods.GetSiteName(context));
                // Rethrown so WriteData answers with a 500 and the message.
                throw;
            }
            
        }

        /// <summary>
        /// Copies outBufSize bytes from the native buffer into a new array and always returns the
        /// native buffer through SLMC_ReleaseData, whether the copy succeeded or not.
        /// </summary>
        private static byte[] ConvertBufferToBytesArray(IntPtr outBuff, int outBufSize)
        {
            try
            {
                byte[] bytes = new byte[outBufSize];
                Marshal.Copy(outBuff, bytes, 0, outBufSize);
                return bytes;
            }
            catch (Exception ex)
            {
                string errorMSG = "Error (-2): could not read data - ";
                errorMSG += " " + ex.Message;
                // On a failed copy the error text is raised to the caller as an exception.
                throw new Exception(errorMSG, ex);
            }
            finally
            {
                // Runs in finally, so the native buffer is released on both success and a failed
                // copy.
                SLMC_ReleaseData(outBuff, outBufSize);
            }
        }

        /// <summary>
        /// Joins layer, format, version, datum and Draco flag with underscores; two requests share
        /// a native handle only when all five agree.
        /// </summary>
        private static string GetSLMCDictionaryKey(SpatialItem item, SLFormat slFormatOut, string _3DTilesVersion, VDatumEnum vDatum, bool isDracoCompression)
        {
            string[] parts = { item.CatalogIDDescription, slFormatOut.ToString(), _3DTilesVersion.ToString(), vDatum.ToString(), isDracoCompression.ToString() };
            string SLMCDictionaryKey = String.Join("_", parts);
            return SLMCDictionaryKey;
        }

        /// <summary>
        /// Runs forever on a background task: every ten seconds it closes handles idle for at least
        /// 600 seconds. For example, a handle last used at 12:00:00 and checked at 12:10:05 has 605
        /// idle seconds and is closed.
        /// </summary>
        private static void CloseUnusedSLMCHandles()
        {
            int maxSecondsForUnusedHandle = 600;// 10 minutes
            while (true)
            {

                Dictionary<string, SLMCItem> unusedHandlesToClose = null;
                lock (o_SLMCDictionaryLocker)
                {
                    // The candidates are copied into a separate dictionary so the shared one can
                    // be changed while they are processed.
                    unusedHandlesToClose = SLMCDictionary.Where(x =>
                    {
                        var totalSeconds = (DateTime.Now - x.Value.LastTimeUsed).TotalSeconds;
                        return totalSeconds >= maxSecondsForUnusedHandle;
                    }).ToDictionary(y => y.Key, z => z.Value);
                }

                foreach (var item in unusedHandlesToClose)
                {
                    lock (o_SLMCDictionaryLocker)
                    {
                        // Rechecked under the lock because a request may have reused the handle
                        // after the snapshot was taken; a refreshed handle is skipped.
                        var totalSeconds = (DateTime.Now - item.Value.LastTimeUsed).TotalSeconds;
                        if (totalSeconds < maxSecondsForUnusedHandle)
                        {
                            continue;
                        }
                        long res = SLMC_Close(item.Value.hSLMCStruct);
                        // A handle that fails to close stays in the dictionary and is tried again
                        // on the next pass.
                        if (0 < res)
                        {
                            Logger.Error($"Failed to close SLMC handle for layer {item.Value.catalogIDDescription} (error code: {res})");
                            continue;
                        }

                        SLMCDictionary.Remove(item.Key);
                    }
                }

                // Ten-second pause between sweeps, so a handle can stay open up to about ten
                // seconds past its idle limit.
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Both the binary tile and JSON tileset variants count as B3DM for version validation and
        /// caching.
        /// </summary>
        private static Boolean IsB3DMRequest(SLMCRequestType requestType)
        {
            return requestType == SLMCRequestType.B3DMData || requestType == SLMCRequestType.B3DMJson;
        }
        /// <summary>
        /// Returns OutputSize greater than zero only when a cache file existed and was sent;
        /// unsupported requests, unsafe paths and misses return empty details.
        /// </summary>
        private static async Task<TaskResponseDetails> TryWriteFromCache(HttpContext context, SLMCRequestType requestType, SpatialItem item)
        {
            var responseDetails = new TaskResponseDetails();

            if (!IsCacheSupportedAndAllowed(requestType, item))
            {
                return responseDetails;
            }

            // COPY_Z is the datum default here and in TryWriteToCache, so reads and writes resolve
            // to the same file path.
            string cacheFileName = GetCacheFileName(context, item, requestType, VDatumEnum.COPY_Z);

            if (cacheFileName != null && File.Exists(cacheFileName))
            {
                FileInfo fi = new FileInfo(cacheFileName);
                String extension = fi.Extension;
                // The file extension stands in for the native mimetype, for example ".b3dm" splits
                // to "b3dm" and gives application/octet-stream.
                SetResponseHeaders(context, extension?.ToLower());
                responseDetails.OutputSize = fi.Length;
                await context.Response.SendFileAsync(cacheFileName);
            }

            return responseDetails;
        }

        /// <summary>
        /// Writes the response bytes to the cache path derived from the request URL, skipping empty
        /// output, unsupported requests and paths outside the layer's cache folder.
        /// </summary>
        private static Boolean TryWriteToCache(HttpContext context, SLMCRequestType requestType, SpatialItem item, Object blob, int outBufSize)
        {
            try
            {
                if (outBufSize <= 0)
                {
                    return false;
                }
                if (!IsCacheSupportedAndAllowed(requestType, item))
                {
                    return false;
                }
                string cacheFileName = GetCacheFileName(context, item, requestType, VDatumEnum.COPY_Z);
                if (cacheFileName == null)
                {
                    return false;
                }
                CreateFolderIfNeeded(cacheFileName);

                // Strings are written as text and anything else is written as a byte array, which
                // is what WriteData passes.
                if (blob is string)
                {
                    System.IO.File.WriteAllText(cacheFileName, blob as string);
                }
                else
                {
                    System.IO.File.WriteAllBytes(cacheFileName, blob as byte[]);
                }
            }
            catch (Exception ex)
            {
                // Only the first failure in the process is logged and rethrown; every later
                // failure is swallowed.
                if (!CacheCreationError)
                {
                    CacheCreationError = true;
                    Logger.Warn(Localization.L._("SLMC_CacheCreationError"), ex);
                    throw new Exception(Localization.L._("SLMC_CacheCreationError"), ex);
                }
            }
            
            return false;
        }

        /// <summary>
        /// A folder that cannot be created is only logged, and the following file write then fails
        /// into TryWriteToCache's catch.
        /// </summary>
        private static void CreateFolderIfNeeded(string cacheFileName)
        {
            string folder = Path.GetDirectoryName(cacheFileName);
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    Logger.Error("SLMC provider: Cannot create cache directory: " + folder, ex);
                }
            }
        }

        /// <summary>
        /// Caching applies only when the global B3DM cache switch is off, the request is B3DM, and
        /// the layer is a 3DML mesh.
        /// </summary>
        private static Boolean IsCacheSupportedAndAllowed(SLMCRequestType requestType, SpatialItem item)
        {
            return !SGServerInit.DISABLE_B3DM_CACHE && IsB3DMRequest(requestType) && item.Type == SpatialItemType.Mesh3DML;
        }
        /// <summary>
        /// Builds the cache file path from the layer's cache folder, tiles version, datum and Draco
        /// flag plus the part of the URL after the resource name, returning null when that path
        /// would leave the cache folder.
        /// </summary>
        private static string GetCacheFileName(HttpContext context, SpatialItem item, SLMCRequestType requestType,
            VDatumEnum defaultVDatum)
        {
            string _3DTilesVersion = GetRequestedB3DMVersion(context) ?? B3DMWrapper.GetDefault3DTilesVersion(SFSSettings.Instance.GetCurrentServerSite(context));

            VDatumEnum requestedVDatum = B3DMWrapper.GetVerticalDatum(context, requestType == SLMCRequestType.I3S ? item.Description : null, defaultVDatum);
            bool isDracoCompression = IsDracoCompression(context, item);

            ServerSite serverSite = SFSSettings.Instance.Sites[item.ItemUser.Site.Name.ToLower()];
            Layer layerConfig = SFSSettings.Instance.GetLayer(serverSite, item.Id.ToString());

            String cacheFullPath = layerConfig.CacheFullPath;
            // Example: "/site/b3dm/layer1/tiles/0.b3dm" yields resource name "layer1".
            string resourceName = GetResourceNameFromURL(context.Request.Path);
            // Takes the text after the first occurrence of the resource name and its slash, so the
            // example above gives "tiles/0.b3dm".
            string relativePath = context.Request.Path.Value?.Substring(context.Request.Path.Value.IndexOf(resourceName) + resourceName.Length + 1) ?? "";
            String cacheFileName = "";
            // With version "1.0" and COPY_Z the path is cache/1.0/copy_z/tiles/0.b3dm; Draco
            // output gets an extra DracoCompression folder before the relative part, so the two
            // variants never share files.
            if (!isDracoCompression)
            {
                cacheFileName =
                        Path.Combine(cacheFullPath, _3DTilesVersion, requestedVDatum.ToString().ToLower(), relativePath);
            }
            else
            {
                cacheFileName =
                    Path.Combine(cacheFullPath, _3DTilesVersion, requestedVDatum.ToString().ToLower(), "DracoCompression", relativePath);
            }

            // Guards against relative parts such as "../" that would resolve outside the cache
            // folder; both cache callers treat null as "do not cache".
            if (!IsPathInsideFolder(cacheFileName, cacheFullPath))
            {
                return null;
            }
            
            return cacheFileName;
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks the prefix case-insensitively; an empty
        /// folder resolves against the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops "/cache" from matching a sibling such as "/cache2/x".
            if (!Path.EndsInDirectorySeparator(baseFull))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when the query has no ver parameter, which makes callers fall back to the
        /// site default.
        /// </summary>
        private static string GetRequestedB3DMVersion(HttpContext context)
        {
            return context.Request.Query["ver"];
        }

        /// <summary>
        /// Returns the path segment right after "/b3dm/", else "/o3dml/", else "/pnts/", matched
        /// case-insensitively and cut at the next slash; with no further slash the whole remainder
        /// is returned.
        /// </summary>
        private static string GetResourceNameFromURL(string url)
        {
                string res;
                int firstSlash = url.IndexOf("/b3dm/", 0, StringComparison.OrdinalIgnoreCase);
                if (firstSlash >= 0)
                {
                    res = url.Substring(firstSlash + 6);
                }
                else
                {
                    firstSlash = url.IndexOf("/o3dml/", 0, StringComparison.OrdinalIgnoreCase);
                    if (firstSlash >= 0)
                    {
                        res = url.Substring(firstSlash + 7);
                    }
                    else
                    {
                        res = url.Substring(url.IndexOf("/pnts/", 0, StringComparison.OrdinalIgnoreCase) + 6);
                    }
                }
                firstSlash = res.IndexOf("/", 0);
                if (firstSlash > 0)
                {
                    res = res.Substring(0, firstSlash);
                }

                return res;
        }

        /// <summary>
        /// Both B3DM request types map to the B3DM native format; any other request type throws.
        /// </summary>
        private static SLFormat GetSLFormat(SLMCRequestType requestType)
        {
            switch (requestType)
            {
                case SLMCRequestType.O3DML: return SLFormat.FORMAT_3DML;
                case SLMCRequestType.B3DMJson:
                case SLMCRequestType.B3DMData: return SLFormat.FORMAT_B3DM;
                case SLMCRequestType.I3S: return SLFormat.FORMAT_I3S;
            }
            throw new Exception($"Not implemented format: {requestType}");
        }

        /// <summary>
        /// Expects a mimetype such as "json" or "json.gz": the first dot-separated part picks the
        /// content type, and a second part "gz" adds gzip encoding. Null, empty or unrecognized
        /// values leave the current content type unchanged.
        /// </summary>
        private static void SetResponseHeaders(HttpContext context, string mimetype)
        {

            if (String.IsNullOrEmpty(mimetype))
            {
                return;
            }

            // Empty entries are dropped, so a leading dot from a file extension such as ".b3dm"
            // still leaves "b3dm" as the first part.
            var mimeParts = mimetype.Trim().Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (mimeParts.Length > 0)
            {
                string part0 = mimeParts[0].ToLower();
                if (part0 == "json")
                {
                    context.Response.ContentType = "application/json";
                }
                else if (part0 == "bin")
                {
                    context.Response.ContentType = "application/octet-stream";
                }
                else if (part0 == "jpeg")
                {
                    context.Response.ContentType = "image/jpeg";
                }
                else if (part0 == "png")
                {
                    context.Response.ContentType = "image/png";
                }
                else if (part0 == "dds")
                {
                    context.Response.ContentType = "image/dds";
                }
                else if (part0 == "b3dm")
                {
                    context.Response.ContentType = "application/octet-stream";
                }
                else if (part0 == "xml")
                {
                    context.Response.ContentType = "application/xml";
                }
            }

            if (mimeParts.Length > 1)
            {
                string part1 = mimeParts[1].ToLower();
                if (part1 == "gz")
                {
                    context.Response.Headers.Add("Content-Encoding", "gzip");
                }
            }
        }

        

        /// <summary>
        /// The values are passed to the native side as integers in declaration order, so the order
        /// must match the native enumeration.
        /// </summary>
        public enum SLFormat
        {
            FORMAT_3DML,
            FORMAT_I3S,
            FORMAT_B3DM,
            FORMAT_OSGB,
            FORMAT_PM,
            FORMAT_VL,
            FORMAT_3MXB,
            FORMAT_3DMO
        }

        /// <summary>
        /// Sequential layout: field order and types must mirror the native settings struct, or the
        /// native side reads the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct tConvertSettings
        {
            public IntPtr TBPlugsBaseDir;

            public Int32 maxNumThreads;

            public Int32 NumCacheI3SData;

            public Int32 NumCache3DMLNode;

            public double maxErrorFactor;

            public Int32 LimitLevels;

            public double LimitResolution;

            public double FloorToMesh;

            public Int32 MaxNodesInMiniTree;

            public Int32 ManagePolygons;

            public Int32 CutInSrc;

            public Int32 PolyIDX;

            public Int32 UI;

            public Int32 NumThreads;

            public Int32 draco_bits;
        }

        /// <summary>
        /// Sequential layout passed by reference to SLMC_Open; the IntPtr fields hold unmanaged
        /// strings that GetSLMCItem frees right after the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SLMC_OPEN_STRUCT
        {
            public IntPtr Name;
            public SLFormat formatOut;
            public IntPtr wktIn;
            public IntPtr wktOut;
            /// <summary>
            /// A bool in a struct marshals by default as a 4-byte Win32 BOOL.
            /// </summary>
            public bool bCopyZ;
            public IntPtr Version;
            public IntPtr ServerInfo;
            public bool bDraco;
        }
        /// <summary>
        /// A "[draco=true]" or "[draco=false]" tag in the layer description, with any spacing and
        /// case such as "[ Draco = TRUE ]", overrides the current site's configured Draco setting.
        /// </summary>
        private static bool IsDracoCompression(HttpContext httpContext, SpatialItem item)
        {
            var match = Regex.Match(item.Description ?? "", @"\[\s*draco\s*\=\s*(true|false)\s*\]", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // use the draco setting from the description
                return bool.Parse(match.Groups[1].Value.ToLower());
            }
            
            // use the compression setting from the config file
            var serverSite = SFSSettings.Instance.GetCurrentServerSite(httpContext);
            // Without a tag in the description, the current server site's configuration decides.
            return SFSSettings.Instance.SettingsBySites[serverSite.Name].IsDracoCompression;
        }
    }
}

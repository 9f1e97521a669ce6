/*
 * Serves 3D Tiles point-cloud content from CPT files by calling a native converter through
 * P/Invoke. WritePNTSResponse picks a branch from the request path. A path containing ".json" gets
 * tileset JSON from CptToTileSet, and any other path gets a binary tile from ConvertCptBlock at
 * the offset in query parameter "a". Both branches go through GetProjectInfoPointCloud, which
 * opens the file with an earth-centred destination projection and caches the native handle in a
 * static dictionary guarded by o_CptDictionaryLocker. Every cache use restarts an inactivity
 * timer, and when the timer expires the native file is closed, its unmanaged projection memory is
 * freed and the entry is removed.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using LanriDor.Settings;
using IxvaTo.Common;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace LanriDor.Web.Internal.B3DMProvider
{
    public class B3DMWrapper
    {
        /// <summary>
        /// Milliseconds handed to Task.Delay in MonitorInactivityAsync, so a cached file is closed
        /// after 60 seconds with no request for it.
        /// </summary>
        private const int CloseInactiveResourceTimeout = 60000;
        /// <summary>
        /// This is the only entry in Supported3DTilesVersions and the fallback of
        /// GetDefault3DTilesVersion; lookups lowercase their input first, so this value must stay
        /// lowercase to be matched.
        /// </summary>
        public const string DEFAULT_3D_TILES_VERSION = "v0.5";
        private const int RTLD_NOW = 2;
        /// <summary>
        /// Handle of the projection plugin library, shared by the Windows and Linux loaders and
        /// loaded on the first function lookup; zero means not loaded yet.
        /// </summary>
        private static IntPtr dllPointer = IntPtr.Zero;
        /// <summary>
        /// Cached result of the plugin's GetProjection call, copied into pProjection of every
        /// tProjInfo built; zero means it has not been fetched.
        /// </summary>
        private static IntPtr IProjection = IntPtr.Zero;
        /// <summary>
        /// WKT of the geocentric WGS 84 system (EPSG 4978), used as the destination projection of
        /// every point-cloud conversion; each cache entry gets its own unmanaged copy.
        /// </summary>
        private static string wkt_ecef = "GEOCCS[\"WGS 84\", DATUM[\"WGS_1984\", SPHEROID[\"WGS 84\", 6378137, 298.257223563, AUTHORITY[\"EPSG\", \"7030\"]], AUTHORITY[\"EPSG\", \"6326\"]], PRIMEM[\"Greenwich\", 0, AUTHORITY[\"EPSG\", \"8901\"]], UNIT[\"metre\", 1, AUTHORITY[\"EPSG\", \"9001\"]], AXIS[\"Geocentric X\", OTHER], AXIS[\"Geocentric Y\", OTHER], AXIS[\"Geocentric Z\", NORTH], AUTHORITY[\"EPSG\", \"4978\"]]";

        /// <summary>
        /// One cached open file: the native file info, the managed copy of its projection info
        /// (kept so pDstProj can be freed on timeout) and the timer state that RestartInactivity
        /// replaces on each use.
        /// </summary>
        public class DictEntryPointCloud {
            public B3DMWrapper.tCptinfo CptInfo;
            public B3DMWrapper.tProjInfo _tProjInfo;
            public CancellationTokenSource InactivityCts { get; set; } = null;
            public Task InactivityTask { get; set; } = null;
        }

        /// <summary>
        /// Passed by ref to every native CPT call; OpenCptFile fills fid, which PointCloudTimeout
        /// later uses to find the entry, and ptProjInfo points at the unmanaged copy of tProjInfo.
        /// </summary>
        public struct tCptinfo
        {
            public IntPtr fid;
            public IntPtr ptProjInfo;
        }

        /// <summary>
        /// Passed zero-initialised to ConvertCptBlock; the field order must match the native
        /// struct, and center is marshalled as three inline doubles.
        /// </summary>
        public struct tMeshinfo
        {
            public Int64 id;
            public IntPtr in_blob;
            public int in_size;
            public int minitree;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public double[] center;
            public IntPtr pchTIID;
        }

        /// <summary>
        /// Sequential layout mirrors the native struct; int fields act as 0/1 flags, and
        /// GetProjectInfoPointCloud sets every pointer to zero except pDstProj and pProjection.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct tProjInfo
        {
            public IntPtr pSrcProj;
            public IntPtr pDstProj;
            public int bSrcPlanar;
            public int bDstPlanar;
            public int bSrcSameAsDest;
            public IntPtr pProjection;
            public int bProjTypeXZ;
            public int bGeocentric;
            public IntPtr pTerrainWKT;
            public IntPtr pLLWKT;
            public IntPtr pSrcXZNoMat;
            public IntPtr hSrc;
            public IntPtr hDst;
            public IntPtr hLL;
            public IntPtr hTrn;
            public IntPtr hSnM;
        }

        /// <summary>
        /// Guards DictionaryPointCloude and timer restarts, and is also held while a timed-out
        /// entry is closed, so a lookup cannot hand out an entry that is being closed.
        /// </summary>
        private static object o_CptDictionaryLocker = new object();

        /// <summary>
        /// Keys come from GetDictionaryKey, so the same file is cached separately per managed
        /// thread id and per vertical datum.
        /// </summary>
        private static Dictionary<string, DictEntryPointCloud> DictionaryPointCloude = new Dictionary<string, DictEntryPointCloud>();

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern int FreeLibrary(IntPtr hModule);

        [DllImport("libdl.so.2")]
        public static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        public static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        public static extern int dlclose(IntPtr handle);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlerror();

        /// <summary>
        /// Matches the plugin's GetProjection export, which takes no arguments and returns a
        /// pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        private delegate IntPtr GetProjectionDelegate();

        [DllImport("3DML_2_B3DM", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Int64 GetSupportedVersionsB3DM(ref IntPtr str, ref Int32 strsize);

        [DllImport("3DML_2_B3DM", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Int64 GetSupportedVersionsCPT(ref IntPtr str, ref int strsize);

        /// <summary>
        /// FileName is converted by SGStringTCharMarshaller; any nonzero return is treated as
        /// failure by the callers.
        /// </summary>
        [DllImport("3DML_2_B3DM", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Int64 OpenCptFile(ref tCptinfo info, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(SGStringTCharMarshaller))] string FileName);

        [DllImport("3DML_2_B3DM", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Int64 CloseCptFile(ref tCptinfo info);

        /// <summary>
        /// block carries x, y, z and detail; the native side allocates the output buffer and
        /// returns it through the ref arguments, and that buffer must go back through
        /// BlobReleaseBuffer.
        /// </summary>
        [DllImport("3DML_2_B3DM", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Int64 CptToTileSet(ref tCptinfo info, Int64 offset, int[] block, ref IntPtr bufferOut, ref int buffersizeOut);

        [DllImport("3DML_2_B3DM", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Int64 ConvertCptBlock(ref tCptinfo info, ref tMeshinfo data, Int64 nDiskOfset, ref IntPtr bufferOut, ref int buffersizeOut);

        [DllImport("3DML_2_B3DM", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Int64 BlobReleaseBuffer(IntPtr bufferOut, int bufferSize);

        /// <summary>
        /// Loads the plugin once into dllPointer, resolves the named export and wraps it as
        /// delegate T; a failed load leaves dllPointer zero, so the next call tries the load again.
        /// </summary>
        private static T GetFunctionPointerWindows<T>(string functionName) {
            if (dllPointer == IntPtr.Zero) { 
                dllPointer = B3DMWrapper.LoadLibrary("prjplg.rct");
            }
            var pointer = B3DMWrapper.GetProcAddress(B3DMWrapper.dllPointer, functionName);

            if (pointer == IntPtr.Zero) {
                // GetLastWin32Error is available because GetProcAddress is imported with
                // SetLastError = true.
                throw new Exception("Error loading " + functionName + " function.", new Win32Exception(Marshal.GetLastWin32Error()));
            }

            var function = Marshal.GetDelegateForFunctionPointer((pointer), typeof(T));
            // The cast goes through object because T carries no delegate constraint.
            return (T)(object)function;
        }

        private static T GetFunctionPointerLinux<T>(string functionName)
        {
            // Initialize the library handle
            if (dllPointer == IntPtr.Zero)
            {
                // Loading goes through the DllLoadUtilsLinux helper, and a zero handle is reported
                // with the text from dlerror.
                dllPointer = new SFSDataAdapters.DllLoadUtilsLinux().LoadLibrary("libprjplg.so");
                if (dllPointer == IntPtr.Zero)
                {
                    throw new Exception($"Failed to load library: {Marshal.PtrToStringAnsi(dlerror())}");
                }
            }
            var functionPtr= dlsym(dllPointer, functionName);

            if (functionPtr == IntPtr.Zero)
            {
                // dlerror returns the last dynamic-linking error as a C string, or null, in which
                // case the message says "Unknown error".
                var error = dlerror();
                string errorMessage = Marshal.PtrToStringAnsi(error) ?? "Unknown error";
                throw new Exception($"Error loading {functionName} function: {errorMessage}");
            }

            return Marshal.GetDelegateForFunctionPointer<T>(functionPtr);
        }

        /// <summary>
        /// Any platform that is not Windows takes the Linux loader; the pointer is cached once
        /// nonzero, so a zero result from GetProjection makes the next call ask the plugin again.
        /// </summary>
        public static IntPtr GetIProjection()
        {
            if (B3DMWrapper.IProjection == IntPtr.Zero)
            {

                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    //Linux
                    B3DMWrapper.IProjection = GetFunctionPointerLinux<GetProjectionDelegate>("GetProjection").Invoke();
                }
                else 
                {
                    //Windows
                    B3DMWrapper.IProjection = GetFunctionPointerWindows<GetProjectionDelegate>("GetProjection").Invoke();
                }
            }
            return B3DMWrapper.IProjection;
        }

        /// <summary>
        /// Copies outBufSize - 1 bytes, leaving out the final byte, and decodes them as ASCII, e.g.
        /// a size of 5 yields a 4-character string; a size of 0 makes the array length negative,
        /// which throws and returns the -2 text with the exception message.
        /// </summary>
        private static string ConverTilesetBufferIntoString(IntPtr outBuff, int outBufSize)
        {
            string response = "Error (-2): could not read tileset";
            try
            {
                byte[] outBuffBytes = new byte[outBufSize - 1];
                Marshal.Copy(outBuff, outBuffBytes, 0, outBufSize - 1);
                response = Encoding.ASCII.GetString(outBuffBytes, 0, outBuffBytes.Length);
            }
            catch (Exception ex)
            {
                response += " " + ex.Message;
            }
            finally
            {
                // The native buffer is released whether or not the copy succeeded.
                BlobReleaseBuffer(outBuff, outBufSize);
            }

            return response;
        }

        /// <summary>
        /// JObject.Parse accepts only a JSON object, so a valid top-level array still returns
        /// false; on failure the message is prefixed with two newlines so it can be appended to
        /// other text.
        /// </summary>
        public static bool isValidJSON(string json, out string error)
        {
            try
            {
                JObject.Parse(json);
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = "\n\nERROR: " + ex.Message;
                return false;
            }
        }

        private static string GetRequestedB3DMVersion(HttpContext context)
        {
            // Returns null when the "ver" query parameter is absent.
            string b3dmVersion = (string)context.Request.Query["ver"];
            return b3dmVersion;
        }

        /// <summary>
        /// An absent or empty "ver" is accepted, and any other value is lowercased before the
        /// lookup, e.g. "V0.5" passes while "v1.0" throws the -9 error.
        /// </summary>
        public static void ValidateRequestedB3DMVersion(HttpContext context)
        {
            string b3dmVersion = B3DMWrapper.GetRequestedB3DMVersion(context);
            if (string.IsNullOrEmpty(b3dmVersion))
            {
                return;
            }
            if (!B3DMWrapper.Supported3DTilesVersions.Contains(b3dmVersion.ToLower()))
            {
                throw new Exception("Error (-9): bad or unknown B3DM version (" + b3dmVersion + ")");
            }
        }

        private static void CreateFolderIfNeeded(string filename)
        {
            string _folder = Path.GetDirectoryName(filename);
            if (!Directory.Exists(_folder))
            {

                try
                {
                    Directory.CreateDirectory(_folder);
                }
                catch (Exception _ex)
                {
                    Logger.Error("B3DM: Cannot create cache directory: " + _folder, _ex);
                }

            }
        }

        /// <summary>
        /// IndexOf &gt; 0 needs ".json" after the first character of the path, e.g.
        /// "/tiles/tileset.json" takes the JSON branch; a null path compares as false and takes the
        /// tile branch.
        /// </summary>
        public static async Task<long> WritePNTSResponse(HttpContext context, User user, Catalog.Model.SpatialItem item)
        {
            long outputSize = 0;
            if (context.Request.Path.Value?.IndexOf(".json", 0, StringComparison.OrdinalIgnoreCase) > 0)
            {
                //Convert CPT  into Tileset.json
                var _outputSize = await B3DMWrapper.WriteJsonResponsePointCloude(context, item);
                outputSize = _outputSize;
            }
            else
            {
                //Conver from CPT zoom x y into B3DM tile
                var _outputSize = await B3DMWrapper.WriteB3DMResponsePointCloude(context, item);
                outputSize = _outputSize;
            }
            return outputSize;
        }

        /// <summary>
        /// Builds "threadId_CatalogIDDescription_vdatum", e.g. thread 12, catalog id "A" and
        /// CONVERT_Z give "12_A_CONVERT_Z"; work resumed on another thread therefore uses a
        /// different entry.
        /// </summary>
        private static string GetDictionaryKey(HttpContext context, Catalog.Model.SpatialItem item, VDatumEnum defaultVDatum)
        {
            VDatumEnum _vdatum = GetVerticalDatum(context, null, defaultVDatum);
            string _ModelCatalogID = item.CatalogIDDescription + "_" + _vdatum.ToString() + "";
            string _SessionUser_UserName = Thread.CurrentThread.ManagedThreadId.ToString();
            return _SessionUser_UserName + "_" + _ModelCatalogID;
        }

        /// <summary>
        /// A "[vdatum=copy_z]" or "[vdatum=convert_z]" token in customLayerInput takes precedence
        /// over the "vdatum" query parameter, which falls back to defaultVDatum only when absent;
        /// an unparsable query value leaves the enum's zero value from TryParse, not defaultVDatum.
        /// </summary>
        public static VDatumEnum GetVerticalDatum(HttpContext context, string customLayerInput, VDatumEnum defaultVDatum)
        {
            Match vdatum = Regex.Match((customLayerInput ?? ""), @"\[\s*vdatum\s*\=\s*(copy_z|convert_z)\s*\]", RegexOptions.IgnoreCase);
            if (vdatum.Success)
            {
                // Enum.Parse with ignoreCase maps the captured "copy_z" or "convert_z" onto the
                // matching enum member.
                return (VDatumEnum)Enum.Parse(typeof(VDatumEnum), vdatum.Groups[1].Value, true);
            }

            VDatumEnum vDatumRequest = defaultVDatum;
            if (context.Request.Query["vdatum"].Count > 0)
            {
                Enum.TryParse((string)context.Request.Query["vdatum"], true, out vDatumRequest);
                return vDatumRequest;
            }
            return vDatumRequest;
        }

        /// <summary>
        /// On a cache hit the timer restarts under the lock. On a miss the file is checked,
        /// projection info is built and copied to unmanaged memory, and the native file is opened
        /// outside the lock. The entry is then inserted under the lock unless another request added
        /// the same key meanwhile, in which case that earlier entry is returned. A missing file or
        /// a failed open writes a message to the response and returns null.
        /// </summary>
        private static DictEntryPointCloud GetProjectInfoPointCloud(HttpContext context, Catalog.Model.SpatialItem item)
        {
            DictEntryPointCloud chachedCpt = null;

            string dictionaryKey = B3DMWrapper.GetDictionaryKey(context, item, VDatumEnum.CONVERT_Z);

            lock (o_CptDictionaryLocker) {
                if (DictionaryPointCloude.ContainsKey(dictionaryKey)) { 
                    chachedCpt = DictionaryPointCloude[dictionaryKey];
                    B3DMWrapper.RestartInactivity(chachedCpt);
                }
            }
            if (chachedCpt == null)
            {
                string str = Path.Combine(item.dataSource.ConnPath, item.RelativePath);
                if (!File.Exists(str))
                {
                    context.Response.WriteAsync($"{{ result : 'File {item.Name} not exist' }}");
                    return null;
                }

                chachedCpt = new DictEntryPointCloud();
                chachedCpt.CptInfo = new B3DMWrapper.tCptinfo();
                chachedCpt.CptInfo.fid = IntPtr.Zero;

                //Set projection info
                IntPtr tDstProj = IntPtr.Zero;
                // The destination WKT gets its own unmanaged copy here, which PointCloudTimeout
                // frees through _tProjInfo.pDstProj.
                SGStringTCharMarshaller.StringToIntPtr(B3DMWrapper.wkt_ecef ?? "", ref tDstProj);

                // The source side counts as planar according to the item's full source WKT.
                int tSrcPlanar = new UIBase.Projection(item.SourceGeoInformation.GetWKTAsFull(), false).IsPlanar() ? 1 : 0;
                // bProjTypeXZ becomes 1 only when the request's vertical datum resolves to COPY_Z,
                // with CONVERT_Z as the default.
                B3DMWrapper.tProjInfo tProjInfo = new B3DMWrapper.tProjInfo() {
                    pSrcProj = IntPtr.Zero,
                    pDstProj = tDstProj,
                    bSrcPlanar = tSrcPlanar,
                    bDstPlanar = 1, //  WGS is planar
                    bSrcSameAsDest = 0, // source (planar) not the same as destination (WGS in ECEF)
                    pProjection = GetIProjection(),
                    bProjTypeXZ = (B3DMWrapper.GetVerticalDatum(context, null, VDatumEnum.CONVERT_Z) == VDatumEnum.COPY_Z) ? 1 : 0,
                    bGeocentric = 0,
                    pTerrainWKT = IntPtr.Zero,
                    pLLWKT = IntPtr.Zero,
                    pSrcXZNoMat = IntPtr.Zero,
                    hSrc = IntPtr.Zero,
                    hDst = IntPtr.Zero,
                    hLL = IntPtr.Zero,
                    hTrn = IntPtr.Zero,
                    hSnM = IntPtr.Zero,
                };
                chachedCpt._tProjInfo = tProjInfo;

                // The native code reads projection info through this pointer, so the struct is
                // copied into unmanaged memory that lives as long as the entry; fDeleteOld is
                // false because fresh memory holds nothing to free.
                IntPtr ptProjInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(tProjInfo));
                Marshal.StructureToPtr(tProjInfo, ptProjInfo, fDeleteOld: false);
                chachedCpt.CptInfo.ptProjInfo = ptProjInfo;

                if (B3DMWrapper.OpenCptFile(ref chachedCpt.CptInfo, str) != 0L)
                {
                    context.Response.WriteAsync("{ result : 'Cannot open File " + str + " }");
                    return null;
                }

                // Lookup and insert are repeated under the lock because another request for the
                // same key may have finished while this one opened the file.
                lock (o_CptDictionaryLocker) {
                    if (DictionaryPointCloude.ContainsKey(dictionaryKey))
                    {
                        chachedCpt = DictionaryPointCloude[dictionaryKey];
                    }
                    else
                    {
                        DictionaryPointCloude.Add(dictionaryKey, chachedCpt);
                    }
                    B3DMWrapper.RestartInactivity(chachedCpt);
                }
            }
            
            return chachedCpt;
        }

        /// <summary>
        /// Cancelling the previous token stops its pending close, and a fresh delay then starts;
        /// callers hold o_CptDictionaryLocker while calling this.
        /// </summary>
        private static void RestartInactivity(DictEntryPointCloud entry) {
            entry.InactivityCts?.Cancel();
            entry.InactivityCts = new CancellationTokenSource();
            entry.InactivityTask = B3DMWrapper.MonitorInactivityAsync(entry, B3DMWrapper.CloseInactiveResourceTimeout, entry.InactivityCts.Token);
        }

        /// <summary>
        /// The delay throws TaskCanceledException when RestartInactivity cancels the token, and
        /// that exception is swallowed. The token is checked again under the lock because a restart
        /// can cancel it after the delay finishes but before the lock is taken; without that check
        /// an entry just handed out would be closed.
        /// </summary>
        private static async Task MonitorInactivityAsync(DictEntryPointCloud entry, int timeoutMs, CancellationToken token) {
            try { 
                await Task.Delay(timeoutMs, token);
                lock (o_CptDictionaryLocker) {
                    if (!token.IsCancellationRequested) { 
                        B3DMWrapper.PointCloudTimeout(entry);
                    }
                }
            }catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Runs while MonitorInactivityAsync holds the lock; the inner lock on the same object is
        /// reentrant on the same thread. It closes the native file, frees the destination WKT and
        /// the projection struct, and removes the entry, logging any exception instead of throwing.
        /// </summary>
        private static void PointCloudTimeout(DictEntryPointCloud entry) {
            try { 
                entry.InactivityCts?.Dispose();
                entry.InactivityCts = null;
                entry.InactivityTask=null;
                B3DMWrapper.CloseCptFile(ref entry.CptInfo);
                if (entry.CptInfo.ptProjInfo != IntPtr.Zero)
                {
                    SGStringTCharMarshaller.FreeIntPtr(entry._tProjInfo.pDstProj);
                    Marshal.FreeCoTaskMem(entry.CptInfo.ptProjInfo);
                }
                lock (o_CptDictionaryLocker) {
                    // The entry does not store its key, so it is found by native fid; with no
                    // match FirstOrDefault yields a pair whose Value is null, and nothing is
                    // removed.
                    var dicEntry=DictionaryPointCloude.FirstOrDefault(p => p.Value.CptInfo.fid == entry.CptInfo.fid);
                    if (dicEntry.Value != null && dicEntry.Key != null) {
                        DictionaryPointCloude.Remove(dicEntry.Key);
                    }
                }
            }catch (Exception ex) {
                Logger.Error("B3DM Wrapper error: PointCloudTimeout",ex);
            }
        }

        /// <summary>
        /// Without query parameter "a", the offset and all four block values stay zero; with it, a,
        /// x, y, z and d are parsed, e.g. a=1024&amp;x=3&amp;y=5&amp;z=2&amp;d=1 gives offset 1024
        /// and block {3,5,2,1}. A parse error is caught and appended to the -1 text. The return
        /// value is outBufSize on success, which counts the dropped final byte.
        /// </summary>
        private static async Task<long> WriteJsonResponsePointCloude(HttpContext context, Catalog.Model.SpatialItem item)
        {
            long outputSize = 0;
            string response = "Error (-1): could not convert tileset";
            try
            {
                context.Response.ContentType = "application/json";

                DictEntryPointCloud chachedCpt = B3DMWrapper.GetProjectInfoPointCloud(context, item);
                if (chachedCpt == null)
                {
                    await context.Response.WriteAsync("Error (-6): could not find project info");
                    return context.Response.ContentLength ?? 0;
                }

                var offsetParam = 0L;
                int[] block = new int[4];
                string offset = (string)context.Request.Query["a"];
                if (!string.IsNullOrEmpty(offset))
                {
                    string x = (string)context.Request.Query["x"];
                    string y = (string)context.Request.Query["y"];
                    string z = (string)context.Request.Query["z"];
                    string detail = (string)context.Request.Query["d"];
                    offsetParam = Convert.ToInt64(offset);
                    block[0] = Convert.ToInt32(x);
                    block[1] = Convert.ToInt32(y);
                    block[2] = Convert.ToInt32(z);
                    block[3] = Convert.ToInt32(detail);
                }
                int outputBufSize = 0;
                IntPtr outputBuf = IntPtr.Zero;

                Int64 iretval = B3DMWrapper.CptToTileSet(ref chachedCpt.CptInfo, offsetParam, block, ref outputBuf, ref outputBufSize);
                if (iretval != 0L)
                {
                    await context.Response.WriteAsync("Error (-8): could not convert cpt to tileset");
                    return context.Response.ContentLength ?? 0; ;
                }

                response = ConverTilesetBufferIntoString(outputBuf,  outputBufSize);
                outputSize= outputBufSize;
            }
            catch (Exception ex)
            {
                response += " " + ex.Message;
            }

            await context.Response.WriteAsync(response);
            return outputSize;
        }

        /// <summary>
        /// Query parameter "a" is required and is parsed before the file is opened. Error text is
        /// written as the response body.
        /// </summary>
        private static async Task<long> WriteB3DMResponsePointCloude(HttpContext context, Catalog.Model.SpatialItem item)
        {
            long outputSize = 0;
            int outputBufSize = 0;
            IntPtr outputBuf = IntPtr.Zero;
            try
            {
                string offset = (string)context.Request.Query["a"];
                if (string.IsNullOrEmpty(offset))
                {
                    throw new Exception("Error (-7): missing offset");
                }
                long offsetParam = Convert.ToInt64(offset);

                DictEntryPointCloud chachedCpt = B3DMWrapper.GetProjectInfoPointCloud(context, item);
                if (chachedCpt == null)
                {
                    throw new Exception("Error (-6): could not find project info");
                }

                tMeshinfo minfo = new tMeshinfo();

                Int64 iretval = B3DMWrapper.ConvertCptBlock(ref chachedCpt.CptInfo, ref minfo, offsetParam, ref outputBuf, ref outputBufSize);
                if (iretval != 0L)
                {
                    await context.Response.WriteAsync("Error (-8): could not convert cpt to block");
                    return context.Response.ContentLength ?? 0;
                }

                // The native tile bytes are copied into a managed array before writing, because
                // the native buffer is released in the finally block.
                byte[] data = new byte[outputBufSize];
                Marshal.Copy(outputBuf, data, 0, outputBufSize);
                await context.Response.Body.WriteAsync(data);
                outputSize = outputBufSize;
                return outputSize;
            }
            catch (Exception ex)
            {
                await context.Response.WriteAsync(ex.Message);
                return context.Response.ContentLength ?? 0;
            }
            finally
            {
                // This also runs when no conversion took place, with a zero pointer and size 0.
                BlobReleaseBuffer(outputBuf, outputBufSize);
            }
        }

        /// <summary>
        /// Built on first access and holding only DEFAULT_3D_TILES_VERSION; callers lowercase their
        /// input before Contains.
        /// </summary>
        public static HashSet<string> Supported3DTilesVersions
        {
            get
            {
                // Delayed loading
                if (_Supported3DTilesVersions == null)
                {
                    _Supported3DTilesVersions = new HashSet<string>(new string[] { DEFAULT_3D_TILES_VERSION });
                }
                return _Supported3DTilesVersions;
            }
        }
        private static HashSet<string> _Supported3DTilesVersions = null;

        
        /// <summary>
        /// A null site or an unsupported setting gives DEFAULT_3D_TILES_VERSION; a supported
        /// setting is returned as configured, so its letter case can differ from the stored
        /// version.
        /// </summary>
        public static string GetDefault3DTilesVersion(ServerSite serverSite)
        {
            string version = "";

            if (serverSite != null)
            {
                string configs = SFSSettings.Instance.SettingsBySites[serverSite.Name].Default3DTilesVersion;
                if (Supported3DTilesVersions.Contains((configs ?? "").ToLower()))
                {
                    version = configs;
                }
            }
            if (String.IsNullOrEmpty(version))
            {
                return DEFAULT_3D_TILES_VERSION;
            }
            return version;
        }
    }
}

/*
 * Static helpers shared by the server. They cover reading the client IP, parameters and body of a
 * request, resolving folders on Windows and Unix-like systems, formatting text and sizes, and
 * validation checks. The shared-data helpers chain together. The dictionary overload of
 * GetSharedDataPath collects configured paths. The params overload takes the first non-empty one
 * and trims a trailing catalog file name through ExtractSharedDataFolder, or else falls back to
 * GetAppDataLocalFolder.
 */
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.Text;

namespace IxvaTo.Common
{
    public class Methods
    {
        /// <summary>
        /// Releases a string allocated by SGSHelper. SGStringBStrMarshaller calls it on non-Windows
        /// systems.
        /// </summary>
        [DllImport("SGSHelper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "SLSysFreeString")]
        public static extern void SLSysFreeString(IntPtr s);

        public static string FixUNCPathForSQLite(string dbPath)
        {
            // A path starting with two backslashes or two slashes and then a non-separator gets
            // its first character prepended, so \\host\share\db becomes \\\host\share\db. Other
            // paths are returned as given.
            if (Regex.IsMatch(dbPath, @"^[\\][\\][^/\\]") || Regex.IsMatch(dbPath, @"^[/][/][^/\\]"))
            {
                return dbPath[..1] + dbPath;
            }
            else
            {
                return dbPath;
            }
        }

        public static string? GetSiteName(HttpContext? context)
        {
            if (context == null) return null;
            return context.Items["site"]?.ToString();
        }

        public static string? GetIPAddress(HttpContext context, string serverHostIP)
        {
            try
            {
                string? ip = context.Connection.RemoteIpAddress?.ToString();

                if (context.Request.Headers.ContainsKey("X-Forwarded-For"))
                {
                    ip = context.Request.Headers["X-Forwarded-For"].ToString().Split(',')[0].Trim();
                }
                else if (context.Request.Headers.ContainsKey("X-Real-IP"))
                {
                    ip = context.Request.Headers["X-Real-IP"];
                }

                // serverHostIP is returned when no address was found or when any step above threw.
                return ip ?? serverHostIP;
            }
            catch
            {
                return serverHostIP;
            }
        }

        static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        public static string CalcFileSizeSuffix(long value, bool forceZero = false)
        {
            // Negative sizes format their absolute value with a leading minus. Zero gives "N/A"
            // unless forceZero is set, in which case it prints "0.0 bytes".
            if (value < 0) { return "-" + CalcFileSizeSuffix(-value, false); }
            if (value == 0 && forceZero == false) { return "N/A"; }
            // mag is the base-1024 order of magnitude and picks both the divisor 2^(mag*10) and
            // the suffix. For 1536, mag is 1 and 1536/1024 = 1.5, giving "1.5 KB".
            int mag = value != 0 ? (int)Math.Log(value, 1024) : 0;
            decimal adjustedSize = value != 0 ? (decimal)value / (1L << (mag * 10)) : 0;
            return string.Format("{0:n1} {1}", adjustedSize, SizeSuffixes[mag]);
        }

        public static string? GetRequestParamAnyCase(HttpContext context, string paramName)
        {
            // Lookup order is query string, then form fields (only when the request has a form
            // content type), then cookies. The first non-null value wins.
            string? result = context.Request.Query[paramName].FirstOrDefault();
            if (result == null && context.Request.HasFormContentType)
            {
                result = context.Request.Form[paramName].FirstOrDefault();
            }
            if (result == null)
            {
                result = context.Request.Cookies[paramName];
            }
            return result;

        }

        public static async Task<string> GetRequestInputString(HttpContext context)
        {
            // Buffering lets the body be read here and read again later. The reader is created
            // with leaveOpen set to true, so disposing it keeps the body open. Position is reset
            // to 0 so the next reader starts at the beginning.
            context.Request.EnableBuffering();
            var requestBody = context.Request.Body;
            var contentLength = context.Request.ContentLength;

            using var requestReader = new StreamReader(requestBody, Encoding.UTF8, false, 1024, true);
            string requestString = await requestReader.ReadToEndAsync();
            requestBody.Position = 0;
            return requestString;
        }

        public static bool TryParseJSON(string inputString, ref JObject json)
        {
            try
            {
                json = JObject.Parse(inputString);
                return true;
            }
            catch { }
            return false;
        }

        public static string GuessPlugsPath()
        {
            // Tries three folders in order: the executing assembly's folder, the current directory
            // and the app base directory. It returns the first one that contains prjplg.rct on
            // Windows or libprjplg.so elsewhere, with a trailing separator. If none does, it
            // returns "." plus a separator.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            LanriDor.Logger.Debug("first guess: " + path);
            if (File.Exists(BuildPathToPrjPlug(path)))
            {
                return AddTrailingSlash(path);
            }
            else
            {
                path = Environment.CurrentDirectory;
                LanriDor.Logger.Debug("second guess: " + path);
                if (File.Exists(BuildPathToPrjPlug(path)))
                {
                    return AddTrailingSlash(path);
                }
                else
                {
                    path = AppContext.BaseDirectory;
                    LanriDor.Logger.Debug("third guess: " + path);
                    if (File.Exists(BuildPathToPrjPlug(path)))
                    {
                        return AddTrailingSlash(path);
                    }
                }
            }
            return AddTrailingSlash(@".");
        }

        private static string BuildPathToPrjPlug(string basePath)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(basePath, "prjplg.rct");
            }
            else
            {
                return Path.Combine(basePath, @"libprjplg.so");
            }
        }

        public static string AddTrailingSlash(string path)
        {
            string sep = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? @"\" : @"/";
            // Only the platform's own separator is trimmed and re-added, so "/opt/app//" becomes
            // "/opt/app/" on Linux. A trailing backslash is kept there and gets a slash after it.
            return path.TrimEnd(sep[0]) + sep;
        }

        public static string CleanInvalidFileNameChars(string input, string? replacementString = null)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Splitting on the platform's invalid characters and joining with the replacement
            // swaps each invalid character for it, so "a/b" with "_" gives "a_b". With no
            // replacement, the invalid characters are dropped.
            var cleanName = String.Join(replacementString ?? "", input.Split(invalidChars));
            return cleanName;
        }

        public static string XorStringByKey(string key, string input)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                // Each character is XORed with the key character at the same index modulo the key
                // length, so the key repeats. Applying the method twice with the same key restores
                // the input.
                sb.Append((char)(input[i] ^ key[i % key.Length]));
            }
            return sb.ToString();
        }

        public static async Task<string?> ReadPostBody(HttpContext context)
        {
            // Reads from the body's current position, and disposing the reader here also disposes
            // the body stream. Unlike GetRequestInputString, it neither enables buffering nor
            // rewinds.
            string? body = null;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }
            return body;
        }

        public static string GetAppDataLocalFolder()
        {
            // Fix for UNIX systems where AppData and LocalAppData are both not defined
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string serverFolder = Path.Combine("Skyline", "IxvaTo");

            // Windows always uses LocalApplicationData. Other systems try, in order,
            // LocalApplicationData, then XDG_DATA_HOME, then HOME/.local/share, using each only
            // when it is set and exists. Any exception there falls through to the base-directory
            // path at the end.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(appData, serverFolder);
            }

            // For Unix-like systems (Linux, macOS)
            try
            {
                // First, try to see if a standard location is already defined or works
                // This could fail due to the permissions of others.
                if (!string.IsNullOrEmpty(appData) && Directory.Exists(appData))
                {
                    return Path.Combine(appData, serverFolder);
                }
                // Check XDG_DATA_HOME
                string? xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (!string.IsNullOrEmpty(xdgDataHome) && Directory.Exists(xdgDataHome))
                {
                    return Path.Combine(xdgDataHome, serverFolder);
                }

                // Fallback to HOME/~/.local/share
                string? home = Environment.GetEnvironmentVariable("HOME");
                if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                {
                    return Path.Combine(home, ".local", "share", serverFolder);
                }
            }
            catch
            {
            }

            // Final fallback: use a hardcoded path relative to the application base directory
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, serverFolder);
        }

        public static string GetLayerName(string? inputName, string type, string id)
        {
            // An empty name falls back to id, and so does every ResourcesFolder type regardless of
            // its name.
            if (string.IsNullOrEmpty(inputName)) return id;

            if (type == "ResourcesFolder") return id;

            string name = "";
            if (type == "SG_Scanner" || type == "SG_Upload" || type == "OSM") //File based ones
            {
                // For the file-based types, a rooted path or a name with an extension is reduced
                // to the bare file name. So "/data/My Roads.shp" becomes "My Roads", and after the
                // steps below, "MyRoads".
                if (Path.IsPathRooted(inputName) || Path.GetExtension(inputName) != "")
                {
                    name = Path.GetFileNameWithoutExtension(inputName);
                }
            }
            // Any other case keeps inputName as given. The underscore check below runs before
            // spaces are removed, so "3D roads" becomes "_3D roads" and then "_3Droads".
            if (name == "") name = inputName;

            //if it starts with a number add "_" to beginning or it thinks it's time duration in Explorer
            if (!Regex.IsMatch(name, "^[A-Za-z_]")) name = "_" + name;

            //remove spaces so that it's a valid layer name for SGUP
            //allow for non-string characters for cases of:  Skyline.Explorer.Catalog.LayerSources.DataSourceResourceLayer
            //when GetResource takes a name, and there's a space in it, just doesn't typically work unless renamed in the Catalog UI
            name = name.Replace(" ", "");

            return name;
        }

        public static bool IsValidXml(string xml)
        {
            try
            {
                // Only XmlException maps to false; any other exception thrown while loading
                // reaches the caller.
                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(xml);
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        public static string GetSharedDataPath(params string[] paths)
        {
            // The first non-empty path wins and is passed through ExtractSharedDataFolder. With no
            // usable path, the result is the local app-data folder joined with
            // IxvaToConfiguration.
            foreach (var path in paths)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    return ExtractSharedDataFolder(path);
                }
            }

            // Use AppData if neither SharedDataPath nor CatalogConnPath is valid
            return Path.Combine(GetAppDataLocalFolder(), GetServerConfigFolderName());
        }

        // Helper method to extract the folder path from the given path
        public static string ExtractSharedDataFolder(string path)
        {
            // Checks, without case, whether the trimmed path ends in a separator followed by the
            // catalog file name. So "C:\data\Catalog.DB" returns "C:\data", while a plain folder
            // path comes back trimmed.
            var matches = Regex.IsMatch(path?.Trim() ?? "", @"(\\|\/)" + Regex.Escape(GetCatalogDBFileName()) + "$", RegexOptions.IgnoreCase);

            return matches ? Path.GetDirectoryName(path) : path.Trim();
        }

        public static string GetSharedDataPath(Dictionary<string, string>? appSettings)
        {
            List<string> paths = new List<string>();
            if (appSettings != null)
            {
                // SharedDataPath is added before CatalogConnPath, so it wins when both are set.
                // Empty values are skipped.
                if (appSettings.ContainsKey("SharedDataPath") && !string.IsNullOrEmpty(appSettings["SharedDataPath"]))
                {
                    paths.Add(appSettings["SharedDataPath"]);
                }
                if (appSettings.ContainsKey("CatalogConnPath") && !string.IsNullOrEmpty(appSettings["CatalogConnPath"]))
                {
                    paths.Add(appSettings["CatalogConnPath"]);
                }
            }
            return GetSharedDataPath(paths.ToArray());
        }

        public static string GetServerConfigFolderName()
        {
            return "IxvaToConfiguration";
        }

        public static string GetCatalogDBFileName()
        {
            return "catalog.db";
        }

        public static bool IsValidUrl(string? url)
        {
            // Only absolute http or https URLs pass; null, relative text and other schemes such as
            // ftp give false.
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out var uriResult)
                   && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// this is a work around for cross-platform Linux URLs which are case-sensitive
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public static bool FileExistsIgnoreCase(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;

            // On Windows, File.Exists is already case-insensitive.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return File.Exists(fullPath);

            // Otherwise, do a case-insensitive check manually.
            var directory = Path.GetDirectoryName(fullPath);
            var fileName = Path.GetFileName(fullPath);

            if (!Directory.Exists(directory))
                return false;

            // Scans every file in the folder and compares names ordinally without case. The folder
            // part of fullPath must still match exactly.
            foreach (var file in Directory.GetFiles(directory))
            {
                if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static bool IsVCRuntimeInstalled(bool exitIfMissing = false, bool skipIfFailToCheck = false)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return true;

            try
            {
                // Non-Windows systems report true without checking. The x64 runtime counts as
                // installed only when this key exists and its Installed value is the integer 1. A
                // missing key returns false at once unless exitIfMissing is set.
                using var key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", false);

                if (key == null && !exitIfMissing)
                    return false;

                var installed = key?.GetValue("Installed") is int v && v == 1;

                // With exitIfMissing, a missing runtime prints an error and ends the process with
                // exit code 1. So in that mode, the return below is reached only when the runtime
                // is installed.
                if (exitIfMissing && !installed)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("ERROR: Microsoft Visual C++ 2015–2022 Redistributable (x64) is missing.");
                    Console.ResetColor();
                    Environment.Exit(1);
                }

                return installed;
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Warning: Could not check VC++ runtime (x64). " + ex.Message);
                Console.ResetColor();
                // When the registry cannot be read, skipIfFailToCheck decides the result, so
                // passing true lets startup continue unchecked.
                return skipIfFailToCheck;
            }
        }

        public static string? CleanJson(string? json)
        {
            // Null returns null. Every occurrence is removed, including any inside JSON string
            // values, not only those at the start of the text.
            return json?.Replace("\uFEFF", "").Replace("\u200E", "").Replace("\u200F", "") // BOM + LTR/RTL marks
                   .Replace("\u202A", "").Replace("\u202B", "").Replace("\u202C", "")
                   .Replace("\u202D", "").Replace("\u202E", ""); // BiDi controls
        }

    }
}

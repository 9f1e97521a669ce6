/*
 * Static request handlers and lookup tables for the web server's settings endpoints. Most async
 * handlers take an HttpContext and write their reply straight to the response: a write-permission
 * probe of the shared catalog folder and database, a connectivity descriptor, the services JSON
 * file, and named or default TE4W and TEF configurations read from CatalogAPI for the current
 * server site. The other members hold search-field definitions, reserved application names and
 * publish-level name maps; ParseValue reads the reverse publish-level map, which
 * PublishLevelTypesByValue builds from PublishLevelTypes on first access.
 */
using System;
using System.Collections.Generic;
using LanriDor.Settings;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System.Text.RegularExpressions;
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace LanriDor.Web
{
	public class Settings
	{

		public const int MAX_CACHE_FOR_ERRORS = 10;

        /// <summary>
        /// Cache behind PublishLevelTypesByValue; it stays null until that property is first read.
        /// </summary>
        private static Dictionary<string, string> _PublishLevelTypesByValue = null;

        public static async Task CheckWritePerms(HttpContext context, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {

			string appPoolUser = ""; // only for logging\dev please
			string serverDirPath = "";
			try
			{
                // Set before anything else can throw, because every reply, including the one from
                // the catch block, echoes this account name.
                appPoolUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
				string filePath = Path.Combine(configuration["SharedDataPath"] ?? "", Methods.GetCatalogDBFileName()).Replace("\\\\", @"\\\");
				// When the database file exists its parent folder is probed, yet the SQLite step
				// below still opens filePath itself.
				if (File.Exists(filePath)) //maybe it's a file
				serverDirPath = Path.GetDirectoryName(filePath);
				else
				serverDirPath = filePath; //maybe it's a dir already
			
				if (Directory.Exists(serverDirPath))
				{
						//try creation a files in child dir
					string testName = "test" + DateTime.Now.Ticks.ToString();
					string testDirPath = Path.Combine(serverDirPath, testName);
					Directory.CreateDirectory(testDirPath);
					string testFile = Path.Combine(testDirPath, testName + ".test");
					// The file is created and closed first, then reopened with FileShare.None, so
					// both an exclusive read-write open and a write must succeed.
					File.Create(testFile).Close();
					using (var fileStream = new FileStream(testFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
					{
						using (StreamWriter sw = new StreamWriter(fileStream))
						{
								sw.WriteLine("Writing Test!");
						}
							fileStream.Close();
					}
					
						// try open + query db + lock table  
					using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + filePath))
					{
						// The script exercises create, insert and drop rights on a throwaway table
						// and then reads the Version table, so an unwritable or non-catalog
						// database fails here.
						string query = @"
DROP TABLE IF EXISTS {0};
CREATE TABLE {0}(x INTEGER);
INSERT INTO {0} VALUES({1});
DROP TABLE {0};
SELECT MAX(Ver) FROM Version;
";
						// Seed 1 gives the same number, and so the same table name, on every call,
						// so the leading DROP TABLE IF EXISTS clears a table left by an earlier
						// interrupted run.
						Random rand = new Random(1);
						int randNum = rand.Next(1, int.MaxValue);
						string testTableName = "TestTable" + randNum.ToString();
						string testQuery = string.Format(query, testTableName, randNum);

						using (SQLiteCommand cmd = new SQLiteCommand(testQuery, cnn))
						{
							cnn.Open();
							cmd.ExecuteScalar(); // force db access
							cnn.Close();
						}
					}
					
						// finish and delete the test resoures
					File.Delete(testFile);
					// A non-recursive Directory.Delete works here only because the single test
					// file was deleted first.
					Directory.Delete(testDirPath);

					await context.Response.WriteAsync("{ 'success':'true', 'errorMessage':'', 'appPoolUser':'" + System.Web.HttpUtility.UrlEncode(appPoolUser) + "' }");

				}
				else
				await context.Response.WriteAsync("{ 'success':'false', 'errorMessage':'cannot find dir " + System.Web.HttpUtility.UrlEncode(serverDirPath) + "', 'appPoolUser':'" + System.Web.HttpUtility.UrlEncode(appPoolUser) + "' }");

			}
			catch (Exception e)
			{
				// Any failure in path handling, file I/O or the SQLite script ends here with
				// success 'false' and the exception message.
				await context.Response.WriteAsync("{ 'success':'false', 'errorMessage':'exception: " + System.Web.HttpUtility.UrlEncode(e.Message) + "', 'appPoolUser':'" + System.Web.HttpUtility.UrlEncode(appPoolUser) + "' }");
			}
        }

        /*  communication - client (BrineTro) should check the connectivity to the server 
		  {1,"SG",1,5151} 
		  VER 1.0
		  SG=secure; 1=yes (0=no); 5151 - port */
        public static async Task CheckServer(HttpContext context)
        {
            string port = new Uri(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(context.Request)).Port.ToString();

            context.Response.ContentType = "application/json";
            // Example: over https on port 5151 this writes {"a":1,"b":"SG","c":"1","d":"5151"}; c
            // is "0" over http.
            await context.Response.WriteAsync(
                JsonConvert.SerializeObject(
                    new { a = 1, b = "SG", c = Convert.ToInt32(context.Request.Scheme == Uri.UriSchemeHttps).ToString(), d = port }
                    )
            );
        }
        public static async Task ResponseSGServices(HttpContext context)
        {
            string content;
            // Both checks throw instead of writing an error reply, so the caller's exception
            // handling decides what the client sees.
            if (!File.Exists(SFSSettings.Instance.SGServicesSource))
                throw new Exception(Localization.L._("Settings_SGServicesSourceNotExist"));

            content = await File.ReadAllTextAsync(SFSSettings.Instance.SGServicesSource);
            if (!IsJsonValid(content))
                throw new Exception(Localization.L._("Settings_SGServicesSourceNotJson"));

            // The file content is written verbatim; no ContentType is set here.
            await context.Response.WriteAsync(content);

        }
        public static async Task GetConfigFile(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            TE4WConfigFile tE4WConfigFile = null;
            var currServer = SFSSettings.Instance.GetCurrentServerSite(context);

            string name = context.Request.Query["name"];

            // With no name query the default configuration is used and the named lookup below is
            // skipped; a missing default fails at once instead of falling through.
            if (string.IsNullOrEmpty(name))
            {
                tE4WConfigFile = CatalogAPI.Instance.GetDefaultTE4WConfig(currServer.CatalogItem);
                if (tE4WConfigFile == null)
                {
                    await context.Response.WriteAsync("{\"result\": \"failed\",\"msg\": \"\"}");
                    return;
                }
            }
            if (tE4WConfigFile == null)
                tE4WConfigFile = CatalogAPI.Instance.GetTE4WConfig(currServer.CatalogItem, name);

            if (tE4WConfigFile == null)
            {
                await context.Response.WriteAsync("{\"result\": \"failed\",\"msg\": \"\"}");
                return;
            }

            string content = tE4WConfigFile.XmlValue;
            //clearing <password> values
            if (!Regex.IsMatch(content ?? "", @"[<](\w+[:])?loginMode[^>]*[>]\s*config", RegexOptions.IgnoreCase))
            {
                // Passwords are stripped only when no loginMode element has text starting with
                // "config"; group 1 keeps just the opening tag, so <sx:password>abc</sx:password>
                // becomes <sx:password></sx:password>.
                content = Regex.Replace(content, @"([<](\w+[:])?password[^>]*[>])[^<]+", "$1", RegexOptions.IgnoreCase);
            }
            content = Regex.Replace(content, @"\<sx\:copyrightText\s*\/\>", $"<sx:copyrightText>{Localization.L._("TE4WSettings_CopyrightDefaultText")}</sx:copyrightText>");
            string resultStr = JsonConvert.SerializeObject(new { result = true, name = tE4WConfigFile.Name, msg = content });
            await context.Response.WriteAsync(resultStr);
        }

        

        //ENT-767: Allow using configuration TE4WConfig selected by the user by default
        //ENT-767: Allow using TE4W Config option
        public static async Task GetTEFConfig(HttpContext context)
        {
            try
            {
                context.Response.ContentType = "application/json";
                TEFConfigFile config = null;
                var currServer = SFSSettings.Instance.GetCurrentServerSite(context);

                string name = context.Request.Query["name"];

                // Unlike GetConfigFile, a missing default here counts as success, with the string
                // "{}" as msg.
                if (string.IsNullOrEmpty(name))
                {
                    config = CatalogAPI.Instance.GetDefaultTEFConfig(currServer.CatalogItem);
                    if (config == null)
                    {
                        var result = JsonConvert.SerializeObject(new { result = true, msg = "{}" });
                        await context.Response.WriteAsync(result);
                        return;
                    }
                }
                if (config == null)
                    config = CatalogAPI.Instance.GetTEFConfig(currServer.CatalogItem, name);

                if (config == null)
                {
                    await context.Response.WriteAsync("{\"result\": \"failed\",\"msg\": \"\"}");
                    return;
                }

                // JsonValue goes out in its string form, so msg holds JSON text rather than a
                // nested object.
                var resultStr = JsonConvert.SerializeObject(new { result = true, name = config.Name, msg = config.JsonValue.ToString() });
                await context.Response.WriteAsync(resultStr);


            }
            catch
            {
                // Any exception, including a failed site or catalog lookup, produces the same
                // failed reply as a missing named config.
                await context.Response.WriteAsync("{\"result\": \"failed\",\"msg\": \"\"}");
            }
        }

		public static void TranslateToWMS(HttpContext context)
		{
			Match isFileMatch = Regex.Match(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(context.Request), @"(.+[/])(imagery|elevation)([?].*[&]?layers[=])([^&]+)(.*)$", RegexOptions.IgnoreCase);
			if (!isFileMatch.Success)
				throw new Exception("Failed to translate Imagery\\Elevation request");

			bool isElevation = isFileMatch.Groups[2].Value.ToLower() == "elevation";
			string mptItemDotIName = isFileMatch.Groups[4].Value;

			string mptItemDotIName_lower = mptItemDotIName.ToLower();
			// The suffix .I or .E goes before a known four-character extension, otherwise at the
			// end: a.mpt for imagery becomes a.I.mpt, and dem for elevation becomes dem.E.
			if (mptItemDotIName_lower.EndsWith(".mpt") || mptItemDotIName_lower.EndsWith(".tbp") || mptItemDotIName_lower.EndsWith(".xml"))
				mptItemDotIName = mptItemDotIName.Substring(0, mptItemDotIName.Length - 4) + (isElevation ? ".E" : ".I") + mptItemDotIName.Substring(mptItemDotIName.Length - 4);
			else
				mptItemDotIName = mptItemDotIName + (isElevation ? ".E" : ".I");

			string protocol = context.Request.Scheme == Uri.UriSchemeHttps ? "https" : "http";
			string newRelativePath = string.Format(@"streamer.ashx{0}{1}{2}",
				isFileMatch.Groups[3].Value, mptItemDotIName, isFileMatch.Groups[5].Value);
		}
        public static string RestartServer(HttpContext context)
        {
            return SFSSettings.Instance.SendRestartServer();
        }

        /// <summary>
        /// change expiration to http pool
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="utcDateTime"></param>
        public static void SetCacheExpiration(HttpContext httpContext, DateTime utcDateTime)
        {
            if (httpContext == null)
                return;

            var currentUtcDateTime = DateTime.UtcNow;
            TimeSpan ts;
            // An expiration time at or before now gives a zero span, never a negative one.
            if (utcDateTime > currentUtcDateTime)
                ts = utcDateTime - currentUtcDateTime;
            else
                ts = new TimeSpan(0L);
		}

        /// <summary>
        /// Checks wether a string can be parsed with <see cref="JToken.Parse(string)"/>
        /// </summary>
        /// <param name="jsonText">raw string that be parsed</param>
        /// <returns>true if string can be parsed to a JSON token, false otherwise</returns>
        public static bool IsJsonValid(string jsonText)
        {
            try
            {
                // JToken.Parse can parse as well as JSON fragments.
                var jsonDoc = JToken.Parse(jsonText);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Keyed by lowercase search keyword; the last argument is null or a converter for a raw
        /// search value, with both access fields going through ParseValue and size through
        /// ParseSizeValue. The localized labels are resolved once, when the class is initialized.
        /// </summary>
        public static Dictionary<string, FieldDetails> SiteFieldsTranslate = new Dictionary<string, FieldDetails>
        {
            { "id", new FieldDetails("id", Localization.L._("LayersControl_SearchString_ID"), "Id", null) },
            { "alias", new FieldDetails("alias", Localization.L._("LayersControl_SearchString_Alias"), "LayerAliases.Alias", null) },
            { "name", new FieldDetails("name", Localization.L._("LayersControl_SearchString_Name"), "Name", null) },
            { "description", new FieldDetails("description", Localization.L._("LayersControl_SearchString_Description"), "Description", null) },
            { "layername", new FieldDetails("layername", Localization.L._("LayersControl_SearchString_LayerName"), "CatalogIDDescription", null) },
            { "datasource", new FieldDetails("datasource", Localization.L._("LayersControl_SearchString_DataSource"), "DataSourceName", null) },
            { "type", new FieldDetails("type", Localization.L._("LayersControl_SearchString_Type"), "Type", null) },
            { "tags", new FieldDetails("tags", Localization.L._("LayersControl_SearchString_Tags"), "LayerTags", null) },
            { "viewaccess", new FieldDetails("viewaccess", Localization.L._("LayersControl_SearchString_ViewAccess"), "PublishLevelRead.LevelDescription", (obj) => ParseValue(obj)) },
            { "editaccess", new FieldDetails("editaccess", Localization.L._("LayersControl_SearchString_EditAccess"), "PublishLevelWrite.LevelDescription", (obj) => ParseValue(obj)) },
            { "size", new FieldDetails("size", Localization.L._("LayersControl_SearchString_Size"), "FileSize", (obj) => ParseSizeValue(obj)) }
        };

        /// <summary>
        /// a list of reserved keyword that can't be used as application name. This list should be sync with the SG client 
        /// </summary>
        private static HashSet<string> _SiteReservedWords = new HashSet<string>()
        {
            "arcgis",
            "b3dm",
            "o3dml",
            "telayers",
            "telayersparent",
            "account",
            "terraexplorerweb",
            "connectsg",
            "resources",
            "projects",
            "sgservices.json",
            "imagery",
            "elevation",
            "getconfigfile",
            "gettefconfig",
            "checkwriteperms",
            "restartserver",
            "sgupload",
            "settings",
            "admin",
            "cloud",
            "pnts",
            "extensions",
            "pmautomation",
            "slmc",
            "query",
            "oauth",
            "api",
            "webhelp",
            "swaggerui",
			"wmsserver"
		};

        /// <summary>
        /// Returns the shared set itself, not a copy; its entries are lowercase and the default
        /// comparer is case-sensitive, so a name matches only once lower-cased.
        /// </summary>
        public static HashSet<string> SiteReservedWords => _SiteReservedWords;
        
        /// <summary>
        /// Maps a lowercased localized publish-level name back to its enum name; anything not in
        /// the reverse map comes back unchanged. The lookup is case-sensitive against lowercase
        /// keys, and a null obj throws.
        /// </summary>
        public static string ParseValue(object obj)
        {
            if (PublishLevelTypesByValue.ContainsKey(obj.ToString()))
                return PublishLevelTypesByValue[obj.ToString()];

            return obj.ToString();
        }

        public static string ParseSizeValue(object obj)
        {
            // Parses an invariant-culture integer and multiplies it by 1024 twice: "5" gives
            // "5242880", while a decimal such as "1.5" throws FormatException.
            return (long.Parse(obj.ToString(), CultureInfo.InvariantCulture) * 1024L * 1024L).ToString();
        }

        public static Dictionary<string, string> PublishLevelTypesByValue
        {
            get
            {
                // On first read, each distinct localized name, lowercased, is mapped to the first
                // enum-name key that FirstOrDefault finds with that localized value.
                if(_PublishLevelTypesByValue == null) 
                {
                    _PublishLevelTypesByValue = PublishLevelTypes.Values.Distinct().ToDictionary<string, string, string>(x => x.ToLower(), x => PublishLevelTypes.FirstOrDefault(y => y.Value == x).Key);
                }

                return _PublishLevelTypesByValue;
            }
        }

        /// <summary>
        /// Access type names
        /// </summary>
        public static Dictionary<string, string> PublishLevelTypes => _PublishLevelTypes;

        /// <summary>
        /// Maps each listed PublishLevelType name to its localized display name; the reverse map is
        /// derived from these values.
        /// </summary>
        private static Dictionary<string, string> _PublishLevelTypes = new Dictionary<string, string>
        {
            { PublishLevelType.None.ToString(), Localization.L._("PublishLevelType_None") }, 
            { PublishLevelType.Private.ToString(), Localization.L._("PublishLevelType_Private") }, 
            { PublishLevelType.Group.ToString(), Localization.L._("PublishLevelType_Group") }, 
            { PublishLevelType.Site.ToString(), Localization.L._("PublishLevelType_Site") }, 
            { PublishLevelType.All.ToString(), Localization.L._("PublishLevelType_All") },
            { PublishLevelType.SelectedList.ToString(), Localization.L._("PublishLevelType_SelectedList") }
        };
	}
}

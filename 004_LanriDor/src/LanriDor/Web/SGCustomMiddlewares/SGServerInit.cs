/*
 * Runs one-time web server startup and gives each HTTP request a session cookie. InitServer copies
 * the ServerConfig section into SGConfigurationManager and makes sure the shared data folder
 * exists. It then takes a file lock in that folder so that processes sharing it initialize one at
 * a time. Under that lock it reads feature flags into static fields, sets up the catalog,
 * delegates and background work, and loads redirect, login-provider and export settings. Finally
 * it releases the lock. SGSession is middleware that reuses or creates a random session id and
 * stores it in the request items.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Catalog.Importer;
using Catalog.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LanriDor.Settings;
using LanriDor.SFSDataAdapters;
using LanriDor.ServerMessages;
using LanriDor.Web.Internal;
using LanriDor.Web.Internal.AuthProvider;
using LanriDor.Web.Internal.SLMCProvider;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using static IxvaTo.Common.Localization.Localization;

// ReSharper disable InconsistentNaming

namespace LanriDor.Web.SGCustomMiddlewares
{

    /// <summary>
    /// Holds the process-wide startup state. Most settings live in static fields, so every instance
    /// and caller sees the values from the run of InitServer that succeeded.
    /// </summary>
    public class SGServerInit
    {
        /// <summary>
        /// This static monitor serializes InitServer across threads and instances within one
        /// process. The lock file in the shared data folder does the same across processes.
        /// </summary>
        private static object o_ServerInit           = new object();
        private        IDataProtectionProvider _dataProtectionProvider;
        private        ConfigurationManager _appConfig = new ConfigurationManager();
        private        ConcurrentDictionary<string, object> _appState = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Both names are resolved inside the shared data path. The lock file is held while
        /// initializing, and the legacy file is deleted each time LockInitialization starts.
        /// </summary>
        private        string         LOCK_FILE_NAME = "init.lock";
        private        string LEGACY_DONE_FILE_NAME = "init.done";
        /// <summary>
        /// Each instance gets its own id. It is written into the lock file and read back so that
        /// ownership can be told apart from other processes writing the same file.
        /// </summary>
        private        Guid          LOCK_ID        = Guid.NewGuid();

        /// <summary>
        /// UnlockInitialization cancels this token. That stops the heartbeat task started by
        /// LockInitialization, which then deletes the lock file.
        /// </summary>
        private CancellationTokenSource INIT_CANCEL_TOKEN_SOURCE = new CancellationTokenSource();

        // this statistics section is valid until app pool restart
        /// <summary>
        /// The time when the server was started
        /// </summary>
        public static readonly DateTime START_TIME = DateTime.Now;

        /// <summary>
        /// The casts require the concrete types: any other IConfiguration or IDictionary
        /// implementation makes the constructor throw InvalidCastException.
        /// </summary>
        public SGServerInit(IConfiguration configuration, IDictionary<string, object> applicationState, IDataProtectionProvider dataProtectionProvider)
        {
            _appConfig = (ConfigurationManager) configuration;
            _appState = (ConcurrentDictionary<string, object>) applicationState;
            _dataProtectionProvider = dataProtectionProvider;
        }

        /// <summary>
        /// Indicates if server initialization has been performed
        /// </summary>
        public static bool IsServerInit { get; private set; }

        /// <summary>
        /// Dictionary to redirec to custom behaviour authentication
        /// </summary>
        public static Dictionary<RedirectRule, string> PagesRedirect = null;

        /// <summary>
        /// Contains the list of IDP when there is a sso
        /// </summary>
        public static Dictionary<string, IDPSettings> SSOLoginSetting = new Dictionary<string, IDPSettings>();

        /// <summary>
        /// Set to the application base directory during init and made the process current
        /// directory. The version-file and redirect-file lookups below resolve against that
        /// directory.
        /// </summary>
        private static string m_HostFolder = "";
        public static string SSORedirectUrl = "";

        /// <summary>
        /// InitExportsSettings fills both paths. If creating the folders fails, they keep whatever
        /// value they had before, which is empty on a first run.
        /// </summary>
        public static string ExportsReportsFolder = "";
        public static string ExportsSystemOperationsFolder = "";

        /// <summary>
        /// It is used for temporarily serialized data like: Config files from third-party engine
        /// Serialized tile coordinates from MP-3D terrain files
        /// </summary>
        public static readonly string SerializationDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SerializedData1");

        /// <summary>
        /// The backing fields are written directly through TryParse out arguments. A config value
        /// that is not a valid boolean, such as "yes", therefore leaves the flag false.
        /// </summary>
        private static bool _DEBUG_3DML_REQUESTS = false;
        public  static bool DEBUG_3DML_REQUESTS => _DEBUG_3DML_REQUESTS;
        
        private static bool _DISABLE_B3DM_CACHE = false;
        public  static bool DISABLE_B3DM_CACHE => _DISABLE_B3DM_CACHE;
        
        private static bool _FORCE_FLY_PROJECT = false;
        public  static bool FORCE_FLY_PROJECT => _FORCE_FLY_PROJECT;

        private static bool _USE_CUSTOM_AUTH = false;
        public  static bool USE_CUSTOM_AUTH => _USE_CUSTOM_AUTH;

        /// <summary>
        /// Copied verbatim from configuration. The value is null when the key is absent.
        /// </summary>
        private static string _CLOUD_ENCRYPTION_KEY = null;
        public  static string CLOUD_ENCRYPTION_KEY => _CLOUD_ENCRYPTION_KEY;

        private static string _CLOUD_ENCRYPTION_IV = null;
        public  static string CLOUD_ENCRYPTION_IV => _CLOUD_ENCRYPTION_IV;

        private static string _CLOUD_URL = null;
        public static string CLOUD_URL => _CLOUD_URL;

        /// <summary>
        /// Created the first time initialization reaches that step and kept for the process
        /// lifetime.
        /// </summary>
        private static TGWrapper TGWrapperInit = null;

        /// <summary>
        /// Uses double-checked locking. The first IsServerInit test skips the monitor once startup
        /// has finished, and the second test inside the lock stops a thread that waited while
        /// another thread completed startup. IsServerInit becomes true only at the very end. If any
        /// step throws, the outer catch releases the file lock and rethrows with the flag still
        /// false, so a later call runs the whole sequence again.
        /// </summary>
        public void InitServer()
        {
            if(IsServerInit)
            {
                return;
            }

            // Declared outside the try block so that the outer catch can hand the path to
            // UnlockInitialization even when a failure happens early.
            string sharedDataPath = null;

            try
            {
                lock(o_ServerInit)
                {
                    if(IsServerInit)
                    {
                        return;
                    }

                    // copy appsetting sg configuration from _appConfig.GetSection("ServerConfig") to SGConfigurationManager.AppSettings
                    var appsettingsConfig = new Dictionary<string, string>();
                    // Copies each direct child key of ServerConfig. A nested section's own child
                    // has a null Value.
                    foreach (var item in (_appConfig.GetSection("ServerConfig")).GetChildren())
                    {
                        appsettingsConfig.Add(item.Key, item.Value);
                    }

                    // SharedDataPath is needed for various things and must be available in SGConfigurationManager before we call Methods.GetSharedDataPath(), so specifying it here and making sure it can be written upfront.
                    appsettingsConfig["SharedDataPath"] = Methods.GetSharedDataPath(appsettingsConfig); 
                    // The shared path must be known before LockInitialization, because the lock
                    // file is created inside it. It must also be in AppSettings before other
                    // components ask for it.
                    sharedDataPath = appsettingsConfig["SharedDataPath"];
                    if (!string.IsNullOrEmpty(sharedDataPath))
                    { 
                        Directory.CreateDirectory(sharedDataPath);
                    }

                    // Must run before any code that reads SGConfigurationManager.AppSettings,
                    // which includes the catalog calls further down.
                    SGConfigurationManager.AppSettings.Set(appsettingsConfig);

                    // Blocks until this instance owns the lock file. Other processes using the
                    // same shared folder wait here, so the shared-folder and database setup below
                    // runs in one process at a time.
                    LockInitialization(sharedDataPath);
                    
                    Logger.Admin("Init SG Server started...");

                    m_HostFolder = AppDomain.CurrentDomain.BaseDirectory;

                    // Changes the current directory for the whole process. CheckCatalogDBVersion
                    // and InitPagesRedirectDictionary build their file paths from it.
                    Environment.CurrentDirectory = m_HostFolder;

                    Logger.Admin("init Environment.CurrentDirectory: " + Environment.CurrentDirectory);

                    // A missing key falls back to "false", so each of these flags is off unless it
                    // is configured as a valid true value.
                    _ = Boolean.TryParse(_appConfig["ServerConfig:Debug3DMLRequests"] ?? "false", out _DEBUG_3DML_REQUESTS);
                    _ = Boolean.TryParse(_appConfig["ServerConfig:DisableB3DMCache"] ?? "false", out _DISABLE_B3DM_CACHE);
                    _ = Boolean.TryParse(_appConfig["ServerConfig:ForceFlyProject"] ?? "false", out _FORCE_FLY_PROJECT);
                    _ = Boolean.TryParse(_appConfig["ServerConfig:UseCustomAuth"] ?? "false", out _USE_CUSTOM_AUTH);
                    _CLOUD_ENCRYPTION_KEY = _appConfig["ServerConfig:CloudEncryptionKey"];
                    _CLOUD_ENCRYPTION_IV = _appConfig["ServerConfig:CloudEncryptionIV"];
                    _CLOUD_URL = _appConfig["ServerConfig:SGCloudUrl"];

                    Logger.Debug("InitServer() started");

                    IxvaTo.Common.CertificateAuthManager.LoadAuthCertificates(CatalogAPI.GetUNCBaseFolder(null, "SharedConfigurations")); // /shared/SharedConfigurations/certificates

                    // Instance invokes (CatalogAPI)(new CatalogAPI()).Init()
                    var catalogAPI = CatalogAPI.Instance;

                    // CatalogAPI encrypts and decrypts through these delegates. Data protected
                    // under one purpose string cannot be unprotected under a different one, so
                    // changing the purpose string would leave previously stored values unreadable.
                    var protector = _dataProtectionProvider.CreateProtector("IxvaTo.Encryption");

                    CatalogAPI.Protect = (string text) => protector.Protect(text);
                    CatalogAPI.Unprotect = (string value) => protector.Unprotect(value);

                    // These run after Protect and Unprotect are assigned, so the delegates are in
                    // place when the password steps execute.
                    CatalogAPI.Instance.InitDefaultDataSource();
                    CatalogAPI.Instance.InitSharedProjDataFolder();

                    CatalogAPI.Instance.InitMissingStrmiFiles();

                    CatalogAPI.Instance.InitSharedConfigurationsFolder();

                    CatalogAPI.Instance.InitUserPasswords();
                    CatalogAPI.Instance.InitDataSourcePasswords();
                    CatalogAPI.Instance.InitDBImprovements();

                    // The SLMC delegate is assigned before InitSLMCGetInfo and the Open3DML fixes,
                    // so it is available to the steps that follow.
                    OpenThreeDMLSourceAdapter.SLMC_GetInfo = SLMC.GetInfo;
                    CatalogAPI.Instance.InitSLMCGetInfo();
                    CatalogAPI.Instance.FixOpen3DMLLatLonValues();

                    // Add IsVirtualProject indication for Layers created from Open3DML projects without using the VP process
                    CatalogAPI.Instance.AddOpen3DMLVirtualLayerIndication();

                    // Runs the layer latitude/longitude update only when the catalog reports that
                    // one is needed. The update runs synchronously inside the locked section.
                    if (CatalogAPI.Instance.IsLayersLatLonUpdateRequired())
                    {
                        UpdateLayersLatLon();
                    }

                    var sfsSettings = SFSSettings.Instance;

                    CatalogAPI.Instance.ServerPublicAccessUrl = SFSSettings.Instance.PublicAccessUrl;

                    // MessagesAPI - the model for all what is about messages in the catalog viewer. Use the "singleton" pattern.
                    var messagesModel = Catalog.MessagesAPI.MessagesAPI.Instance;
                    // Routes external log events into the messages model created just above.
                    Logger.OnExtLog += MessagesHelper.Add;

                    // START_TIME is the static value captured when the type was first initialized,
                    // not the moment this line runs.
                    sfsSettings.ServerStartedAt = START_TIME; // now or earlier (sync to last statistics data source start time)

                    sfsSettings.HostDescription = CatalogAPI.Instance.ServerHostDesc;

                    var noStatistics = false;
                    // A missing key becomes an empty string. TryParse fails on it, so statistics
                    // stay enabled by default.
                    _ = Boolean.TryParse(_appConfig["ServerConfig:NoStatistics"]?.ToString() ?? "", out noStatistics);
                    CatalogAPI.NoStatistics = noStatistics;

                    var statisticsModel = Catalog.StatisticsAPI.StatisticsAPI.Instance;

                    if (TGWrapperInit == null)
                    {
                      TGWrapperInit = new TGWrapper();
                    }

                    // CatalogAPI calls back into these static TGWrapper methods. They are assigned
                    // after the wrapper instance has been created.
                    CatalogAPI.GetMptInfoFunc = TGWrapper.GetMptInfo;
                    CatalogAPI.RemoveLayerAction = TGWrapper.RemoveLayer;
                    CatalogAPI.GetTbpInfoFunc = TGWrapper.GetTbpInfo;

                    if (CatalogAPI.Instance.IsTileDataForTBPsRequired())
                    {
                        Logger.Admin("Start UpdateTileDataForTBPs() to work in background");
                        // The returned task is not awaited. Initialization continues and the file
                        // lock is released while the tile update may still be running.
                        CatalogAPI.Instance.UpdateTileDataForTBPsAsync();
                    }

                    // Start Catalog Task Manager if enabled
                    if (SFSSettings.Instance.AllowDataSourcesAutoScan && SFSSettings.Instance.IsCurrentServerAllowed())
                    {
                        CatalogAPI.Instance.StartCatalogTaskManager();
                    }

                    // Read config settings
                    bool sqliteNoLock = false;
                    _ = Boolean.TryParse(_appConfig["ServerConfig:SQLiteNoLock"]?.ToString() ?? "", out sqliteNoLock);
                    // The same flag is applied to both 3DML adapter types, so they share one
                    // locking behaviour.
                    LanriDor.SFSDataAdapters.Adapter3DML.DbNoLock = sqliteNoLock;
                    Catalog.Adapter.Adapter3DML.DbNoLock = sqliteNoLock;

                    bool disableCacheForFeatureLayersOnFileSystem = false;
                    _ = Boolean.TryParse(_appConfig["ServerConfig:DisableCacheForFeatureLayersOnFileSystem"]?.ToString() ?? "", out disableCacheForFeatureLayersOnFileSystem);
                    disableCacheForFeatureLayersOnFileSystem = true;
                    SFSSettings.Instance.DisableCacheForFeatureLayersOnFileSystem = disableCacheForFeatureLayersOnFileSystem;

                    bool disableCacheForFeatureLayersOnExternalDB = false;
                    _ = Boolean.TryParse(_appConfig["ServerConfig:DisableCacheForFeatureLayersOnExternalDB"]?.ToString() ?? "", out disableCacheForFeatureLayersOnExternalDB);
                    SFSSettings.Instance.DisableCacheForFeatureLayersOnExternalDB = disableCacheForFeatureLayersOnExternalDB;

                    // ********************************************************
                    //
                    // Call Singleton class SGRequestHandlerServer
                    // ********************************************************
                    SGRequestHandler.AssignServer();

                    bool no3DMLRead = false;
                    // This key is read from the configuration root rather than from the
                    // ServerConfig section used by the other flags.
                    _ = Boolean.TryParse(_appConfig["No3DMLRead"]?.ToString() ?? "", out no3DMLRead);
                    LanriDor.SFSDataAdapters.Adapter3DML.No3DMLRead = no3DMLRead;

                    // Failures in this block are logged with the current directory. They are then
                    // rethrown as an ApplicationException that carries only the message, so the
                    // original exception is recorded just in this log entry.
                    try
                    {
                        // sfsSettings - the application settings, which are stored in the app pool and initialized from various sources.
                        ConcurrentUsersManager.Init();

                        Directory.CreateDirectory(SerializationDirectory);
                        sfsSettings.SerializationDirectory = SerializationDirectory;

                        Logger.Admin("Init SG Server ended");
                    }
                    catch(Exception ex)
                    {
                        Logger.Error("*** Application Init *** Environment.CurrentDirectory: " + Environment.CurrentDirectory, ex);

                        var exMessage = "*** Application Init *** " + ex.Message;

                        throw new ApplicationException(exMessage);
                    }

                    // Each of these three helpers catches and logs its own exceptions, so a bad
                    // settings file does not abort startup.
                    InitPagesRedirectDictionary();
                    InitLoginAuthSettings();

                    InitExportsSettings();

                    Logger.Debug("InitServer() ended");

                    // The lock is released before the flag is set, so a failure between the two
                    // still leaves IsServerInit false.
                    UnlockInitialization(sharedDataPath);

                    IsServerInit = true;
                } // lock(o_ServerInit)
            }
            catch(Exception)
            {
                // sharedDataPath may still be null here. UnlockInitialization does not use the
                // argument; it only cancels the heartbeat token.
                UnlockInitialization(sharedDataPath);
                throw;
            }
        }

        /// <summary>
        /// Implements a cross-process lock with a file. A lock file whose last write is more than
        /// 10 seconds old counts as abandoned and is deleted: one written 7 seconds ago is kept,
        /// one written 12 seconds ago is removed. When no file exists, this instance creates it
        /// with its id, waits 2 seconds and reads it back. If the id still matches, a heartbeat
        /// task keeps the file fresh and the method returns. Otherwise it sleeps 2 seconds and
        /// retries, with no upper limit on waiting.
        /// </summary>
        private void LockInitialization(string dirName)
        {
            Logger.Admin($"LockInitialization - Identifier {LOCK_ID}");

            var initFilePath = Path.Combine(dirName, LOCK_FILE_NAME);
            var legacyInitDonePath = Path.Combine(dirName, LEGACY_DONE_FILE_NAME); // "init.done";

            // Clean up legacy init done file:
            try
            {
                // Errors while removing the legacy file are ignored, so they never block acquiring
                // the lock.
                if(File.Exists(legacyInitDonePath))
                {
                    File.Delete(legacyInitDonePath);
                }
            }
            catch {}

            while (true)
            {
                // do we have a lock file in place?
                if(File.Exists(initFilePath))
                {
                    // lets check if it has been touched in the last 10 seconds
                    // it is touched once per second unless the initializing instance gets terminated before unlock
                    if(File.GetLastWriteTimeUtc(initFilePath) < DateTime.UtcNow.AddSeconds(-10))
                    {
                        try
                        {
                            File.Delete(initFilePath);
                        }
                        catch(Exception _ex)
                        {
                            Logger.Admin("LockInitialization - Deleting " + initFilePath + ": " + _ex.Message, _ex);
                        }
                    }
                }

                if(!File.Exists(initFilePath))
                {
                    try
                    {
                        // we try to "acquire" the lock file
                        using (var fileStream = new FileStream(initFilePath, FileMode.CreateNew))
                        {
                            using (var sw = new StreamWriter(fileStream))
                            {
                                sw.Write(LOCK_ID.ToString()); // if exception to happen here, designate the resource as remained locked.
                            }
                        }

                        // after 2 seconds, we re-read the contents of the lock file and check if it's ours
                        Thread.Sleep(2000);
                        if (File.ReadAllText(initFilePath) == LOCK_ID.ToString())
                        {
                            // The heartbeat truncates the file and rewrites the id once per
                            // second. This refreshes the last write time well inside the 10-second
                            // stale limit. After cancellation it deletes the file on its next pass
                            // and exits.
                            Task.Run(() =>
                            {
                                while (true)
                                {
                                    if (INIT_CANCEL_TOKEN_SOURCE.Token.IsCancellationRequested)
                                    {
                                        try
                                        {
                                            if (File.Exists(initFilePath))
                                            {
                                                File.Delete(initFilePath);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Admin("LockInitialization - Failed to delete " + initFilePath + ": " + ex.Message, ex);
                                        }

                                        break;
                                    }

                                    using (var fileStream = new FileStream(initFilePath, FileMode.Open, FileAccess.Write))
                                    {
                                        fileStream.SetLength(0);
                                        using (var sw = new StreamWriter(fileStream))
                                        {
                                            sw.Write(LOCK_ID.ToString());
                                        }
                                    }

                                    Thread.Sleep(1000);
                                }
                            }, INIT_CANCEL_TOKEN_SOURCE.Token);

                            // Leaves the acquisition loop with the lock held. The heartbeat keeps
                            // it until UnlockInitialization is called.
                            break;
                        }
                    }
                    catch(Exception ex)
                    {
                        Logger.Admin("LockInitialization - Writing to " + initFilePath + ": " + ex.Message, ex);
                    }
                }

                // Applies after every unsuccessful attempt, whether the file belonged to someone
                // else, the read-back did not match, or creation threw.
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Only signals the heartbeat task, which deletes the lock file within about a second. A
        /// waiting process notices on its next 2-second poll.
        /// </summary>
        private void UnlockInitialization(string dirName)
        {
            INIT_CANCEL_TOKEN_SOURCE.Cancel();
        }
        
        /// <summary>
        /// A bunch of checks to determine that the application is in a good conditions to perform operations:
        /// - Can connect to the DB
        /// - DB changes are applied
        /// </summary>
        /// <returns>
        /// false when the request was redirected to an error page or is already on it,
        /// true to continue the workflow
        /// </returns>
        private bool PreConditionsCheck(HttpContext context)
        {
          // Do we have any _appState already?
          if (!_appState.ContainsKey("DBConnectionError") || (bool) _appState["DBConnectionError"])
          {
            // The flag is missing or set to true. A request already on the error page returns
            // false without testing again, so it is not rewritten a second time.
            if (context.Request.Path.Value?.ToLower().Contains("/dbconnectionerror") ?? false)
            {
              return false;
            }

            // When the test fails, the request path is rewritten to the error page. The check
            // repeats on later requests until a successful test stores false.
            if (!TestConnectionToDB())
            {
              context.Request.Path = new PathString("/DBConnectionError");
              return false;
            }
          }

          if (!_appState.ContainsKey("CatalogDBVersion") || (bool) _appState["CatalogDBVersion"])
          {
            if (context.Request.Path.Value?.ToLower().Contains("/dbversionerror") ?? false)
            {
              return false;
            }

            if (!CheckCatalogDBVersion())
            {
              // The rewritten path lowercases to "/dbversionerror.aspx". It therefore matches the
              // Contains test above, and a second pass stops without querying the database again.
              context.Request.Path = new PathString("/DBVersionError.aspx");
              return false;
            }
          }

          // The first request touches CatalogAPI.Instance so the database gets opened. Storing
          // false makes later requests skip this block.
          if (!_appState.ContainsKey("DBDamaged") || (bool) _appState["DBDamaged"])
          {
            Logger.Debug("Init: loading CatalogAPI and DB");
            // load Catalog instance first cause open db connection
            var catalog = CatalogAPI.Instance;
            _appState["DBDamaged"] = false;
          }

          return true;
        }

        /// <summary>
        /// Tests the database is having proper Write Permission and our ODBC will be treated as our Catalog.db
        /// Updates _appState["DBConnectionError"] variable to store the latest database connection error state
        /// </summary>
        private bool TestConnectionToDB()
        {
            Logger.Debug("Init: TestConnectionToDB()");
            // The write-permission check runs only when IsCatalogDB succeeds, because && stops at
            // the first false.
            var success = IsCatalogDB() && CheckDBWritePermission();

            // The stored value is the inverse of success, so true means a connection error was
            // seen.
            _appState.AddOrUpdate("DBConnectionError", !success, (x, y) => !success);
            return success;
        }

        public bool IsCatalogDB()
        {
          return CatalogDB.GetCatalogDBProvider().IsCatalogDB();
        }

        public bool CheckDBWritePermission()
        {
          return CatalogDB.GetCatalogDBProvider().CheckDBWritePermission();
        }

        /// <summary>
        /// Checks if the catalog database model version corresponds to the target web app's version
        /// The check is done by comparing the version in /CATALOG_DB.VER file (located in the web app folder) to the version in the database.
        /// Updates _appState["CatalogDBVersion"] variable to store the latest database connection error state.
        /// _appState["CatalogDBVersion"] is TRUE when the expecting
        /// DB version doesn't match the current.
        /// </summary>
        private bool CheckCatalogDBVersion()
        {
            // A missing version file throws instead of returning false, so the caller gets an
            // exception rather than a redirect.
            Logger.Debug("Init: CheckCatalogDBVersion()");

            var versionFileName = "CATALOG_DB.VER";
            var pathToVersionFile = Path.Combine(Environment.CurrentDirectory, versionFileName);
            if (!File.Exists(pathToVersionFile))
            {
                throw new Exception("Cannot find DB version file " + versionFileName);
            }

            var expectingDBVer = File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "CATALOG_DB.VER")).Trim();

            // Get the current version of the database:
            var currentDBVer = CatalogDB.GetCatalogDBProvider().GetCurrentDBVersion();

            // The comparison trims both sides and ignores case. A file containing " X1\n" matches
            // a database value "x1", while a null database version always fails.
            var success = currentDBVer != null && currentDBVer.ToLower().Trim() == expectingDBVer.ToLower().Trim();
            _appState.AddOrUpdate("CatalogDBVersion", !success, (x, y) => !success);

            // Store the informative data about the current versions of the web app catalog and database in the _appState
            string expectingDBVer0 = string.IsNullOrEmpty(expectingDBVer) ? "v?.??" : expectingDBVer;
            _appState.AddOrUpdate("expectingDBVer", expectingDBVer0, (x, y) => expectingDBVer0);

            string currentDBVer0 = currentDBVer == null || string.IsNullOrEmpty(currentDBVer) ? "v?.??" : currentDBVer;
            _appState.AddOrUpdate("currentDBVer", currentDBVer0, (x, y) => currentDBVer0 );

            return success;
        }

        private void UpdateLayersLatLon()
        {
            Logger.Admin("Start UpdateLayersLatLon()");
            CatalogAPI.Instance.UpdateLayersLatLon();
        }

        /// <summary>
        /// Reads customAuthPagesRedirector.json from the current directory. Each property under
        /// "redirectRules" whose name parses case-insensitively as a RedirectRule contributes its
        /// "targetUrl"; other names are skipped. If the file is absent, PagesRedirect keeps its
        /// previous value, which is null initially. Any error sets it to an empty dictionary. That
        /// includes a missing "redirectRules" key, a missing "targetUrl", or two names such as
        /// "Login" and "login" that map to the same enum value and make Add throw.
        /// </summary>
        private static void InitPagesRedirectDictionary()
        {
          try
          {
            Dictionary<RedirectRule, string> redirectOverride = new Dictionary<RedirectRule, string>();
            string redirectConfigFile = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "customAuthPagesRedirector.json"));

            if (File.Exists(redirectConfigFile))
            {
              JObject configFile = JObject.Parse(File.ReadAllText(redirectConfigFile));

              foreach (JToken child in configFile["redirectRules"].Children())
              {
                JProperty parsedChild = (JProperty) child;
                RedirectRule parsedRule = RedirectRule.None;
                if (Enum.TryParse<RedirectRule>(parsedChild.Name.ToLower(), true, out parsedRule))
                {
                  redirectOverride.Add(parsedRule, configFile["redirectRules"][parsedChild.Name]["targetUrl"].ToString());
                }
              }

              PagesRedirect = redirectOverride;
            }
            else
            {
              redirectOverride = new Dictionary<RedirectRule, string>();
            }
          }
          catch (Exception ex)
          {
            Logger.Admin("Cannot parse customAuthPagesRedirector.json", ex);
            PagesRedirect = new Dictionary<RedirectRule, string>();
          }
        }

        /// <summary>
        /// Resolves the SharedConfigurations folder and writes a default loginAuthSettings.json
        /// when none exists. The default has an empty "identityProviders" list and an empty
        /// "forceIdentityProvider". A missing folder is thrown into this method's own catch and
        /// logged.
        /// </summary>
        private static void InitLoginAuthSettings()
        {
          var loginAuthSettingsFileDirectory = "SharedConfigurations";
          var loginAuthSettingsFileName = "loginAuthSettings.json";

          try
          {
            loginAuthSettingsFileDirectory = CatalogAPI.GetUNCBaseFolder(null, loginAuthSettingsFileDirectory);

            if(Directory.Exists(loginAuthSettingsFileDirectory))
            {
              //This method is used for sso with Identity provider compliance with OAuth 2.0.
              loginAuthSettingsFileName = Path.Combine(loginAuthSettingsFileDirectory, loginAuthSettingsFileName);

              if (!File.Exists(loginAuthSettingsFileName))
              {
                var loginAuthSettingsEmptyFileContent = "\r\n{\r\n    \"identityProviders\": [],\r\n    \"forceIdentityProvider\": \"\"\r\n}";

                File.WriteAllText(loginAuthSettingsFileName, loginAuthSettingsEmptyFileContent);
              }

              JObject authProviderConfigFile = JObject.Parse(File.ReadAllText(loginAuthSettingsFileName));

              // Set before the providers are parsed, so it keeps this value even if a later
              // provider entry fails.
              SSORedirectUrl = authProviderConfigFile["forceIdentityProvider"]?.ToString();

              // Accepts either casing of the providers key. A value that is not an array is
              // treated as an empty list.
              var providers = authProviderConfigFile["identityProviders"] ?? authProviderConfigFile["IdentityProviders"] ?? new JArray();
              JArray _providers = providers as JArray ?? new JArray();

              // Every entry must be an object containing all six fields. A missing field or a
              // non-object entry throws, and so does a repeated provider name passed to Add. Any
              // of these makes the catch replace SSOLoginSetting with an empty dictionary,
              // dropping providers that were already added.
              foreach (JObject child in _providers)
              {
                IDPSettings setting = new IDPSettings();

                setting.Name = child["name"].ToString();
                setting.LoginIcon = child["loginIcon"].ToString();
                setting.LoginUrl = child["loginUrl"].ToString();
                setting.AuthTokenURL = child["authTokenURL"].ToString();
                setting.AuthTokenURLRequestBody = child["authTokenURLRequestBody"].ToString();
                setting.GetUserInfoURL = child["getUserInfoURL"].ToString();

                SSOLoginSetting.Add(setting.Name, setting);
              }
            }
            else
            {
              throw new Exception(string.Format(L.@_("App_CannotFindSharedConfigurationsFolder"), loginAuthSettingsFileDirectory));
            }
          }
          catch (Exception ex)
          {
            Logger.Error(string.Format(L.@_("App_CannotParseConfigFile"), loginAuthSettingsFileName, ex), null);
            SSOLoginSetting = new Dictionary<string, IDPSettings>();
          }
        }

        /// <summary>
        /// Creates the Exports folder and its Reports and SystemOperations subfolders under the UNC
        /// base. It then starts a background loop that runs for the life of the process. If
        /// creating a folder fails, the error is logged and no cleanup loop is started.
        /// </summary>
        private static void InitExportsSettings()
        {
            string exportsFolder = "Exports";

            try
            {
                exportsFolder = CatalogAPI.GetUNCBaseFolder(null, exportsFolder);
                Directory.CreateDirectory(exportsFolder);

                ExportsReportsFolder = Path.Combine(exportsFolder, "Reports");
                Directory.CreateDirectory(ExportsReportsFolder);

                ExportsSystemOperationsFolder = Path.Combine(exportsFolder, "SystemOperations");
                Directory.CreateDirectory(ExportsSystemOperationsFolder);

                // Every 60 seconds, scans the whole exports tree. It deletes files named as a GUID
                // followed by ".csv" or ".csv.status" whose local last write time is more than one
                // day old. A file named "report.csv" is kept because its stem is not a GUID. A
                // failed delete is logged per file, and a failed scan is logged once, without
                // stopping the loop.
                async Task deleteOldExportFilesLoop()
                {
                    while (true)
                    {
                        try
                        {
                            var regex = new Regex(@"^([^.]+)\.csv(\.status)?$", RegexOptions.IgnoreCase);
                            var now = DateTime.Now;
                            var exportFilesOlderThan = now.AddDays(-1); foreach (var item in Directory.GetFiles(exportsFolder, "*.*", SearchOption.AllDirectories))
                            {
                                var path = Path.GetFileName(item);
                                var match = regex.Match(path);
                                var hasValidFilename = match.Success && Guid.TryParse(match.Groups[1].Value, out var itemId);
                                if (hasValidFilename)
                                {
                                    var lastWrite = File.GetLastWriteTime(item);
                                    if (lastWrite < exportFilesOlderThan)
                                    {
                                        try
                                        {
                                            File.Delete(item);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error("InitExportsSettings: failed to delete " + item, ex);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("InitExportsSettings: a general error occurred while deleting old export files", ex);
                        }

                        await Task.Delay(60 * 1000);
                    }
                }

                // Started without awaiting. Task.Run runs the async loop on the thread pool and
                // InitExportsSettings returns at once.
                _ = Task.Run(deleteOldExportFilesLoop);
            }
            catch (Exception ex)
            {
                Logger.Error("InitExportsSettings: cannot create the 'Exports' folder: " + exportsFolder, ex);
            }
        }

    }

    /// <summary>
    /// Adds SGSession to the request pipeline at the point where this extension is called.
    /// </summary>
    public static class SGSessionMiddlewareExtensions
    {
      public static IApplicationBuilder UseSGSession(this IApplicationBuilder builder)
      {
        return builder.UseMiddleware<SGSession>();
      }
    }

    /// <summary>
    /// Makes sure each non-OPTIONS request has a session id. It reuses the SGSession cookie when
    /// present; otherwise it generates a new id, sends it as a cookie and stores it in the request
    /// items. GetSession can then find it during the same request, before the browser ever sends
    /// the cookie back.
    /// </summary>
    public class SGSession
    {
      private readonly RequestDelegate _next;
      private IConfiguration _configuration;
      private IOptionsMonitor<Microsoft.AspNetCore.Authentication.Cookies.CookieAuthenticationOptions> _optionsMonitor;

      public SGSession(RequestDelegate next)
      {
        _next = next;
      }

      /// <summary>
      /// The configuration and options parameters are resolved by dependency injection for each
      /// request, because they appear in Invoke rather than the constructor.
      /// </summary>
      public Task Invoke(HttpContext httpContext, IConfiguration configuration, IOptionsMonitor<Microsoft.AspNetCore.Authentication.Cookies.CookieAuthenticationOptions> optionsMonitor)
      {
        _configuration = configuration;
        _optionsMonitor = optionsMonitor;

        // Preflight OPTIONS requests go straight to the next middleware, without a session id or
        // cookie.
        if (httpContext.Request.Method == "OPTIONS")
        {
          return _next(httpContext);
        }

        var session = GetSession(httpContext);
        // An empty cookie value is treated like a missing one, so a new id is generated.
        if (string.IsNullOrEmpty(session))
        {
          session = RandomString(24);

          httpContext.Response.Cookies.Append(sessionCookieName, session, new CookieOptions
          {
            Path = "/"
          });

          var test = httpContext.Response.Headers.SetCookie.ToString();

          // These helpers adjust the cookie just appended. The comment below links this to
          // SameSite and HTTPS requirements for the cookies.
          ConnectSG.SetSameSiteCookie(httpContext);

          // fix for: SameSite attribute for the cookie KBRSK and SG cookies are dropped because of "SameSite=Lax" and HTTPS must be used together.
          ConnectSG.SetCookieDomain(httpContext);

          // The request carries no cookie yet, so downstream code can read the new id only through
          // HttpContext.Items.
          httpContext.Items.Add(sessionCookieName, session);
        }
        else
        {
          httpContext.Items.Add(sessionCookieName, session);
        }

        return _next(httpContext);
      }

      private const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
      private const string sessionCookieName = "SGSession";

      public static string GetSession(HttpContext context)
      {
        // The request cookie takes precedence. The items entry is used only when no cookie came
        // with the request, which is the case for the request that created the session.
        if (context.Request.Cookies.ContainsKey(sessionCookieName))
        {
          return context.Request.Cookies[sessionCookieName];
        }
        else if (context.Items.ContainsKey(sessionCookieName))
        {
          return context.Items[sessionCookieName]?.ToString();
        }

        return null;
      }

      public static string RandomString(int length)
      {
        // Each of the length characters is picked independently with
        // RandomNumberGenerator.GetInt32 from the 36 lowercase letters and digits. A 24-character
        // id therefore has 36^24 possible values, about 124 bits.
        return new string(Enumerable.Repeat(chars, length).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
      }
    }
}

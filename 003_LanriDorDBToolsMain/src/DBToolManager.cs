/*
 * Creates, upgrades, migrates and backs up SQLite, PostgreSQL and MySQL databases by running SQL
 * scripts embedded as resources in the executing assembly, and rewrites a server's Web.config or
 * appsettings.json so its catalog points at a chosen database. Every public operation builds a
 * fresh provider from the DBObject's type. Creation runs the schema's base script and then chains
 * upgrade scripts, keyed by source version, until the stored version reaches the target. Migration
 * first creates the target at the source's version and then copies rows table by table through a
 * reader and writer pair. Authentication certificates load once in the static constructor, and
 * CheckAndLoadAuthCerts looks in other folders when none were found.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LanriDor.DBTools.Main.CustomActions;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Interfaces;
using LanriDor.DBTools.Main.Objects;
using LanriDor.DBTools.Main.Providers;

namespace LanriDor.DBTools.Main
{
    /// <summary>
    /// Stateless static entry point; each call re-reads resources and builds new providers, so no
    /// state carries over between operations apart from the certificates loaded into
    /// CertificateAuthManager.
    /// </summary>
    public class DBToolManager
    {
        /// <summary>
        /// GetConfigFilePath returns one of these names; ModifySGS and GetSGSDataFolder tell the
        /// two formats apart only by comparing the file name with APP_SETTINGS_FILE_NAME.
        /// </summary>
        public const string APP_SETTINGS_FILE_NAME = "appsettings.json";
        public const string WEB_CONFIG_FILE_NAME = "Web.config";
        /// <summary>
        /// Marker assemblies probed by GetConfigFilePath: NET_48_MAIN_DLL_NAME under a bin
        /// subfolder, NET_CORE_MAIN_DLL_NAME in the folder itself.
        /// </summary>
        public const string NET_CORE_MAIN_DLL_NAME = "IxvaTo.dll";
        public const string NET_48_MAIN_DLL_NAME = "StreamingFeatureServer.Web.dll";

        /// <summary>
        /// Runs once, before the first use of any member, so certificates from the tool's own
        /// config folder are in place before any database operation.
        /// </summary>
        static DBToolManager()
        {
            LoadAuthCertificates();
        }

        /// <summary>
        /// Delegates to the provider with no existence check here.
        /// </summary>
        public static void DropDB(DBObject dbObject)
        {
            var dbProvider = GetDBProvider(dbObject);

            dbProvider.DropDB();
        }

        /// <summary>
        /// Builds a new database from the schema's base script and then brings it up to
        /// targetDBVersion; a null target upgrades as far as the script chain goes.
        /// </summary>
        public static void CreateDB(DBObject dbObject, string targetDBVersion)
        {
            var dbProvider = GetDBProvider(dbObject);

            // Checked before CreateEmptyDB so an existing database is never overwritten.
            ThrowIfTargetDBExists(dbObject);

            // The base script is the first resource ending in ".{schema}_{type}.sql"; with none,
            // First throws before the empty database is created.
            var script = GetScriptForCreate(dbObject);
            dbProvider.CreateEmptyDB();
            var requiredTransaction = IsScriptRequiredTransaction(script);
            dbProvider.RunScript(script, requiredTransaction);

            // Passing true suppresses the per-step console lines that a standalone upgrade prints.
            UpgradeDB(dbObject, targetDBVersion, true);
        }

        /// <summary>
        /// A script opts into running inside a transaction by containing the marker
        /// "[Run:Transaction]" anywhere, in any letter case; a null script counts as empty and gets
        /// false.
        /// </summary>
        private static bool IsScriptRequiredTransaction(string script)
        {
            return Regex.IsMatch(script ?? "", @"\[Run\:Transaction\]", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Applies upgrade scripts one after another, each chosen by the version currently stored
        /// in the database, until the target is reached or no script starts from the current
        /// version.
        /// </summary>
        public static void UpgradeDB(DBObject dbObject, string targetDBVersion, bool triggeredByCreateDB = false)
        {
            var dbProvider = GetDBProvider(dbObject);
            var currentVersion = dbProvider.GetVersion();

            // Versions are compared as plain strings: current "v1.1" with target "v1.1" returns at
            // once, and "v1.2" against target "v1.1" compares greater and throws below. A null
            // target skips the throw and upgrades to the end of the chain.
            if (string.Compare(currentVersion, targetDBVersion) == 0)
            {
                // No need to do anything
                return;
            }
            else if (targetDBVersion != null && string.Compare(currentVersion, targetDBVersion) > 0)
            {
                // Downgrades are refused; no script runs.
                throw new Exception(string.Format(Properties.Resources.Manager_VersionMismatch, currentVersion,
                    targetDBVersion));
            }

            // Maps source version to upgrade details, so a lookup by the current version finds the
            // next script.
            var upgradeScripts = GetScriptsForUpgrade(dbObject);

            // A database whose version no script starts from is left untouched, even if it is
            // below the target.
            if (!upgradeScripts.ContainsKey(currentVersion))
            {
                // No need to do anything
                return;
            }

            var upgradeDetails = upgradeScripts[currentVersion];

            // With scripts Catalog_SQLite_v1.1_from_v1.0 and v1.2_from_v1.1, current "v1.0" and
            // target "v1.2": the first pass runs the v1.1 script, the version reads back "v1.1",
            // the second pass runs the v1.2 script and the loop stops at "v1.2".
            while (true)
            {
                if (!triggeredByCreateDB)
                {
                    Console.WriteLine($"\t\t- Upgrading {dbObject.DBSchema_} database to version {upgradeDetails.TargetVersion}");
                }

                // Custom actions declared in the script run before and after it; GetDBProvider is
                // handed over so those actions can open providers for other DBObjects.
                CustomActionsManager.RunUpgradeActions(UpgradeAction.Pre, upgradeDetails.ResourceScript, dbProvider,
                    GetDBProvider);
                var requiredTransaction = IsScriptRequiredTransaction(upgradeDetails.ResourceScript);
                dbProvider.RunScript(upgradeDetails.ResourceScript, requiredTransaction);
                CustomActionsManager.RunUpgradeActions(UpgradeAction.Post, upgradeDetails.ResourceScript, dbProvider,
                    GetDBProvider);

                // The next step depends on the version the script just stored. Each script must
                // change that version, or the same key selects the same script again.
                currentVersion = dbProvider.GetVersion();
                // Stops at the target, or at the end of the chain when the target is null or never
                // appears.
                if (!upgradeScripts.ContainsKey(currentVersion) || currentVersion == targetDBVersion)
                {
                    break;
                }

                upgradeDetails = upgradeScripts[currentVersion];
            }
        }

        /// <summary>
        /// Copies all rows from the source database into a newly created target at the same schema
        /// version. With ignoreSourceDBMissing set and no source, only the target is created, at
        /// targetDBVersionIfSourceDBMissing or the latest version.
        /// </summary>
        public static void MigrateDB(DBObject sourceDBObject, DBObject targetDBObject,
            bool ignoreSourceDBMissing = false, string targetDBVersionIfSourceDBMissing = null)
        {
            var sourceDBProvider = GetDBProvider(sourceDBObject);
            var targetDBProvider = GetDBProvider(targetDBObject);

            if (!ignoreSourceDBMissing)
            {
                ThrowIfSourceDBNotExists(sourceDBObject);
            }

            // The target must not exist yet, since CreateDB below builds it from scratch.
            ThrowIfTargetDBExists(targetDBObject);

            // The source's version becomes the target's version, so both sides have matching
            // tables and columns before the copy. A null value lets CreateDB upgrade the target to
            // the end of the chain.
            string sourceDBVersion = null;

            if (sourceDBProvider.IsDBExists())
            {
                sourceDBVersion = sourceDBProvider.GetVersion();
            }
            else if (!string.IsNullOrEmpty(targetDBVersionIfSourceDBMissing))
            {
                sourceDBVersion = targetDBVersionIfSourceDBMissing;
            }

            Console.WriteLine("\t\t- " + Properties.Resources.Manager_CreatingDB);
            CreateDB(targetDBObject, sourceDBVersion);

            // A missing source was allowed only when ignoreSourceDBMissing is set; in that case
            // there is nothing to copy.
            if (ignoreSourceDBMissing && !sourceDBProvider.IsDBExists())
            {
                return;
            }

            // Per-table column lists; the source list fixes the column order used for reading and
            // for the writer's parameters.
            var sourceTables = sourceDBProvider.GetAllTablesAndColumns();
            var targetTables = targetDBProvider.GetAllTablesAndColumns();

            using (var dbReader = sourceDBProvider.GetDBReader())
            using (var dbWriter = targetDBProvider.GetDBWriter())
            {
                Console.WriteLine("\t\t- " + Properties.Resources.Manager_DisablingFK);
                // Foreign keys and triggers are switched off so tables can be filled in any order
                // and the copied rows are written as they are.
                dbWriter.DisableForeignKeys();

                Console.WriteLine("\t\t- " + Properties.Resources.Manager_DisablingTriggers);
                dbWriter.DisableTriggers();

                Console.WriteLine("\t\t- " + Properties.Resources.Manager_TruncateTargetTables);
                // Empties whatever the creation and upgrade scripts inserted, so the target ends
                // up holding only the source's rows.
                dbWriter.TruncateAllTables();

                foreach (var sourceTable in sourceTables)
                {
                    // Reader and writer are prepared for every source table, including tables the
                    // target lacks, which are then skipped without reading rows.
                    dbReader.PrepareTableReader(sourceTable.Key, sourceTable.Value);
                    dbWriter.PrepareBulkCopy(sourceTable.Key, sourceTable.Value);

                    if (targetTables.ContainsKey(sourceTable.Key))
                    {
                        // Target columns keyed by lower-cased name, so source and target column
                        // names may differ in letter case. Two target columns whose names differ
                        // only in case make ToDictionary throw.
                        var targetTableDict = targetTables[sourceTable.Key]
                            .ToDictionary(x => x.Name.ToLower());

                        Console.WriteLine("\t\t- " +
                            string.Format(Properties.Resources.Manager_MigratingTable, sourceTable.Key));

                        // One insert per source row. Each source column must exist in the target
                        // table under the same case-insensitive name, or the dictionary lookup
                        // throws.
                        while (dbReader.Read())
                        {
                            for (int i = 0; i < sourceTable.Value.Count; i++)
                            {
                                var column = sourceTable.Value[i];
                                var columnDetailsTarget = targetTables[sourceTable.Key];

                                // The reader gets both column descriptions so it can convert the
                                // source value to the target column's form; parameter i matches
                                // source column i.
                                var value = dbReader.GetValue(i, column, targetTableDict[column.Name.ToLower()]);

                                dbWriter.SetParameterValue(i, value);
                            }

                            dbWriter.ExecuteNonQuery();
                        }
                    }
                }

                // Triggers and foreign keys are restored before committing, so the commit covers
                // the restored settings as well as the copied rows.
                Console.WriteLine("\t\t- " + Properties.Resources.Manager_EnablingTriggers);
                dbWriter.EnableTriggers();

                Console.WriteLine("\t\t- " + Properties.Resources.Manager_EnablingFK);
                dbWriter.EnableForeignKeys();

                dbWriter.BeforeCommit();

                Console.WriteLine("\t\t- " + Properties.Resources.Manager_CommitChanges);
                dbWriter.Commit();
            }
        }

        /// <summary>
        /// Backs up a SQLite database file before an upgrade. The version checks mirror UpgradeDB,
        /// so no copy is made when the database is already at the target, and a newer database
        /// throws.
        /// </summary>
        public static void BackupDB(DBObject dbObject, string targetDBVersion, DBType dbType, string targetFolder)
        {
            // We are connecting to database to verify it is reachable & matching expected version.
            var dbProvider = GetDBProvider(dbObject);
            var currentVersion = dbProvider.GetVersion();

            if (string.Compare(currentVersion, targetDBVersion) == 0)
            {
                // No need to do anything
                return;
            }
            else if (targetDBVersion != null && string.Compare(currentVersion, targetDBVersion) > 0)
            {
                throw new Exception(string.Format(Properties.Resources.Manager_VersionMismatch, currentVersion,
                    targetDBVersion));
            }

            // Only SQLite gets a file copy; for other types the method ends after the version
            // check.
            if (dbType == DBType.SQLite)
            {
                // The database file sits in targetFolder and is named after the lower-cased
                // schema, e.g. Catalog gives "catalog.db".
                var filename = dbObject.DBSchema_.ToString().ToLower() + ".db";

                Logger.Admin("Backuping " + filename);

                var sourcePath = Path.Combine(targetFolder, filename);
                // A database at "v1.2" gives "catalog.db.v1.2.BACKUP.SQLite." followed by a
                // timestamp to the millisecond, so repeated backups get distinct names.
                var targetSqliteFileName = $"{filename}." + $"{currentVersion}.BACKUP." + $"{dbType}." +
                                           $"{DateTime.Now:yyyyMMddhhmmssfff}";
                var targetPath = Path.Combine(targetFolder, targetSqliteFileName);

                // Without the overwrite flag, File.Copy throws if a file of that name already
                // exists.
                File.Copy(sourcePath, targetPath);
            }
        }

        /// <summary>
        /// Creates a database from one named script, with no upgrade afterwards. scriptName may be
        /// a file on disk or the end of an embedded resource name.
        /// </summary>
        public static void CreateDBWithScript(string scriptName, DBObject dbObject)
        {
            var dbProvider = GetDBProvider(dbObject);

            ThrowIfTargetDBExists(dbObject);

            var script = GetScriptbyName(scriptName);

            dbProvider.CreateEmptyDB();

            var requiredTransaction = IsScriptRequiredTransaction(script);
            dbProvider.RunScript(script, requiredTransaction);
        }

        public static bool IsDBExists(DBObject dbObject)
        {
            var dbProvider = GetDBProvider(dbObject);
            return dbProvider.IsDBExists();
        }

        /// <summary>
        /// Guards creation paths; the message names the schema.
        /// </summary>
        private static void ThrowIfTargetDBExists(DBObject dbObject)
        {
            if (IsDBExists(dbObject))
            {
                throw new Exception(string.Format(Properties.Resources.Manager_TargetDBAlreadyExists,
                    dbObject.DBSchema_));
            }
        }

        /// <summary>
        /// Used only when MigrateDB requires the source to exist.
        /// </summary>
        private static void ThrowIfSourceDBNotExists(DBObject dbObject)
        {
            if (!IsDBExists(dbObject))
            {
                throw new Exception(string.Format(Properties.Resources.Manager_SourceDBNotExists, dbObject.DBSchema_));
            }
        }

        /// <summary>
        /// Picks the provider class from the DBObject's type; any other DBType leaves the result
        /// null.
        /// </summary>
        private static IDBProvider GetDBProvider(DBObject dbObject)
        {
            IDBProvider provider = null;

            switch (dbObject.DBType_)
            {
                case DBType.SQLite:
                    provider = new SQLiteDBProvider(dbObject);
                    break;
                case DBType.PostgreSQL:
                    provider = new PostgreSQLDBProvider(dbObject);
                    break;
                case DBType.MySQL:
                    provider = new MySQLDBProvider(dbObject);
                    break;
            }

            return provider;
        }

        /// <summary>
        /// The base script resource is named "&lt;namespace&gt;.{schema}_{type}.sql", matched
        /// case-insensitively by suffix.
        /// </summary>
        private static string GetScriptForCreate(DBObject dbObject)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var foundResource = assembly.GetManifestResourceNames().First(x =>
                x.EndsWith($".{dbObject.DBSchema_}_{dbObject.DBType_}.sql", StringComparison.OrdinalIgnoreCase));

            return ReadResourceScript(assembly, foundResource);
        }

        /// <summary>
        /// A path that exists on disk wins over embedded resources. Otherwise the first resource
        /// ending with the name is used, and First throws when none does.
        /// </summary>
        private static string GetScriptbyName(string scriptName)
        {
            if (File.Exists(scriptName)) return File.ReadAllText(scriptName);

            var assembly = Assembly.GetExecutingAssembly();
            var foundResource = assembly.GetManifestResourceNames().First(x =>
                x.EndsWith(scriptName, StringComparison.OrdinalIgnoreCase));

            return ReadResourceScript(assembly, foundResource);
        }
        
        /// <summary>
        /// Reads and keeps the text of every matching upgrade script. Group 1 is the target version
        /// and group 2 the source, so "Catalog_SQLite_v1.1_from_v1.0.sql" is stored under "v1.0".
        /// Two scripts starting from the same version make Add throw.
        /// </summary>
        private static Dictionary<string, UpgradeDetails> GetScriptsForUpgrade(DBObject dbObject)
        {
            var result = new Dictionary<string, UpgradeDetails>();

            var assembly = Assembly.GetExecutingAssembly();
            foreach (var resource in assembly.GetManifestResourceNames())
            {
                if (!string.IsNullOrEmpty(resource))
                {
                    var match = Regex.Match(resource,
                        $@"[.]{dbObject.DBSchema_}_{dbObject.DBType_}_(v\d+\.\d+)_from_(v\d+\.\d+)\.sql$",
                        RegexOptions.IgnoreCase);

                    if (match.Success)
                    {
                        var upgradeDetails = new UpgradeDetails
                        {
                            SourceVersion = match.Groups[2].Value,
                            TargetVersion = match.Groups[1].Value,
                            ResourceName = resource,
                            ResourceScript = ReadResourceScript(assembly, resource)
                        };

                        result.Add(match.Groups[2].Value, upgradeDetails);
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Returns the whole text of the named manifest resource.
        /// </summary>
        private static string ReadResourceScript(Assembly assembly, string foundResource)
        {
            var content = "";

            using (var outputStream = assembly.GetManifestResourceStream(foundResource))
            using (var reader = new StreamReader(outputStream))
            {
                content = reader.ReadToEnd();
            }

            return content;
        }

        /// <summary>
        /// Maps each schema to the highest target version among all its upgrade scripts, across
        /// every database type, compared as strings.
        /// </summary>
        public static Dictionary<DBSchema, string> GetDBLatestVersions()
        {
            var result = new Dictionary<DBSchema, string>();

            var assembly = Assembly.GetExecutingAssembly();
            foreach (var resource in assembly.GetManifestResourceNames())
            {
                if (!string.IsNullOrEmpty(resource))
                {
                    // Unlike GetScriptsForUpgrade, the schema and type are captured as groups: the
                    // schema part excludes '_' and '.', the type part excludes '_'.
                    var match = Regex.Match(resource,
                        @"[.]([^_.]+)_([^_]+)_(v\d+\.\d+)_from_(v\d+\.\d+)\.sql$",
                        RegexOptions.IgnoreCase);
                    
                    if (match.Success)
                    {
                        var schema = DBSchema.Catalog;
                        // Case-insensitive parse; resources whose schema part names no DBSchema
                        // member are skipped.
                        if (Enum.TryParse(match.Groups[1].Value, true, out schema))
                        {
                            if (!result.ContainsKey(schema))
                                result.Add(schema, "");

                            // The "" seed loses to any version, so the first script always sets a
                            // value. "v1.2" then replaces "v1.1".
                            if (string.Compare(match.Groups[3].Value, result[schema]) > 0)
                                result[schema] = match.Groups[3].Value;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Points an installation's catalog settings at the given database. The configuration
        /// format is taken from the marker assemblies in sgsFolder.
        /// </summary>
        public static void ModifySGS(DBType targetDBType, string targetDBInput, string sgsFolder)
        {
            var configFilePath = GetConfigFilePath(sgsFolder);

            // Anything not named appsettings.json goes to the Web.config path, including the ""
            // returned when no marker assembly is found.
            if (Path.GetFileName(configFilePath) != DBToolManager.APP_SETTINGS_FILE_NAME)
            {
                ModifyWebConfig(targetDBType, targetDBInput, configFilePath);
            }
            else
            {
                ModifyAppSettingsJson(targetDBType, targetDBInput, configFilePath);
            }
        }

        /// <summary>
        /// Edits Web.config as text with regular expressions rather than an XML parser, so only the
        /// matched &lt;add&gt; tags change and the rest of the file keeps its exact formatting.
        /// </summary>
        private static void ModifyWebConfig(DBType targetDBType, string targetDBInput, string configFilePath)
        {
            var configFileContent = File.ReadAllText(configFilePath);

            var targetDBObject = DBObject.BuildDBObject(targetDBType, DBSchema.Catalog, targetDBInput);

            // Finds the first <add> tag with key="CatalogDBType". A missing tag leaves the setting
            // out but the file is still rewritten.
            var catalogDBTypeMatch = Regex.Match(configFileContent, @"<\s*add\s+[^>]*key=""CatalogDBType""[^>]+>", RegexOptions.IgnoreCase);

            if (catalogDBTypeMatch.Success)
            {
                // Only a non-empty value="..." attribute is replaced; the type is written
                // lower-cased, e.g. "postgresql".
                var newCatalogDBTypeTag = Regex.Replace(catalogDBTypeMatch.Value, @"value=""[^""]+""", $@"value=""{targetDBType.ToString().ToLower()}""", RegexOptions.IgnoreCase);
                // string.Replace swaps every identical copy of the matched tag text, not only the
                // first.
                configFileContent = configFileContent.Replace(catalogDBTypeMatch.Value, newCatalogDBTypeTag);
            }

            if (targetDBType == DBType.SQLite)
            {
                catalogDBTypeMatch = Regex.Match(configFileContent, @"<\s*add\s+[^>]*key=""CatalogConnPath""[^>]+>", RegexOptions.IgnoreCase);

                if (catalogDBTypeMatch.Success)
                {
                    // The replacement is given as a lambda so characters such as '$' in the
                    // connection text are inserted literally instead of being read as substitution
                    // patterns.
                    var newCatalogDBTypeTag = Regex.Replace(catalogDBTypeMatch.Value, @"value=""[^""]+""", m => $@"value=""{targetDBObject.ConnectionStringForSGSConfig}""", RegexOptions.IgnoreCase);
                    configFileContent = configFileContent.Replace(catalogDBTypeMatch.Value, newCatalogDBTypeTag);
                }
            }
            else if (targetDBType == DBType.PostgreSQL)
            {
                catalogDBTypeMatch = Regex.Match(configFileContent, @"<\s*add\s+[^>]*key=""CatalogPostgreSqlConnString""[^>]+>", RegexOptions.IgnoreCase);

                if (catalogDBTypeMatch.Success)
                {
                    // The connection string without its database name loses trailing ';' and
                    // spaces and gets a literal "{0}" placeholder: "Host=h;Username=u;" becomes
                    // "Host=h;Username=u; database={0}".
                    var connString = targetDBObject.ConnectionStringNoDBParam.Trim(';', ' ') + "; database={0}";
                    var newCatalogDBTypeTag = Regex.Replace(catalogDBTypeMatch.Value, @"value=""[^""]+""", m => $@"value=""{connString}""", RegexOptions.IgnoreCase);
                    configFileContent = configFileContent.Replace(catalogDBTypeMatch.Value, newCatalogDBTypeTag);
                }
            }
            else if (targetDBType == DBType.MySQL)
            {
                catalogDBTypeMatch = Regex.Match(configFileContent, @"<\s*add\s+[^>]*key=""CatalogMySqlConnString""[^>]+>", RegexOptions.IgnoreCase);

                if (catalogDBTypeMatch.Success)
                {
                    var connString = targetDBObject.ConnectionStringNoDBParam.Trim(';', ' ') + "; database={0}";
                    var newCatalogDBTypeTag = Regex.Replace(catalogDBTypeMatch.Value, @"value=""[^""]+""", m => $@"value=""{connString}""", RegexOptions.IgnoreCase);
                    configFileContent = configFileContent.Replace(catalogDBTypeMatch.Value, newCatalogDBTypeTag);
                }
            }

            File.WriteAllText(configFilePath, configFileContent);
        }

        /// <summary>
        /// JSON counterpart of ModifyWebConfig: a missing file starts from an empty object, and
        /// only keys under ServerConfig are set while other keys are kept.
        /// </summary>
        private static void ModifyAppSettingsJson(DBType targetDBType, string targetDBInput, string configFilePath)
        {
            var jobj = JObject.Parse("{ }");

            if (File.Exists(configFilePath))
            {
                jobj = JObject.Parse(File.ReadAllText(configFilePath));
            }
            

            if (jobj["ServerConfig"] == null)
            {
                jobj["ServerConfig"] = new JObject();
            }

            jobj["ServerConfig"]["CatalogDBType"] = targetDBType.ToString().ToLower();

            var targetDBObject = DBObject.BuildDBObject(targetDBType, DBSchema.Catalog, targetDBInput);

            if (targetDBType == DBType.SQLite)
            {
                // For SQLite the path goes to SharedDataPath, the key GetSGSDataFolder reads back,
                // rather than to a connection-string key.
                jobj["ServerConfig"]["SharedDataPath"] = targetDBObject.ConnectionStringForSGSConfig;
            }
            else if (targetDBType == DBType.PostgreSQL)
            {
                // Same placeholder form as in ModifyWebConfig.
                var connString = targetDBObject.ConnectionStringNoDBParam.Trim(';', ' ') + "; database={0}";
                jobj["ServerConfig"]["CatalogPostgreSqlConnString"] = connString;
            }
            else if (targetDBType == DBType.MySQL)
            {
                var connString = targetDBObject.ConnectionStringNoDBParam.Trim(';', ' ') + "; database={0}";
                jobj["ServerConfig"]["CatalogMySqlConnString"] = connString;
            }

            // Re-serialised with indentation, so the file's original layout and spacing are not
            // kept.
            File.WriteAllText(configFilePath, jobj.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Loads certificates from a "config" folder next to the tool's assembly and creates that
        /// folder when missing. Failures are reported rather than thrown, since an exception here
        /// would escape the static constructor and make the class unusable.
        /// </summary>
        private static void LoadAuthCertificates()
        {
            string folder = "";

            try
            {
                // Location is normally the assembly's file path; the check below reduces it to its
                // directory.
                folder = Assembly.GetExecutingAssembly().Location;

                // On some tests, assemblyLocation is folder itself
                if (!Directory.Exists(folder))
                {
                    folder = new FileInfo(folder).DirectoryName;
                }
                
                var configFolder = Path.Combine(folder, "config");

                if (!Directory.Exists(configFolder))
                {
                    Directory.CreateDirectory(configFolder);
                }

                // Certificates are loaded from the whole config folder.
                IxvaTo.Common.CertificateAuthManager.LoadAuthCertificates(configFolder);
                
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                // The warning shows the error and the folder that was tried.
                Console.WriteLine(string.Format(Properties.Resources.Manager_Warning, ex.Message, folder));
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Looks for certificates only when none are loaded yet. It first tries the shared data
        /// folder named in the installation's configuration, then the parent of the tool's own
        /// folder; every failure is swallowed so the next place is tried.
        /// </summary>
        public static void CheckAndLoadAuthCerts(string sgsFolder)
        {
            if (IxvaTo.Common.CertificateAuthManager.GetAuthCertCount() > 0)
            {
                return;
            }

            // Search based an configured path

            try
            {
                // An unrecognised folder gives "", and the resulting exception sends control to
                // the next attempt.
                var configFilePath = GetConfigFilePath(sgsFolder);
                var networkSharedPath = GetSGSDataFolder(configFilePath);

                if (!string.IsNullOrEmpty(networkSharedPath))
                {
                    // certAuth.json must exist, but the whole SharedConfigurations folder is
                    // passed to the loader.
                    var path =  Path.Combine(networkSharedPath, "SharedConfigurations", "certAuth.json");

                    if (File.Exists(path))
                    {
                        IxvaTo.Common.CertificateAuthManager.LoadAuthCertificates(Path.Combine(networkSharedPath, "SharedConfigurations"));
                    }

                    // The second search is skipped only when this attempt actually loaded
                    // certificates.
                    if (IxvaTo.Common.CertificateAuthManager.GetAuthCertCount() > 0)
                    {
                        // We found certificates, no need to continue
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // just continue for alternative paths
            }

            // Search in the parent folder of DBTools
            try
            {
                // The parent of the folder holding the tool's assembly is treated as the
                // installation folder.
                var currentFolder = Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName;
                var configFilePath = GetConfigFilePath(currentFolder);

                if (File.Exists(configFilePath))
                {
                    _ = GetSGSDataFolder(configFilePath);
                    // Here SharedConfigurations is looked for next to the configuration file
                    // itself, not in the shared data folder.
                    var networkSharedPath = Path.GetDirectoryName(configFilePath);

                    var path = Path.Combine(networkSharedPath, "SharedConfigurations", "certAuth.json");

                    if (File.Exists(path))
                    {
                        IxvaTo.Common.CertificateAuthManager.LoadAuthCertificates(Path.Combine(networkSharedPath, "SharedConfigurations"));
                    }
                }
            }
            catch (Exception)
            {
                // just continue for alternative paths
            }
        }

        /// <summary>
        /// A null folder is treated as "", so the markers are looked for relative to the working
        /// directory.
        /// </summary>
        public static string GetConfigFilePath(string folder)
        {
            // A bin/StreamingFeatureServer.Web.dll file marks a Web.config install, and it is
            // checked first. IxvaTo.dll in the folder itself marks appsettings.json.
            // When neither is found, the result is "".
            if(File.Exists(Path.Combine(folder ?? "", "bin", NET_48_MAIN_DLL_NAME)))
            {
                return Path.Combine(folder ?? "", WEB_CONFIG_FILE_NAME);
            }
            else if (File.Exists(Path.Combine(folder ?? "", NET_CORE_MAIN_DLL_NAME)))
            {
                return Path.Combine(folder ?? "", APP_SETTINGS_FILE_NAME);
            }

            return "";
        }

        /// <summary>
        /// Returns the shared data folder recorded in the configuration, read from the same keys
        /// that ModifyWebConfig and ModifyAppSettingsJson write.
        /// </summary>
        private static string GetSGSDataFolder(string configFilePath)
        {
            if (Path.GetFileName(configFilePath) != DBToolManager.APP_SETTINGS_FILE_NAME)
            {
                var configFileContent = File.ReadAllText(configFilePath);

                // Web.config branch: the CatalogConnPath value is handed to
                // ExtractSharedDataFolder. A missing tag or value falls through to null.
                var match = Regex.Match(configFileContent, @"<\s*add\s+[^>]*key=""CatalogConnPath""[^>]+>", RegexOptions.IgnoreCase);

                if (match.Success)
                {
                    var valueMatch = Regex.Match(match.Value, @"value=""([^""]+)""", RegexOptions.IgnoreCase);

                    if (valueMatch.Success)
                    {
                        var networkSharedPath = IxvaTo.Common.Methods.ExtractSharedDataFolder(valueMatch.Groups[1].Value);

                        return networkSharedPath;
                    }
                }
            }
            else
            {
                var sharedDataPath = "";

                if (File.Exists(configFilePath))
                {
                    var jobj = JObject.Parse(File.ReadAllText(configFilePath));

                    // Null-conditional access yields null when ServerConfig or SharedDataPath is
                    // absent; that null, or "" for a missing file, is still passed on below.
                    sharedDataPath = jobj["ServerConfig"]?["SharedDataPath"]?.ToString();
                }

                return IxvaTo.Common.Methods.GetSharedDataPath(sharedDataPath);
            }

            // Reached only from the Web.config branch when the tag or its value is not found.
            return null;
        }
    }
}

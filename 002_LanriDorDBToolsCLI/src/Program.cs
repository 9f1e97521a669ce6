/*
 * Runs a database tool from the command line, either once from the real arguments or once per
 * entry of a JSON command script given after "--json". Each argument list is parsed into
 * CommandLineOptions and then dispatched: listing latest versions, generating a schema script, or
 * running Drop, Create, Upgrade or Migrate over one schema or over Catalog, Messages and
 * SGStatistics in that order. Validation failures print a resource message, set
 * Environment.ExitCode to 1 and return, while exceptions during a run end the process at once with
 * exit code 1. Target versions come from the explicit version option or from per-schema .VER files
 * in the SGS folder.
 */
using LanriDor.DBTools.CLI.Properties;
using LanriDor.DBTools.Main;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CommandLine;
using Newtonsoft.Json.Linq;

namespace LanriDor.DBTools.CLI
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("");
            Console.WriteLine(Resources.ParserHelp_Running);

            // Catches exceptions raised outside the parsed-options handler, such as a failure to
            // read or parse the JSON script.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;


            // The "--json" switch is matched after trimming and without regard to case, and only
            // when a path follows it; a lone "--json" is handed to the option parser instead.
            if (args.Length > 1 && args[0].Trim().ToLower() == "--json")
                RunTestScript(args[1]);
            else
                ParseArgsAndRun(args);

            // ExitCode is only ever set to 1 by validation failures and is never reset between
            // script commands. One failed command therefore suppresses the final "done" message,
            // while parse errors leave it at 0.
            if (Environment.ExitCode == 0) 
            {
                Console.WriteLine("");
                Console.WriteLine(Resources.ParserHelp_Done);

            }
        }

        /// <summary>
        /// Executes every entry of the script's "commands" array in order through the same path as
        /// real arguments. A failing command that only sets the exit code lets later commands run,
        /// but an exception stops the whole process.
        /// </summary>
        private static void RunTestScript(string path)
        {
            var scriptObj = JObject.Parse(File.ReadAllText(path));

            foreach (var jToken in scriptObj["commands"].ToArray()) 
            {
                // Each "{name}" placeholder is replaced by the matching entry of the "parameters"
                // object, or by an empty string if that entry is missing. For example, "Create
                // {db}" with parameters {"db":"X"} prints "Create X".
                Console.WriteLine(Regex.Replace(jToken["description"].ToObject<string>(), "([{][^}]+[}])",
                    m => scriptObj["parameters"]?[m.Groups[1].Value.Trim(new[] {'{', '}'})]?.ToString() ?? ""));
                
                // After the same placeholder substitution, the tokenizer regex yields either a
                // double-quoted run, where a quote preceded by a backslash does not open or close
                // it, or a run of non-space characters. For example, -t "a b" gives the tokens -t
                // and "a b".
                var commandLine = Regex.Matches(Regex.Replace(jToken["args"].ToObject<string>(), "([{][^}]+[}])",
                    m => scriptObj["parameters"]?[m.Groups[1].Value.Trim(new[] {'{', '}'})]?.ToString() ?? ""), "(?<![\\\\])[\\\"].+?(?<![\\\\])[\\\"]|[^ ]+");
                
                var args = new string[commandLine.Count];
                // Only the surrounding quotes are trimmed; any backslashes inside a token stay in
                // the argument.
                for (int index = 0; index < commandLine.Count; index++) 
                    args[index] = commandLine[index].Value.Trim('"');

                ParseArgsAndRun(args);
            }
        }

        private static void ParseArgsAndRun(string[] args)
        {
            // Setting HelpWriter to null stops the library from printing help or errors itself, so
            // the WithNotParsed handler below decides what is shown.
            Parser parser = new Parser(with => with.HelpWriter = null);
            var oResult = parser.ParseArguments<CommandLineOptions>(args);


            oResult.WithParsed(options =>
            {
                try
                {

                    // Runs before any branch, including the version-listing and script paths,
                    // where SGSFolder is not set.
                    DBToolManager.CheckAndLoadAuthCerts(options.SGSFolder);

                    if (options.LatestVersions) 
                    {
                        foreach (var keyValuePair in DBToolManager.GetDBLatestVersions())
                            Console.WriteLine($"{keyValuePair.Key}: {keyValuePair.Value}");
                        return;
                    }

                    if (!string.IsNullOrEmpty(options.Script))
                    {
                        RunScript(options);
                        return;
                    }

                    // For example, "drop:catalog" splits into ["drop","catalog"] and "create" into
                    // ["create"]. A second colon-separated part is checked; anything beyond it is
                    // ignored.
                    var optionsField = options.DBActionInput.Split(':');

                    var action = DBAction.Create;
                    if (!Enum.TryParse(optionsField[0], true, out action)) 
                    {
                        Console.WriteLine(string.Format(Resources.ParserHelp_UnknownAction, optionsField[0]));
                        Environment.ExitCode = 1;
                        return;
                    }

                    var schema = DBSchema.All;
                    // With no schema part, the schema stays DBSchema.All, which later expands into
                    // three separate operations.
                    if (optionsField.Length > 1 && !Enum.TryParse(optionsField[1], true, out schema)) 
                    {
                        Console.WriteLine(string.Format(Resources.ParserHelp_UnknownSchema, optionsField[1]));
                        Environment.ExitCode = 1;
                        return;
                    }

                    // ModifySGS needs both a folder and a target for the three actions that later
                    // call ModifySGS.
                    if (options.ModifySGS) 
                    {
                        if (action == DBAction.Create || action == DBAction.Upgrade || action == DBAction.Migrate)
                        {
                            if(string.IsNullOrEmpty(options.SGSFolder) || string.IsNullOrEmpty(options.TargetDBInput))
                            {
                                Console.WriteLine(Resources.ParserHelp_ModifySGSDependency);
                                Environment.ExitCode = 1;
                                return;
                            }
                        }
                    }

                    // The config-file lookup runs for every action whenever ModifySGS is set,
                    // including Drop.
                    if (options.ModifySGS && string.IsNullOrEmpty(DBToolManager.GetConfigFilePath(options.SGSFolder)))
                    {
                        Console.WriteLine(Resources.ParserHelp_ConfigFileNotFound);
                        Environment.ExitCode = 1;
                        return;
                    }

                    // For Create and Upgrade, exactly one version source must be given: either the
                    // explicit version or the SGS folder, which supplies per-schema .VER files.
                    if (action == DBAction.Create || action == DBAction.Upgrade)
                    {
                        if (!string.IsNullOrEmpty(options.TargetDBVersionInput) && !string.IsNullOrEmpty(options.SGSFolder))
                        {
                            Console.WriteLine(Resources.ParserHelp_VersionAndSGSFolderSameTime);
                            Environment.ExitCode = 1;
                            return;
                        }

                        if (string.IsNullOrEmpty(options.TargetDBVersionInput) && string.IsNullOrEmpty(options.SGSFolder))
                        {
                            Console.WriteLine(Resources.ParserHelp_VersionOrSGSFolderMustBeUsed);
                            Environment.ExitCode = 1;
                            return;
                        }

                        if (!string.IsNullOrEmpty(options.TargetDBVersionInput)) 
                        {
                            var latest = Regex.IsMatch(options.TargetDBVersionInput?.Trim() ?? "", "^latest$", RegexOptions.IgnoreCase);
                            // The version must be "v", digits, a dot and at least two digits,
                            // case-insensitive: "v3.05" and "V12.100" pass, while "v3.5" and
                            // "3.05" fail. "latest" is accepted separately.
                            var version = Regex.IsMatch(options.TargetDBVersionInput?.Trim() ?? "", "^v\\d+\\.\\d\\d+$", RegexOptions.IgnoreCase);
                            if (!latest && !version)
                            {
                                Console.WriteLine(string.Format(Resources.ParserHelp_VersionBadValue, options.TargetDBVersionInput));
                                Environment.ExitCode = 1;
                                return;
                            }
                            // One concrete version cannot be applied to all three schemas at once,
                            // so it requires a single schema; "latest" is still allowed with All.
                            if(version && schema == DBSchema.All)
                            {
                                Console.WriteLine(Resources.ParserHelp_VersionNotAllowedWhenAll);
                                Environment.ExitCode = 1;
                                return;
                            }
                        }

                        if (!string.IsNullOrEmpty(options.SGSFolder) && !Directory.Exists(options.SGSFolder))
                        {
                            Console.WriteLine(Resources.ParserHelp_SGSFolderProvidedDirectoryNotExist);
                            Environment.ExitCode = 1;
                            return;
                        }
                    }

                    // The URI scheme of the target must name a DBType member, compared without
                    // regard to case. It is checked only after all option validation has passed.
                    var uriDBObject = new UriDBObject(options.TargetDBInput);

                    var dbType = DBType.PostgreSQL;
                    if (!Enum.TryParse(uriDBObject.Scheme, true, out dbType)) 
                    {
                        Console.WriteLine(string.Format(Resources.ParserHelp_UnknownDB, uriDBObject.Scheme));
                        Environment.ExitCode = 1;
                        return;
                    }

                    // Each schema gets its own DBObject built from the same target URI, so
                    // dropping All makes three separate DropDB calls.
                    if (action == DBAction.Drop) 
                    {
                        if (schema == DBSchema.All)
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_Dropping} {DBSchema.Catalog}");
                            DBToolManager.DropDB(DBObject.BuildDBObject(dbType, DBSchema.Catalog, options.TargetDBInput));
                            Console.WriteLine($"\t- {Resources.ParserHelp_Dropping} {DBSchema.Messages}");
                            DBToolManager.DropDB(DBObject.BuildDBObject(dbType, DBSchema.Messages, options.TargetDBInput));
                            Console.WriteLine($"\t- {Resources.ParserHelp_Dropping} {DBSchema.SGStatistics}");
                            DBToolManager.DropDB(DBObject.BuildDBObject(dbType, DBSchema.SGStatistics, options.TargetDBInput));
                        }
                        else 
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_Dropping} {schema}");
                            DBToolManager.DropDB(DBObject.BuildDBObject(dbType, schema, options.TargetDBInput));
                        }
                        return; 
                    }
                    
                    if (action == DBAction.Create)
                    {
                        if (schema == DBSchema.All)
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_Creating} {DBSchema.Catalog}");
                            // GetTargetDBVersion is evaluated per schema, so with an SGS folder
                            // each schema can receive a different version from its own .VER file.
                            DBToolManager.CreateDB(DBObject.BuildDBObject(dbType, DBSchema.Catalog, options.TargetDBInput), GetTargetDBVersion(DBSchema.Catalog, options));
                            Console.WriteLine($"\t- {Resources.ParserHelp_Creating} {DBSchema.Messages}");
                            DBToolManager.CreateDB(DBObject.BuildDBObject(dbType, DBSchema.Messages, options.TargetDBInput), GetTargetDBVersion(DBSchema.Messages, options));
                            Console.WriteLine($"\t- {Resources.ParserHelp_Creating} {DBSchema.SGStatistics}");
                            DBToolManager.CreateDB(DBObject.BuildDBObject(dbType, DBSchema.SGStatistics, options.TargetDBInput), GetTargetDBVersion(DBSchema.SGStatistics, options));
                        }
                        else 
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_Creating} {schema}");
                            DBToolManager.CreateDB(DBObject.BuildDBObject(dbType, schema, options.TargetDBInput), GetTargetDBVersion(schema, options));
                        }

                        // The SGS configuration is modified only once, after every schema has been
                        // created.
                        if (options.ModifySGS) 
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_ModifyingSGS}");
                            DBToolManager.ModifySGS(dbType, options.TargetDBInput, options.SGSFolder);
                        }

                        return;
                    }
                    
                    if (action == DBAction.Upgrade) 
                    {
                        if (schema == DBSchema.All)
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_Upgrading} {DBSchema.Catalog}");
                            DBToolManager.UpgradeDB(DBObject.BuildDBObject(dbType, DBSchema.Catalog, options.TargetDBInput), GetTargetDBVersion(DBSchema.Catalog, options), false);
                            Console.WriteLine($"\t- {Resources.ParserHelp_Upgrading} {DBSchema.Messages}");
                            DBToolManager.UpgradeDB(DBObject.BuildDBObject(dbType, DBSchema.Messages, options.TargetDBInput), GetTargetDBVersion(DBSchema.Messages, options), false);
                            Console.WriteLine($"\t- {Resources.ParserHelp_Upgrading} {DBSchema.SGStatistics}");
                            DBToolManager.UpgradeDB(DBObject.BuildDBObject(dbType, DBSchema.SGStatistics, options.TargetDBInput), GetTargetDBVersion(DBSchema.SGStatistics, options), false);
                        }
                        else 
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_Upgrading} {schema}");
                            DBToolManager.UpgradeDB(DBObject.BuildDBObject(dbType, schema, options.TargetDBInput), GetTargetDBVersion(schema, options), false);
                        }

                        if (options.ModifySGS) 
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_ModifyingSGS}");
                            DBToolManager.ModifySGS(dbType, options.TargetDBInput, options.SGSFolder);
                        }

                        return;
                    }

                    if (action == DBAction.Migrate) 
                    {
                        // A missing source is raised as an exception rather than a validation
                        // message, so it ends in the catch block below with Environment.Exit(1).
                        if (string.IsNullOrEmpty(options.SourceDBInput))
                            throw new Exception(string.Format(Resources.ParserHelp_MissingSourceDBParam, DBAction.Migrate));
                        var uriDBObjectSource = new UriDBObject(options.SourceDBInput);

                        var dbTypeSource = DBType.PostgreSQL;
                        if (!Enum.TryParse(uriDBObjectSource.Scheme, true, out dbTypeSource))
                        {
                            Console.WriteLine(string.Format(Resources.ParserHelp_UnknownDB, uriDBObjectSource.Scheme));
                            Environment.ExitCode = 1;
                            return;
                        }

                        // For All, Catalog is migrated with false and no version, while Messages
                        // and SGStatistics are passed true and their resolved target version. A
                        // single schema always gets false and null.
                        if (schema == DBSchema.All)
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_Migrating} {DBSchema.Catalog}");
                            DBToolManager.MigrateDB(DBObject.BuildDBObject(dbTypeSource, DBSchema.Catalog, options.SourceDBInput), DBObject.BuildDBObject(dbType, DBSchema.Catalog, options.TargetDBInput), false, null);
                            Console.WriteLine($"\t- {Resources.ParserHelp_Migrating} {DBSchema.Messages}");
                            DBToolManager.MigrateDB(DBObject.BuildDBObject(dbTypeSource, DBSchema.Messages, options.SourceDBInput), DBObject.BuildDBObject(dbType, DBSchema.Messages, options.TargetDBInput), true, GetTargetDBVersion(DBSchema.Messages, options));
                            Console.WriteLine($"\t- {Resources.ParserHelp_Migrating} {DBSchema.SGStatistics}");
                            DBToolManager.MigrateDB(DBObject.BuildDBObject(dbTypeSource, DBSchema.SGStatistics, options.SourceDBInput), DBObject.BuildDBObject(dbType, DBSchema.SGStatistics, options.TargetDBInput), true, GetTargetDBVersion(DBSchema.SGStatistics, options));
                        }
                        else 
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_Migrating} {schema}");
                            DBToolManager.MigrateDB(DBObject.BuildDBObject(dbTypeSource, schema, options.SourceDBInput), DBObject.BuildDBObject(dbType, schema, options.TargetDBInput), false, null);
                        }

                        if (options.ModifySGS) 
                        {
                            Console.WriteLine($"\t- {Resources.ParserHelp_ModifyingSGS}");
                            DBToolManager.ModifySGS(dbType, options.TargetDBInput, options.SGSFolder);
                        }

                        return;
                    }

                    // Reached only when the action name parses to a DBAction member that none of
                    // the four branches above handles.
                    throw new Exception(string.Format(Resources.ParserHelp_UnhandledAction, optionsField[0]));
                }
                catch (Exception e) 
                {
                    Console.WriteLine();
                    Console.WriteLine(string.Format(Resources.Program_UnhandledException, e.Message));
                    if(e.InnerException != null)
                        Console.WriteLine(e.InnerException.Message);
                    // Environment.Exit ends the process immediately, so in JSON mode no later
                    // command runs and Main does not print its final message.
                    Environment.Exit(1);
                }
            })
            .WithNotParsed(errors => 
                {
                    // Builds help text 80 columns wide from the failed parse result. Only help and
                    // version requests print it; every other error is printed on its own line, and
                    // the exit code is left unchanged.
                    var helpText = CommandLine.Text.HelpText.AutoBuild(oResult, 80);
                    foreach (var err in errors) 
                    {
                        if (err is HelpRequestedError || err is VersionRequestedError) Console.WriteLine(helpText);
                        else Console.WriteLine($"Error: {err}");
                    }
                });
        }

        /// <summary>
        /// Writes a script for one schema of the database named by the "db" option. For example,
        /// "Catalog:C:\out\cat.sql" gives schema Catalog and output path "C:\out\cat.sql".
        /// </summary>
        private static void RunScript(CommandLineOptions options) 
        {
            var scriptPath = options.Script.Split(':');
            var schema = DBSchema.Catalog;
            // Unknown schemas and All end the process at once with Environment.Exit, unlike the
            // unknown-database case below, which only sets the exit code.
            if (!Enum.TryParse(scriptPath[0], true, out schema)) 
            {
                Console.WriteLine(string.Format(Resources.ParserHelp_UnknownSchema, scriptPath[0]));
                Environment.Exit(1);
            }
            if (schema == DBSchema.All) 
            {
                Console.WriteLine(string.Format(Resources.ParserHelp_AllSchemasNotSupported, schema));
                Environment.Exit(1);
            }
            // The regex takes everything after the first colon, so a Windows path with a drive
            // colon is kept whole even though Split produced three pieces. With no colon, the
            // output path is empty.
            string outputPath = scriptPath.Length == 1 ? "" : Regex.Match(options.Script, @"^[^:]+[:](.*)$").Groups[1].Value;

            var uriDBObject = new UriDBObject(options.DBForScript);

            var dbType = DBType.PostgreSQL;
            if (!Enum.TryParse(uriDBObject.Scheme, true, out dbType)) 
            {
                Console.WriteLine(string.Format(Resources.ParserHelp_UnknownDB, uriDBObject.Scheme));
                Environment.ExitCode = 1;
                return;
            }

            DBToolManager.CreateDBWithScript(outputPath, DBObject.BuildDBObject(dbType, schema, options.DBForScript));
        }

        /// <summary>
        /// Resolves the version for one schema and returns null for All, for "latest" (trimmed, any
        /// case), or when neither a version nor a folder is given. An explicit version is returned
        /// untrimmed and identical for every schema.
        /// </summary>
        private static string GetTargetDBVersion(DBSchema dbSchema, CommandLineOptions options) 
        {
            if (dbSchema == DBSchema.All)
                return null;

            if (!string.IsNullOrEmpty(options.TargetDBVersionInput))
            {
                var latest = Regex.IsMatch(options.TargetDBVersionInput?.Trim() ?? "", "^latest$", RegexOptions.IgnoreCase);
                if (latest)
                    return null;
            }

            if (!string.IsNullOrEmpty(options.TargetDBVersionInput))
                return options.TargetDBVersionInput;

            // Each schema reads its own <SCHEMA>_DB.VER file, first in the folder root and then in
            // its bin subfolder. The whole file text is returned, including any trailing newline,
            // and File.ReadAllText throws if neither file exists; that exception reaches the catch
            // in ParseArgsAndRun.
            if (!string.IsNullOrEmpty(options.SGSFolder)) 
            {
                if (dbSchema == DBSchema.Catalog) 
                {
                    var pathVer = Path.Combine(options.SGSFolder, "CATALOG_DB.VER");
                    if (!File.Exists(pathVer)) pathVer = Path.Combine(options.SGSFolder, "bin", "CATALOG_DB.VER");

                    return File.ReadAllText(pathVer);
                }
                if (dbSchema == DBSchema.Messages)
                {
                    var pathVer = Path.Combine(options.SGSFolder, "MESSAGES_DB.VER");
                    if (!File.Exists(pathVer)) pathVer = Path.Combine(options.SGSFolder, "bin", "MESSAGES_DB.VER");

                    return File.ReadAllText(pathVer);
                }
                if (dbSchema == DBSchema.SGStatistics)
                {
                    var pathVer = Path.Combine(options.SGSFolder, "SGSTATISTICS_DB.VER");
                    if( !File.Exists(pathVer) ) pathVer = Path.Combine(options.SGSFolder, "bin", "SGSTATISTICS_DB.VER");

                    return File.ReadAllText(pathVer);
                }
            }
            return null;
        }

        /// <summary>
        /// Only logs the message and stack trace; the runtime still terminates the process after
        /// this handler returns.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = (Exception)e.ExceptionObject;

            Console.WriteLine(string.Format(Resources.Program_UnhandledException, exception.Message));
            Console.WriteLine(exception.StackTrace);
        }
    }
}

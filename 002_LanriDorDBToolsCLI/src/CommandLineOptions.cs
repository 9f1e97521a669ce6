/*
 * Declares the command-line surface parsed by the CommandLine library into one options object that
 * Program reads. The options fall into three sets: "manually" for database actions, "script" for
 * generating a schema script, and "latestvesions" for listing versions. The library does not let
 * options from different sets be combined, and a Required flag applies only when its set is the
 * one in use.
 */
using CommandLine;
using LanriDor.DBTools.CLI.Properties;

namespace LanriDor.DBTools.CLI
{
    public class CommandLineOptions
    {
        /// <summary>
        /// Takes either an action alone or "action:schema". Program splits it on the colon, so
        /// "upgrade:messages" selects one schema and "create" alone means every schema.
        /// </summary>
        [Option('a', "action", Required = true, SetName = "manually", ResourceType = typeof(Resources),
            HelpText = nameof(Resources.ParserHelp_Action))]
        public string DBActionInput { get; set; }

        /// <summary>
        /// Program accepts only "latest" or a value like "v3.05" here, and a concrete version is
        /// rejected when all schemas are selected.
        /// </summary>
        [Option('r', "versiondb", Required = false, SetName = "manually", ResourceType = typeof(Resources),
            HelpText = nameof(Resources.ParserHelp_VersionDB), Hidden = true)]
        public string TargetDBVersionInput {get;set; }
        
        [Option('f', "sgsfolder", Required = false, SetName = "manually", ResourceType = typeof(Resources),
            HelpText = nameof(Resources.ParserHelp_SGSFolder))]
        public string SGSFolder { get; set; }

        [Option('t', "targetdb", Required = true, SetName = "manually", ResourceType = typeof(Resources),
            HelpText = nameof(Resources.ParserHelp_TargetDB))]
        public string TargetDBInput { get; set; }

        [Option('s', "sourcedb", Required = false, SetName = "manually", ResourceType = typeof(Resources),
            HelpText = nameof(Resources.ParserHelp_SourceDB))]
        public string SourceDBInput { get; set; }

        [Option('m', "modifysgs", Required = false, SetName = "manually", ResourceType = typeof(Resources),
            HelpText = nameof(Resources.ParserHelp_ModifySGS))]
        public bool ModifySGS { get; set; }

        /// <summary>
        /// Takes "schema:outputpath". Only the first colon separates the two parts, so the path may
        /// contain more colons.
        /// </summary>
        [Option('c', "script", Required = true, SetName = "script", Hidden = true)]
        public string Script { get; set; }

        [Option('b', "db", Required = true, SetName = "script", Hidden = true)] 
        public string DBForScript { get; set; }
        
        /// <summary>
        /// Switches to its own set, so it needs no other option; SGSFolder is then null when
        /// certificates are loaded.
        /// </summary>
        [Option('l', "latestversions", Required = true, SetName = "latestvesions", Hidden = true)] 
        public bool LatestVersions { get; set; }
    }
}

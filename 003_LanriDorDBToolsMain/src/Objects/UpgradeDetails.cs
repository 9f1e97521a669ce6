/*
 * Carries one upgrade step: source and target versions plus a named script resource and its text.
 */
namespace LanriDor.DBTools.Main.Objects
{
    public class UpgradeDetails
    {
        public string SourceVersion { get; set; }
        public string TargetVersion { get; set; }
        public string ResourceName { get; set; }
        public string ResourceScript { get; set; }
    }
}

using IxvaTo.Common;

namespace Catalog.Model
{
    /// <summary>
    /// Catalog settings read from the application settings.
    /// </summary>
    public static class CatalogSettings
    {
        /// <summary>
        /// The folder of the import plug-ins: the "PlugsPath" setting, else the folder
        /// <see cref="Methods.GuessPlugsPath"/> finds.
        /// </summary>
        public static string PlugsPath =>
            SGConfigurationManager.AppSettings?["PlugsPath"] is { Length: > 0 } path ? path : Methods.GuessPlugsPath();

        /// <summary>
        /// Skip files and folders marked as system ones while scanning: the
        /// "SkipSystemFilesAndDirectories" setting, true when not set.
        /// </summary>
        public static bool SkipSystemFilesAndDirectories =>
            !bool.TryParse(SGConfigurationManager.AppSettings?["SkipSystemFilesAndDirectories"], out var skip) || skip;
    }
}

using System.Collections.Generic;

namespace IxvaTo.Common
{
    /// <summary>
    /// Reserved path tokens and allowed paths
    /// </summary>
    public class Lists
    {
        /// <summary>
        /// The default comparer is ordinal and case-sensitive, so lookups match only lower-case
        /// tokens.
        /// </summary>
        private static HashSet<string> _ReservedWords = new HashSet<string>()
        {
            // Core reserved tokens
            "arcgis", "b3dm", "o3dml", "telayers", "telayersparent", "te4w", "account", "terraexplorerweb",
            "connectsg", "resources", "projects", "sgservices.json", "imagery", "elevation", "getconfigfile",
            "checkwriteperms", "restartserver", "sgupload", "settings", "admin", "cloud", "pnts", "extensions",
            "pmautomation", "slmc", "query", "api", "public"
        };

        /// <summary>
        /// Entries carry a leading slash and are listed both with and without ".html".
        /// </summary>
        private static HashSet<string> _AllowedPaths = new HashSet<string>()
        {
            "/telayers",
            "/telayers.html",
            "/telogin",
            "/telogin.html",
            "/account",
            "/account.html",
            "/index",
            "/index.html"
        };

        /// <summary>
        /// Tokens that are reserved for path based names
        /// </summary>
        public static HashSet<string> ReservedWords
        {
            // The live static set is returned, so additions made by any caller are seen by all.
            get { return _ReservedWords; }
        }

        /// <summary>
        /// List of token based paths that should be skipped/allowed if not found in the Project database
        /// </summary>
        public static HashSet<string> AllowedPaths
        {
            get { return _AllowedPaths; }
        }
    }
}

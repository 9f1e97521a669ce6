/*
 * Builds and exposes the on-disk cache layout under the data location: versioned b3dm and
 * feature-layer folders, and a TG folder under its version nested per server. Version numbers are
 * read from catalog settings on first use of the type, and UpdateGlobalCacheFolder rebuilds the
 * paths before calling TGWrapper. The size and cleanup methods treat as unused everything under
 * the data location except the current version folders. That covers loose files and other folders
 * at the root, plus stale version folders inside each cache root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using Catalog.Model;

namespace LanriDor.Settings
{
    public class SGSCacheManager
    {
        /// <summary>
        /// Folder names are this prefix plus the raw catalog value, e.g. a value of 5 gives
        /// CACHE_VERSION_5.
        /// </summary>
        private const string CACHE_VERSION_PREFIX = "CACHE_VERSION_";

        private static string B3DM_CACHE_VERSION_FOLDER;
        private static string FEATURE_CACHE_VERSION_FOLDER;
        private static string TG_CACHE_VERSION_FOLDER;
        private static string GLOBAL_CACHE_FOLDER;
        private static string B3DM_CACHE_FOLDER;
        private static string TG_CACHE_FOLDER;
        private static string FEATURE_CACHE_FOLDER;

        /// <summary>
        /// Runs once before first use; a missing catalog setting throws here, which surfaces as a
        /// TypeInitializationException and leaves the type unusable afterwards.
        /// </summary>
        static SGSCacheManager()
        {
            InitCacheFolders();
        }

        public static string B3DMCacheVersionFolder { get { return B3DM_CACHE_VERSION_FOLDER; } }
        public static string FeatureCacheVersionFolder { get { return FEATURE_CACHE_VERSION_FOLDER; } }
        public static string TGCacheVersionFolder { get { return TG_CACHE_VERSION_FOLDER; } }
        public static string GlobelCacheFolder { get { return GLOBAL_CACHE_FOLDER; } }
        public static string B3DMCacheFolder { get { return B3DM_CACHE_FOLDER; } }
        public static string TGCacheFolder { get { return TG_CACHE_FOLDER; } }
        public static string FeatureLayersCacheFolder { get { return FEATURE_CACHE_FOLDER; } }

        private static void InitCacheFolders()
        {
            Catalog.Model.Settings b3DMCacheVersion = CatalogAPI.Instance.GetSettings(null, "B3DMCacheVersion");
            Catalog.Model.Settings featureCacheVersion = CatalogAPI.Instance.GetSettings(null, "FeatureCacheVersion");
            Catalog.Model.Settings tgCacheVersion = CatalogAPI.Instance.GetSettings(null, "TGCacheVersion");

            // All three settings are checked before any field is assigned, so a failed refresh
            // leaves the earlier paths in place.
            if (b3DMCacheVersion == null)
                throw new Exception(Localization.L._("SGSCacheManager_B3DMCacheVersionError"));
            if (featureCacheVersion == null)
                throw new Exception(Localization.L._("SGSCacheManager_FeatureCacheVersionError"));
            if (tgCacheVersion == null)
                throw new Exception(Localization.L._("SGSCacheManager_TGCacheVersionError"));

            B3DM_CACHE_VERSION_FOLDER = CACHE_VERSION_PREFIX + b3DMCacheVersion.Value;
            FEATURE_CACHE_VERSION_FOLDER = CACHE_VERSION_PREFIX + featureCacheVersion.Value;
            TG_CACHE_VERSION_FOLDER = CACHE_VERSION_PREFIX + tgCacheVersion.Value;

            // Paths are rebuilt from the current DataLocation on every call, which lets
            // UpdateGlobalCacheFolder follow a changed location.
            GLOBAL_CACHE_FOLDER = SFSSettings.Instance.DataLocation;
            CreateCacheFolder(GLOBAL_CACHE_FOLDER);

            B3DM_CACHE_FOLDER = Path.Combine(GLOBAL_CACHE_FOLDER, "b3dm_cache", B3DM_CACHE_VERSION_FOLDER);
            CreateCacheFolder(B3DM_CACHE_FOLDER);

            // Host name and IP are joined with an underscore and passed through
            // CleanInvalidFileNameChars with "_", giving one TG subfolder per server.
            string tg_cache_id = CatalogAPI.Instance.ServerHostName + "_" + CatalogAPI.Instance.ServerHostIP;
            // The TG path nests under the TG cache version.
            TG_CACHE_FOLDER = Path.Combine(GLOBAL_CACHE_FOLDER, "tg_cache", TG_CACHE_VERSION_FOLDER, Methods.CleanInvalidFileNameChars(tg_cache_id, "_"));
            CreateCacheFolder(TG_CACHE_FOLDER);

            FEATURE_CACHE_FOLDER = Path.Combine(GLOBAL_CACHE_FOLDER, "feature_layers_cache", FEATURE_CACHE_VERSION_FOLDER);
            CreateCacheFolder(FEATURE_CACHE_FOLDER);
        }

        public static void UpdateGlobalCacheFolder()
        {
            InitCacheFolders();
            // Called only after the folders have been rebuilt and created.
            TGWrapper.SetCacheDir();
        }

        /// <summary>
        /// Returns the bytes that DeleteUnusedCacheData targets, using the same filters, or -1 if
        /// reading any directory fails.
        /// </summary>
        public static long GetUnusedCacheSize()
        {
            try
            {
                long totalSize = 0;

                // Root level: loose files plus every folder except the three cache roots, whose
                // contents are measured by the next calls, which keep only the current version
                // folder.
                totalSize += GetDirectorySize(SFSSettings.Instance.DataLocation, "b3dm_cache", "tg_cache", "feature_layers_cache");
                totalSize += GetDirectorySize(Path.Combine(SFSSettings.Instance.DataLocation, "b3dm_cache"), B3DMCacheVersionFolder);
                totalSize += GetDirectorySize(Path.Combine(SFSSettings.Instance.DataLocation, "feature_layers_cache"), FeatureCacheVersionFolder);
                // The TG root is filtered by the TG version, under which TG data is written.
                totalSize += GetDirectorySize(Path.Combine(SFSSettings.Instance.DataLocation, "tg_cache"), TGCacheVersionFolder);

                return totalSize;
            }
            catch (Exception ex)
            {
                Logger.Error(Localization.L._("SGSCacheManager_Failed_Calc_Size"), ex);
                return -1;
            }
        }


        public static void DeleteUnusedCacheData()
        {
            try
            {
                // Failures are counted rather than thrown, so one locked file or folder does not
                // stop the rest of the cleanup.
                long cntCannotDeleteItems = 0;

                cntCannotDeleteItems += DeleteDirectoryContent(SFSSettings.Instance.DataLocation, "b3dm_cache", "tg_cache", "feature_layers_cache");
                cntCannotDeleteItems += DeleteDirectoryContent(Path.Combine(SFSSettings.Instance.DataLocation, "b3dm_cache"), B3DMCacheVersionFolder);
                cntCannotDeleteItems += DeleteDirectoryContent(Path.Combine(SFSSettings.Instance.DataLocation, "feature_layers_cache"), FeatureCacheVersionFolder);
                cntCannotDeleteItems += DeleteDirectoryContent(Path.Combine(SFSSettings.Instance.DataLocation, "tg_cache"), TGCacheVersionFolder);

                if (cntCannotDeleteItems > 0)
                {
                    // A single failure logs the singular message; more than one passes the count
                    // into the plural format.
                    Logger.Error(cntCannotDeleteItems == 1
                        ? Localization.L._("SGSCacheManager_Failed_Delete_Item_Count")
                        : String.Format(Localization.L._("SGSCacheManager_Failed_Delete_Items_Count"), cntCannotDeleteItems));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(Localization.L._("SGSCacheManager_Failed_Delete_Unused_Cache"), ex);
            }
        }

        private static void CreateCacheFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    // Creation failures are only logged, so later use of the folder can still
                    // fail.
                    Logger.Error(string.Format(Localization.L._("SGSCacheManager_Cannot_Create_Cache_Folder"), path), ex);
                }
            }
        }

        /// <summary>
        /// Sums top-level files plus every file, at any depth, inside the subfolders that are not
        /// ignored; ignored folders add nothing.
        /// </summary>
        private static long GetDirectorySize(string path, params string[] ignoreFolders)
        {
            long size = 0;

            DirectoryInfo di = new DirectoryInfo(path);

            FileInfo[] files = di.GetFiles();
            size += files.Sum(x => x.Length);

            // Names are compared case-insensitively, so "B3DM_Cache" is also kept; kept folders
            // are skipped whole, not descended into.
            IEnumerable<DirectoryInfo> dirs = di.GetDirectories().Where(x => !ignoreFolders.Any(y => y.ToLower() == x.Name.ToLower()));
            size += dirs.Sum(x => x.GetFiles("*", SearchOption.AllDirectories).Sum(y => y.Length));

            return size;
        }

        private static long DeleteDirectoryContent(string path, params string[] ignoreFolders)
        {
            long cntCannotDeleteItems = 0;

            DirectoryInfo di = new DirectoryInfo(path);

            foreach (FileInfo file in di.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                    cntCannotDeleteItems++;
                }
            }

            // Each remaining subfolder is deleted recursively; a folder that fails adds one to the
            // count however many items inside it could not be removed.
            IEnumerable<DirectoryInfo> dirs = di.GetDirectories().Where(x => !ignoreFolders.Any(y => y.ToLower() == x.Name.ToLower()));
            foreach (DirectoryInfo dir in dirs)
            {
                try
                {
                    dir.Delete(true);
                }
                catch
                {
                    cntCannotDeleteItems++;
                }
            }

            return cntCannotDeleteItems; ;
        }
    }
}

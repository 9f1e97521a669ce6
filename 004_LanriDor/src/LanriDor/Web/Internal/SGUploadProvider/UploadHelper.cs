/*
 * Turns uploaded files and folders into catalog layers, records and looks up the file-repository
 * rows that track them, deletes them, and checks storage quotas and upload rights. ImportNewLayers
 * resolves the path under the user's group data source root and sums the recorded size for that
 * path, using the zip content size instead when it is larger. Then, under one static lock, it runs
 * ValidateStorageLimit and imports the path, after which the repository rows are linked to the new
 * catalog id. AddNewRepoRecord writes those rows. The GetFileData overloads read them back through
 * BuildFileData. Quota failures raise SGStorageLimitException, which tells whether the site, group
 * or user limit was hit.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Catalog.Model;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using LanriDor.ObjectsManager;
using LanriDor.Settings;

namespace LanriDor.Web.Internal.SGUploadProvider
{
    #region SGStorageLimitException Class

    /// <summary>
    /// thrown when an upload exceeds the storage limit of a site, group or user
    /// </summary>
    public class SGStorageLimitException : Exception
    {
        #region property

        /// <summary>
        /// Gets the type of entity here under limitation 
        /// </summary>
        public SGEntityType EntityType { get; private set; }

        /// <summary>
        /// Gets the entity item  which cause the exception  
        /// </summary>
        public object EntityObject { get; private set; }

        #endregion property

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SGStorageLimitException"/> class.
        /// </summary>
        /// <param name="errorMessage">the error message of this exception</param>
        /// <param name="entityType">The storage entity which  caused the exception</param>
        /// <param name="entityObject">the catalog item which  caused the exception</param>
        public SGStorageLimitException(string errorMessage, SGEntityType entityType, object entityObject)
            : base(errorMessage)
        {
            // Setters are private, so both values are fixed at construction; every throw in
            // ValidateStorageLimit passes the user's catalog item as the object, even for site and
            // group limits.
            this.EntityType = entityType;
            this.EntityObject = entityObject;
        }
        #endregion constructor
    }

    #endregion

    /// <summary>
    /// Static helpers with no instance state; the only shared state is the import lock below.
    /// </summary>
    public class UploadHelper
    {
        /// <summary>
        /// Held around each ValidateStorageLimit call together with the ImportLayers call that
        /// follows it, so imports in this process run that check-then-import pair one at a time
        /// rather than interleaving.
        /// </summary>
        private static Object o_ImportLayersLocker = new Object();

        #region public methods

        /// <summary>
        /// Imports either a directory (as one resources-folder item) or a file (as the layers
        /// scanned from it) and returns the first imported layer's id, plus the parsed data folder
        /// id or 0. Returns the zero-id result when user or relativePath is null, and throws on an
        /// unrecognized file type, a quota breach or an empty import.
        /// </summary>
        public static CatalogIdDetails ImportNewLayers(User user, string relativePath, string layerName, string description, string tags, string readPerms, string writePerms, string fileTypeStr, long blockWidth, string dataFolderId, long categoryId, string flyContainedLayersArray)
        {
            try
            {
                // set default values for read/write permission if they are invalid.
                int perm;
                // A positive integer is kept and anything else falls back to 1: "5" gives 5, while
                // "0", "-3" and "abc" all give 1. Both lines reuse the same out variable.
                int readPermId = int.TryParse(readPerms, out perm) ? (perm > 0 ? perm : 1) : 1;
                int writePermId = int.TryParse(writePerms, out perm) ? (perm > 0 ? perm : 1) : 1;

                // if file type is not specified, default value is AUTO
                SpatialItemType spatialItemType = GetFileType(fileTypeStr);

                // This zero id and "0" are what callers get back when user or relativePath is
                // null; GetFileType has already run, so a null or unknown type string throws
                // before that check is reached.
                CatalogIdDetails catIdDetails = new CatalogIdDetails()
                {
                    CatalogId = 0,
                    CatalogIdOut = "0"
                 };

                if (user == null || relativePath == null)
                    return catIdDetails;
                
                // The path is resolved under the group data source's ConnPath; if relativePath is
                // rooted, Path.Combine returns relativePath unchanged.
                string fullPath = Path.Combine(user.CatalogItem._Group._DataSource.ConnPath, relativePath);
                // get all catalog layer items contain the give input layer file
                List<SpatialItem> layers = null;

                // set the import parameters 
                Catalog.Importer.ImportDefaultParams importParams = new Catalog.Importer.ImportDefaultParams()
                {
                    Description = description,
                    Tags = tags,
                    PublishLevelRead = (Catalog.Model.PublishLevelType)readPermId,
                    PublishLevelWrite = (Catalog.Model.PublishLevelType)writePermId,
                    FileType = spatialItemType,
                    BlockWidth = blockWidth,
                    FlyContainedLayersArray = flyContainedLayersArray
                };

                // Stays -1 unless dataFolderId ends in digits, optionally preceded by
                // SpatialItem.SpecialDisplayChar; the match is anchored only at the end, so "42"
                // and "abc42" both yield 42, and "abc" leaves -1.
                long countDataFolderSize = -1;
                if (!String.IsNullOrEmpty(dataFolderId))
                {
                    Match match = Regex.Match(dataFolderId, String.Format(@"[{0}]?(\d+)$", SpatialItem.SpecialDisplayChar));
                    if (match.Success)
                        countDataFolderSize = long.Parse(match.Groups[1].Value);
                }
                // The quota check uses the total size of the repository rows already recorded for
                // this exact full path.
                var filesRepo = Catalog.Model.CatalogAPI.Instance.GetFilesRepository(user.CatalogItem.Site, fullPath, Catalog.Model.RepositoryField.FullPath, false);
                long totalSize = filesRepo.Sum(x => x.FileSize);
                // The suffix test is case-sensitive, so ".ZIP" skips this step. For a zip the
                // larger of the two figures is checked: recorded 10 MB and content 40 MB give 40
                // MB. The error text from GetZipContentSize is discarded.
                if (fullPath.EndsWith(".zip"))
                {
                    string errorMessage;
                    totalSize = Math.Max(totalSize, SGUpload.GetZipContentSize(fullPath, out errorMessage));
                }

                // A directory is catalogued as a single resources-folder item rather than being
                // scanned for layers.
                if (Directory.Exists(fullPath))
                {
                    lock (o_ImportLayersLocker)
                    {
                        ValidateStorageLimit(user, totalSize);
                        
                        // remove old layers list in db
                        layers = CatalogAPI.Instance.GetLayers(user.CatalogItem.Site, null, "RelativePath = '" + relativePath + "'", null);
                        // Only existing ResourcesFolder layers at this relative path are removed,
                        // so re-importing a folder replaces its item instead of adding a second
                        // one; layers of other types at the same path are kept.
                        CatalogAPI.Instance.RemoveLayers(layers.Where(x => x.Type == SpatialItemType.ResourcesFolder).ToList(), true);

                        // A bare item carrying only type, name, path and description; the relative
                        // path doubles as its name.
                        SpatialItem resourceItem = new SpatialItem();
                        resourceItem.Type = SpatialItemType.ResourcesFolder;
                        resourceItem.Name = relativePath;
                        resourceItem.RelativePath = relativePath;
                        resourceItem.Description = "resources folder";
                        // import a new version of the items.
                        layers = CatalogAPI.Instance.ImportLayers(new List<SpatialItem> { resourceItem }, user.CatalogItem._Group._DataSource,
                            user.CatalogItem, importParams, new Func<string, string>(_fullPath => TGWrapper.GetMptInfo(_fullPath)));
                    }
                    // Checked after the lock is released; an import that produced nothing is
                    // reported as a failure rather than returning id 0.
                    if (layers.Count == 0)
                        throw new Exception("Error adding catalog item for resources folder");

                    // In this branch CatalogIdOut is the plain numeric id, whereas the file branch
                    // uses CatalogIDDescription.
                    catIdDetails.CatalogId = layers[0].Id;
                    catIdDetails.CatalogIdOut = layers[0].Id.ToString();
                    // Links the repository rows for fullPath to the new catalog id, passing the
                    // parsed data folder id, which is -1 when none was given.
                    CatalogAPI.Instance.UpdateRepoCatalogId(user.CatalogItem.Site, fullPath, catIdDetails.CatalogId, countDataFolderSize);

                    // Both -1 (no id given) and 0 are reported as 0.
                    catIdDetails.DataFolderId = (countDataFolderSize > 0) ? countDataFolderSize : 0;
                }
                else
                {
                    // A file path is scanned for layers, restricted to the requested file type.
                    List<string> relativePaths = new List<string> { relativePath };

                    OutputMessageManager outputMessages = new OutputMessageManager();
                    // The result is keyed by data source, and every use below indexes it with the
                    // user's group data source; scan problems are collected in outputMessages for
                    // the error text further down.
                    var spatialitems = CatalogAPI.Instance.ScanLayers(null, new List<CatalogDataSource> { user.CatalogItem._Group._DataSource },
                        relativePaths, importParams.FileType, null, false, null, null, true, outputMessages );

                    // in case the layer file is a rar package with multiple layer defined inside (example: multiple shp/tif defined inside)
                    // which only one item need to be uploaded 
                    if (spatialitems[user.CatalogItem._Group._DataSource].Count > 1 && !String.IsNullOrEmpty(layerName))
                    {
                        // Comparison ignores case: a package yielding "roads" and "rivers" with
                        // layerName "Roads" keeps only roads. If no name matches, the list ends up
                        // empty. With a single scanned layer no filtering happens, whatever the
                        // name.
                        spatialitems[user.CatalogItem._Group._DataSource].RemoveAll(x => x.Name.ToLower() != layerName.ToLower());
                    }

                    lock (o_ImportLayersLocker)
                    {
                        // Same quota check as the directory branch, taken under the shared lock so
                        // it stays paired with the import.
                        ValidateStorageLimit(user, totalSize);
                        // import a new version of the items.
                        layers = CatalogAPI.Instance.ImportLayers(spatialitems[user.CatalogItem._Group._DataSource], user.CatalogItem._Group._DataSource,
                            user.CatalogItem, importParams, new Func<string, string>(_fullPath => TGWrapper.GetMptInfo(_fullPath)));
                    }
                    // Scanner messages are appended when present: messages "a" and "b" give ",
                    // Error: a, b", and none adds nothing.
                    if (layers.Count == 0)
                    {
                        List<OutputMessage> messages = outputMessages.GetAllOutputMessages();
                        string errorMessage = messages.Count == 0 ? "" : ", Error: " + string.Join(", ", (from _message in messages select _message.Message));
                        throw new Exception("Error adding catalog item: " + relativePath + errorMessage);
                    }

                    catIdDetails.CatalogId = layers[0].Id;
                    // Here the outward id is the layer's CatalogIDDescription, not its numeric id.
                    catIdDetails.CatalogIdOut = layers[0].CatalogIDDescription;

                    // Update fly_files_repository records which were added previously with CatalogId == 0
                    CatalogAPI.Instance.UpdateRepoCatalogId(user.CatalogItem.Site, fullPath, catIdDetails.CatalogId, countDataFolderSize);
                    catIdDetails.DataFolderId = (countDataFolderSize > 0) ? countDataFolderSize : 0;
                }
                return catIdDetails;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks site, then group, then user limits, and throws at the first one exceeded. Each
        /// level applies only when its flag is set. A limit of zero or less blocks all uploads.
        /// Otherwise the stored total plus the requested bytes must stay below the limit in MB
        /// times 1,048,576; reaching it exactly also fails.
        /// </summary>
        public static void ValidateStorageLimit(User user, long uploadSizeRequested)
        {
            // check limitation for site 
            CatalogSite site = user?.CatalogItem.Site;
            // A null user gives a null site here, so it ends in this plain Exception rather than
            // SGStorageLimitException; the site must also still be found in the catalog.
            if (site == null || CatalogAPI.Instance.GetSite(site.Id) == null)
            {
                throw new Exception("Cannot validate user's site");
            }

            if (user.CatalogItem.Site.LimitStorageFlag)
            {
                //  if the storage limits flag is checked AND the storage limit is 0, then the site  can not  upload anything.
                if (user.CatalogItem.Site.LimitStorageValueMB <= 0)
                {
                    // Checked before any size lookup, so even a zero-byte upload is refused under
                    // a non-positive limit.
                    throw new SGStorageLimitException(string.Format(Localization.L._("SGUpload_SiteExceedStorageLimit"), user.CatalogItem.Site.Name), SGEntityType.Site, user.CatalogItem);
                }

                // check if total site size limit reached
                long siteTotalSize = CatalogAPI.Instance.GetSiteTotalStorageSize(user.CatalogItem.Site);
                // Example: a 100 MB limit is 104,857,600 bytes; a site total of 100,000,000 plus
                // an upload of 4,857,600 reaches it exactly and throws.
                if ((siteTotalSize + uploadSizeRequested) >= user.CatalogItem.Site.LimitStorageValueMB * 1024 * 1024)
                {
                    // cannot upload because the user is exceeding the site's storage limit
                    throw new SGStorageLimitException(string.Format(Localization.L._("SGUpload_SiteExceedStorageLimit"), user.CatalogItem.Site.Name), SGEntityType.Site, user.CatalogItem);
                }
            }

            // check if group size limit reached
            if (user.CatalogItem._Group.LimitStorageFlag)
            {
                // if the storage limits flag is checked AND the storage limit is 0, then the group  can not  upload anything.
                if (user.CatalogItem._Group.LimitStorageValueMB <= 0)
                {
                    throw new SGStorageLimitException(string.Format(Localization.L._("SGUpload_GroupExceedStorageLimit"), user.CatalogItem.Site.Name), SGEntityType.Group, user.CatalogItem);
                }

                // Same rule as the site check, using the group's own stored total and limit.
                long groupTotalSize = CatalogAPI.Instance.GetGroupTotalStorageSize(user.CatalogItem._Group);
                if ((groupTotalSize + uploadSizeRequested) >= user.CatalogItem._Group.LimitStorageValueMB * 1024 * 1024)
                {
                    // cannot upload because the user is exceeding the group's storage limit
                    throw new SGStorageLimitException(string.Format(Localization.L._("SGUpload_GroupExceedStorageLimit"), user.CatalogItem.Site.Name), SGEntityType.Group, user.CatalogItem);
                }
            }

            // check if user size limit reached
            if (user.CatalogItem.LimitStorageFlag)
            {
                // if the storage limits flag is checked AND the storage limit is 0, then the user  can not  upload anything.
                if (user.CatalogItem.LimitStorageValueMB <= 0)
                {
                    throw new SGStorageLimitException(string.Format(Localization.L._("SGUpload_UserExceedStorageLimit"), user.CatalogItem.Username), SGEntityType.User, user.CatalogItem);
                }

                // Same rule again, using only what this user has stored.
                long userTotalSize = CatalogAPI.Instance.GetUserTotalStorageSize(user.CatalogItem);
                if ((userTotalSize + uploadSizeRequested) >= user.CatalogItem.LimitStorageValueMB * 1024 * 1024)
                {
                    // cannot upload because the user is exceeding the user's storage limit
                    throw new SGStorageLimitException(string.Format(Localization.L._("SGUpload_UserExceedStorageLimit"), user.CatalogItem.Username), SGEntityType.User, user.CatalogItem);
                }
            }
        }

        // convert type to SpatialItemType data format
        public static SpatialItemType GetFileType(string fileTypeStr)
        {
            // Matches exact, case-sensitive strings: "AUTO" and "" both map to Unsupported, the
            // no-fixed-type value. Anything else, including "auto" or null (which matches no
            // case), throws.
            switch (fileTypeStr)
            {
                case "AUTO":
                case "":
                    return SpatialItemType.Unsupported;
                case "TE_PROJECT_DESKTOP":
                    return SpatialItemType.TerraExplorerProject;
                case "TE_PROJECT_MOBILE":
                    return SpatialItemType.TerraExplorerProjectMobile;
                case "TE_PROJECT_WEB":
                    return SpatialItemType.TerraExplorerProjectWeb;
                case "FEATURE":
                    return SpatialItemType.Feature;
                case "IMAGERY":
                    return SpatialItemType.Imagery;
                case "ELEVATION":
                    return SpatialItemType.Elevation;
                case "RASTER_COMPLEX":
                    return SpatialItemType.RasterComplex;
                default:
                    throw new Exception("unknown file type: " + fileTypeStr);
            }
        }

        /// <summary>
        /// Writes one repository row and returns its FileData. Returns null if any string argument
        /// or user is null. A catalogId of zero or less leaves the row unlinked, which shows up as
        /// CatalogId -1 and CatalogIdOut "-1".
        /// </summary>
        public static FileData AddNewRepoRecord(string fullPath, string fileName, string relativePath, string fileHash,
                                                long totalSize, DateTime modifiedAt, long catalogId, User user, bool isCompleteUpload = false)
        {
            try
            {
                if (fullPath == null || fileName == null || relativePath == null || fileHash == null || user == null)
                    return null;

                // add to repository
                Catalog.Model.FileRepository repoItem = new Catalog.Model.FileRepository();
                // CreatedAt and ModifiedAt share one UTC timestamp, while FileModifiedAt keeps the
                // caller's value.
                repoItem.CreatedAt = DateTime.UtcNow;
                repoItem.ModifiedAt = repoItem.CreatedAt;
                repoItem.FullPath = fullPath;
                repoItem.FileName = fileName;
                repoItem.RelativePath = relativePath;
                repoItem.FileSize = totalSize;
                repoItem.FileHash = fileHash;
                repoItem.FileModifiedAt = modifiedAt;
                repoItem.CatalogItem = (catalogId > 0) ? CatalogAPI.Instance.GetLayer(catalogId) : null;
                repoItem.UserUploaded = user.CatalogItem;
                repoItem.IsComplete = isCompleteUpload;

                // Checked before the database write, so a user without a catalog item never
                // produces an orphan row.
                if (repoItem.UserUploaded == null)
                {
                    throw new Exception(string.Format("Failed while try to save file {0}: unknown user {1}", relativePath, user.Username));
                }
                // update db
                CatalogAPI.Instance.AddFileRepository(new List<Catalog.Model.FileRepository> { repoItem });

                // Unlike BuildFileData, this result leaves owner, permissions, layer fields and
                // CurrentSize unset.
                var fileData = new FileData();
                fileData.FileName = repoItem.FileName;
                fileData.RelativePath = repoItem.RelativePath;
                fileData.FileHash = repoItem.FileHash;
                fileData.OriginalSize = repoItem.FileSize;
                fileData.CatalogId = repoItem.CatalogItem == null ? -1 : repoItem.CatalogItem.Id;
                fileData.CatalogIdOut = repoItem.CatalogItem == null ? "-1" : repoItem.CatalogItem.CatalogIDDescription;
                fileData.DataFolderId = repoItem.CatalogItem == null || repoItem.CatalogItem.ResourcesFolderId == null ? 0 : repoItem.CatalogItem.ResourcesFolderId.Id;
                return fileData;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Acts only when exactly one repository row matches the full path; zero or several matches
        /// leave everything untouched.
        /// </summary>
        public static void DeleteIfExists(Catalog.Model.CatalogSite site, string fullPath)
        {
            try
            {
                if (String.IsNullOrEmpty(fullPath))
                    return;

                var items = Catalog.Model.CatalogAPI.Instance.GetFilesRepository(site, fullPath, Catalog.Model.RepositoryField.FullPath, false);

                // unknown item
                if (items.Count != 1)
                    return;

                if (items[0].CatalogItem != null)
                {
                    // The linked layer is removed whether or not the file is still on disk.
                    CatalogAPI.Instance.RemoveLayer(items[0].CatalogItem.Id, false);
                }

                // remove repository (it is ok even if the item has a catalog item)
                if (File.Exists(fullPath))
                {
                    // A row whose file is already gone from disk stays in the repository, even
                    // though its layer was removed above.
                    CatalogAPI.Instance.RemoveFileRepository(items);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Null, empty or missing paths return silently; only an existing file is handed to
        /// CatalogAPI for deletion.
        /// </summary>
        public static void DeleteExistsZipFile(string fullPath)
        {
            try
            {
                if (String.IsNullOrEmpty(fullPath))
                    return;

                // remove repository (it is ok even if the item has a catalog item)
                if (File.Exists(fullPath))
                {
                    CatalogAPI.Instance.DeleteExistsZipFile(fullPath);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gathers rows matching path as a file name, relative path or full path, and rows matching
        /// hash. Union drops rows that compare equal, and rows whose catalog item is deleted are
        /// dropped. The rest are filtered by hash and by the user's base path. Each result also
        /// lists the other rows sharing its relative path.
        /// </summary>
        public static List<FileData> GetFileData(User user, string path, string hash = null)
        {
            // try for file uploaded by file name
            var items = Catalog.Model.CatalogAPI.Instance.GetFilesRepository(user.CatalogItem.Site, path, Catalog.Model.RepositoryField.FileName, false);

            // try for .7z file uploaded by relative path 
            items = items.Union(Catalog.Model.CatalogAPI.Instance.GetFilesRepository(user.CatalogItem.Site, path, Catalog.Model.RepositoryField.RelativePath, false)).ToList();

            // try for file uploaded by full path
            items = items.Union(Catalog.Model.CatalogAPI.Instance.GetFilesRepository(user.CatalogItem.Site, path, Catalog.Model.RepositoryField.FullPath, false)).ToList();

            // try for file uploaded by hash value
            items = items.Union(Catalog.Model.CatalogAPI.Instance.GetFilesRepository(user.CatalogItem.Site, hash, Catalog.Model.RepositoryField.FileHash, false)).ToList();

            // filter out the deleted items from the repository
            items = items.Where(x => x.CatalogItem == null || !x.CatalogItem.IsDeleted).ToList();


            // A null base path (no data source or empty ConnPath) disables the path filter below.
            List<FileData> filesData = new List<FileData>();
            // the path that the user is allowed to access, null - means unlimited access;
            string userTargetBasePath = null;
            if (user != null)
                userTargetBasePath = GetUserTargetBase(user);

            foreach (var item in items)
            {
                if (item == null) continue;

                // try by file hash
                if (!String.IsNullOrEmpty(hash))
                {
                    // With a hash given, path-based matches whose hash differs are discarded, so
                    // only rows with exactly that hash are returned.
                    if (item.FileHash != hash)
                        continue;
                }

                // if a user was sent, check that he has permission to access the file and return data.
                if (userTargetBasePath != null)
                {
                    // skip files outside the user's target base path
                    if (!item.FullPath.StartsWith(userTargetBasePath))
                        continue;
                }
                // build the file data
                FileData data = BuildFileData(item);

                // find all other extended extractions of the file
                data.RelativeItems = new List<FileData>();
                // Related rows are found by the same relative path and exclude the row itself by
                // exact, case-sensitive FullPath comparison.
                var items2 = Catalog.Model.CatalogAPI.Instance.GetFilesRepository(user.CatalogItem.Site, data.RelativePath, Catalog.Model.RepositoryField.RelativePath, true);
                foreach (var item2 in items2)
                {
                    if (item2.FullPath != item.FullPath)
                    {
                        data.RelativeItems.Add(BuildFileData(item2));
                    }
                }

                filesData.Add(data);
            }


            return filesData;
        }

        /// <summary>
        /// Uses only the first row recorded for fullPath and returns null when there is none;
        /// related rows are attached as in the overload above.
        /// </summary>
        public static FileData GetFileData(Catalog.Model.CatalogSite site, string fullPath)
        {
            var items = Catalog.Model.CatalogAPI.Instance.GetFilesRepository(site, fullPath, Catalog.Model.RepositoryField.FullPath, false);
            if (items.Count == 0)
                return null;

            FileData data = BuildFileData(items[0]);

            // find all other extended extractions of the file
            data.RelativeItems = new List<FileData>();
            var items2 = Catalog.Model.CatalogAPI.Instance.GetFilesRepository(site, data.RelativePath, Catalog.Model.RepositoryField.RelativePath, true);
            foreach (var item2 in items2)
            {
                // Here the self-exclusion ignores case, unlike the user-based overload.
                if (item2.FullPath.ToLower() != fullPath.ToLower())
                {
                    data.RelativeItems.Add(BuildFileData(item2));
                }
            }

            return data;
        }

        /// <summary>
        /// Copies the repository row and fills catalog fields from its linked item. With no item,
        /// the defaults are CatalogId -1, "-1", a null owner, permissions 0, LayerType unset,
        /// LayerName "" and DataFolderId 0.
        /// </summary>
        static FileData BuildFileData(Catalog.Model.FileRepository item)
        {
            FileData data = new FileData();
            data.FileName = item.FileName;
            data.RelativePath = item.RelativePath;
            data.FileHash = item.FileHash;
            data.OriginalSize = item.FileSize;
            data.CatalogId = item.CatalogItem == null ? -1 : item.CatalogItem.Id;
            data.CatalogIdOut = item.CatalogItem == null ? "-1" : item.CatalogItem.CatalogIDDescription;
            data.Owner = item.CatalogItem == null ? null : item.CatalogItem.ItemUser.Username;
            data.ReadPermission = (item.CatalogItem == null) ? 0 : (int)item.CatalogItem.PublishLevelRead.Id;
            data.WritePermission = (item.CatalogItem == null) ? 0 : (int)item.CatalogItem.PublishLevelWrite.Id;
            if (item.CatalogItem != null)
                data.LayerType = item.CatalogItem.Type.ToString();
            data.LayerName = (item.CatalogItem != null) ? item.CatalogItem.LayerName : "";
            data.DataFolderId = (item.CatalogItem != null && item.CatalogItem.ResourcesFolderId != null) ? item.CatalogItem.ResourcesFolderId.Id : 0;
            // CurrentSize reflects the file on disk and is set only if it exists, so it can differ
            // from OriginalSize, which is the recorded size.
            FileInfo info = new FileInfo(item.FullPath);
            if (info.Exists) data.CurrentSize = info.Length;
            return data;
        }

        /// <summary>
        /// Only SiteAdmin, SuperAdmin and Publisher users may upload; every other permission type,
        /// and a null user, returns false.
        /// </summary>
        public static bool IsUserAllowedToUpload(User user)
        {
            // if user not exist or user is only a viewer - not allowed to upload
            if (user == null)
                return false;
            return (user.CatalogItem.Permission.GetPermissionType() == UserPermissionType.SiteAdmin ||
              user.CatalogItem.Permission.GetPermissionType() == UserPermissionType.SuperAdmin ||
              user.CatalogItem.Permission.GetPermissionType() == UserPermissionType.Publisher);
        }

        /// <summary>
        /// True when the user's site id equals the catalog id of the server site; either argument
        /// null gives false.
        /// </summary>
        public static bool IsUserUploadToHisSite(User user, ServerSite serverSite)
        {
            if (user == null || serverSite == null)
                return false;
            return (user.CatalogItem.Site.Id == serverSite.CatalogItem.Id);
        }

        /// <summary>
        /// Returns null without a base path, the base itself for a null or empty relativePath, and
        /// otherwise the combination, e.g. base "data" plus "a/b.tif" gives "data/a/b.tif".
        /// </summary>
        public static string GetFullPath(User user, string relativePath = null)
        {
            string baseUserPath = GetUserTargetBase(user);
            if (baseUserPath == null)
                return null;
            if (String.IsNullOrEmpty(relativePath))
                return baseUserPath;

            return Path.Combine(baseUserPath, relativePath);
        }

        /// <summary>
        /// The base is the ConnPath of the user's group data source; null means no user, no data
        /// source or an empty ConnPath.
        /// </summary>
        public static string GetUserTargetBase(User user)
        {
            if (user == null)
                return null;

            if (user.CatalogItem._Group._DataSource == null || String.IsNullOrEmpty(user.CatalogItem._Group._DataSource.ConnPath))
                return null;

            return user.CatalogItem._Group._DataSource.ConnPath;
        }

        /// <summary>
        /// Looks the name up in SFSSettings.Instance.Users and returns its catalog item, or null
        /// for a null or unknown username.
        /// </summary>
        private static CatalogUser GetUser(string username)
        {
            CatalogUser user = null;

            if (username != null && (SFSSettings.Instance.Users[username] != null))
                user = SFSSettings.Instance.Users[username].CatalogItem;

            if (user == null)
                return null;

            return user;
        }

        /// <summary>
        /// Replaces every "@" so the name can be used in a path, e.g. "a@b" gives "a___at___b";
        /// username must not be null.
        /// </summary>
        public static string GetUsernameForPath(string username)
        {
            return username.Replace("@", "___at___");
        }

        /// <summary>
        /// Null stays null. A trailing ".strmi" in any case, plus any trailing whitespace, becomes
        /// ".Strmi": "x.STRMI " gives "x.Strmi". Other paths are returned unchanged.
        /// </summary>
        public static string AdjustRelativePath(String relativePath)
        {
            if (relativePath == null)
                return null;

            // replace .strmi with .Strmi
            return Regex.Replace(relativePath ?? "", @"\.strmi\s*$", ".Strmi", RegexOptions.IgnoreCase);
        }

        #endregion
    }
}

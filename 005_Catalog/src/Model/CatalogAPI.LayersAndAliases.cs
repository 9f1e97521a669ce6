using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web;
using System.Linq;
using NHibernate.Criterion;
using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Linq;
using Catalog.Importer;
using IxvaTo.Common;

namespace Catalog.Model
{
    public partial class CatalogAPI
    {
        /// <summary>
        /// Retrieves a list of spatial items whose IDs match the provided catalog IDs.
        /// </summary>
        /// <param name="catalogIds">A list of catalog IDs to retrieve the spatial items for.</param>
        /// <returns>
        /// A <see cref="List{SpatialItem}"/> containing the spatial items that match the provided catalog IDs.
        /// If <paramref name="catalogIds"/> is null or empty, an empty list is returned.
        /// </returns>
        public List<SpatialItem> GetLayers(List<long> catalogIds)
        {
            List<SpatialItem> result = new List<SpatialItem>();

            // An empty list returns early. This avoids sending an IN clause with no values to the
            // database.
            if (catalogIds == null || catalogIds.Count == 0)
            {
                return result;
            }

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var queryOver = DetachedCriteria.For<SpatialItem>()
                    .Add(Restrictions.In("Id", catalogIds))
                    .Add(Restrictions.Not(Restrictions.Eq("IsDeleted", true)));

                var criteria = queryOver.GetExecutableCriteria(session);
                result = new List<SpatialItem>(criteria.List<SpatialItem>());
            }

            return result;
        }

        /// <summary>
        /// Retrieves a spatial item from the catalog based on the site and layer name.
        /// </summary>
        /// <param name="site">The catalog site containing the layer.</param>
        /// <param name="layerName">The name of the layer to retrieve. Can be a numeric ID or a full path relative to the root directory of the site.</param>
        /// <returns>
        /// A <see cref="SpatialItem"/> representing the requested layer, or <c>null</c> if no layer is found.
        /// </returns>
        public SpatialItem GetLayer(CatalogSite site, string layerName)
        {
            List<SpatialItem> result = new List<SpatialItem>();

            // A purely numeric name is taken as a catalog id, and the site is not checked. Any
            // other name is looked up by name within the site, ignoring case.
            var match = Regex.Match(layerName, "^([0-9]+)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    var queryOver = DetachedCriteria.For<SpatialItem>()
                        .Add(Restrictions.IdEq(long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)))
                        .Add(Restrictions.Not(Restrictions.Eq("IsDeleted", true)));

                    var criteria = queryOver.GetExecutableCriteria(session);
                    result = new List<SpatialItem>(criteria.List<SpatialItem>());
                }

                // For a numeric name, the result of the id lookup is returned even if it is null.
                // There is no fallback to a name lookup, so a layer whose name is all digits
                // cannot be found by name.
                return result.FirstOrDefault();
            }
            // get layer by relative path from root dir
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var queryOver = DetachedCriteria.For<SpatialItem>()
                    .CreateAlias("ItemUser", "iu")
                    .CreateAlias("iu.Site", "ius")
                    .Add(Restrictions.Eq("ius.Id", site.Id))
                    .Add(Restrictions.Eq("Name", layerName).IgnoreCase())
                    .Add(Restrictions.Not(Restrictions.Eq("IsDeleted", true)));

                var criteria = queryOver.GetExecutableCriteria(session);
                result = new List<SpatialItem>(criteria.List<SpatialItem>());
            }

            return result.FirstOrDefault(); 
        }

        /// <summary>
        /// Retrieves a spatial item from the catalog based on the data source ID, relative path, and optional layer name.
        /// </summary>
        /// <param name="dsId">The ID of the data source containing the layer.</param>
        /// <param name="relativePath">The relative path to the layer within the data source.</param>
        /// <param name="layerName">The name of the layer to retrieve. If null, the layer with the specified relative path is returned.</param>
        /// <returns>A <see cref="SpatialItem"/> representing the requested layer, or <c>null</c> if no layer is found.</returns>
        public SpatialItem GetLayer(long dsId, string relativePath, string layerName = null)
        {
            List<SpatialItem> result = new List<SpatialItem>();
            
            // get layer by relative path from root dir
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // A null path is matched as an empty string, so layers stored with an empty
                // relative path are found.
                var rp = relativePath == null ? "" : relativePath;
                var queryOver = DetachedCriteria.For<SpatialItem>()
                    .CreateAlias("dataSource", "ds")
                    .Add(Restrictions.Eq("ds.Id", dsId))
                    .Add(Restrictions.Eq("RelativePath", rp).IgnoreCase())
                    .Add(Restrictions.Not(Restrictions.Eq("IsDeleted", true)));

                // When no layer name is given, any layer at that path can match. The first row
                // returned is used.
                if (!string.IsNullOrEmpty(layerName))
                {
                    queryOver = queryOver.Add(Restrictions.Eq("LayerName", layerName).IgnoreCase());
                }

                var criteria = queryOver.GetExecutableCriteria(session);
                result = new List<SpatialItem>(criteria.List<SpatialItem>());
            }

            return result.FirstOrDefault(); 
        }

        /// <summary>
        /// Updates the specified layers in the catalog by modifying the provided spatial items.
        /// </summary>
        /// <param name="items">The list of spatial items to update in the catalog.</param>
        /// <param name="rebuildIndexIfNeeded">
        /// If <c>true</c>, rebuilds the index for the updated layers if necessary.
        /// </param>
        public void UpdateLayers(List<SpatialItem> items, bool rebuildIndexIfNeeded = false)
        {
            List<SpatialReference> transientSpatialReferences = new List<SpatialReference>(); 
            List<SpatialReference> newSpatialReferences = new List<SpatialReference>();
            foreach (var item in items)
            {
                // Each projection is either saved as new, if it is transient, or updated, if it is
                // already stored. These references are written before the items that use them.
                if (item.SourceGeoInformation.ProjectionSource.IsTransient())
                {
                    transientSpatialReferences.Add(item.SourceGeoInformation.ProjectionSource);
                }
                else
                {
                    newSpatialReferences.Add(item.SourceGeoInformation.ProjectionSource);
                }
                
                // The full WKT projection is optional. The source and lat/lon projections are read
                // without a null check, so they must be present.
                if (item.SourceGeoInformation.ProjectionWKTFull != null)
                {
                    if (item.SourceGeoInformation.ProjectionWKTFull.IsTransient())
                    {
                        transientSpatialReferences.Add(item.SourceGeoInformation.ProjectionWKTFull);
                    }
                    else
                    {
                        newSpatialReferences.Add(item.SourceGeoInformation.ProjectionWKTFull);
                    } 
                } 

                if (item.LatLonGeoInformation.ProjectionSource.IsTransient())
                {
                    transientSpatialReferences.Add(item.LatLonGeoInformation.ProjectionSource);
                }
                else
                {
                    newSpatialReferences.Add(item.LatLonGeoInformation.ProjectionSource);
                }
                
                
            }

            _CatalogDB.UpdateItems(newSpatialReferences);
            _CatalogDB.AddItems(transientSpatialReferences);
            // Stored metadata is updated before the items. New metadata is added only after the
            // items, so that empty metadata is never written.
            _CatalogDB.UpdateItems(items.Where(y => !y.MetadataIsEmptyOrNull && !y.Metadata.IsTransient()).Select(x => x.Metadata).ToList());
            _CatalogDB.UpdateItems(items);
            _CatalogDB.AddItems(items.Where(y => !y.MetadataIsEmptyOrNull && y.Metadata.IsTransient()).Select(x => x.Metadata).ToList());
            if (rebuildIndexIfNeeded)
            {
                foreach (var item in items)
                {
                    RebuildIndexIfNeeded(item);
                }
            }
        }

        /// <summary>
        /// Removes a layer from the catalog based on the specified catalog ID.
        /// </summary>
        /// <param name="catalogId">The ID of the layer to remove.</param>
        /// <param name="deletePermanently">
        /// If <c>true</c>, the layer is permanently deleted from the catalog. 
        /// If <c>false</c>, the layer is marked as deleted without being permanently removed.
        /// </param>
        public void RemoveLayer(long catalogId, bool deletePermanently = false)
        {
            // If the id does not resolve to a layer, nothing is deleted and no error is raised.
            var item = GetLayer(catalogId);
            if (item == null)
            {
                return;
            }

            RemoveLayers(new List<SpatialItem> { item }, deletePermanently);
        }

        /// <summary>
        /// Retrieves the first file repository associated with the specified catalog ID.
        /// </summary>
        /// <param name="categoryId">The ID of the catalog whose file repository is to be retrieved.</param>
        /// <returns>
        /// The first <see cref="FileRepository"/> associated with the specified catalog ID, or <c>null</c> if no repository is found.
        /// </returns>
        public FileRepository GetFileRepositoryByCatalogId(long categoryId)
        {
            var lst = GetFileRepositoryByCatalog(categoryId);
            if (lst.Count > 0)
            {
                return lst[0];
            }

            return null;
        }

        /// <summary>
        /// Removes one or more layers from the catalog.
        /// </summary>
        /// <param name="layers">The list of catalog layer items to be removed.</param>
        /// <param name="deletePermanently">
        /// If <c>true</c>, the layers are permanently deleted from the catalog.  
        /// If <c>false</c>, the layers are marked as deleted but not permanently removed.
        /// </param>
        /// <param name="itemsFailedDeleteResources">
        /// An optional dictionary to store catalog items that failed to delete resources.
        /// If provided, the method will populate this dictionary with failed deletions.
        /// </param>
        /// <returns>
        /// The number of layers successfully removed from the catalog.
        /// </returns>
        public int RemoveLayers(List<SpatialItem> layers, bool deletePermanently = false, Dictionary<long, SpatialItem> itemsFailedDeleteResources = null)
        {
            int result = 0;
            if (layers == null)
            {
                return result;
            }

            List<LayerAlias> listAliases = new List<LayerAlias>();
            List<FileRepository> listDeleteRepos = new List<FileRepository>();
            List<LayerAccess> listDeleteAccesses = new List<LayerAccess>();
            List<SpatialItem> listDeleteLayers = new List<SpatialItem>();
            List<ProjectVersionings> listProjectVersion = new List<ProjectVersionings>();
            // Soft delete only sets flags. Files, versions, access rights and repositories are
            // left in place so the layer can be restored later.
            if (!deletePermanently)
            {
                layers.ForEach(x => { UpdateItemDeleted(x); });

                foreach (var item in layers)
                {
                    item.IsDeleted = true;
                    var aliases = GetAliases(item);
                    aliases?.ForEach(x => { x.IsDeleted = true; });
                    // This drops aliases already queued by an earlier layer, so each alias is
                    // updated once. The AddRange below assumes the list is not null, and
                    // GetAliases never returns null.
                    aliases = aliases?.Where(x => !listAliases.Contains(x)).ToList();

                    listAliases.AddRange(aliases);

                    // The layer count includes only distinct instances, so duplicates in the input
                    // are not counted twice.
                    if (!listDeleteLayers.Contains(item))
                    {
                        result++;
                        listDeleteLayers.Add(item);
                    }

                    // When this setting is "1", the file-level removal below is skipped. Any
                    // missing value is treated as "0".
                    var isReplaceWithEmptyFile = SGConfigurationManager.AppSettings["CancelRemoveLayerTgDll"] ?? "0";
                    if (isReplaceWithEmptyFile != "1")
                    {
                        // The mask test holds when the item's type is made only of the Raster
                        // bits, or only of the TerraBuilderProject bits. A type of 0 passes both
                        // tests.
                        if ((item.Type & SpatialItemType.Raster) == item.Type || (item.Type & SpatialItemType.TerraBuilderProject) == item.Type)
                        {
                            RemoveLayer(item.GetFullPath());
                        }
                    }
                }
                UpdateAliases(listAliases);
                _CatalogDB.UpdateItems(listDeleteLayers);
                return result;
            }

            foreach (var item in layers)
            {
                //1. Delete any resource folders
                if (item.dataSource.DataSourceType == CatalogDataSourceType.SG_Upload)
                {
                    bool result2 = true;
                    var baseResourceFolders = GetFileRepositoryByCatalog(item.Id);
                    foreach (var fileRep in baseResourceFolders)
                    {
                        // The parent directory of the file is deleted, not only the file. For
                        // example, "/up/abc/data.tif" removes "/up/abc" with all its contents. If
                        // there is no parent name, the path itself is used.
                        var resourcesFolderDir = Directory.GetParent(fileRep.FullPath).FullName;
                        resourcesFolderDir = string.IsNullOrEmpty(resourcesFolderDir) ? fileRep.FullPath : resourcesFolderDir;

                        // The loop stops at the first failure. The layer is recorded once per Id
                        // in the optional dictionary.
                        result2 = DeleteFolder(resourcesFolderDir, item, out var errorMsg);
                        if (!result2)
                        {
                            if (itemsFailedDeleteResources != null && !itemsFailedDeleteResources.ContainsKey(item.Id))
                            {
                                itemsFailedDeleteResources.Add(item.Id, item);
                            }

                            break;
                        }
                        
                    }
                    // A layer whose resource folder could not be deleted is skipped entirely. Its
                    // aliases, versions and row are kept, and it does not count toward the result.
                    if (!result2)
                    {
                        continue;
                    }
                   
                    listDeleteRepos.AddRange(baseResourceFolders);
                }

                //2. Add Alias entities
                if (item.Alias1 != null)
                {
                    listAliases.Add(item.Alias1);
                }

                if (item.Alias2 != null)
                {
                    listAliases.Add(item.Alias2);
                }

                // Delete all project version
                var projectVersions = GetProjectVersionsByLayer(item.Id);
                listProjectVersion.AddRange(projectVersions);

                //3. Remove Layers
                if (!listDeleteLayers.Contains(item))
                {
                    listDeleteLayers.Add(item);
                    result++;
                }
            }

            var resourceFolders = layers.Where(x => x.ResourcesFolderId != null).Select(y =>  y.ResourcesFolderId).ToList();
            // A resource folder is removed only when every item in it is part of this removal. If
            // any sibling layer remains, the folder and its files stay.
            foreach (var folder in resourceFolders)
            {
                // Folder items collected here are compared by reference against the layers already
                // queued for removal. A folder that was passed in as a layer itself is skipped so
                // it is not handled twice.
                if (listDeleteLayers.Contains(folder))
                {
                    continue;
                }

                var layersInFolders = GetResourceFolderItems(folder.Id);
                // This check is against the layers that step 1 actually kept. A layer whose
                // resource deletion failed does not count as covered by the removal.
                if (layersInFolders.All(x => listDeleteLayers.Exists(y => y.Id == x.Id)))
                {
                    var isSuccess = true;
                    var baseResourceFolder = GetFileRepositoryByCatalog(folder.Id);
                    foreach (var fileRep in baseResourceFolder)
                    {
                        string resourcesFolderDir = GetBaseUploadDir(fileRep.FullPath, fileRep.RelativePath);
                        isSuccess = DeleteFolder(resourcesFolderDir, folder, out var errorMsg);
                        if (!isSuccess)
                        {
                            break;  
                        }

                        listDeleteRepos.AddRange(GetFilesRepository(folder.ItemUser.Site, resourcesFolderDir, RepositoryField.FullPath, true));
                    }

                    // If any folder deletion fails, the folder item is not queued for removal.
                    // Repositories already added by earlier loop passes are still removed.
                    if (isSuccess)
                    {
                        listDeleteLayers.Add(folder);
                    }   
                }
            }

            //4. remove access rights
            listDeleteAccesses.AddRange(GetLayerAccessesAsync(listDeleteLayers.Select(x => x.Id).ToList(), null, null, null, true).GetAwaiter().GetResult());

            // Delete Alias objects
            RemoveAliases(listAliases);

            _CatalogDB.RemoveItems(listProjectVersion);
            // This is the removal pass over the repositories, with duplicates by Id collapsed
            // to one entry each. Folder items can add the same repositories that a layer already
            // added in step 1.
            _CatalogDB.RemoveItems(listDeleteRepos.GroupBy(x => x.Id).Select(y => y.FirstOrDefault()).ToList());
            // Delete Layer Access
            RemoveLayersAccessesAsync(listDeleteAccesses).GetAwaiter().GetResult();
            // Layers with a resources folder sort ahead of those without, so items that reference
            // a folder are removed before the folder item itself. The comparer returns 0 for any
            // other pair, so it only splits the list into these two groups.
            listDeleteLayers.Sort((a, b) =>
            {
                if (a.ResourcesFolderId != null && b.ResourcesFolderId == null)
                {
                    return -1;
                }

                if (a.ResourcesFolderId == null && b.ResourcesFolderId != null)
                {
                    return 1;
                }

                return 0;
            });
            // Layers go last, after repositories, project versions, aliases and access rights.
            // Their dependent rows are removed first.
            _CatalogDB.RemoveItems(listDeleteLayers);
            return result; 
        }


        /// <summary>
        /// Deletes a folder and all its contents from the file system.
        /// </summary>
        /// <param name="folder">The path of the folder to delete.</param>
        /// <param name="item">Optional. The associated catalog item, used for logging error details.</param>
        /// <param name="errorMessage">
        /// An output parameter that contains an error message if the folder deletion fails.
        /// </param>
        /// <returns>
        /// <c>true</c> if the folder was successfully deleted; otherwise, <c>false</c>.
        /// </returns>
        public bool DeleteFolder(string folder, SpatialItem item, out string errorMessage)
        {
            errorMessage = string.Empty;
            // An empty path counts as success, so callers go on without deleting anything.
            if (string.IsNullOrEmpty(folder))
            {
                return true;
            }

            try
            {
                // A folder that does not exist also counts as success.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                return true;
            }
            catch (IOException ex)
            {
                errorMessage = "The process cannot access the file because it is being used by another process.";
                string itemString = "";
                if (item != null)
                {
                    itemString = $" of layer {item.Id} ({item.Name})";
                }

                LanriDor.Logger.Error($"IOException while deleting folder {folder}{itemString}", ex);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "An unexpected error occurred while deleting the folder.";
                string itemString = "";
                if (item != null)
                {
                    itemString = $" of layer {item.Id} ({item.Name})";
                }

                LanriDor.Logger.Error($"Failed to delete folder {folder}{itemString}", ex);
                return false;
            }
        }

        
        /// <summary>
        /// Sets the read or write permissions for specified layers.
        /// </summary>
        /// <param name="mode">The permission mode, either "read" or "write".</param>
        /// <param name="type">The publish level type to set, represented as a string (e.g., "Public", "Private").</param>
        /// <param name="catalogIds">The list of catalog IDs of the layers to update.</param>
        public void SetLayerPermissions(string mode, string type, List<long> catalogIds)
        {
            // Enum.Parse is case-sensitive here and throws on an unknown type name before any
            // layer is changed.
            var pubLevel = (PublishLevelType)Enum.Parse(typeof(PublishLevelType), type);
            var listItems = GetLayers(catalogIds);
            foreach (var item in listItems)
            {
                switch (mode)
                {
                    case "read":
                        item.PublishLevelRead.SetType(pubLevel);
                        break;
                    case "write":
                        item.PublishLevelWrite.SetType(pubLevel);
                        break;
                    default:
                        // An unknown mode throws on the first item found, so no layer is saved. If
                        // no items are found, the mode is never checked.
                        throw new Exception("Unknown permissions mode: " + mode);
                }

                // The modification time is in UTC.
                item.LayerModifiedAt = DateTime.UtcNow;
            }

            UpdateLayers(listItems);
        }

        /// <summary>
        /// Creates and returns a set of import parameters for cataloging data from a specified data source and user.
        /// </summary>
        /// <param name="dataSource">The data source to be cataloged. Must not be <c>null</c>.</param>
        /// <param name="user">The user performing the import. If <c>null</c>, the data will be imported as an administrator.</param>
        /// <returns>
        /// A <see cref="CatalogImportParameters"/> object containing the configuration for the import process, 
        /// including the data source, user, supported source adapters, and file size limits.
        /// </returns>
        public static CatalogImportParameters GetImportParams(CatalogDataSource dataSource, CatalogUser user = null, SpatialItemType[] importTypes = null, decimal? skipSmallerRaster = null)
        {
            CatalogImportParameters par = new CatalogImportParameters();
            par.DataSource = dataSource;
            par.UserItem = user; // if null, then import as admin
            // When no types are given, all of the listed item types are imported.
            par.Adapters = GetAdapters(importTypes ??  new[]
            {
                SpatialItemType.Project,
                SpatialItemType.Imagery,
                SpatialItemType.Elevation,
                SpatialItemType.Feature,
                SpatialItemType.Mesh,
                SpatialItemType.Mesh3DML,
                SpatialItemType.Open3DML,
                SpatialItemType.Mesh3DGS,
                SpatialItemType.Raster,
                SpatialItemType.PointCloud,
                SpatialItemType.KML
            });

            // The default limit is 2 MiB, that is 2.0 × 1024 × 1024 = 2,097,152. The unit of the
            // limit is set by the importer.
            par.RasterFileSizeLimit = skipSmallerRaster ?? 2.0m * 1024 * 1024;

            return par;
        }

        public static List<SourceAdapterDefinition> GetAdapters(SpatialItemType[] spatialItemTypes)
        {
            var adapters = new List<SourceAdapterDefinition>();

            foreach (var type in spatialItemTypes)
            {
                foreach (var adapter in SourceAdapterDefinitionsManager.AllAdapters)
                {
                    // An adapter matches when its type equals the requested type or is one of its
                    // flags. An adapter can be added more than once when several requested types
                    // match it.
                    if (adapter.Type == type || ExtensionMethods.HasFlag(type, adapter.Type))
                    {
                        var adapterToAdd = adapter;
                        // Catch-all adapters with the filter "*.*" are never included.
                        if (adapterToAdd != null && adapterToAdd.Filter != "*.*")
                        {
                            adapters.Add(adapter);
                        }
                    }
                }
            }

            return adapters;
        }

        /// <summary>
        /// Retrieves a list of deleted spatial items from the catalog for a specific site, 
        /// optionally filtering by user and category.
        /// </summary>
        /// <param name="site">The <see cref="CatalogSite"/> containing the layers.</param>
        /// <param name="userId">
        /// The optional ID of the user whose deleted layers should be retrieved.  
        /// If <c>0</c>, retrieves deleted layers for all users.
        /// </param>
        /// <param name="categoryId">
        /// The optional ID of the category to filter by.  
        /// If <c>null</c>, retrieves deleted layers from all categories.  
        /// If <c>0</c>, retrieves only deleted layers that have no category.
        /// </param>
        /// <returns>
        /// A <see cref="List{SpatialItem}"/> containing the deleted layers for the specified site, 
        /// filtered by user and category as applicable.
        /// </returns>
        public List<SpatialItem> GetDeletedLayers(CatalogSite site, long userId = 0, long? categoryId = null)
        {
            HashSet<long> possibleCategories = new HashSet<long>();
            // The category tree is loaded only for a positive id. For 0, the set stays empty and
            // the null-category branch below is used.
            if (categoryId != null && categoryId > 0)
            {
                var category = GetCategory((long)categoryId);
                if (category != null)
                {
                    possibleCategories = new HashSet<long>(GetAllCategoryTree(category)
                        .Select(x => x.Id));
                }
            }
            
            // return deleted layers
            List<SpatialItem> result = new List<SpatialItem>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var queryOver = DetachedCriteria.For<SpatialItem>()
                    .CreateAlias("ItemUser", "iu")
                    .CreateAlias("iu.Site", "ius")
                    .Add(Restrictions.Eq("ius.Id", site.Id))
                    .Add(Restrictions.Eq("IsDeleted", true));

                if (userId > 0)
                {
                    queryOver = queryOver.Add(Restrictions.Eq("iu.Id", userId));    
                }

                var criteria = queryOver.GetExecutableCriteria(session);
                result = new List<SpatialItem>(criteria.List<SpatialItem>());
            }

            if (categoryId == null)
            {
                return result;
            }

            // A categoryId below 1 (0 or negative) selects only layers with no category. A
            // positive id matches the category and its whole subtree. If that category does not
            // exist, the set is empty and the result is empty.
            return result.Where(x => categoryId < 1 ? x.CategoryItem == null : possibleCategories.Contains(x.CategoryItem?.Id ?? 0)).ToList();
        }

        /// <summary>
        /// Retrieves a list of deleted spatial items from the specified data source.
        /// </summary>
        /// <param name="ds">The <see cref="CatalogDataSource"/> to search for deleted items. 
        /// If <c>null</c>, the method returns <c>null</c>.</param>
        /// <returns>
        /// A <see cref="List{SpatialItem}"/> containing all deleted items from the specified data source,  
        /// or <c>null</c> if <paramref name="ds"/> is <c>null</c>.
        /// </returns>
        public List<SpatialItem> GetDeletedLayers(CatalogDataSource ds)
        {
            if (ds == null)
            {
                return null;
            }

            // return deleted layers
            List<SpatialItem> result = new List<SpatialItem>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var queryOver = DetachedCriteria.For<SpatialItem>()
                    .CreateAlias("dataSource", "ds")
                    .Add(Restrictions.Eq("ds.Id", ds.Id))
                    .Add(Restrictions.Eq("IsDeleted", true));

                var criteria = queryOver.GetExecutableCriteria(session);
                result = new List<SpatialItem>(criteria.List<SpatialItem>());
            }

            return result;
        }

        /// <summary>
        /// Restores a list of previously deleted spatial items.
        /// </summary>
        /// <param name="itemsToRestore">
        /// The list of spatial items to restore.  
        /// If <c>null</c>, the method returns without performing any action.
        /// </param>
        public void RestoreLayers(List<SpatialItem> itemsToRestore)
        {
            if (itemsToRestore == null)
            {
                return;
            }

            List<CatalogDataSource> dsToUpdate = new List<CatalogDataSource>();
            List<LayerAlias> aliasesToUpdate = new List<LayerAlias>();
            List<FileRepository> fileRepositoriesToUpdate = new List<FileRepository>();

            foreach (var item in itemsToRestore)
            {
                item.IsDeleted = false;
                // DateTime.MinValue is used as the "not deleted" marker for the deletion time.
                item.DeletedAt = DateTime.MinValue;
                aliasesToUpdate.AddRange(GetAliases(item));

                // Each data source is added once by Id and is undeleted with its layers, so a
                // restored layer is never left under a deleted source.
                if (!dsToUpdate.Exists(x => x.Id == item.dataSource.Id))
                {
                    dsToUpdate.Add(item.dataSource);
                }
            }

            aliasesToUpdate.ForEach(x =>
            {
                x.IsDeleted = false;
            });
            dsToUpdate.ForEach(x => x.IsDeleted = false);

            _CatalogDB.UpdateItems(dsToUpdate);
            _CatalogDB.UpdateItems(itemsToRestore);
            _CatalogDB.UpdateItems(aliasesToUpdate);
            // This list is never filled above, so the call is given an empty list.
            _CatalogDB.UpdateItems(fileRepositoriesToUpdate);
        }

        /// <summary>
        /// Retrieves all temporary spatial layer entries associated with the specified session ID.
        /// </summary>
        /// <param name="sessionId">The session ID used to identify temporary spatial layers.</param>
        /// <returns>
        /// A list of <see cref="AwaitingSpatialItems"/> containing the temporary spatial layers matching the provided session ID.
        /// </returns>
        public List<AwaitingSpatialItems> GetTempLayers(string sessionId)
        {
            List<AwaitingSpatialItems> result = new List<AwaitingSpatialItems>();

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Rows come back ordered by Id, which keeps them in insertion order.
                var queryOver = DetachedCriteria.For<AwaitingSpatialItems>()
                    .Add(Restrictions.Eq("Session", sessionId))
                    .AddOrder(Order.Asc("Id"));

                var criteria = queryOver.GetExecutableCriteria(session);
                result = new List<AwaitingSpatialItems>(criteria.List<AwaitingSpatialItems>());
            }

            return result;
        }

        /// <summary>
        /// Retrieves a list of "temporary layers" from the catalog based on the specified session ID.
        /// </summary>
        /// <param name="sessionId">The session ID used to filter the temporary layers.</param>
        /// <returns>
        /// A list of <see cref="AwaitingSpatialItems"/> instances that match the specified session ID.
        /// </returns>
        public List<AwaitingSpatialItems> GetAwaitingSpatialItemsBySessionId(string sessionId)
        {
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Unlike GetTempLayers, this query does not set any order.
                return session.Query<AwaitingSpatialItems>()
                    .Where(x => x.Session == sessionId).ToList();
            }
        }

        /// <summary>
        /// Adds a collection of spatial items to the temporary storage, replacing any existing items for the specified session.
        /// </summary>
        /// <param name="layers">The list of spatial items to add to the temporary storage.</param>
        /// <param name="session">The session ID associated with the spatial items.</param>
        public void AddTempLayers(List<SpatialItem> layers, string session)
        {
            // An empty session key is ignored. Without this check, the lookup and replace would
            // run against the rows for an empty key.
            if (string.IsNullOrEmpty(session))
            {
                return;
            }
            // Any existing rows for the session are removed before the new ones are added, so each
            // call replaces the whole set.
            var awaiting = GetTempLayers(session);
            _CatalogDB.RemoveItems(awaiting);

            var itemsToAdd = layers.Select(x => new AwaitingSpatialItems { Session = session, SpatialItemObject = x });

            _CatalogDB.AddItems(itemsToAdd.ToList());  
        }

        /// <summary>
        /// Retrieves the scanning output messages associated with the specified scan ID.
        /// </summary>
        /// <param name="scanId">The unique identifier for the scan.</param>
        /// <returns>
        /// The <see cref="ScanningOutputMessage"/> instance matching the specified scan ID, or <c>null</c> if no match is found.
        /// </returns>
        public ScanningOutputMessage GetScanningOutputMessages(string scanId)
        {
            List<ScanningOutputMessage> result = new List<ScanningOutputMessage>();

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var queryOver = DetachedCriteria.For<ScanningOutputMessage>()
                    .Add(Restrictions.Eq("ScanId", scanId));

                var criteria = queryOver.GetExecutableCriteria(session);
                result = new List<ScanningOutputMessage>(criteria.List<ScanningOutputMessage>());
            }

            return result.FirstOrDefault();
        }

        /// <summary>
        /// Removes any existing scanning output messages associated with the specified scan ID and adds new scanning output messages using the provided data.
        /// </summary>
        /// <param name="data">A dictionary containing key-value pairs where the key represents a category or identifier, and the value is a list of messages associated with that category.</param>
        /// <param name="scanId">The unique identifier for the scanning process. This ID is used to associate the messages with the specific scan.</param>
        public void AddScanningOutputMessages(Dictionary<string, List<string>> data, string scanId)
        {
            // An empty scan id is ignored, and nothing is removed or stored.
            if (string.IsNullOrEmpty(scanId))
            {
                return;
            }

            // Only the first message row for the scan is replaced. Any further duplicate rows
            // remain.
            var messages = GetScanningOutputMessages(scanId);
            if (messages != null)
            {
                _CatalogDB.RemoveItems(new List<ScanningOutputMessage> { messages });
            }

            var itemsToAdd = new ScanningOutputMessage { ScanId = scanId, DataObject = data};

            _CatalogDB.AddItems(new List<ScanningOutputMessage> { itemsToAdd });
        }

        public void AddAliases(List<LayerAlias> items)
        {
            if (items == null)
            {
                return;
            }

            _CatalogDB.AddItems(items);
        }

        public void UpdateAliases(List<LayerAlias> items)
        {
            if (items == null)
            {
                return;
            }

            _CatalogDB.UpdateItems(items);
        }

        public void RemoveAliases(List<LayerAlias> items)
        {
            if (items == null)
            {
                return;
            }
            _CatalogDB.RemoveItems(items);
        }

        /// <summary>
        /// Retrieves a list of aliases associated with the specified spatial item.
        /// </summary>
        /// <param name="layer">The spatial item for which to retrieve aliases. If <c>null</c>, an empty list is returned.</param>
        /// <returns>
        /// A <see cref="List{LayerAlias}"/> containing the aliases (<c>Alias1</c> and <c>Alias2</c>) of the specified spatial item.
        /// Returns an empty list if <paramref name="layer"/> is <c>null</c> or has no aliases.
        /// </returns>
        public List<LayerAlias> GetAliases(SpatialItem layer)
        {
            List<LayerAlias> items = new List<LayerAlias>();
            if (layer == null)
            {
                return items;
            }

            if (layer.Alias1 != null)
            {
                items.Add(layer.Alias1);
            }

            if (layer.Alias2 != null)
            {
                items.Add(layer.Alias2);
            }
            return items;
        }

        /// <summary>
        /// Retrieves all aliases currently stored in the database.
        /// </summary>
        /// <returns>
        /// A list of <see cref="LayerAlias"/> objects representing all aliases in the database.  
        /// If no aliases exist, the method returns an empty list.
        /// </returns>
        public List<LayerAlias> GetAllAliases()
        {
            var items = new List<LayerAlias>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var queryOver = DetachedCriteria.For<LayerAlias>();
                var criteria = queryOver.GetExecutableCriteria(session);
                items = new List<LayerAlias>(criteria.List<LayerAlias>());
            }
            return items;
        }

        /// <summary>
        /// Retrieves a list of aliases associated with the specified catalog site.
        /// </summary>
        /// <param name="site">The <see cref="CatalogSite"/> whose aliases are to be retrieved.</param>
        /// <returns>
        /// A <see cref="List{LayerAlias}"/> containing the aliases associated with the specified catalog site.
        /// If no aliases are found, an empty list is returned.
        /// </returns>
        public List<LayerAlias> GetAliasesBySite(CatalogSite site)
        {
            var items = new List<LayerAlias>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // The left join on Site still drops aliases that have no site, because the
                // equality filter below cannot match a null.
                var queryOver = DetachedCriteria.For<LayerAlias>()
                    .CreateAlias("Site", "s", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .Add(Restrictions.Eq("s.Id", site.Id));

                var criteria = queryOver.GetExecutableCriteria(session);
                items = new List<LayerAlias>(criteria.List<LayerAlias>());
            }
            return items;
        }
    }
}

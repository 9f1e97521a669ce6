/*
 * Static NHibernate operations on catalog sites: lookup by name or id, filtered and paged listing,
 * per-site storage totals, creation that copies base configurations, updates that move the default
 * flag, and a staged cascading delete. Each method opens its own stateless session from the
 * current database context of CatalogAPI._CatalogDB, and the using declaration disposes it when
 * the method ends. Writes go through the _CatalogDB helper methods. AddSiteAsync calls
 * GetDefaultSiteAsync and the two GetDefault*ConfigAsync methods to pick which configuration to
 * clone. DeleteSiteAsync calls GetTE4WConfigsAsync and GetTEFConfigsAsync, then removes dependent
 * rows in a fixed order before removing the site row itself.
 */
using NHibernate;
using NHibernate.Criterion;

using Newtonsoft.Json.Linq;


using Catalog.Model;

using Catalog.API.Utilities;



using Projections = NHibernate.Criterion.Projections;

using System.Collections.Concurrent;

using System.Linq;

using NHibernate.Util;

using IxvaTo.Common;



namespace Catalog.API
{
    /// <summary>
    /// Every member is static and shares CatalogAPI._CatalogDB, so the data it reads and writes
    /// depends on whichever database context is current on that object at call time.
    /// </summary>
    public static class ApiSite
    {
        public static async Task<CatalogSite> GetSiteAsync(string siteName, bool showOnlyActive = true)
        {
            // The match ignores case because both sides are lowered: the Name column goes through
            // SQL lower() and siteName through ToLower(). For example, "Main" matches a stored
            // "MAIN". A null siteName throws at ToLower() before any query runs.
            var listBuilder = DetachedCriteria.For<CatalogSite>()
                                 .Add(Restrictions.Eq(Projections.SqlFunction("lower",NHibernateUtil.String, Projections.Property("Name")),siteName.ToLower())); 

            // With showOnlyActive false, inactive sites can be returned as well.
            if (showOnlyActive)
            {
                listBuilder.Add(Restrictions.Eq("IsActive", true));
            }

            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();

            // Future plus GetEnumerableAsync runs the query, and FirstOrDefault yields null when
            // nothing matches. If several names differ only by case, whichever row comes back
            // first is returned.
            var catalogSite = (await listBuilder.GetExecutableCriteria(session).Future<CatalogSite>().GetEnumerableAsync()).FirstOrDefault();

            return catalogSite;
        }

        /// <summary>
        /// Unlike the name overload, this one always requires IsActive, so an inactive site with a
        /// matching id gives null.
        /// </summary>
        public static async Task<CatalogSite> GetSiteAsync(long siteId)
        {
            
            var listBuilder = DetachedCriteria.For<CatalogSite>()
                                    .Add(Restrictions.Eq("Id", siteId))
                                    .Add(Restrictions.Eq("IsActive", true));


            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();

            var catalogSite = (await listBuilder.GetExecutableCriteria(session).Future<CatalogSite>().GetEnumerableAsync()).FirstOrDefault();

            return catalogSite;

            
        }

        /// <summary>
        /// T must be CatalogSite or a subtype. The tuple holds the page of rows, the unfiltered row
        /// count, the filtered row count and two strings, all passed through unchanged from
        /// CriteriaHelper.ExecuteCriteriaAsync.
        /// </summary>
        public static async Task<( List<T> sites,
            long totalSites,
            long filteredSites,
            string queryComport,
            string queryCountComport)>
            GetSitesAsync<T>(string searchString = null,
             int? skipRecords = 0,
             int? maxRecords = 0,
             string sortByColumn = "",
            bool? isOrderByDesc = false, List<long> ids = null, Metadata metadata = null)
            where T : CatalogSite
        {
            // Three criteria are built. baseCriteria fetches the page of rows and criteria counts
            // the filtered rows. totalCriteria, built with different helper arguments, counts
            // without the id and search filters added below, so totalSites ignores both.
            DetachedCriteria baseCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>();
            DetachedCriteria criteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>().SetProjection(Projections.RowCountInt64());
            DetachedCriteria totalCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(-1, true).SetProjection(Projections.RowCountInt64());


            // Only a null list skips the id filter. The restriction goes on both the row and the
            // filtered-count criteria so that filteredSites describes the same set as the returned
            // rows.
            if (ids != null)
            {
                baseCriteria.Add(Restrictions.In("Id", ids));
                criteria.Add(Restrictions.In("Id", ids));
            }

            if (!string.IsNullOrEmpty(searchString))
            {
                // A search string that yields field parameters is parsed into an expression tree
                // with field names mapped. Otherwise the whole string becomes a free-text OR
                // search across the entity's columns.
                if (CriteriaHelper.SmartExtractSearchStringParameters<T>(searchString).Any())
                {
                    searchString = CriteriaHelper.CleanSearchString(searchString);

                    var parser = new SearchStringParser();

                    var desc = parser.Parse(searchString);

                    desc = CriteriaHelper.ReplaceFieldNames<T>(desc);

                    //Handles columns that need special care eg "permissions" column.
                    desc = CriteriaHelper.HandleComplexColumnsForEntity<T>(desc, metadata);

                    var iterateDescriptor = new ExpressionDescriptor();

                    // The same junction object is added to both criteria, keeping the page and the
                    // filtered count consistent.
                    var junctionResult = iterateDescriptor.IterateDecriptor(desc);

                    baseCriteria.Add(junctionResult);
                    criteria.Add(junctionResult);
                }
                else
                {
                    Disjunction orJunction = CriteriaHelper.CreateSearchAnyWhereForEntity<T>(searchString, metadata);

                    baseCriteria.Add(orJunction);
                    criteria.Add(orJunction);
                }
            }

            //Add sorting.
            baseCriteria = CriteriaHelper.ApplySorting<T>(baseCriteria, sortByColumn, isOrderByDesc.GetValueOrDefault());

            // Sorting was applied only to baseCriteria because the count queries need no ordering.
            // skipRecords and maxRecords are passed through as given, including their default of
            // 0.
            var (sites, groupTotal, groupFiltered, queryComport, queryCountComport) = await CriteriaHelper.ExecuteCriteriaAsync<T>(CatalogAPI._CatalogDB, maxRecords, skipRecords, baseCriteria, criteria, totalCriteria);

            return (sites, groupTotal, groupFiltered, queryComport, queryCountComport);
        }


        /// <summary>
        /// Runs one SUM query per id and sums FileSize over complete files uploaded by any user of
        /// that site. A null or empty array returns an empty dictionary without opening a session.
        /// </summary>
        public static async Task<Dictionary<long, long>> GetSiteStorageSizesAsync(long[] siteIds)
        {
            Dictionary<long, long> storageSizes = new Dictionary<long, long>();
            if (siteIds == null || siteIds.Length == 0)
            {
                return storageSizes;
            }
            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();
            foreach (long siteId in siteIds)
            {

                // A subquery listing the ids of the site's users, fed to PropertyIn so the files
                // are filtered by uploader in the database.
                var criteriaUsers = DetachedCriteria.For<CatalogUser>()
                     .CreateAlias("Site", "site")
                        .Add(Restrictions.Eq("site.Id", siteId))
                     .SetProjection(Projections.Property("Id"));

                var totalSize = await DetachedCriteria.For<FileRepository>()
                .Add(Restrictions.Eq("IsComplete", true))
                .Add(Restrictions.IsNotNull("UserUploaded"))
                .Add(Subqueries.PropertyIn("UserUploaded.Id", criteriaUsers))
                .SetProjection(Projections.Sum("FileSize"))
                .GetExecutableCriteria(session)
                .UniqueResultAsync<long>();

                // Assigning through the indexer means a repeated id in siteIds overwrites its
                // earlier entry instead of throwing as Dictionary.Add would.
                storageSizes[siteId] = totalSize;
            }
            return storageSizes;
        }


        /// <summary>
        /// A null site returns without doing anything. The site is saved first so that the two new
        /// config rows can reference it as their Site.
        /// </summary>
        public static async Task AddSiteAsync(CatalogSite catalogSite)
        {

            if (catalogSite == null)
            {
                return;
            }

            //Add Site
            await CatalogAPI._CatalogDB.AddItemsAsync(new List<CatalogSite> { catalogSite });

            CatalogSite defaultSite = await GetDefaultSiteAsync();

            //Duplicating default te4w to the current site
            TE4WConfigFile defaultTe4WConfig = await GetDefaultTE4WConfigAsync(defaultSite);
            // XmlValue stays null when no base TE4W config exists anywhere.
            TE4WConfigFile te4WConfigFile = new TE4WConfigFile()
            {
                Name = "DefaultKml",
                Site = catalogSite,
                XmlValue = defaultTe4WConfig?.XmlValue,
                IsBaseConfig = true,
            };
            await CatalogAPI._CatalogDB.AddItemsAsync<TE4WConfigFile>(new List<TE4WConfigFile> { te4WConfigFile });




            //Duplicating default tef to the current site
            TEFConfigFile defaultTEFConfig = await GetDefaultTEFConfigAsync(defaultSite);
            // JsonValue falls back to an empty JSON object when no base TEF config is found.
            var tEFConfigFileDefault = new TEFConfigFile()
            {
                Name = "DefaultConfig",
                Site = catalogSite,
                JsonValue = defaultTEFConfig?.JsonValue ?? JObject.Parse("{ }"),
                IsBaseConfig = true,
            };
            await CatalogAPI._CatalogDB.AddItemsAsync<TEFConfigFile>(new List<TEFConfigFile> { tEFConfigFileDefault });

        }


        /// <summary>
        /// Runs the synchronous List call on the thread pool through Task.Run. The session stays
        /// open until the awaited task completes, because it is disposed only when the method
        /// returns. Gives the first IsDefault site, or null if none is flagged.
        /// </summary>
        public static async Task<CatalogSite> GetDefaultSiteAsync()
        {
            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();

            return (await Task.Run(() => new List<CatalogSite>((DetachedCriteria.For<CatalogSite>()
                                              .Add(Restrictions.Eq("IsDefault", true))
                                              .GetExecutableCriteria(session)).List<CatalogSite>()))).FirstOrDefault();

        }

        /// <summary>
        /// Loads every base TEF config of every site, then prefers the one whose Site matches the
        /// argument. Otherwise it returns the first base config of any site, or null if there are
        /// none. For example, if site 7 has no base config and site 3 has one, asking for site 7
        /// returns site 3's config.
        /// </summary>
        public static async Task<TEFConfigFile> GetDefaultTEFConfigAsync(CatalogSite site)
        {
            List<TEFConfigFile> configs = new List<TEFConfigFile>();

            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();


            configs = new List<TEFConfigFile>(await DetachedCriteria.For<TEFConfigFile>()
                                    .Add(Restrictions.Eq("IsBaseConfig", true))
                                    .GetExecutableCriteria(session)
                                    .ListAsync<TEFConfigFile>());


            var foundTE4W = configs.FirstOrDefault(x => x.Site.Id == site.Id);

            if (foundTE4W != null)
            {
                return foundTE4W;
            }

            return configs.Count > 0 ? configs.First() : null;


        }

        /// <summary>
        /// Same selection as GetDefaultTEFConfigAsync, applied to TE4W configs: first the given
        /// site's base config, then any site's, then null.
        /// </summary>
        public static async Task<TE4WConfigFile> GetDefaultTE4WConfigAsync(CatalogSite site)
        {
            List<TE4WConfigFile> configs = new List<TE4WConfigFile>();

            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();


            configs = new List<TE4WConfigFile>(await DetachedCriteria.For<TE4WConfigFile>()
                                    .Add(Restrictions.Eq("IsBaseConfig", true))
                                    .GetExecutableCriteria(session)
                                    .ListAsync<TE4WConfigFile>());


            var foundTE4W = configs.FirstOrDefault(x => x.Site.Id == site.Id);

            if (foundTE4W != null)
            {
                return foundTE4W;
            }

            return configs.Count() > 0 ? configs.First() : null;
        }

        /// <summary>
        /// First confirms that a row with this id exists and throws a plain Exception naming the id
        /// if it does not. Then, when the incoming site is flagged default, it clears the flag on
        /// all other sites before saving.
        /// </summary>
        public static async Task UpdateSiteAsync(CatalogSite site)
        {
            var sites = new List<CatalogSite>();
            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();

            sites = new List<CatalogSite>(await DetachedCriteria.For<CatalogSite>()
                                              .Add(Restrictions.IdEq(site.Id))
                                              .GetExecutableCriteria(session)
                                              .ListAsync<CatalogSite>());
            if (sites.Count == 0)
            {
                throw new Exception("Failed to update site: site id=" + site.Id + " does not exist");
            }

            if (site.IsDefault)
            {
                // A bulk HQL update runs directly in the database. It clears IsDefault on every
                // other default site, so after the save this site is the only one flagged.
                var query = session.CreateQuery("update CatalogSite set IsDefault = false where IsDefault = true and Id != :id");
                query.SetParameter("id", site.Id);
                await query.ExecuteUpdateAsync();
            }

            await CatalogAPI._CatalogDB.UpdateItemsAsync(new List<CatalogSite> { site });
        }




        /// <summary>
        /// Returns an empty errorKey with true on success, or a resource-style key with false. Each
        /// stage has its own try block, so the key names the stage that failed. This method undoes
        /// nothing that earlier stages already removed.
        /// </summary>
        public static async Task<(string errorKey, bool success)> DeleteSiteAsync(CatalogSite catalogSiteToDelete, CatalogUser user)
        {
            var errorKey = string.Empty;
            var successStatus = true;

            long siteCount = 0;
            try
            {

                //Count Sites
                using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();
                // Counts every site, active or not, so deletion is refused only when exactly one
                // site row remains.
                var fetchConfigCount = DetachedCriteria.For<CatalogSite>().SetProjection(Projections.Count(Projections.Id()));

                // The count comes back as int and widens into the long siteCount.
                siteCount = await fetchConfigCount.GetExecutableCriteria(session).UniqueResultAsync<int>();

                //Cannot proceed Site is the only site left
                if (siteCount == 1)
                {
                    errorKey = "Entity_Site_CannotRemoveOnlySite";
                    return (errorKey, !successStatus);
                }
            }
            catch (Exception)
            {
                errorKey = "Error_CountingSites";
                return (errorKey, !successStatus);
            }
            try
            {
                //Cannot proceed Site is the Default site
                if (catalogSiteToDelete.IsDefault)
                {
                    // The default site is never deleted here, even when other sites exist.
                    errorKey = "Entity_Site_CannotRemoveDefaultSite";
                    return (errorKey, !successStatus);
                }
            }
            catch (Exception)
            {
                errorKey = "Error_CheckingDefaultSite";
                return (errorKey, !successStatus);
            }

            // The site's users are read before anything is deleted. Their ids are the only route
            // used below to find the site's layers.
            var catalogUsers = new List<CatalogUser>();

            try
            {
                //Fetch Users
                catalogUsers = await ApiUser.GetUsersSiteAsync(catalogSiteToDelete);

                //Cannot proceed Site is the only site left with a super admin
                if (user.Permission.GetPermissionType() == UserPermissionType.SuperAdmin && user.Site.Id == catalogSiteToDelete.Id)
                {
                    // Refuses when the requesting user is a super admin whose own site is the one
                    // being deleted, whatever other users exist.
                    errorKey = "Entity_Site_CannotRemoveOnlySiteWithSuperAdmin";
                    return (errorKey, false);
                }     
            }
            catch (Exception)
            {
                errorKey = "Error_FetchingUsers";
                return (errorKey, !successStatus);
            }

            try
            {
                //Delete config files
                List<TE4WConfigFile> listConfigsTe4W = await GetTE4WConfigsAsync(catalogSiteToDelete);
                // Each remove call runs only when the list is non-empty, which skips a pointless
                // write.
                if (listConfigsTe4W.Any())
                {
                    await CatalogAPI._CatalogDB.RemoveItemsAsync<TE4WConfigFile>(listConfigsTe4W);
                }


                List<TEFConfigFile> listConfigsTef = await GetTEFConfigsAsync(catalogSiteToDelete);
                if (listConfigsTef.Any())
                {
                    await CatalogAPI._CatalogDB.RemoveItemsAsync<TEFConfigFile>(listConfigsTef);
                }


                //Delete config settings
                var listSettings = await ApiSettings.GetSiteSettingsAsync(catalogSiteToDelete);
                if (listSettings.Any())
                {
                    await CatalogAPI._CatalogDB.RemoveItemsAsync<Settings>(listSettings);
                }
            }
            catch (Exception)
            {
                errorKey = "Error_RemovingConfigs";
                return (errorKey, !successStatus);
            }

            try
            {
                //Remove group/layers
                List<long> usersId = catalogUsers.Select(users => users.Id).ToList();
                // Layer cleanup is skipped entirely when the site has no users, since layers are
                // found by their owners' ids.
                if (usersId.Any())
                {
                    List<SpatialItem> listAll = await ApiSpatialItem.GetLayersByUserIdsAsync(usersId);

                    //Remove layer aliases
                    List<LayerAlias> listAliases = ApiLayerAlias.GetAliasesFromLayers(listAll);


                    
                        //Remove corresponding data
                        List<FileRepository> listFiles = await ApiFileRepository.GetFileRepositoryByLayerIdsAsync(listAll);
                        // Only the layers returned here are deleted as rows later. The full
                        // listAll still drives the alias, access and versioning lookups.
                        List<SpatialItem> readyToDeleteLayers = ApiSpatialItem.DeleteDirForSpatialItems(listAll, listFiles);
                        ApiSpatialItem.GetSpatialRefrences(listAll);


                    //Remove project versions
                    List<ProjectVersionings> listProjectVersionings = await ApiSettings.GetVersionsAsync(listAll);

                    //Remove layer accesses
                    List<LayerAccess> listLayerAccesses = await CatalogAPI.Instance.GetLayerAccessesAsync(listAll.Select(x => x.Id).ToList());

                    //remove file repositories
                    var listCheckParent = listAll.Where(x => x.ResourcesFolderId != null).ToList();

                    // Receives the full layer list, the files, the deletable subset and the layers
                    // that have a ResourcesFolderId.
                    await ApiFileRepository.CheckParentDeleted(listAll, listFiles, readyToDeleteLayers, listCheckParent);

                    // Versioning rows and project versions go before the FileRepository rows, and
                    // layer accesses go before the layers, so dependents are removed before what
                    // they point to.
                    if (listProjectVersionings.Any())
                    {
                        await CatalogAPI._CatalogDB.RemoveItemsAsync<ProjectVersionings>(listProjectVersionings);
                    }

                    //remove project versioning
                    List<long> idsFile = listFiles.Select(x => x.Id).ToList();
                    if (idsFile.Any())
                    {
                        // Called with the ids of the files about to be removed, before those
                        // FileRepository rows are deleted.
                        await ApiSettings.RemoveProjectVersionsAsync(idsFile, 50);
                    }

                    //File repositories delete
                    if (listFiles.Any())
                    {
                        await CatalogAPI._CatalogDB.RemoveItemsAsync<FileRepository>(listFiles);
                    }

                    if (listLayerAccesses.Any())
                    {
                        await CatalogAPI._CatalogDB.RemoveItemsAsync<LayerAccess>(listLayerAccesses);
                    }


                    //Delete embeded layers
                    if (readyToDeleteLayers.Any())
                    {
                        //IF SQL SERVER (Fix Constraint Order)
                        readyToDeleteLayers.Sort((a, b) =>
                        {

                            // Layers with a ResourcesFolderId sort ahead of layers without one.
                            // For example, [A(no folder), B(folder 5)] becomes [B, A]. List.Sort
                            // is unstable, so the order within each group is not kept.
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



                        //Remove spatial references
                        List<long> spatialRefIds = new();
                        // Ids of the three kinds of projection reference are gathered from the
                        // in-memory layers before the layer rows are deleted. Null links are
                        // skipped, and one reference can appear more than once.
                        spatialRefIds.AddRange(readyToDeleteLayers.Where(x => x.LatLonGeoInformation?.Projection?.Id != null).Select(x => x.LatLonGeoInformation.Projection.Id).ToList());
                        spatialRefIds.AddRange(readyToDeleteLayers.Where(x => x.SourceGeoInformation?.ProjectionSource?.Id != null).Select(x => x.SourceGeoInformation.ProjectionSource.Id).ToList());
                        spatialRefIds.AddRange(readyToDeleteLayers.Where(x => x.SourceGeoInformation?.ProjectionWKTFull?.Id != null).Select(x => x.SourceGeoInformation.ProjectionWKTFull.Id).ToList());
                        List<long> layerIds = readyToDeleteLayers.Select(x => x.Id).ToList();

                        // Deletes the layer rows by id. The spatial references they pointed at are
                        // fetched and removed only afterwards, so no remaining layer row still
                        // refers to them.
                        await CatalogAPI._CatalogDB.DeleteEntitiesAsync<SpatialItem>(layerIds);


                        List<SpatialReference> spatialItemReferences = await ApiSpatialItem.GetSpatialItemRefernacesByIdsAsync(spatialRefIds);


                        await CatalogAPI._CatalogDB.RemoveItemsAsync<SpatialReference>(spatialItemReferences);
                    }

                    // Aliases were computed from listAll before any deletion and are removed last
                    // in this block.
                    if (listAliases.Any())
                    {
                        await ApiLayerAlias.RemoveLayerAliasesAsync(listAliases);
                    }
                }

                //Remove users
                CatalogAPI.Instance.GetUsers(catalogSiteToDelete).ForEach(x => CatalogAPI.Instance.RemoveUser(x.Id));

                //Remove groups
                CatalogAPI.Instance.GetGroups(catalogSiteToDelete).ForEach(x => CatalogAPI.Instance.RemoveGroup(x.Id, true));

                //Remove Datasources
                CatalogAPI.Instance.GetDataSources(catalogSiteToDelete).ForEach(x => CatalogAPI.Instance.RemoveDataSource(x.Id, true));
            }
            catch (Exception)
            {
                // Any failure from the layer cleanup through the synchronous user, group and data
                // source removals yields this single key.
                errorKey = "Entity_Layer_Error_Handling_Layers";
                return (errorKey, !successStatus);
            }

            try
            {

                //Remove categories
                List<Category> categories = await ApiCategory.GetCategoriesAsync(catalogSiteToDelete);
                // Before categories are deleted, every spatial item pointing at one of them has
                // CategoryItem set to null and is saved, so no layer keeps a link to a removed
                // category.
                if (categories.Any())
                {
                    //Remove links in spatial items
                    List<SpatialItem> spatialItems = await ApiSpatialItem.GetSpatialItemsByCategoryIdsAsync(categories.Select(c => c.Id).ToList());
                    foreach (var spatialItem in spatialItems)
                    {
                        spatialItem.CategoryItem = null;
                    }

                    await spatialItems.UpdateLayersAsync();

                    await CatalogAPI._CatalogDB.RemoveItemsAsync<Category>(categories);
                }

                // The site row is removed last, after everything else that belongs to it.
                await CatalogAPI._CatalogDB.RemoveItemsAsync<CatalogSite>(new List<CatalogSite> { catalogSiteToDelete });
            }
            catch (Exception)
            {
                errorKey = "Error_RemovingSite";
                return (errorKey, !successStatus);
            }

            return (errorKey, successStatus);
        }




        /// <summary>
        /// Returns every TE4W config of the site, base or not. DeleteSiteAsync uses this to remove
        /// them all.
        /// </summary>
        public static async Task<List<TE4WConfigFile>> GetTE4WConfigsAsync(CatalogSite site)
        {
            var configs = new List<TE4WConfigFile>();

            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();

            configs = new List<TE4WConfigFile>(await DetachedCriteria.For<TE4WConfigFile>()
                                    .CreateAlias("Site", "s")
                                    .Add(Restrictions.Eq("s.Id", site.Id))
                                    .GetExecutableCriteria(session)
                                    .ListAsync<TE4WConfigFile>());

            return configs;

        }

        /// <summary>
        /// Returns every TEF config of the site, base or not. It is used the same way as
        /// GetTE4WConfigsAsync during site deletion.
        /// </summary>
        public static async Task<List<TEFConfigFile>> GetTEFConfigsAsync(CatalogSite site)
        {
            var configs = new List<TEFConfigFile>();

            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();

            configs = new List<TEFConfigFile>(await DetachedCriteria.For<TEFConfigFile>()
                                    .CreateAlias("Site", "s")
                                    .Add(Restrictions.Eq("s.Id", site.Id))
                                    .GetExecutableCriteria(session)
                                    .ListAsync<TEFConfigFile>());

            return configs;

        }



        /// <summary>
        /// Returns every site with no IsActive filter, running the synchronous List call on the
        /// thread pool.
        /// </summary>
        public static async Task<List<CatalogSite>> GetAllSitesAsync()
        {
            var dCriteria = DetachedCriteria.For<CatalogSite>();

            using var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();
            return await Task.Run(() => new List<CatalogSite>((dCriteria.GetExecutableCriteria(session)
                                             .List<CatalogSite>())));
        }

    }
}

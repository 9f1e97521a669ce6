/*
 * Reads upload file records (FileRepository) through NHibernate and removes them together with
 * their disk files. Most lookups filter by catalog item, uploading user, owning group or the
 * uploader's site, and several split large id lists into batches so that each IN list stays
 * bounded. The size totals sum FileSize over complete, uploaded files reached through each item's
 * owner. RemoveFileRepositoryAsync first hands records that have a catalog item to the
 * layer-deletion path, then deletes the remaining files from disk and from the database.
 * CheckParentDeleted uses the resource-folder and file lookups to decide which folders can be
 * queued for deletion alongside a set of layers.
 */
using Catalog.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System.Security.Policy;
using IxvaTo.Common;
using LanriDor;

namespace Catalog.API
{
    /// <summary>
    /// Every query method opens its own stateless session from the shared CatalogAPI database
    /// context and disposes it before it returns, so no session or cache is kept between calls.
    /// </summary>
    public static class ApiFileRepository
    {
        /// <summary>
        /// Finds complete, uploaded files whose catalog item belongs to any of the given users,
        /// joining file to item to item owner.
        /// </summary>
        public static async Task<IList<FileRepository>> GetFileRepositoriesByUserIdsAsync(long[] userIds)
        {
            var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();
            try
            {
                // The synchronous QueryOver calls run on a pool thread, and the session is
                // disposed only after the awaited work has finished.
                return await Task.Run(() =>
                {
                    SpatialItem spatialItemAlias = null;
                    CatalogUser userAlias = null;
                    var files = new List<FileRepository>();
                    // Ids are sent in batches of 100, so 250 ids run three queries (100, 100, 50)
                    // whose results are appended in batch order.
                    foreach (var chunk in userIds.Chunk(100))
                    {
                        files.AddRange(session.QueryOver<FileRepository>()
                           .JoinAlias(fr => fr.CatalogItem, () => spatialItemAlias)
                           .JoinAlias(() => spatialItemAlias.ItemUser, () => userAlias)
                           .WhereRestrictionOn(() => userAlias.Id).IsIn(chunk)
                           .And(fr => fr.IsComplete)
                           .And(fr => fr.UserUploaded != null)
                           .List()
                       );
                    }

                    return files;
                });
            }
            finally
            {
                session?.Dispose();
            }
        }

        /// <summary>
        /// Returns every file attached to one catalog item, or an empty list when none match;
        /// unlike the QueryOver lookups, it applies no completeness or uploader filter.
        /// </summary>
        public static async Task<List<FileRepository>> GetFileRepositoryByCatalogAsync(long spatialItemId)
        {
            List<FileRepository> files = new List<FileRepository>();

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // The inner join on CatalogItem already drops files without an item, so the
                // IsNotNull restriction only restates that rule.
                var criteria = DetachedCriteria.For<FileRepository>();
                criteria.CreateAlias("CatalogItem", "ci", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.IsNotNull("CatalogItem"))
                    .Add(Restrictions.Eq("ci.Id", spatialItemId));

                files = new List<FileRepository>(await criteria.GetExecutableCriteria(session).ListAsync<FileRepository>());
            }

            return files;
        }

        /// <summary>
        /// Runs the same query as GetFileRepositoryByCatalogAsync, but through the synchronous List
        /// call inside Task.Run instead of ListAsync.
        /// </summary>
        public static async Task<List<FileRepository>> GetFileRepositoryByCatalogIdAsync(long spatialItemId)
        {
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {

                return await Task.Run(() =>
                {
                    var criteria = DetachedCriteria.For<FileRepository>();
                    criteria.CreateAlias("CatalogItem", "ci", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.IsNotNull("CatalogItem"))
                        .Add(Restrictions.Eq("ci.Id", spatialItemId));

                    return new List<FileRepository>(criteria.GetExecutableCriteria(session).List<FileRepository>());
                });
            }
        }

        /// <summary>
        /// Only items whose data source type is SG_Upload are looked up; if none qualify, an empty
        /// list is returned without opening a session.
        /// </summary>
        public static async Task<List<FileRepository>> GetFileRepositoryByLayerIdsAsync(List<SpatialItem> spatialItems)
        {

            var uploadSpatialItems = spatialItems.Where(x => x.dataSource.DataSourceType == CatalogDataSourceType.SG_Upload);
            var spatialItemIds = uploadSpatialItems.Select(x => x.Id).ToList();
            if (spatialItemIds == null || spatialItemIds.Count == 0)
            {
                return [];
            }

            var result = new List<FileRepository>();
            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Ids go out in windows of 500: with 1,250 ids, i takes 0, 500 and 1000, and the
                // windows hold 500, 500 and 250 ids.
                for (var i = 0; i < spatialItemIds.Count; i += 500)
                {
                    var currentIds = spatialItemIds.Skip(i).Take(500).ToList();

                    var criteria = DetachedCriteria.For<FileRepository>();
                    criteria.CreateAlias("CatalogItem", "ci", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.IsNotNull("CatalogItem"))
                        .Add(Restrictions.In("ci.Id", currentIds.ToArray()));
                    var data = await criteria.GetExecutableCriteria(session).ListAsync<FileRepository>();

                    result.AddRange(data);
                }
            }

            return result;
        }

        /// <summary>
        /// Matches files by the user who uploaded them rather than by item owner, and returns null
        /// rather than an empty list when nothing matches.
        /// </summary>
        public static async Task<List<FileRepository>> GetFileRepositoryByUserAsync(long userId)
        {
            var files = new List<FileRepository>();
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<FileRepository>();
                criteria.CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.IsNotNull("UserUploaded"))
                    .Add(Restrictions.Eq("uu.Id", userId));

                files = new List<FileRepository>(await criteria.GetExecutableCriteria(session).ListAsync<FileRepository>());
            }

            return files.Count > 0 ? files : null;
        }

        /// <summary>
        /// A null or empty id list yields an empty list, but a query that finds nothing yields
        /// null, so callers must handle both results.
        /// </summary>
        public static async Task<List<FileRepository>> GetFileRepositoryByUserAsync(List<long> userIds)
        {
            if (userIds == null || userIds.Count == 0)
            {
                return [];
            }

            var result = new List<FileRepository>();
            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Uses the same 500-id windows as the layer lookup, all on one session.
                for (var i = 0; i < userIds.Count; i += 500)
                {
                    var currentIds = userIds.Skip(i).Take(500).ToList();

                    var criteria = DetachedCriteria.For<FileRepository>();
                    criteria.CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.IsNotNull("UserUploaded"))
                        .Add(Restrictions.In("uu.Id", currentIds.ToArray()));
                    var data = await criteria.GetExecutableCriteria(session).ListAsync<FileRepository>();

                    result.AddRange(data);
                }
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Searches files uploaded by users of the given site, matching the given column against
        /// the trimmed value; a null or empty value returns an empty list with no query.
        /// </summary>
        public static async Task<List<FileRepository>> GetFilesRepositoryAsync(CatalogSite site, string value, RepositoryField field, bool isRelative = false)
        {
            var files = new List<FileRepository>();
            if (string.IsNullOrEmpty(value))
            {
                return files;
            }

            var criteria = DetachedCriteria.For<FileRepository>();
            criteria.CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.InnerJoin)
                .CreateAlias("uu.Site", "uus", NHibernate.SqlCommand.JoinType.InnerJoin)
                .Add(Restrictions.Eq("uus.Id", site.Id));

            if (isRelative)
            {
                // The relative mode is a case-insensitive prefix match, so a value of a directory
                // path also matches every file stored beneath it; CheckParentDeleted relies on
                // this.
                criteria = criteria.Add(Restrictions.InsensitiveLike(field.ToString(), value.Trim(), MatchMode.Start));
            }
            else
            {
                // The exact mode compares the whole column value, ignoring case.
                criteria = criteria.Add(Restrictions.Eq(field.ToString(), value.Trim()).IgnoreCase());
            }

            // Results come newest first, assuming higher ids were assigned later.
            criteria = criteria.AddOrder(Order.Desc("Id"));

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                files = new List<FileRepository>(await criteria.GetExecutableCriteria(session).ListAsync<FileRepository>());
            }

            return files.ToList();
        }

        /// <summary>
        /// Sums FileSize over complete, uploaded files whose item owner belongs to the given group,
        /// joining file, item, owner and group.
        /// </summary>
        public static async Task<long> GetTotalFileSizeByGroupIdAsync(long groupId)
        {
            var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();
            try
            {
                return await Task.Run(() =>
                {
                    SpatialItem spatialItemAlias = null;
                    CatalogUser userAlias = null;
                    CatalogGroup groupAlias = null;

                    return session.QueryOver<FileRepository>()
                    .JoinAlias(fr => fr.CatalogItem, () => spatialItemAlias)
                    .JoinAlias(() => spatialItemAlias.ItemUser, () => userAlias)
                    .JoinAlias(() => userAlias._Group, () => groupAlias)
                    .Where(() => groupAlias.Id == groupId)
                    .And(fr => fr.IsComplete)
                    .And(fr => fr.UserUploaded != null)
                    .Select(NHibernate.Criterion.Projections.Sum<FileRepository>(fr => fr.FileSize))
                    .SingleOrDefault<long>();
                });
            }
            finally
            {
                session?.Dispose();
            }
        }

        /// <summary>
        /// Same total as GetTotalFileSizeByGroupIdAsync, taken over any of the given groups in one
        /// query, with no batching of the id array.
        /// </summary>
        public static async Task<long> GetTotalFileSizeByGroupIdsAsync(long[] groupIds)
        {
            var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();
            try
            {
                return await Task.Run(() =>
                {
                    SpatialItem spatialItemAlias = null;
                    CatalogUser userAlias = null;
                    CatalogGroup groupAlias = null;

                    return session.QueryOver<FileRepository>()
                    .JoinAlias(fr => fr.CatalogItem, () => spatialItemAlias)
                    .JoinAlias(() => spatialItemAlias.ItemUser, () => userAlias)
                    .JoinAlias(() => userAlias._Group, () => groupAlias)
                    .WhereRestrictionOn(() => groupAlias.Id).IsIn(groupIds)
                    .And(fr => fr.IsComplete)
                    .And(fr => fr.UserUploaded != null)
                    .Select(NHibernate.Criterion.Projections.Sum<FileRepository>(fr => fr.FileSize))
                    .SingleOrDefault<long>();
                });
            }
            finally
            {
                session?.Dispose();
            }
        }

        /// <summary>
        /// Sums FileSize over complete, uploaded files whose item owner is in the list; the whole
        /// list goes into a single IN restriction.
        /// </summary>
        public static async Task<long> GetTotalFileSizeByUserIdsAsync(List<long> userIds)
        {
            var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();
            try
            {
                return await Task.Run(() =>
                {
                    SpatialItem spatialItemAlias = null;
                    CatalogUser userAlias = null;

                    return session.QueryOver<FileRepository>()
                    .JoinAlias(fr => fr.CatalogItem, () => spatialItemAlias)
                    .JoinAlias(() => spatialItemAlias.ItemUser, () => userAlias)
                    .WhereRestrictionOn(() => userAlias.Id).IsIn(userIds)
                    .And(fr => fr.IsComplete)
                    .And(fr => fr.UserUploaded != null)
                    .Select(NHibernate.Criterion.Projections.Sum<FileRepository>(fr => fr.FileSize))
                    .SingleOrDefault<long>();
                });
            }
            finally
            {
                session?.Dispose();
            }
        }

        /// <summary>
        /// Records tied to a catalog item are passed to
        /// ApiSpatialItem.DeleteLayersPermanentlyAsync; only records without one are deleted here,
        /// first from disk and then from the database.
        /// </summary>
        public static async Task RemoveFileRepositoryAsync(List<FileRepository> items)
        {
            if (items == null) return;

            var items_with_layers = items.Where(x => x.CatalogItem != null).Select(y => y.CatalogItem);
            var orphanFiles = items.Where(x => x.CatalogItem == null).ToList();

            await ApiSpatialItem.DeleteLayersPermanentlyAsync(items_with_layers.ToList(), null);

            var paths = new HashSet<string>();

            // Counts down once for each file whose synchronous steps throw; the check at the top
            // of the next iteration throws once five such errors have been logged.
            int attempt = 5;
            var tasks = new List<Task>();
            foreach (var file in orphanFiles)
            {
                if (attempt == 0)
                {
                    throw new Exception("Failed to delete files (more than 5 errors)");
                }

                // The catches cover the path lookup and existence check; File.Delete itself runs
                // in a queued task, so its exceptions surface from Task.WhenAll instead.
                try
                {
                    // The directory is collected in paths, which has no further use in this
                    // method.
                    var path = Path.GetDirectoryName(file.FullPath);

                    if (File.Exists(file.FullPath))
                        tasks.Add(Task.Run(() =>
                        {
                            File.Delete(file.FullPath);
                        }));

                    if (!paths.Contains(path))
                    {
                        paths.Add(path);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.Error($"Failed to delete file. Check permissions for {file.FullPath}", e);

                    attempt--;
                }
                catch (Exception e)
                {
                    Logger.Error($"Failed to delete file {file.FullPath}", e);

                    attempt--;
                }
            }

            // All file deletions complete before the records are removed; if any task throws,
            // WhenAll rethrows and the records are left in place.
            await Task.WhenAll(tasks);

            await CatalogAPI._CatalogDB.RemoveItemsAsync(orphanFiles);
        }

        /// <summary>
        /// Decides which resource folders can be deleted along with the given layers, changing the
        /// caller's lists in place: folders go into readyToDeleteSpatialItems and the files found
        /// under them into listfilesRepository.
        /// </summary>
        internal static async Task CheckParentDeleted(List<SpatialItem> layers, List<FileRepository> listfilesRepository,
            List<SpatialItem> readyToDeleteSpatialItems,List<SpatialItem> spatialItemsWithResourceFolder)
        {
            foreach (SpatialItem folder in spatialItemsWithResourceFolder)
            {
                // A folder already queued is skipped, so it is never checked twice.
                if (!readyToDeleteSpatialItems.Contains(folder))
                {
                    bool deleteSucceed = true;
                    var subFolders = await GetResourceFolderItemsAsync(folder.Id);
                    // A folder qualifies only if every item using it as its resources folder is
                    // among the layers being deleted; a folder used by no items also qualifies,
                    // since All is true on an empty set.
                    if (subFolders.All(x => layers.Exists(y => y.Id == x.Id)))
                    {
                        var folderFilesRepository = await GetFileRepositoryByCatalogAsync(folder.Id);

                        foreach (FileRepository fileRepository in folderFilesRepository)
                        {
                            // Each of the folder's files gives a base upload directory, which is
                            // deleted whole before its records are gathered.
                            string baseUploadDir = CatalogAPI.GetBaseUploadDir(fileRepository.FullPath, fileRepository.RelativePath);

                            // On the first failed directory delete the loop stops and the folder
                            // is not queued, but records gathered for earlier directories stay in
                            // listfilesRepository.
                            deleteSucceed = CatalogAPI.Instance.DeleteFolder(baseUploadDir, folder, out _);
                            if (!deleteSucceed)
                            {
                                break;
                            }
                            // Prefix matching on FullPath within the folder owner's site gathers
                            // every record stored under the deleted directory, not just the
                            // folder's own files.
                            var fileRepositoriesByLocalRepository = await ApiFileRepository.GetFilesRepositoryAsync(folder.ItemUser.Site, baseUploadDir, RepositoryField.FullPath, isRelative: true);
                            listfilesRepository.AddRange(fileRepositoriesByLocalRepository);
                        }

                        // Stays true when the folder has no files, so such a folder is queued
                        // without any disk work.
                        if (deleteSucceed)
                        {
                            readyToDeleteSpatialItems.Add(folder);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns items that have a resources folder; a catalogId of 0 skips the id filter and
        /// returns every such item, while any other value keeps only items whose resources folder
        /// has that id.
        /// </summary>
        internal static async Task<List<SpatialItem>> GetResourceFolderItemsAsync(long catalogId = 0)
        {
            List<SpatialItem> spacial_items = new List<SpatialItem>();
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<SpatialItem>();
                criteria.CreateAlias("ResourcesFolderId", "rf", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.IsNotNull("ResourcesFolderId"));
                if (catalogId != 0)
                {
                    criteria = criteria.Add(Restrictions.Eq("rf.Id", catalogId));
                }
                spacial_items = new List<SpatialItem>(await criteria.GetExecutableCriteria(session).ListAsync<SpatialItem>());
            }

            return spacial_items;
        }
    }
}

/*
 * Looks up catalog records through NHibernate and removes or adds upload files, both on disk and
 * in the database. Each read opens its own stateless session, runs one criteria or QueryOver query
 * and copies the results into a list before the session is disposed. Most file queries scope by
 * site through the uploading user's site, or reach a group through the linked catalog item's
 * owner. Writes go through _CatalogDB: adding first removes older records with the same FullPath,
 * and removing splits records linked to a catalog item (sent to RemoveLayers) from standalone ones
 * whose files and now-empty folders are deleted here.
 */
using Catalog.Model;
using LanriDor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
namespace Catalog.Model
{
    public partial class CatalogAPI
    {
        //Layer aliases
        public LayerAlias GetAlias(CatalogSite site, string name)
        {
            List<LayerAlias> response = new List<LayerAlias>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Matches the trimmed name case-insensitively within the site; a null site throws
                // on site.Id. Several matches are returned in no set order, so FirstOrDefault
                // picks any one of them, or null when none match.
                response = new List<LayerAlias>(NHibernate.Criterion.DetachedCriteria.For<LayerAlias>()
                                                .CreateAlias("Site", "s", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                .Add(NHibernate.Criterion.Restrictions.Eq("s.Id", site.Id))
                                                .Add(NHibernate.Criterion.Restrictions.Eq("Alias", name.Trim()).IgnoreCase())
                                                .GetExecutableCriteria(session)
                                                .List<LayerAlias>());
            }
            return response.FirstOrDefault();
        }

        /// <summary>
        /// Passes the list to _CatalogDB.AddItems unchanged, with no duplicate check.
        /// </summary>
        public void AddProjectVersionings(List<ProjectVersionings> items)
        {
            _CatalogDB.AddItems(items);
        }
        /// <summary>
        /// field.ToString() supplies the mapped property name, so RepositoryField.FullPath filters
        /// on "FullPath". A null or empty value returns an empty list without querying, but
        /// whitespace-only values are still trimmed and queried.
        /// </summary>
        public List<FileRepository> GetFilesRepository(CatalogSite site, string value, RepositoryField field, bool isRelative = false)
        {
            List<FileRepository> response = new List<FileRepository>();
            if (string.IsNullOrEmpty(value))
            {
                return response;
            }
            // The joins are outer, but the Eq on uus.Id drops any record whose uploader or
            // uploader site is missing, so only files uploaded by users of this site come back.
            NHibernate.Criterion.DetachedCriteria criteria = NHibernate.Criterion.DetachedCriteria.For<FileRepository>()
                                            .CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                            .CreateAlias("uu.Site", "uus", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                            .Add(NHibernate.Criterion.Restrictions.Eq("uus.Id", site.Id));

            if (isRelative)
            {
                // Relative mode is a case-insensitive prefix match: a value of "abc\" also matches
                // "abc\x.zip" and "abc\sub\y.shp".
                criteria = criteria.Add(NHibernate.Criterion.Restrictions.InsensitiveLike(field.ToString(), value.Trim(), NHibernate.Criterion.MatchMode.Start));
            }
            else
            {
                criteria = criteria.Add(NHibernate.Criterion.Restrictions.Eq(field.ToString(), value.Trim()).IgnoreCase());
            }
            // Newest Id first, so callers taking FirstOrDefault (such as UpdateRepoCatalogId) get
            // the most recent record for a path.
            criteria = criteria.AddOrder(NHibernate.Criterion.Order.Desc("Id"));
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<FileRepository>(criteria.GetExecutableCriteria(session).List<FileRepository>());
            }

            return response.ToList<FileRepository>();
        }

        /// <summary>
        /// Same site scoping as the filtered overload but with no value filter and no ordering; a
        /// null site yields an empty list.
        /// </summary>
        public List<FileRepository> GetFilesRepository(CatalogSite catalogSite)
        {
            List<FileRepository> response = new List<FileRepository>();
            if (catalogSite == null)
            {
                return response;
            }

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<FileRepository>(NHibernate.Criterion.DetachedCriteria.For<FileRepository>()
                                                    .CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                    .CreateAlias("uu.Site", "uus", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                    .Add(NHibernate.Criterion.Restrictions.Eq("uus.Id", catalogSite.Id))
                                                    .GetExecutableCriteria(session)
                                                    .List<FileRepository>());
            }
            return response;
        }

        /// <summary>
        /// The parameter is compared with the uploading user's Id ("uu.Id"). Unlike the other list
        /// lookups this returns null, not an empty list, when nothing matches, so callers must
        /// null-check.
        /// </summary>
        public List<FileRepository> GetFileRepositoryByUser(long catalogId)
        {
            List<FileRepository> response = new List<FileRepository>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<FileRepository>(NHibernate.Criterion.DetachedCriteria.For<FileRepository>()
                                                    .CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                    .Add(NHibernate.Criterion.Restrictions.IsNotNull("UserUploaded"))
                                                    .Add(NHibernate.Criterion.Restrictions.Eq("uu.Id", catalogId))
                                                    .GetExecutableCriteria(session)
                                                    .List<FileRepository>());
            }
            if (response.Count > 0)
            {
                return response;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Returns every record linked to the given catalog item Id, or an empty list when there
        /// are none.
        /// </summary>
        public List<FileRepository> GetFileRepositoryByCatalog(long catalogId)
        {
            List<FileRepository> response = new List<FileRepository>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<FileRepository>(NHibernate.Criterion.DetachedCriteria.For<FileRepository>()
                                                    .CreateAlias("CatalogItem", "ci", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                    .Add(NHibernate.Criterion.Restrictions.IsNotNull("CatalogItem"))
                                                    .Add(NHibernate.Criterion.Restrictions.Eq("ci.Id", catalogId))
                                                    .GetExecutableCriteria(session)
                                                    .List<FileRepository>());
            }
            return response;
        }

		/// <summary>
		/// QueryOver JoinAlias defaults to inner joins, so records without a catalog item, an item
		/// owner or an owner group are excluded. The group comes from the catalog item's owner
		/// (ItemUser), not from UserUploaded; only completed records with an uploader are kept.
		/// </summary>
		public List<FileRepository> GetFileRepositoryByGroupId(long groupId)
		{
			SpatialItem spatialItemAlias = null;
			CatalogUser userAlias = null;
			CatalogGroup groupAlias = null;
            List<FileRepository> response = new List<FileRepository>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
			{
				response = session.QueryOver<FileRepository>()
						.JoinAlias(fr => fr.CatalogItem, () => spatialItemAlias)
						.JoinAlias(() => spatialItemAlias.ItemUser, () => userAlias)
						.JoinAlias(() => userAlias._Group, () => groupAlias)
						.Where(() => groupAlias.Id == groupId)
						.And(fr => fr.IsComplete)
						.And(fr => fr.UserUploaded != null)
						.List().ToList();
			}
			return response;
        }

        /// <summary>
        /// Uses the same joins and filters as GetFileRepositoryByGroupId, so the sum covers exactly
        /// the records that method lists.
        /// </summary>
        public long GetTotalFileSizeByGroupId(long groupId)
        {
            SpatialItem spatialItemAlias = null;
            CatalogUser userAlias = null;
            CatalogGroup groupAlias = null;
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var Total = session.QueryOver<FileRepository>()
                                .JoinAlias(fr => fr.CatalogItem, () => spatialItemAlias)
                                .JoinAlias(() => spatialItemAlias.ItemUser, () => userAlias)
                                .JoinAlias(() => userAlias._Group, () => groupAlias)
                                .Where(() => groupAlias.Id == groupId)
                                .And(fr => fr.IsComplete)
                                .And(fr => fr.UserUploaded != null)
                                .Select(
                                    NHibernate.Criterion.Projections.Sum<FileRepository>(fr => fr.FileSize)
                                )
                                .SingleOrDefault<long>();
                return Total;
            }
        }

        /// <summary>
        /// Sums FileSize over completed, uploaded records whose catalog item owner's Id is in
        /// userIds. The inner joins leave out records without a catalog item.
        /// </summary>
        public long GetTotalFileSizeByUserIds(long[] userIds)
        {
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                SpatialItem spatialItemAlias = null;
                CatalogUser userAlias = null;
                var Total = session.QueryOver<FileRepository>()
                                .JoinAlias(fr => fr.CatalogItem, () => spatialItemAlias)
                                .JoinAlias(() => spatialItemAlias.ItemUser, () => userAlias)
                                .WhereRestrictionOn(() => userAlias.Id)
                                .IsIn(userIds)
                                .And(fr => fr.IsComplete)
                                .And(fr => fr.UserUploaded != null)
                                .Select(
                                    NHibernate.Criterion.Projections.Sum<FileRepository>(fr => fr.FileSize)
                                )
                                .SingleOrDefault<long>();
                return Total;
            }
        }

        /// <summary>
        /// Exact match on RelativePath with no trimming and no ordering; if several rows share the
        /// path, any one of them may be returned.
        /// </summary>
        public FileRepository GetFileRepositoryByRelativePath(string relativePath)
        {
            List<FileRepository> response = new List<FileRepository>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<FileRepository>(NHibernate.Criterion.DetachedCriteria.For<FileRepository>()
                                                    .Add(NHibernate.Criterion.Restrictions.Eq("RelativePath", relativePath))
                                                    .GetExecutableCriteria(session)
                                                    .List<FileRepository>());
            }
            return response.FirstOrDefault();
        }

        /// <summary>
        /// Returns null for a null user, otherwise whatever GetFileRepositoryByUser returns, which
        /// is also null when the user has no records.
        /// </summary>
        public List<FileRepository> GetFileRepository(CatalogUser user)
        {
            if (user == null)
            {
                return null;
            }

            return GetFileRepositoryByUser(user.Id);
        }

        /// <summary>
        /// Returns null when no record has this Id. RemoveFileRepository calls this once per record
        /// to check that it still exists.
        /// </summary>
        public FileRepository GetFileRepositoryById(long id)
        {
            List<FileRepository> response = new List<FileRepository>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<FileRepository>(NHibernate.Criterion.DetachedCriteria.For<FileRepository>()
                                                    .Add(NHibernate.Criterion.Restrictions.IdEq(id))
                                                    .GetExecutableCriteria(session)
                                                    .List<FileRepository>());
            }
            return response.FirstOrDefault();
        }

        /// <summary>
        /// File.Delete does not throw for a missing file; other failures such as permissions or a
        /// locked file are logged and swallowed, so callers get no signal that the delete failed.
        /// </summary>
        public void DeleteExistsZipFile(string fullPath)
        {
            try
            {
                File.Delete(fullPath);
            }
            catch (Exception ex)
            {

                Logger.Error("Failed to delete file " + fullPath, ex);

            }
        }
        //Remove the entries from the database and delete their files
        public void RemoveFileRepository(List<FileRepository> items)
        {
            if (items == null)
            {
                return;
            }

            // Records linked to a catalog item are handed to RemoveLayers as a group; only the
            // unlinked ones go through the file, folder and database steps below.
            var catalogItem = items.Where(x => x.CatalogItem != null).Select(y => y.CatalogItem);
            var fileRepository = items.Where(x => x.CatalogItem == null).ToList();
            RemoveLayers(catalogItem.ToList(), true);

            // Collects each parent folder once, including folders whose file was already gone, so
            // they are checked for emptiness after all files are deleted.
            HashSet<string> deletedDirs = new HashSet<string>();
            // The check runs at the top of each iteration. After the fifth logged error, the next
            // file or folder throws, and the database removal at the end is skipped for every
            // record.
            int maxErrors = 5; // To prevent huge exception log
            foreach (FileRepository fileRepo in fileRepository)
            {
                if (maxErrors == 0)
                {
                    throw new Exception("Failed to delete files (more than 5 errors)");
                }
                try
                {
                    string parentFolder = Path.GetDirectoryName(fileRepo.FullPath);
                    if (File.Exists(fileRepo.FullPath))
                    {
                        File.Delete(fileRepo.FullPath);
                    }

                    // Added only after the file step succeeded, so a folder whose file could not
                    // be deleted is not queued for removal.
                    if (!deletedDirs.Contains(parentFolder))
                    {
                        deletedDirs.Add(parentFolder);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Error("Failed to delete file. Check permissions for " + fileRepo.FullPath, ex);
                    maxErrors--;
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to delete file " + fileRepo.FullPath, ex);
                    maxErrors--;
                }
            }

            foreach (string dir in deletedDirs)
            {
                if (maxErrors == 0)
                {
                    throw new Exception("Failed to delete files (more than 5 errors)");
                }
                try
                {
                    // Remove the empty folder
                    if (Directory.Exists(dir)
                        && Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length == 0
                        && Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).Length == 0)
                    {
                        Directory.Delete(dir, true);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Error("Failed to delete directory. Check permissions for " + dir, ex);
                    maxErrors--;
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to delete directory " + dir, ex);
                    maxErrors--;
                }
            }
            //only remove entries that still exist in the database
            fileRepository = fileRepository.Where(x => GetFileRepositoryById(x.Id) != null).ToList();
            // Runs only after both loops finish without reaching the error limit. Records whose
            // files failed to delete are still removed here.
            _CatalogDB.RemoveItems(fileRepository);
        }

        //Insert the new entry into DataBase
        public void AddFileRepository(List<FileRepository> items)
        {
            try
            {
                // Each item needs UserUploaded and its Site set, because the duplicate lookup is
                // scoped by the uploader's site; a missing uploader throws, which is logged and
                // rethrown below. The lookup uses an exact, case-insensitive FullPath match.
                foreach (var item in items)
                {
                    List<FileRepository> data = GetFilesRepository(item.UserUploaded.Site, item.FullPath, RepositoryField.FullPath);
                    //Prevent duplicates: If a record with the same FullPath already exists, first delete it 
                    //(this will also delete the associated Layer)
                    if (data.Count > 0)
                    {
                        RemoveFileRepository(data);
                    }
                }
                // Linked catalog items are updated before the new records are inserted, so the
                // records refer to items already saved in their current state.
                List<SpatialItem> sItem = items.Where(y => y.CatalogItem != null).Select(x => x.CatalogItem).ToList();

                _CatalogDB.UpdateItems(sItem);
                _CatalogDB.AddItems(items);
            }
            catch (Exception ex)
            {
                // Logs the inner exception's message and type, where database errors are usually
                // wrapped, then rethrows with the original stack.
                Logger.Error($"[AddFileRepository] Insert failed. Inner: {ex.InnerException?.Message}; " +
                             $"Type: {ex.InnerException?.GetType().FullName}", ex);
                throw;
            }
        }

        /// <summary>
        /// The catalog item must exist or an exception is thrown before anything changes. The
        /// FileRepository is optional: when no record matches the path, only the item is updated.
        /// </summary>
        public void UpdateRepoCatalogId(
            CatalogSite site,
            string fullPath,
            long catalogId,
            long resourcesFolderId
        )
        {
            SpatialItem layer = GetLayer(catalogId)
                ?? throw new Exception("cannot find catalog item for id " + catalogId);
            // The exact path match is ordered by descending Id, so if duplicates exist the newest
            // record is the one marked complete.
            FileRepository repo = GetFilesRepository(
                site,
                fullPath,
                RepositoryField.FullPath,
                false
            ).FirstOrDefault();

            if (repo != null)
            {
                // The record comes from a stateless session and is not tracked, so these changes
                // take effect only through the UpdateItems call at the end.
                repo.IsComplete = true;
                repo.CatalogItem = layer;
            }

            // A zero or negative resourcesFolderId leaves the item's resource folder unchanged; a
            // positive Id must resolve to an existing item or the method throws before any update
            // is saved.
            if (resourcesFolderId > 0)
            {
                SpatialItem folder = GetLayer(resourcesFolderId)
                    ?? throw new Exception("cannot find resource folder item for id " + resourcesFolderId);
                layer.ResourcesFolderId = folder;

                if (repo != null)
                    repo.CatalogItem.ResourcesFolderId = folder;
            }

            // The catalog item is saved before the file record that points to it.
            UpdateLayers(new List<SpatialItem> { layer }, false);

            if (repo != null)
                _CatalogDB.UpdateItems(new List<FileRepository> { repo });
        }

        /// <summary>
        /// Finds every item whose ResourcesFolderId is catalogId, then returns the file records
        /// linked to any of those items. A catalogId of 0 widens the first step to all items that
        /// have any resource folder.
        /// </summary>
        public List<FileRepository> GetFileRepositoryByResourceFolder(long catalogId)
        {
            var items = GetResourceFolderItems(catalogId);

            List<FileRepository> response = new List<FileRepository>();

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<FileRepository>(NHibernate.Criterion.DetachedCriteria.For<FileRepository>()
                                                    .CreateAlias("CatalogItem", "ci", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                    .Add(NHibernate.Criterion.Restrictions.IsNotNull("CatalogItem"))
                                                    .Add(NHibernate.Criterion.Restrictions.In("ci.Id", items.Select(x => x.Id).ToList()))
                                                    .GetExecutableCriteria(session)
                                                    .List<FileRepository>());
            }
            return response;
        }

        /// <summary>
        /// Only items with a ResourcesFolderId set are returned; passing 0 skips the filter on the
        /// folder's Id.
        /// </summary>
        private static List<SpatialItem> GetResourceFolderItems(long catalogId = 0)
        {
            List<SpatialItem> item = new List<SpatialItem>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = NHibernate.Criterion.DetachedCriteria.For<SpatialItem>()
                                        .CreateAlias("ResourcesFolderId", "rf", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                        .Add(NHibernate.Criterion.Restrictions.IsNotNull("ResourcesFolderId"));
                if (catalogId != 0)
                {
                    criteria = criteria.Add(NHibernate.Criterion.Restrictions.Eq("rf.Id", catalogId));
                }
                item = new List<SpatialItem>(criteria.GetExecutableCriteria(session).List<SpatialItem>());
            }
            return item;
        }

        /// <summary>
        /// The regex needs at least two backslash-separated segments at the start of relativePath:
        /// group 1 is "seg1\seg2", group 2 is seg1 and group 3 is seg2. Input with a single segment
        /// or forward slashes returns null.
        /// </summary>
        public static string GetBaseUploadDir(string fullPath, string relativePath)
        {
            Regex regex = new Regex(@"^(([^\\]+)[\\]([^\\]+))");
            Guid outGuid = Guid.Empty;
            Match matchRelativePath = regex.Match(relativePath);
            if (!matchRelativePath.Success)
            {
                return null;
            }

            string dir = "";

            if (Guid.TryParse(matchRelativePath.Groups[2].Value, out outGuid))
            {
                // If the segment does not appear in fullPath, IndexOf gives -1, and the result is
                // the first (segment length - 1) characters of fullPath.
                dir = fullPath.Substring(0, fullPath.IndexOf(matchRelativePath.Groups[2].Value) + matchRelativePath.Groups[2].Value.Length);
            }
            else if (Guid.TryParse(matchRelativePath.Groups[3].Value, out outGuid))
            {
                dir = fullPath.Substring(0, fullPath.IndexOf(matchRelativePath.Groups[1].Value) + matchRelativePath.Groups[1].Value.Length);
            }
            else
            {
                return null;
            }

            return dir;
        }

        /// <summary>
        /// Both date bounds are inclusive on CreatedAt, and the site filter excludes records
        /// without an uploader. A layerId of 0 and a null group or user mean "no filter", but an
        /// empty string still filters for an empty value.
        /// </summary>
        public List<FileRepository> GetFileRepository(CatalogSite site, DateTime fromDt, DateTime toDt, long layerId, string group_, string user)
        {
            List<FileRepository> response = new List<FileRepository>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = NHibernate.Criterion.DetachedCriteria.For<FileRepository>()
                                            .CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                            .CreateAlias("uu.Site", "uus", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                            .CreateAlias("uu._Group", "uug", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                            .CreateAlias("CatalogItem", "ci", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                            .Add(NHibernate.Criterion.Restrictions.Eq("uus.Id", site.Id))
                                            .Add(NHibernate.Criterion.Restrictions.Ge("CreatedAt", fromDt))
                                            .Add(NHibernate.Criterion.Restrictions.Le("CreatedAt", toDt));

                if (layerId != 0)
                {
                    criteria = criteria.Add(NHibernate.Criterion.Restrictions.And(NHibernate.Criterion.Restrictions.IsNotNull("CatalogItem"), NHibernate.Criterion.Restrictions.Eq("ci.Id", layerId)));
                }
                if (group_ != null)
                {
                    criteria = criteria.Add(NHibernate.Criterion.Restrictions.Eq("uug.Name", group_));
                }
                if (user != null)
                {
                    // Filters on the record's own Username property, not on the uploading user
                    // joined as "uu".
                    criteria = criteria.Add(NHibernate.Criterion.Restrictions.Eq("Username", user));
                }

                response = new List<FileRepository>(
                    criteria.GetExecutableCriteria(session)
                            .List<FileRepository>());
            }
            return response;
        }

        public List<CustomField> GetEnabledCustomFields()
        {
            List<CustomField> response = new List<CustomField>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<CustomField>(NHibernate.Criterion.DetachedCriteria.For<CustomField>()
                                                 .Add(NHibernate.Criterion.Restrictions.Eq("Enabled", true))
                                                 .GetExecutableCriteria(session)
                                                 .List<CustomField>());
            }

            return response;
        }

        public List<Settings> GetGlobalSettings()
        {
            List<Settings> response = new List<Settings>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<Settings>(NHibernate.Criterion.DetachedCriteria.For<Settings>()
                                                 .Add(NHibernate.Criterion.Restrictions.Eq("IsGlobalSetting", true))
                                                 .GetExecutableCriteria(session)
                                                 .List<Settings>());
            }

            return response;
        }

        /// <summary>
        /// Returns null both when the key is missing and when more than one global setting shares
        /// it, so a duplicate key reads as absent.
        /// </summary>
        public Settings GetGlobalSetting(string key)
        {
            List<Settings> response = new List<Settings>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<Settings>(NHibernate.Criterion.DetachedCriteria.For<Settings>()
                                                 .Add(NHibernate.Criterion.Restrictions.Eq("IsGlobalSetting", true))
                                                 .Add(NHibernate.Criterion.Restrictions.Eq("Key", key))
                                                 .GetExecutableCriteria(session)
                                                 .List<Settings>());
            }

            if (response.Count() != 1)
            {
                return null;
            }

            return response.First();
        }
        /// <summary>
        /// Unlike GetGlobalSettings, this includes non-global settings, with no filtering or
        /// ordering.
        /// </summary>
        public List<Settings> GetAllSettings()
        {
            List<Settings> response = new List<Settings>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                response = new List<Settings>(NHibernate.Criterion.DetachedCriteria.For<Settings>()
                                                 .GetExecutableCriteria(session)
                                                 .List<Settings>());
            }

            return response;
        }
    }
}

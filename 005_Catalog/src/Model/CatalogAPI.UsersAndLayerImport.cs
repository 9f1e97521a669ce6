/*
 * Queries and maintains catalog users and brings scanned spatial layers into the catalog database.
 * Most reads build an NHibernate DetachedCriteria, run it in a short-lived stateless session
 * opened from _CatalogDB's current context, and copy the rows into a new list before the session
 * closes. Writes go through _CatalogDB.AddItems, UpdateItems and RemoveItems. Removing a user
 * first protects the last SuperAdmin, then clears the user's layers, files, data source ownership
 * and layer accesses before deleting the user row. ScanLayers runs one importer per data source.
 * ImportLayers fills ownership, block sizes and projections, saves spatial references before
 * layers, then rebuilds indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using System.Diagnostics.CodeAnalysis;
using Catalog.Importer;
using IxvaTo.Common;

namespace Catalog.Model
{
    public partial class CatalogAPI
    {
        #region User
        /// <summary>
        /// Finds users whose AccessTokenKey matches any of the given tokens, comparing without case
        /// after trimming and dropping dashes, so " AB-cd " is looked up as "ABcd".
        /// </summary>
        public List<CatalogUser> GetUsersByToken(List<string> tokens)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            // A null list returns an empty list without opening a session.
            if (tokens == null)
            {
                return users;
            }

            AbstractCriterion tokensCriterion = null;
            // Chains one equality per token with Or, so three tokens give ((t1 OR t2) OR t3).
            foreach (var token in tokens)
            {
                var res = Restrictions.Eq("AccessTokenKey", token.Trim().Replace("-", "")).IgnoreCase();
                if (tokensCriterion == null)
                {
                    tokensCriterion = res;
                }
                else
                {
                    tokensCriterion = Restrictions.Or(tokensCriterion, res);
                }
            }

            // An empty token list leaves the criterion null; returning here skips a query that
            // would otherwise match every user.
            if (tokensCriterion == null)
            {
                return users;
            }

            var criteria = DetachedCriteria.For<CatalogUser>()
                                           .Add(tokensCriterion);
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // The rows are copied into a new list so the result stays usable after the
                // stateless session is disposed.
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }
            return users;
        }

        /// <summary>
        /// Returns every user that has a stored password hash, across all sites.
        /// </summary>
        public List<CatalogUser> GetUsersWithNonNullPWHash()
        {
            List<CatalogUser> users = new List<CatalogUser>();

            var criteria = DetachedCriteria.For<CatalogUser>()
                                           .Add(Restrictions.IsNotNull("PasswordHash"));
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }
            return users;
        }

        /// <summary>
        /// Builds one paged, sorted user query from optional filters. Each filter left null is
        /// skipped, and the inner join on Site through alias "s" leaves out users without a site.
        /// </summary>
        public List<CatalogUser> GetUsers(CatalogSite site = null, string name = null, string searchString = null, Dictionary<string, FieldDetails> fieldsTranslate = null, string sortExpression = null, string sortDirection = null, int? skipRecords = null, int? maxRecords = null)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            DetachedCriteria criteria = DetachedCriteria.For<CatalogUser>()
                                                        .CreateAlias("Site", "s");
            if (name != null)
            {
                // InsensitiveLike with a plain object value matches the name as given, so any
                // wildcards must already be in name.
                criteria = criteria.Add(Restrictions.InsensitiveLike("Username", (object)name));
            }

            // A search string holding "_Group.Id =" is read as a group filter: "_Group.Id = 12"
            // splits on '=' to "12" and filters on group 12. The string is then cleared, so no
            // other part of it is applied, and text after the number that is not a long makes
            // long.Parse throw.
            if (!string.IsNullOrEmpty(searchString) && searchString.Contains("_Group.Id ="))
            {
                long grpId = long.Parse(searchString.Split('=')[1].Trim());
                criteria = criteria.Add(Restrictions.Eq("_Group.Id", grpId));
                searchString = "";
            }
            if (!string.IsNullOrEmpty(searchString))
            {
                // Rewrites each " like value" clause before ConvertQueryToCriterion parses it:
                // "Username like bob" becomes "Username * %bob% ", while a value that already
                // holds '%' keeps it, so " like bo%" becomes " * bo% ".
                searchString = System.Text.RegularExpressions.Regex.Replace(searchString, " like ([^) ]+)", (System.Text.RegularExpressions.Match m) =>
                {
                    var exp = " * " + (m.Groups[1].Value.Contains("%") ? m.Groups[1].Value : ("%" + m.Groups[1].Value.Trim() + "%")) + " ";
                    return exp;
                }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                criteria = criteria.Add(ConvertQueryToCriterion(searchString, fieldsTranslate));
            }

            if (site != null)
            {
                criteria = criteria.Add(Restrictions.Eq("s.Id", site.Id));
            }

            if (!string.IsNullOrEmpty(sortExpression))
            {
                // Only the exact string "Descending" sorts descending; any other value, including
                // null or "descending", sorts ascending.
                criteria = criteria.AddOrder(sortDirection == "Descending" ? Order.Desc(sortExpression) : Order.Asc(sortExpression));
            }
            else
            {
                criteria = criteria.AddOrder(Order.Asc("Id"));
            }

            // Add Id sort as secondary order to any case to have a consistent sort and paging
            criteria = criteria.AddOrder(Order.Asc("Id"));

            // Zero or negative skipRecords is ignored, and maxRecords of zero or less means no row
            // limit.
            if (skipRecords.HasValue && skipRecords > 0)
            {
                criteria = criteria.SetFirstResult((int)skipRecords);
            }
            if (maxRecords.HasValue && maxRecords > 0)
            {
                criteria = criteria.SetMaxResults((int)maxRecords);
            }

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }

            return users;
        }

        /// <summary>
        /// Loads all users of the site (maxRecords 0 lifts the limit) and then filters by group in
        /// memory. A null group returns every user of the site.
        /// </summary>
        public List<CatalogUser> GetUsers(CatalogSite site, CatalogGroup group)
        {
            var x = GetUsers(site: site, sortExpression: null, sortDirection: null, maxRecords: 0);
            if (group == null) return x;
            return x.Where(x => x._Group.Id == group.Id).ToList();
        }

        /// <summary>
        /// Loads the users whose Id is in userIds, in a single IN query.
        /// </summary>
        public List<CatalogUser> GetUsers(List<long> userIds)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            var criteria = DetachedCriteria.For<CatalogUser>()
                                           .Add(Restrictions.In("Id", userIds));
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }
            return users;
        }

        /// <summary>
        /// Each entry has the form "site:user"; "Main:bob" matches user "bob" on the site named
        /// "Main", both compared without case.
        /// </summary>
        public List<CatalogUser> GetUsers(List<string> siteUserStrings)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            AbstractCriterion userCriterion = null;
            foreach (var us in siteUserStrings)
            {
                // Empty parts are dropped, so entries such as "bob", ":bob" or "a:b:c" do not give
                // exactly two parts and are skipped, as are null entries.
                var su = us?.Trim().Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (su != null && su.Length == 2)
                {
                    var res = Restrictions.And(Restrictions.Eq("s.Name", su[0]).IgnoreCase(), Restrictions.Eq("Username", su[1]).IgnoreCase());
                    if (userCriterion == null)
                    {
                        userCriterion = res;
                    }
                    else
                    {
                        userCriterion = Restrictions.Or(userCriterion, res);
                    }
                }
            }

            // When no entry was usable, returns an empty list instead of running a query with no
            // restriction.
            if (userCriterion == null)
            {
                return users;
            }

            var criteria = DetachedCriteria.For<CatalogUser>()
                                           .CreateAlias("Site", "s")
                                           .Add(userCriterion);
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }
            return users;
        }

        /// <summary>
        /// Returns active users of the site that have an access token and Viewer permission. A null
        /// site returns an empty list.
        /// </summary>
        public List<CatalogUser> GetUsersWithTokens(CatalogSite site)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            if (site == null)
            {
                return users;
            }

            var criteria = DetachedCriteria.For<CatalogUser>()
                                           .CreateAlias("Site", "s")
                                           .Add(Restrictions.Eq("s.Id", site.Id))
                                           .Add(Restrictions.IsNotNull("AccessTokenKey"))
                                           .Add(Restrictions.Eq("IsActive", true))
                                           .Add(Restrictions.Eq("Permission", new UserPermission(UserPermissionType.Viewer)));

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }
            return users;
        }

        /// <summary>
        /// Counts rows of type T with a 64-bit row-count projection. Users and data sources are
        /// counted only on the site siteId, spatial items are passed through
        /// SpatialLayersExcludedTypes, and any other type is counted over all rows.
        /// </summary>
        public long CountTotalRecords<T>(long? siteId = null)
        {
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<T>()
                                               .SetProjection(Projections.RowCountInt64());
                if (typeof(T) == typeof(CatalogUser))
                {
                    criteria.Add(Restrictions.Eq("Site.Id", siteId));
                }
                else if (typeof(T) == typeof(CatalogDataSource))
                {
                    criteria.Add(Restrictions.Eq("Site.Id", siteId));
                }
                else if (typeof(T) == typeof(SpatialItem))
                {
                    criteria = SpatialLayersExcludedTypes(criteria);
                }
                else if (typeof(T) == typeof(CatalogSite))
                {
                    // nothing to do
                }

                return criteria.GetExecutableCriteria(session).UniqueResult<Int64>();
            }
        }

        /// <summary>
        /// Gives every spatial item lacking a lat/lon projection the WGS84 reference. Among those
        /// items, each that also lacks a source projection gets it from the SourceProjection column
        /// read by raw SQL. Then all touched references and items are saved.
        /// </summary>
        public void UpdateLayersLatLon()
        {
            List<SpatialReference> srsItemrefOld = new List<SpatialReference>();
            List<SpatialItem> layers = new List<SpatialItem>();
            List<SpatialItem> sameLS_srs = new List<SpatialItem>();

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // The lat/lon information is a component of the item: NHibernate reads its members by a
                // dotted path, as IsLayersLatLonUpdateRequired does (an alias of a component names no table).
                sameLS_srs = new List<SpatialItem>(DetachedCriteria.For<SpatialItem>()
                            .Add(Restrictions.IsNull("LatLonGeoInformation.ProjectionSource"))
                            .GetExecutableCriteria(session).List<SpatialItem>());
            }
            // Each item found gets WGS84, and the reference is kept in srsItemrefOld so it is
            // added to the database together with the updated items.
            foreach (var layer in sameLS_srs)
            {
                var srsItemref = Catalog.Model.SpatialReference.WGS84;
                layer.LatLonGeoInformation.ProjectionSource = srsItemref;
                srsItemrefOld.Add(srsItemref);
                layers.Add(layer);
            }
            if (layers.Count > 0)
            {
                // Failures while restoring source projections are logged and swallowed, so the
                // lat/lon values set above are still saved.
                try
                {
                    // Only items whose mapped source projection came back null need their
                    // projection restored from the raw column.
                    var filteredLayers = layers.Where(x => (x is not null) && x.SourceGeoInformation != null && x.SourceGeoInformation.ProjectionSource == null).ToList();
                    var provider = Catalog.Model.CatalogDB.GetCatalogDBProvider();
                    var dbVersion = provider.GetCurrentDBVersion();
                    Dictionary<long, long> srsItemIds = null;

                    var objs = _CatalogDB.ExecuteSQL(string.Format("SELECT Id, SourceProjection FROM SpatialItems WHERE ID IN ({0})", string.Join(", ", filteredLayers.Where(x => x is not null).Select(y => y.Id))));
                    if (objs != null)
                    {
                        // Each SQL row is an object array of (Id, SourceProjection); the map goes
                        // from item Id to spatial reference Id, for example {17 → 4}.
                        srsItemIds = ((List<object>)objs).ToDictionary(x => (long)((object[])x)[0], x => (long)((object[])x)[1]);
                        foreach (var layer in filteredLayers)
                        {
                            if (srsItemIds.ContainsKey(layer.Id) && layer.SourceGeoInformation != null)
                            {
                                List<SpatialReference> listItemref = new List<SpatialReference>();
                                using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                                {
                                    // Loads the spatial reference by the Id read from the column;
                                    // if no row has that Id, the source projection stays null.
                                    listItemref = new List<SpatialReference>(DetachedCriteria.For<SpatialReference>()
                                                            .Add(NHibernate.Criterion.Restrictions.IdEq(srsItemIds[layer.Id]))
                                                            .GetExecutableCriteria(session).List<SpatialReference>());
                                }
                                if (listItemref.Count > 0)
                                {
                                    layer.SourceGeoInformation.ProjectionSource = listItemref[0];
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LanriDor.Logger.Error("Failed to set missing SourceProjection", ex);
                }
            }
            // Runs even when nothing was found, in which case both calls get empty lists.
            _CatalogDB.AddItems(srsItemrefOld);
            _CatalogDB.UpdateItems(layers);
        }

        #endregion User

        #region CatalogSite
        /// <summary>
        /// Returns the users of the site whose permission is SuperAdmin, SiteAdmin or Publisher.
        /// </summary>
        public List<CatalogUser> GetEditorUsers(CatalogSite site)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            var criteria = DetachedCriteria.For<CatalogUser>()
                                           .CreateAlias("Site", "s")
                                           .Add(Restrictions.Eq("s.Id", site.Id))
                                           .Add(Restrictions.In("Permission",
                                                new List<UserPermission>{
                                                    new UserPermission(UserPermissionType.SuperAdmin),
                                                    new UserPermission(UserPermissionType.SiteAdmin),
                                                    new UserPermission(UserPermissionType.Publisher)
                                                }));
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }
            return users;
        }

        #endregion CatalogSite

        #region CatalogUser

        /// <summary>
        /// A null user is ignored. The name "guest" is refused in any casing, so "GUEST" throws
        /// too.
        /// </summary>
        public void AddUser(CatalogUser item)
        {
            if (item == null)
            {
                return;
            }

            if (item.Username != null && item.Username.ToLower() == "guest")
                throw new Exception("Username called \"Guest\" is illegal");

            _CatalogDB.AddItems(new List<CatalogUser> { item });
        }

        public void UpdateUser(CatalogUser item)
        {
            if (item == null)
            {
                return;
            }

            UpdateUsers(new List<CatalogUser> { item });
        }

        /// <summary>
        /// The guest check runs over the whole batch first, so one guest name rejects every item
        /// before any update, while null entries are passed over by the check.
        /// </summary>
        public void UpdateUsers(List<CatalogUser> items)
        {
            if (items == null)
            {
                return;
            }

            if (items.Any(x => x is not null && x.Username != null && x.Username.ToLower() == "guest"))
                throw new Exception("Username called \"Guest\" is illegal");

            _CatalogDB.UpdateItems(items);
        }

        /// <summary>
        /// Deletes a user and everything owned by it. The order matters: the user must exist, must
        /// not be the last SuperAdmin, and its dependent records are removed or detached before the
        /// user row itself.
        /// </summary>
        public void RemoveUser(long catalogId)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            var criteria = DetachedCriteria.For<CatalogUser>()
                                           .Add(Restrictions.IdEq(catalogId));
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }
            if (users.Count == 0)
            {
                throw new Exception("Failed to remove user: user id=" + catalogId.ToString() + " does not exist");
            }

            CatalogUser catalogUser = users[0];
            if (this.IsLastSuperAdminUser(catalogUser))
            {
                throw new Exception("Cannot remove last administrator user");
            }

            // layers
            var layerssource = GetLayers(site: catalogUser.Site, ownerId: catalogUser.Id);
            var delLayers = GetDeletedLayers(catalogUser.Site, userId: catalogUser.Id);
            layerssource.AddRange(delLayers);
            RemoveLayers(layerssource, true);

            // file repository
            var fileRepository = GetFileRepositoryByUser(catalogUser.Id);
            RemoveFileRepository(fileRepository);

            // catalog datasources
            UpdateDataSourcesDefaultOwner(catalogUser, null);

            // layers accesses
            var items = GetLayerAccessesAsync(null, userId: catalogUser.Id).GetAwaiter().GetResult();
            RemoveLayersAccessesAsync(items).GetAwaiter().GetResult();

            // main user record
            _CatalogDB.RemoveItems(new List<CatalogUser> { catalogUser });
        }

        /// <summary>
        /// Sums FileSize over completed uploads by this user, joined through alias "uu". A null
        /// user gives 0 without a query.
        /// </summary>
        public long GetUserTotalStorageSize(CatalogUser catalogUser)
        {
            if (catalogUser == null) return 0;
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return DetachedCriteria.For<FileRepository>()
                                       .CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.InnerJoin)
                                       .Add(Restrictions.Eq("IsComplete", true))
                                       .Add(Restrictions.IsNotNull("UserUploaded"))
                                       .Add(Restrictions.Eq("uu.Id", catalogUser.Id))
                                       .SetProjection(Projections.Sum("FileSize"))
                                       .GetExecutableCriteria(session)
                                       .UniqueResult<Int64>();
            }
        }

        /// <summary>
        /// Same sum as for a user, widened to every uploader whose group matches; the inner join on
        /// "uu._Group" leaves out uploaders without a group.
        /// </summary>
        public long GetGroupTotalStorageSize(CatalogGroup catalogGroup)
        {
            if (catalogGroup == null) return 0;
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return DetachedCriteria.For<FileRepository>()
                                       .CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.InnerJoin)
                                       .CreateAlias("uu._Group", "uug", NHibernate.SqlCommand.JoinType.InnerJoin)
                                       .Add(Restrictions.Eq("IsComplete", true))
                                       .Add(Restrictions.IsNotNull("UserUploaded"))
                                       .Add(Restrictions.Eq("uug.Id", catalogGroup.Id))
                                       .SetProjection(Projections.Sum("FileSize"))
                                       .GetExecutableCriteria(session)
                                       .UniqueResult<Int64>();
            }
        }

        /// <summary>
        /// Same sum as for a user, widened to every uploader whose site matches; the inner join on
        /// "uu.Site" leaves out uploaders without a site.
        /// </summary>
        public long GetSiteTotalStorageSize(CatalogSite catalogSite)
        {
            if (catalogSite == null) return 0;
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return DetachedCriteria.For<FileRepository>()
                                       .CreateAlias("UserUploaded", "uu", NHibernate.SqlCommand.JoinType.InnerJoin)
                                       .CreateAlias("uu.Site", "uus", NHibernate.SqlCommand.JoinType.InnerJoin)
                                       .Add(Restrictions.Eq("IsComplete", true))
                                       .Add(Restrictions.IsNotNull("UserUploaded"))
                                       .Add(Restrictions.Eq("uus.Id", catalogSite.Id))
                                       .SetProjection(Projections.Sum("FileSize"))
                                       .GetExecutableCriteria(session)
                                       .UniqueResult<Int64>();
            }
        }
        /// <summary>
        /// A user who is not a SuperAdmin returns false without a query. Otherwise SuperAdmins are
        /// counted across all sites, and a count of exactly 1 is taken as this user being the only
        /// one.
        /// </summary>
        public bool IsLastSuperAdminUser(CatalogUser user)
        {
            if (user.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                return false;
            }

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                int result = DetachedCriteria.For<CatalogUser>()
                                             .Add(Restrictions.Eq("Permission", new UserPermission(UserPermissionType.SuperAdmin)))
                                             .SetProjection(Projections.Count(Projections.Id()))
                                             .GetExecutableCriteria(session)
                                             .UniqueResult<int>();

                return result == 1;
            }
        }

        /// <summary>
        /// Counts SuperAdmins whose group is not this group, and returns true only when that count
        /// is zero.
        /// </summary>
        public bool IsGroupContainLastAdmin(CatalogGroup catalogGroup)
        {
            // The alias "g" is an inner join, so SuperAdmins without any group are not counted and
            // do not stop the result from being true.
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                int result = DetachedCriteria.For<CatalogUser>()
                                             .CreateAlias("_Group", "g")
                                             .Add(Restrictions.Not(Restrictions.Eq("g.Id", catalogGroup.Id)))
                                             .Add(Restrictions.Eq("Permission", new UserPermission(UserPermissionType.SuperAdmin)))
                                             .SetProjection(Projections.Count(Projections.Id()))
                                             .GetExecutableCriteria(session)
                                             .UniqueResult<int>();

                return result == 0;
            }
        }
        #endregion CatalogUser

        #region SpatialItem

        /// <summary>
        /// Runs a separate CatalogImporter scan for each data source and maps each source to the
        /// items it found. A data source listed twice makes Dictionary.Add throw on its second
        /// scan.
        /// </summary>
        public Dictionary<CatalogDataSource, List<SpatialItem>> ScanLayers(string session, List<CatalogDataSource> dataSources, List<string> relativePathes = null, SpatialItemType? fileType = null, string layerName = null, bool guiMode = true, SpatialItemType[] importTypes = null, double? skipSmallerRaster = null, bool scanSubFolders = true, OutputMessageManager outputMessageManager = null)
        {
            Dictionary<CatalogDataSource, List<SpatialItem>> fullScan = new Dictionary<CatalogDataSource, List<SpatialItem>>();
            foreach (var dataSource in dataSources)
            {
                CatalogImporter catalogImporter = new CatalogImporter(_CatalogDB.CatalogContext_);

                // Parameters start from the data source's stored import settings and are then
                // overridden by the call's arguments; the source's deleted layers are passed along
                // to the scan.
                var importParams = GetImportParams(dataSource);
                importParams.Session = session;
                importParams.SpecificLayer = layerName;
                importParams.GuiMode = guiMode;
                importParams.FileType = fileType;
                importParams.ScanSubFolders = scanSubFolders;
                importParams.DeletedItems = GetDeletedLayers(dataSource);
                // A null or empty path list keeps whatever paths GetImportParams set.
                if (relativePathes != null && relativePathes.Count > 0)
                {
                    importParams.RelativePathes = relativePathes;
                }

                var scanResult = catalogImporter.Scan(importParams, outputMessageManager);

                fullScan.Add(dataSource, scanResult);
            }
            return fullScan;
        }

        /// <summary>
        /// Prepares each scanned item for storage and saves them, skipping Unsupported items. The
        /// return value is the list passed in, unsupported items included, not only the saved ones.
        /// </summary>
        public List<SpatialItem> ImportLayers(List<SpatialItem> spatialItems, CatalogDataSource dataSource = null, CatalogUser user = null, ImportDefaultParams defaultParams = null, Delegate getMptInfoDelegate = null)
        {
            List<SpatialItem> scanLayers = new List<SpatialItem>();
            List<SpatialReference> srsItemref = new List<SpatialReference>();

            foreach (var scanLayer in spatialItems)
            {
                if (scanLayer.Type == SpatialItemType.Unsupported) continue;

                if (dataSource != null)
                {
                    scanLayer.dataSource = dataSource;
                }

                CatalogUser defaultOwner = null;
                if (defaultParams != null)
                {
                    // The default owner is looked up once per item; when found it takes the place
                    // of the user argument as the item's owner.
                    defaultOwner = GetUser(defaultParams.OwnerID);
                }

                // The data source's default category is set first and may then be replaced by the
                // one in defaultParams.
                scanLayer.CategoryItem = dataSource?.DefaultCategory;
                scanLayer.ItemUser = defaultOwner ?? user;

                if (defaultParams != null)
                {
                    scanLayer.Description = defaultParams.Description;
                    scanLayer.LayerTags = defaultParams.Tags;
                    scanLayer.PublishLevelRead.SetType(defaultParams.PublishLevelRead);
                    scanLayer.PublishLevelWrite.SetType(defaultParams.PublishLevelWrite);
                    scanLayer.CategoryItem = defaultParams.CategoryItem;  // take the user select default, overriding to one defined in the dataset
                    scanLayer.FlyContainedLayersArray = defaultParams.FlyContainedLayersArray;

                    // Types in FORCE_TYPES replace the scanned type, so the category rule just
                    // below and the feature and raster checks further down use the forced type.
                    if (FORCE_TYPES.Contains(defaultParams.FileType))
                    {
                        scanLayer.Type = defaultParams.FileType;
                    }
                    if (scanLayer.Type != SpatialItemType.ResourcesFolder)
                    {
                        scanLayer.CategoryItem = defaultParams.CategoryItem;
                    }
                    scanLayer.FlyContainedLayersArray = defaultParams.FlyContainedLayersArray;
                }
                // True when every bit of the type lies inside the Feature flags, so only
                // feature-type items get block sizes.
                if ((scanLayer.Type & SpatialItemType.Feature) == scanLayer.Type)
                {
                    long blockWidth = 0;

                    // An explicit block width is normalized first; if none is given or
                    // normalization returns 0, the width is computed from the layer.
                    if (defaultParams != null && defaultParams.BlockWidth > 0)
                    {
                        blockWidth = NormilizeBlockWidth(defaultParams.BlockWidth);
                    }
                    if (blockWidth == 0)
                    {
                        blockWidth = CalcBlockWidth(scanLayer);
                    }
                    scanLayer.SuggestedBlockSize = blockWidth;
                    scanLayer.MaximumRequestSize = scanLayer.MaxRequestDefault;
                    // Marks the width as automatic exactly when no positive width was supplied in
                    // defaultParams.
                    scanLayer.IsAutoBlockWidth = defaultParams == null || !(defaultParams.BlockWidth > 0);
                }
                if (getMptInfoDelegate != null)
                {
                    if (scanLayer.Type == SpatialItemType.TerraBuilderProject || (scanLayer.Type & SpatialItemType.Raster) == scanLayer.Type)
                    {
                        // The delegate is invoked by reflection with the layer's full path, and
                        // its return value is stored as a string in TileData.
                        scanLayer.TileData = (string)getMptInfoDelegate.Method.Invoke(getMptInfoDelegate.Target, new object[] { scanLayer.GetFullPath() });
                    }
                }

                // A missing projection or one whose text is "-1" counts as unknown. It becomes
                // WGS84 when the bounding box looks like lat/lon, and otherwise stays an explicit
                // "-1" reference, so the next block can test SourceGeoInformation.ProjectionSource
                // without a null check.
                if (scanLayer.SourceGeoInformation.ProjectionSource == null || scanLayer.SourceGeoInformation.ProjectionSource.WellKnownText == "-1")
                {
                    if ((scanLayer.SourceGeoInformation.BoundingBox is not null) && scanLayer.SourceGeoInformation.BoundingBox.IsEstimatedLatLon())
                        scanLayer.SourceGeoInformation.ProjectionSource = Catalog.Model.SpatialReference.WGS84;
                    else
                        scanLayer.SourceGeoInformation.ProjectionSource = SpatialReference.BuildSpatialReference("-1", true);
                }
                if (scanLayer.LatLonGeoInformation.ProjectionSource == null)
                {
                    // With an unknown source projection nothing can be reprojected, so the lat/lon
                    // information is set to a whole-world region from (-180, 90) to (180, -90) in
                    // WGS84 with fixed extents.
                    if (scanLayer.SourceGeoInformation.ProjectionSource.WellKnownText == "-1")
                    {
                        var latlonsrs = Catalog.Model.SpatialReference.WGS84;
                        var region = new Region(-180, 90, 180, -90);
                        scanLayer.LatLonGeoInformation = new GeographicalInformation(40000000, 20000000, region.TopLeftX, region.TopLeftY, region, latlonsrs, null);
                    }
                    else
                    {
                        scanLayer.LatLonGeoInformation = scanLayer.SourceGeoInformation.Reproject(Catalog.Model.SpatialReference.WGS84);
                    }
                }
                scanLayer.SetSupportedSRS();

                // Every imported item gets a fresh GuidId, and its created and modified times are
                // the same UTC instant.
                scanLayer.GuidId = Guid.NewGuid();
                scanLayer.LayerCreatedAt = scanLayer.LayerModifiedAt = DateTime.UtcNow;

                // A hash already present on the item is kept; only a missing one is computed.
                if (scanLayer.BaseHash == null)
                {
                    scanLayer.BaseHash = scanLayer.CalcBaseHash();
                }

                // The source, lat/lon and full-WKT references of each item are gathered so they
                // can be added before the items that refer to them.
                srsItemref.Add(scanLayer.SourceGeoInformation.ProjectionSource);
                srsItemref.Add(scanLayer.LatLonGeoInformation.ProjectionSource);
                if (scanLayer.SourceGeoInformation.ProjectionWKTFull != null)
                {
                    srsItemref.Add(scanLayer.SourceGeoInformation.ProjectionWKTFull);
                }

                scanLayers.Add(scanLayer);
            }
            if (srsItemref.Count > 0)
            {
                _CatalogDB.AddItems(srsItemref);
            }

            // Items are added only after their spatial references, then each saved item gets its
            // index rebuilt if RebuildIndexIfNeeded decides it must.
            if (scanLayers.Count > 0)
            {
                _CatalogDB.AddItems(scanLayers);
            }
            foreach (var item in scanLayers)
            {
                RebuildIndexIfNeeded(item);
            }
            return spatialItems;
        }

        #endregion SpatialItem
    }
}

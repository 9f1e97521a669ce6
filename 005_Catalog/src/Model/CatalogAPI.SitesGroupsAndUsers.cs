/*
 * Site, group and user operations of the catalog API. Every lookup opens its own NHibernate
 * stateless session, runs a DetachedCriteria, copies the rows into a List and closes the session
 * before the result is used. All writes go through _CatalogDB. Site removal checks its guards
 * first, then deletes dependents before the site row. Users are deleted before groups because
 * RemoveGroup refuses a group that still has users. InitNewSite builds its objects in dependency
 * order: an upload data source, then a group pointing at it, then an admin user in that group.
 */
using Newtonsoft.Json;
using Npgsql;
using OSGeo.GDAL;
using LanriDor;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices.JavaScript;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Catalog.Model
{
    public partial class CatalogAPI
    {
        #region Site API

        /// <summary>
        /// Throws on the first failed guard: unknown id, default site, only remaining site, or no
        /// super administrator in another site. After the guards pass, it deletes configs,
        /// settings, aliases, layers, users, groups and data sources of the site, then the site
        /// itself.
        /// </summary>
        public void RemoveSite(Int64 catalogId)
        {
            //1. Find the site object
            List<CatalogSite> catalogSites = new List<CatalogSite>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // An IdEq query returns zero or one row.
                catalogSites = new List<CatalogSite>(NHibernate.Criterion.DetachedCriteria.For<CatalogSite>()
                    .Add(NHibernate.Criterion.Restrictions.IdEq(catalogId))
                    .GetExecutableCriteria(session).List<CatalogSite>());
            }
            if (catalogSites.Count == 0)
            {
                throw new Exception("Failed to remove site: site id=" + catalogId + " does not exist");
            }

            var site = catalogSites[0];
            if (site.IsDefault)
            {
                throw new Exception("Cannot remove default site: " + site.Name);
            }

            Int64 ret = 0;
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Counts every site in the catalog, not just this one, so a count of 1 means the
                // site being removed is the last one.
                ret = NHibernate.Criterion.DetachedCriteria.For<CatalogSite>()
                    .SetProjection(NHibernate.Criterion.Projections.Count(NHibernate.Criterion.Projections.Id()))
                    .GetExecutableCriteria(session).UniqueResult<int>();
            }
            if (ret == 1)
            {
                throw new Exception("Cannot remove the only site that left: " + site.Name);
            }

            //2. Check if there is any other site that has a superadmin user
            bool superAdminOfAnotherSite = GetUsers().Any(x => x.Permission.GetPermissionType() ==
                UserPermissionType.SuperAdmin && x.Site.Id != site.Id);
            // This passes only if some user outside this site has SuperAdmin permission. If this
            // site holds every super administrator, or there are none at all, removal is refused.
            if (!superAdminOfAnotherSite)
            {
                throw new Exception("Cannot remove the only site that contains super administrators");
            }

            //4. Remove the dependant objects
            //need to remove the following objects
            //remove TE4WConfig, TEFConfig
            _CatalogDB.RemoveItems(GetTE4WConfigs(site));
            // Both config kinds are removed by direct deletes before any other dependents.
            _CatalogDB.RemoveItems(GetTEFConfigs(site));

            //remove settings;
            _CatalogDB.RemoveItems(GetSettings(site));

            //remove aliases that belong to the site
            RemoveAliases(GetAliasesBySite(site));

            //remove layers that belong to the site
            RemoveLayers(GetLayers(site), true);

            //remove users in the site
            GetUsers(site).ForEach(x => RemoveUser(x.Id));

            //remove groups in the site
            GetGroups(site).ForEach(x => RemoveGroup(x.Id, forceLastGroupDelete: true));

            //remove non-SG_Upload data sources
            GetDataSources(site).ForEach(x => RemoveDataSource(x.Id, deletePermanently: true));

            // The site row goes last, after everything that refers to it has been deleted.
            _CatalogDB.RemoveItems(new List<CatalogSite>() { site });
        }

        /// <summary>
        /// Runs the same guards and deletions as RemoveSite but reports guard failures as a
        /// (message, success) tuple instead of throwing. For example, an unknown id 7 yields
        /// ("Failed to remove site: site id=7 does not exist", false), and success yields
        /// (string.Empty, true). Exceptions raised by the deletion calls still propagate.
        /// </summary>
        public (string, bool) DeleteSite(Int64 catalogId)
        {
            string error_reason = string.Empty;
            // result stays true throughout, so each failure path returns !result, which is false.
            bool   result       = true;

            //1. Find the site object
            List<CatalogSite> catalogSites = new List<CatalogSite>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                catalogSites = new List<CatalogSite>(NHibernate.Criterion.DetachedCriteria.For<CatalogSite>()
                    .Add(NHibernate.Criterion.Restrictions.IdEq(catalogId))
                    .GetExecutableCriteria(session).List<CatalogSite>());
            }
            if (catalogSites.Count == 0)
            {
                error_reason = "Failed to remove site: site id=" + catalogId + " does not exist";
                return (error_reason, !result);
            }

            var site = catalogSites[0];
            if (site.IsDefault)
            {
                error_reason = "Cannot remove default site: " + site.Name;
                return (error_reason, !result);
            }

            Int64 ret = 0;
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                ret = NHibernate.Criterion.DetachedCriteria.For<CatalogSite>()
                    .SetProjection(NHibernate.Criterion.Projections.Count(NHibernate.Criterion.Projections.Id()))
                    .GetExecutableCriteria(session).UniqueResult<int>();
            }
            // ret counts all sites, as in RemoveSite, so 1 means this is the last one.
            if (ret == 1)
            {
                error_reason = "Cannot remove the only site that left: " + site.Name;
                return (error_reason, !result);
            }

            //2. Check if there is any other site that has a superadmin user
            bool superAdminOfAnotherSite = GetUsers().Any(x => x.Permission.GetPermissionType() ==
                UserPermissionType.SuperAdmin && x.Site.Id != site.Id);
            // Same super administrator rule as RemoveSite.
            if (!superAdminOfAnotherSite)
            {
                error_reason = "Cannot remove the only site that contains super administrators";
                return (error_reason, !result);
            }

            //4. Remove the dependant objects
            //need to remove the following objects
            //remove TE4WConfig, TEFConfig
            _CatalogDB.RemoveItems(GetTE4WConfigs(site));
            _CatalogDB.RemoveItems(GetTEFConfigs(site));

            //remove settings;
            _CatalogDB.RemoveItems(GetSettings(site));

            //remove aliases that belong to the site
            RemoveAliases(GetAliasesBySite(site));

            //remove layers that belong to the site
            RemoveLayers(GetLayers(site), true);

            //remove users in the site
            GetUsers(site).ForEach(x => RemoveUser(x.Id));

            //remove groups in the site
            GetGroups(site).ForEach(x => RemoveGroup(x.Id, forceLastGroupDelete: true));

            //remove non-SG_Upload data sources
            GetDataSources(site).ForEach(x => RemoveDataSource(x.Id, deletePermanently: true));

            // The site row is removed last, after its dependents.
            _CatalogDB.RemoveItems(new List<CatalogSite>() { site });
            return (error_reason, result);
        }

        /// <summary>
        /// Checks only that a row with this Id exists, then writes the passed object as given.
        /// Throws if the Id is unknown.
        /// </summary>
        public void UpdateSite(CatalogSite site)
        {
            //find the site
            List<CatalogSite> catalogSites = new List<CatalogSite>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                catalogSites = new List<CatalogSite>(NHibernate.Criterion.DetachedCriteria.For<CatalogSite>()
                    .Add(NHibernate.Criterion.Restrictions.IdEq(site.Id))
                    .GetExecutableCriteria(session).List<CatalogSite>());
            }
            if (catalogSites.Count == 0)
            {
                throw new Exception("Failed to update site: site id=" + site.Id + " does not exist");
            }

            _CatalogDB.UpdateItems(new List<CatalogSite>() { site });
        }

        /// <summary>
        /// Returns true when the site is default, when it is the only site, or when no user outside
        /// it has SuperAdmin permission. These match the guards in RemoveSite, so false means those
        /// guards would pass.
        /// </summary>
        public bool IsMandatorySite(CatalogSite site)
        {
            //Check the site is not a default site. (IsDefault=true indicates preloaded default site)
            //find all sites
            List<CatalogSite> catalogSites = new List<CatalogSite>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Loads every site only to count them.
                catalogSites = new List<CatalogSite>(NHibernate.Criterion.DetachedCriteria.For<CatalogSite>()
                    .GetExecutableCriteria(session).List<CatalogSite>());
            }
            if (site.IsDefault)
            {
                // If it is a default site, then it is mandatory.
                return true;
            }
            else if (catalogSites.Count == 1)
            {
                return true;
            }
            else
            {
                // Reached only for a non-default site when there are at least two sites.
                return !GetUsers().Any(x => x.Permission.GetPermissionType() == UserPermissionType.SuperAdmin && x.Site.Id != site.Id);
            }
        }

        // This method initializes all objects of the specified CatalogSite such that there are no holes, i.e.: data sources, groups
        public void InitNewSite(CatalogSite catalogSite, bool makePasswordRandom = false)
        {
            // The folder is resolved before the data source is built, so ConnPath is fixed from
            // the start.
            string uploadBaseFolder = FindUploadFolderForSite(catalogSite.Name);

            //create default upload data source
            CatalogDataSource defaultUploadDataSource = new CatalogDataSource();
            defaultUploadDataSource.Site = catalogSite;
            defaultUploadDataSource.DataSourceType = CatalogDataSourceType.SG_Upload;
            // Names derive from the site name. A site "North" gets "NorthSiteUploadDS",
            // "NorthSiteGroup" and "NorthSiteAdmin".
            defaultUploadDataSource.Name = catalogSite.Name + "SiteUploadDS";
            defaultUploadDataSource.Description = catalogSite.Name + " " + Localization.L.@_("Catalog_DefaultUploadDataSourceDescp");
            defaultUploadDataSource.ConnPath = uploadBaseFolder;

            // A failure to create the folder is only logged, not rethrown, so the data source is
            // still stored with that path.
            try
            {
                if (!Directory.Exists(defaultUploadDataSource.ConnPath))
                {
                    Directory.CreateDirectory(defaultUploadDataSource.ConnPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot create directory for new site",
                    ex, catalogSite.Name, string.Format("Cannot create directory {0} of default upload data source for new site {1}", defaultUploadDataSource.ConnPath, catalogSite.Name));
            }

            // The data source is stored before the group because the group's _DataSource points at
            // it.
            AddDataSource(new List<CatalogDataSource>() { defaultUploadDataSource });

            //create default group
            CatalogGroup defaultGroup = new CatalogGroup();
            defaultGroup.Site = catalogSite;
            defaultGroup.Name = catalogSite.Name + "SiteGroup";
            defaultGroup.Description = Localization.L.@_("Catalog_DefaultGroupDescp");
            // The group's data source is the new upload data source.
            defaultGroup._DataSource = defaultUploadDataSource;
            defaultGroup.IsActive = true;

            // The group is stored before the user, whose _Group refers to it.
            AddGroup(defaultGroup);

            //create default user
            CatalogUser defaultUser = new CatalogUser();
            defaultUser.Site = catalogSite;
            defaultUser._Group = defaultGroup;
            defaultUser.Username = catalogSite.Name + "SiteAdmin";
            defaultUser.Permission.SetType(UserPermissionType.SiteAdmin);
            defaultUser.IsActive = true;

            // Either a generated password or the username itself becomes the initial password.
            if (makePasswordRandom)
                defaultUser.SetNewPassword(CatalogUser.GenerateNewPassword(), true);
            else
                defaultUser.SetNewPassword(defaultUser.Username, true, true);
            AddUser(defaultUser);
        }

        public string FindUploadFolderForSite(string siteName)
        {
            string uploadBaseFolder = GetUNCBaseFolder(null, "uploads");
            var defaultDs = GetDataSources(type:CatalogDataSourceType.SG_Upload)
                .FirstOrDefault();
            if (defaultDs != null)
            {
                uploadBaseFolder = Path.Combine(defaultDs.ConnPath, siteName);
            }
            return uploadBaseFolder;
        }
        #endregion
        #region Group API

        /// <summary>
        /// Get the group by id. This can used for any group
        /// </summary>
        /// <param name="id">group id</param>
        /// <returns>group object. </returns>
        public CatalogGroup GetGroup(long id)
        {
            List<CatalogGroup> groups = new List<CatalogGroup>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                groups = new List<CatalogGroup>(NHibernate.Criterion.DetachedCriteria.For<CatalogGroup>()
                .Add(NHibernate.Criterion.Restrictions.IdEq(id))
                .GetExecutableCriteria(session).List<CatalogGroup>());
            }
            // Returns null when the id is unknown; more than one row cannot come from an IdEq
            // query.
            if (groups.Count() != 1)
            {
                return null;
            }

            return groups.First();
        }
        /// <summary>
        /// A null id list returns an empty list without touching the database. Otherwise the groups
        /// are matched with an SQL IN on Id, and unknown ids are simply absent from the result.
        /// </summary>
        public List<CatalogGroup> GetGroups(List<long> ids)
        {
            List<CatalogGroup> groups = new List<CatalogGroup>();
            if (ids == null)
            {
                // Then parameter is invalid. Return an empty list to prevent exception.
                return groups;
            }
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                groups = new List<CatalogGroup>(NHibernate.Criterion.DetachedCriteria.For<CatalogGroup>()
                .Add(NHibernate.Criterion.Restrictions.In("Id", ids))
                .GetExecutableCriteria(session).List<CatalogGroup>());
            }

            return groups;
        }

        /// <summary>
        /// Get the group by name. This can used for any group
        /// </summary>
        /// <param name="name">group name</param>
        /// <returns>group object. </returns>
        public CatalogGroup GetGroup(CatalogSite site, string name)
        {
            // A null or empty name returns null before any query runs. The name match within the
            // site ignores case.
            if (string.IsNullOrEmpty(name)) return null;

            List<CatalogGroup> groups = new List<CatalogGroup>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                groups = new List<CatalogGroup>(NHibernate.Criterion.DetachedCriteria.For<CatalogGroup>()
                    .CreateAlias("Site", "s")
                    .Add(NHibernate.Criterion.Restrictions.Eq("s.Id", site.Id))
                    .Add(NHibernate.Criterion.Restrictions.Eq("Name", name).IgnoreCase())
                    .GetExecutableCriteria(session).List<CatalogGroup>());
            }
            // Zero or several case-insensitive matches both give null.
            if (groups.Count() != 1)
            {
                return null;
            }

            return groups.First();
        }

        /// <summary>
        /// Get all groups of a site.
        /// </summary>
        public List<CatalogGroup> GetGroups(CatalogSite site)
        {
            // Zero skip and zero max records mean no paging, so every group of the site is
            // returned.
            return GetGroups(site: site, skipRecords: 0, maxRecords: 0);
        }

        /// <summary>
        /// Get groups of a site according to search criteria.
        /// </summary>
        public List<CatalogGroup> GetGroups(CatalogSite site, string query = null, Dictionary<string, FieldDetails> fieldsTranslate = null,
            int? skipRecords = 0, int? maxRecords = 0, bool isOrderByDesc = false)
        {
            //get the object
            List<CatalogGroup> groups = new List<CatalogGroup>();
            // Groups are always limited to the given site before any query filter is added.
            var criteria = NHibernate.Criterion.DetachedCriteria.For<CatalogGroup>()
                .CreateAlias("Site", "s")
                .Add(NHibernate.Criterion.Restrictions.Eq("s.Id", site.Id));
            if (!(string.IsNullOrEmpty(query)))
            {
                // Rewrites each " like X" into " * %X% " before ConvertQueryToCriterion parses the
                // query. "Name like abc" becomes "Name * %abc% ". A value that already contains %
                // is kept as written, so "Name like ab%" becomes "Name * ab% ".
                query = Regex.Replace(query, " like ([^) ]+)", m => " * " + (m.Groups[1].Value.Contains("%") ? m.Groups[1].Value : "%" + m.Groups[1].Value.Trim() + "%") + " ", RegexOptions.IgnoreCase);
                criteria = criteria.Add(ConvertQueryToCriterion(query, fieldsTranslate));
            }
            // Ordering by Id descending is applied only on request; otherwise no order is set, and
            // paging follows the database's row order.
            if (isOrderByDesc) criteria = criteria.AddOrder(NHibernate.Criterion.Order.Desc("Id"));
            // Nullable comparison: a null skip or max count compares false and is treated like 0.
            if (skipRecords > 0)
                criteria = criteria.SetFirstResult(skipRecords.GetValueOrDefault());
            if (maxRecords > 0)
                criteria = criteria.SetMaxResults(maxRecords.GetValueOrDefault());

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                groups = new List<CatalogGroup>(criteria.GetExecutableCriteria(session).List<CatalogGroup>());
            }
            return groups;
        }

        /// <summary>
        /// Returns the groups whose _DataSource has this id, across all sites.
        /// </summary>
        public List<CatalogGroup> GetGroupsByDataSourceId(long dataSourceId)
        {
            List<CatalogGroup> groups = new List<CatalogGroup>();
            var criteria = NHibernate.Criterion.DetachedCriteria.For<CatalogGroup>()
                .CreateAlias("_DataSource", "_dataSource")
                .Add(NHibernate.Criterion.Restrictions.Eq("_dataSource.Id", dataSourceId));

            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                groups = new List<CatalogGroup>(criteria.GetExecutableCriteria(session).List<CatalogGroup>());
            }
            return groups;
        }

        /// <summary>
        /// Gets the number of users that contains in a group.
        /// </summary>
        /// <param name="groupId">The group Id.</param>
        /// <returns>int. The number of users in that group.</returns>
        public int GroupHasUsers(long groupId)
        {
            // This is a user count, not a bool; callers test it against 0.
            int count;
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                count = NHibernate.Criterion.DetachedCriteria.For<CatalogUser>()
                    .CreateAlias("_Group", "g")
                    .Add(NHibernate.Criterion.Restrictions.Eq("g.Id", groupId))
                    .SetProjection(NHibernate.Criterion.Projections.Count(NHibernate.Criterion.Projections.Id()))
                    .GetExecutableCriteria(session).UniqueResult<int>();
            }
            return count;
        }


        /// <summary>
        /// Add groups to the catalog
        /// </summary>
        /// <param name="item">Group to be added to the catalog</param>
        public void AddGroup(CatalogGroup item)
        {
            // Wraps the single group in a list for the batch add.
            _CatalogDB.AddItems(new List<CatalogGroup>() { item });
        }

        /// <summary>
        /// Updates a group to the catalog.
        /// </summary>
        /// <param name="items">Group to be updated to the catalog</param>
        public void UpdateGroups(List<CatalogGroup> items)
        {
            // A null list is ignored instead of being passed on.
            if (items == null) return;
            _CatalogDB.UpdateItems(items);
        }

        /// <summary>
        /// Updates a group to the catalog based on it's object values.
        /// </summary>
        /// <param name="item">Group to be updated to the catalog</param>
        public void UpdateGroup(CatalogGroup item)
        {
            UpdateGroups(new List<CatalogGroup>() { item });
        }

        /// <summary>
        /// Deletes a group from the database.  This will fail if there are users associated with the group.
        /// </summary>
        /// <param name="id">The id of the group to be deleted.</param>
        public void RemoveGroup(long id, bool forceLastGroupDelete = false)
        {
            //get the group based on the id
            List<CatalogGroup> groups = new List<CatalogGroup>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                groups = new List<CatalogGroup>(NHibernate.Criterion.DetachedCriteria.For<CatalogGroup>()
                    .Add(NHibernate.Criterion.Restrictions.IdEq(id))
                    .GetExecutableCriteria(session).List<CatalogGroup>());
            }
            // First() throws if no group has this id.
            CatalogGroup group = groups.First();

            // A group that still has users is refused. This is why site removal deletes users
            // before groups.
            int userCount = GroupHasUsers(group.Id);
            if (userCount > 0)
            {
                throw new Exception("Failed to remove group. The group contains users.");
            }

            // forceLastGroupDelete skips the last-group check. RemoveSite and DeleteSite set it so
            // a site's final group can go.
            if (!forceLastGroupDelete)
            {
                if (IsLastGroup(group))
                {
                    throw new Exception("Cannot remove last group");
                }
            }

            //first remove all the sharing rules
            var layerAccesses = GetLayerAccessesAsync(new List<long>(), null, group.Id, null, true).GetAwaiter().GetResult();
            // The group's layer access rules are deleted before the group row. Both async calls
            // are blocked on synchronously.
            RemoveLayersAccessesAsync(layerAccesses).GetAwaiter().GetResult();

            if (group != null)
                _CatalogDB.RemoveItems(new List<CatalogGroup>() { group });
        }

        //Key Function to determine if this group is the last group(s)
        //If it is the last group, then don't remove or deactivate it
        //Otherwise it will be the chicken and egg problem.
        //you can't remove group because no group exists. But before
        //you create new group, user need to be created as well, however,
        //user need to be associated with groups.
        public bool IsLastGroup(CatalogGroup group)
        {
            // Loads every group of the group's site. The result is true only if there is exactly
            // one and it has this group's Id, so a site whose single group has a different Id
            // gives false.
            List<CatalogGroup> groups = new List<CatalogGroup>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                groups = new List<CatalogGroup>(NHibernate.Criterion.DetachedCriteria.For<CatalogGroup>()
                   .CreateAlias("Site", "s")
                   .Add(NHibernate.Criterion.Restrictions.Eq("s.Id", group.Site.Id))
                   .GetExecutableCriteria(session).List<CatalogGroup>());
            }
            if (groups.Count() == 1)
            {
                if (groups.First().Id == group.Id)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region User API
        /// <summary>
        /// Get a user based on their ID
        /// </summary>
        /// <param name="userId">The ID of the user to find</param>
        /// <returns>The User object. Or null if not found</returns>
        public CatalogUser GetUser(long userId)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(NHibernate.Criterion.DetachedCriteria.For<CatalogUser>()
                .Add(NHibernate.Criterion.Restrictions.IdEq(userId))
                .GetExecutableCriteria(session).List<CatalogUser>());
            }
            // Null when the id is unknown.
            if (users.Count() != 1)
            {
                return null;
            }

            return users.First();
        }

        /// <summary>
        /// Username matches ignore case. The match is limited to the given site unless
        /// permissionType is SuperAdmin; a null permissionType still applies the site filter.
        /// Duplicate matches give null.
        /// </summary>
        public CatalogUser GetUser(CatalogSite site, string username, UserPermissionType? permissionType = null)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var detached = NHibernate.Criterion.DetachedCriteria.For<CatalogUser>()
                .CreateAlias("Site", "s")
                .Add(NHibernate.Criterion.Restrictions.Eq("Username", username).IgnoreCase());
                // Without the site filter, the same username in two sites gives two rows, so null
                // is returned.
                if (permissionType != UserPermissionType.SuperAdmin)
                {
                    detached.Add(NHibernate.Criterion.Restrictions.Eq("s.Id", site.Id));
                }
                users = new List<CatalogUser>(detached.GetExecutableCriteria(session).List<CatalogUser>());
            }
            if (users.Count() != 1)
            {
                return null;
            }

            return users.First();
        }

        /// <summary>
        /// Accepts "user" or "site:user", trimmed, with both parts matched case-insensitively. "
        /// North:admin " splits into ["North", "admin"] and is looked up as user "admin" in site
        /// "North". A bare username searches all sites and gives null if it exists in more than
        /// one. Parts after the second are ignored.
        /// </summary>
        public CatalogUser GetUser(string siteUserString)
        {
            var strSplit = siteUserString?.Trim().Split(':', StringSplitOptions.RemoveEmptyEntries);
            // strSplit is null only when the input string is null.
            if (strSplit == null) return null;

            List<CatalogUser> users = new List<CatalogUser>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                NHibernate.Criterion.DetachedCriteria detached = null;
                if (strSplit.Length == 1)
                    detached = NHibernate.Criterion.DetachedCriteria.For<CatalogUser>()
                        .Add(NHibernate.Criterion.Restrictions.Eq("Username", strSplit[0]).IgnoreCase());
                else
                {
                    detached = NHibernate.Criterion.DetachedCriteria.For<CatalogUser>()
                    .CreateAlias("Site", "s")
                    .Add(NHibernate.Criterion.Restrictions.Eq("s.Name", strSplit[0]).IgnoreCase())
                    .Add(NHibernate.Criterion.Restrictions.Eq("Username", strSplit[1]).IgnoreCase());
                }
                users = new List<CatalogUser>(detached.GetExecutableCriteria(session).List<CatalogUser>());
            }
            if (users.Count() != 1)
            {
                return null;
            }

            return users.First();
        }

        /// <summary>
        /// The site is ignored; the match is on username and on Permission equal to a SuperAdmin
        /// permission.
        /// </summary>
        public CatalogUser GetAdminUser(string username)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(NHibernate.Criterion.DetachedCriteria.For<CatalogUser>()
                .Add(NHibernate.Criterion.Restrictions.Eq("Username", username).IgnoreCase())
                .Add(NHibernate.Criterion.Restrictions.Eq("Permission", new UserPermission(UserPermissionType.SuperAdmin)))
                .GetExecutableCriteria(session).List<CatalogUser>());
            }
            if (users.Count() != 1)
            {
                return null;
            }

            return users.First();
        }

        /// <summary>
        /// Get a list of user(s) based on string1 or string2
        /// </summary>
        /// <param name="idx">1:string1/2:string2</param>
        /// <param name="str">capability</param>
        /// <param name="isContained">true: search within the string; false: do a search for exact match</param>
        /// <returns>The list of user(s)</returns>
        public List<CatalogUser> GetUserByString(CatalogSite site, int idx, string str, bool isContained)
        {
            // Any idx other than 1 or 2 gives an empty list with no query.
            if (idx != 1 && idx != 2)
            {
                return new List<CatalogUser>();
            }

            List<CatalogUser> users = new List<CatalogUser>();
            NHibernate.Criterion.DetachedCriteria criteria = NHibernate.Criterion.DetachedCriteria.For<CatalogUser>()
                .CreateAlias("Site", "s")
                .Add(NHibernate.Criterion.Restrictions.Eq("s.Id", site.Id));

            // idx selects the String1 or String2 column. isContained picks a case-insensitive
            // substring match, or else a case-insensitive exact match, always limited to non-null
            // values within the site.
            if (idx == 1)
            {
                if (isContained)
                {
                    criteria = criteria.Add(NHibernate.Criterion.Restrictions.And(
                        NHibernate.Criterion.Restrictions.IsNotNull("String1"),
                        NHibernate.Criterion.Restrictions.InsensitiveLike("String1", str, NHibernate.Criterion.MatchMode.Anywhere)));
                } else
                {
                    criteria = criteria.Add(NHibernate.Criterion.Restrictions.And(
                        NHibernate.Criterion.Restrictions.IsNotNull("String1"),
                        NHibernate.Criterion.Restrictions.Eq("String1", str).IgnoreCase()));
                }
            } else if (idx == 2)
            {
                if (isContained)
                {
                    criteria = criteria.Add(NHibernate.Criterion.Restrictions.And(
                        NHibernate.Criterion.Restrictions.IsNotNull("String2"),
                        NHibernate.Criterion.Restrictions.InsensitiveLike("String2", str, NHibernate.Criterion.MatchMode.Anywhere)));
                }
                else
                {
                    criteria = criteria.Add(NHibernate.Criterion.Restrictions.And(
                        NHibernate.Criterion.Restrictions.IsNotNull("String2"),
                        NHibernate.Criterion.Restrictions.Eq("String2", str).IgnoreCase()));
                }
            }

            // The criteria are built before the session opens and executed inside it.
            using (var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
            }
            return users.ToList();
        }

        public CatalogUser GetUserByToken(string token)
        {
            // Returns null when GetUsersByToken finds no user for the token.
            return GetUsersByToken(new List<string> { token }).FirstOrDefault();
        }
        #endregion
    }
}

/*
 * Provides the catalog's read and write operations for per-site settings, user permission records,
 * two kinds of configuration files, tasks, formal metadata, the cluster setting and categories.
 * Every read opens its own NHibernate stateless session, builds a DetachedCriteria, copies the
 * results into a list and disposes the session before returning, so returned entities carry no
 * change tracking. Writes go through the _CatalogDB helper's AddItems, UpdateItems, RemoveItems or
 * UpdateTableDirect, each given a list, so single items are wrapped first. Category methods build
 * URL-encoded, backslash-separated paths from a parent's path and compare them case-insensitively
 * to detect duplicate names.
 */
using NHibernate;
using NHibernate.Criterion;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System.Collections.Generic;
using System.Linq;

namespace Catalog.Model
{
    public partial class CatalogAPI
    {
        #region Settings

        /// <summary>
        /// Returns one site's settings, optionally paged. A null or non-positive skipRecords or
        /// maxRecords leaves that bound off. For example, skipRecords 20 and maxRecords 10 return
        /// at most ten rows starting after the first twenty. The criteria set no ordering, so which
        /// rows fall on a page depends on the database's row order.
        /// </summary>
        public List<Settings> GetSettings(CatalogSite site, int? skipRecords = null, int? maxRecords = null)
        {
            List<Settings> settings = new List<Settings>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // The inner join on the Site alias keeps only settings whose site id equals
                // site.Id. A null site throws here, before any query runs.
                DetachedCriteria criteria = DetachedCriteria.For<Settings>().CreateAlias("Site", "s", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("s.Id", site.Id));
                if (skipRecords != null && skipRecords > 0)
                {
                    criteria.SetFirstResult(skipRecords.Value);
                }
                if (maxRecords != null && maxRecords > 0)
                {
                    criteria.SetMaxResults(maxRecords.Value);
                }
                settings = new List<Settings>(criteria
                    .GetExecutableCriteria(session)
                    .List<Settings>());
            }
            return settings;
        }

        /// <summary>
        /// Looks up a setting by its exact key. With a site, only that site's row can match. With a
        /// null site, the key is matched across all sites and the first row returned wins. Returns
        /// null when nothing matches.
        /// </summary>
        public Settings GetSettings(CatalogSite site, string key)
        {
            List<Settings> settings = new List<Settings>();

            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                DetachedCriteria criteria = DetachedCriteria.For<Settings>().Add(Restrictions.Eq("Key", key));
                // The site filter is optional here, unlike the paged overload, which always
                // requires a site.
                if (site != null)
                {
                    criteria = criteria.CreateAlias("Site", "s", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("s.Id", site.Id));
                }
                settings = new List<Settings>(criteria
                    .GetExecutableCriteria(session)
                    .List<Settings>());
            }
            return settings.FirstOrDefault();
        }

        /// <summary>
        /// Returns settings across all sites whose RowModifiedAt is set and strictly later than
        /// minDateTime. A row stamped exactly at minDateTime is excluded, so passing the previous
        /// call's cutoff does not return that boundary row again.
        /// </summary>
        public List<Settings> GetModifiedSettings(DateTime minDateTime)
        {
            List<Settings> settings = new List<Settings>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                settings = new List<Settings>(DetachedCriteria.For<Settings>().Add(
                    Restrictions.And(
                        Restrictions.IsNotNull("RowModifiedAt"), Restrictions.Gt("RowModifiedAt", minDateTime)
                        )
                    )
                    .GetExecutableCriteria(session)
                    .List<Settings>());
            }
            return settings;
        }

        /// <summary>
        /// An empty list skips the database call. A null list throws on the Count check.
        /// </summary>
        public void AddSettings(List<Settings> items)
        {
            if (items.Count > 0)
            {
                _CatalogDB.AddItems<Settings>(items);
            }
        }

        /// <summary>
        /// Same guard as AddSettings: nothing is sent for an empty list, and a null list throws.
        /// </summary>
        public void UpdateSettings(List<Settings> items)
        {
            if (items.Count > 0)
            {
                _CatalogDB.UpdateItems<Settings>(items);
            }
        }

        #endregion

        #region User Operation
        /// <summary>
        /// Returns every UserPermission row without filtering or paging. The list is built inside
        /// the using block, so the query runs before the session is disposed.
        /// </summary>
        public List<UserPermission> GetPermissions()
        {
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return new List<UserPermission>(DetachedCriteria.For<UserPermission>()
                    .GetExecutableCriteria(session)
                    .List<UserPermission>());
            }
        }
        /// <summary>
        /// Fetches a credential by primary key. Returns null when no row has that id.
        /// </summary>
        public UserCredential GetCredential(Int64 id)
        {
            List<UserCredential> _credentials = new List<UserCredential>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                _credentials = new List<UserCredential>(DetachedCriteria.For<UserCredential>().Add(Restrictions.IdEq(id))
                .GetExecutableCriteria(session)
                .List<UserCredential>());
            }
            if (_credentials != null)
                return _credentials.FirstOrDefault();
            return null;
        }
        /// <summary>
        /// Fetches a publish level by primary key. Returns null when the id is unknown.
        /// </summary>
        public PublishLevel GetPublishLevel(Int64 id)
        {
            List<PublishLevel> publishs = new List<PublishLevel>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                publishs = new List<PublishLevel>(DetachedCriteria.For<PublishLevel>().Add(Restrictions.IdEq(id))
                .GetExecutableCriteria(session)
                .List<PublishLevel>());
            }
            if (publishs != null)
                return publishs.FirstOrDefault();
            return null;
        }
        /// <summary>
        /// Fetches a permission by primary key. FirstOrDefault yields null when the id is absent.
        /// </summary>
        public UserPermission GetUserPermission(Int64 id)
        {
            List<UserPermission> userPermissions = new List<UserPermission>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                userPermissions = new List<UserPermission>(DetachedCriteria.For<UserPermission>().Add(Restrictions.IdEq(id))
                .GetExecutableCriteria(session)
                .List<UserPermission>());
            }
            return userPermissions.FirstOrDefault();
        }
        #endregion

        #region TE4W Config

        public string GetBaseTE4WConfigXml()
        {
            return @"<kml xmlns=""http://www.opengis.net/kml/2.2"" xmlns:sx=""http://www.vendor-globe.example/kml/ext"" xmlns:gx=""http://www.google.com/kml/ext/2.2"">
	<Document>
		<ScreenOverlay>                                                                           
			<visibility>true</visibility>                                                           
			<Icon>                                                                                  
				<href/>                                                                         
			</Icon>                                                                                 
			<overlayXY x=""1"" y=""0"" xunits=""fraction"" yunits=""fraction""/>                            
			<screenXY x=""10"" y=""10"" xunits=""insetPixels"" yunits=""insetPixels""/>                     
		</ScreenOverlay>                                                                          
		<sx:startupProjectKMLParsing>true</sx:startupProjectKMLParsing>                           
		<sx:Layout>                                                                               
			<sx:StatusBar>                                                                          
				<visibility>true</visibility>                                                         
				<sx:displayLocation>true</sx:displayLocation>                                         
				<sx:copyrightText/>                                                 
			</sx:StatusBar>                                                                         
			<sx:SearchBox>                                                                          
				<visibility>true</visibility>                                                         
				<sx:searchProvider/>                                                
			</sx:SearchBox>                                                                         
		</sx:Layout>                                                                              
		<sx:useNotOptimizedSLTerrain16>true</sx:useNotOptimizedSLTerrain16>
        <sx:depthTestAgainstTerrainNEW>true</sx:depthTestAgainstTerrainNEW>
	</Document>                                                                                 
</kml>";
        }

        /// <summary>
        /// Fetches a TE4W configuration by primary key; the parameter is named catalogId but is
        /// used as the entity id. Returns null when there is no such row. RemoveTE4WConfigFile
        /// relies on this lookup.
        /// </summary>
        public TE4WConfigFile GetTE4WConfig(Int64 catalogId)
        {
            List<TE4WConfigFile> te4wConfig = new List<TE4WConfigFile>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                te4wConfig = new List<TE4WConfigFile>(DetachedCriteria.For<TE4WConfigFile>().Add(Restrictions.IdEq(catalogId))
                    .GetExecutableCriteria(session)
                    .List<TE4WConfigFile>());
            }
            if (te4wConfig != null)
                return te4wConfig.FirstOrDefault();
            return null;
        }

        /// <summary>
        /// Loads every base configuration for all sites and chooses one in memory. A base
        /// configuration belonging to the given site is returned first. If none belongs to the
        /// site, the result is null when there are zero or one base configurations. With two or
        /// more, the first in query order is returned. For example, base configurations for sites 3
        /// and 5 with site 7 requested return the site 3 row; a single base configuration for site
        /// 3 returns null.
        /// </summary>
        public TE4WConfigFile GetDefaultTE4WConfig(CatalogSite site)
        {
            List<TE4WConfigFile> configs = new List<TE4WConfigFile>();

            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                configs = new List<TE4WConfigFile>(DetachedCriteria.For<TE4WConfigFile>().Add(Restrictions.Eq("IsBaseConfig", true))
                .GetExecutableCriteria(session)
                .List<TE4WConfigFile>());
            }

            // Reads x.Site.Id on each loaded row after the session is closed, and site.Id on the
            // argument, so a null site throws here.
            TE4WConfigFile siteConfig = configs.FirstOrDefault(x => x.Site.Id == site.Id);
            if (siteConfig != null)
            {
                return siteConfig;
            }
            else if (configs.Count() <= 1)            
            {
                return null;
            }
            else
            {
                return configs.First();
            }
        }

        /// <summary>
        /// Returns a site's configuration by name, matched case-insensitively. A null configName
        /// drops the name filter, so the site's configuration is returned only if the site has
        /// exactly one. The result is null when zero or several rows match; two configurations
        /// named "Main" and "main" on one site both match, so the result is null.
        /// </summary>
        public TE4WConfigFile GetTE4WConfig(CatalogSite site, string configName)
        {
            List<TE4WConfigFile> configs = new List<TE4WConfigFile>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                DetachedCriteria criteria = DetachedCriteria.For<TE4WConfigFile>()
                    .CreateAlias("Site", "s")
                    .Add(Restrictions.Eq("s.Id", site.Id));
                if (configName != null)
                {
                    criteria = criteria.Add(Restrictions.Eq("Name", configName).IgnoreCase());
                }
                configs = new List<TE4WConfigFile>(criteria
                    .GetExecutableCriteria(session)
                    .List<TE4WConfigFile>());
            }
            if (configs.Count() != 1) return null;
            return configs.First();                      
        }

        /// <summary>
        /// Returns all TE4W configurations for one site, in database order, without paging.
        /// </summary>
        public List<TE4WConfigFile> GetTE4WConfigs(CatalogSite site)
        {
            List<TE4WConfigFile> configs = new List<TE4WConfigFile>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                configs = new List<TE4WConfigFile>(DetachedCriteria.For<TE4WConfigFile>()
                    .CreateAlias("Site", "s")
                    .Add(Restrictions.Eq("s.Id", site.Id))
                    .GetExecutableCriteria(session)
                    .List<TE4WConfigFile>());
            }
            return configs;
        }

        /// <summary>
        /// A null item is ignored. Otherwise the item is wrapped in a one-element list, because the
        /// store helper takes lists.
        /// </summary>
        public void AddTE4WConfigFile(TE4WConfigFile item)
        {
            if (item == null) return;

            _CatalogDB.AddItems<TE4WConfigFile>(new List<TE4WConfigFile>() { item });
        }

        /// <summary>
        /// Ignores null, and otherwise sends the single item through the list-based update helper.
        /// </summary>
        public void UpdateTE4WConfigFile(TE4WConfigFile item)
        {
            if (item == null) return;

            _CatalogDB.UpdateItems<TE4WConfigFile>(new List<TE4WConfigFile>() { item });
        }

        /// <summary>
        /// Reloads the configuration by id before removing it, so an unknown id does nothing. The
        /// entity passed to RemoveItems is the freshly loaded one.
        /// </summary>
        public void RemoveTE4WConfigFile(Int64 catalogId)
        {
            TE4WConfigFile configFile = GetTE4WConfig(catalogId);
            if (configFile == null) return;

            _CatalogDB.RemoveItems<TE4WConfigFile>(new List<TE4WConfigFile>() { configFile });
        }
        #endregion

        #region TEF Config
        /// <summary>
        /// Fetches a TEF configuration by primary key. Returns null when the id is unknown.
        /// </summary>
        public TEFConfigFile GetTEFConfig(Int64 catalogId)
        {
            List<TEFConfigFile> TefConfigs = new List<TEFConfigFile>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                TefConfigs = new List<TEFConfigFile>(DetachedCriteria.For<TEFConfigFile>().Add(Restrictions.IdEq(catalogId))
                    .GetExecutableCriteria(session)
                    .List<TEFConfigFile>());
            }
            if (TefConfigs != null)
                return TefConfigs.FirstOrDefault();
            return null;
        }
        /// <summary>
        /// Takes a raw site id instead of a CatalogSite, so callers without a loaded site object
        /// can use it. ToList runs the query before the session is disposed.
        /// </summary>
        public List<TEFConfigFile> GetTEFsConfigBySite(Int64 siteId)
        {
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return DetachedCriteria.For<TEFConfigFile>()
                        .CreateAlias("Site", "s")
                        .Add(Restrictions.Eq("s.Id", siteId))
                        .GetExecutableCriteria(session)
                        .List<TEFConfigFile>()
                        .ToList();
            }
        }
        /// <summary>
        /// Uses the same selection rule as GetDefaultTE4WConfig. The site's own base configuration
        /// wins. Without one, zero or one base configuration gives null, and two or more give the
        /// first in query order.
        /// </summary>
        public TEFConfigFile GetDefaultTEFConfig(CatalogSite site)
        {
            List<TEFConfigFile> configs = new List<TEFConfigFile>();

            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                configs = new List<TEFConfigFile>(DetachedCriteria.For<TEFConfigFile>().Add(Restrictions.Eq("IsBaseConfig", true))
                .GetExecutableCriteria(session)
                .List<TEFConfigFile>());
            }

            TEFConfigFile siteConfig = configs.FirstOrDefault(x => x.Site.Id == site.Id);
            if (siteConfig != null)
            {
                return siteConfig;
            }
            else if (configs.Count() <= 1)
            {
                return null;
            }
            else
            {
                return configs.First();
            }
        }

        /// <summary>
        /// Case-insensitive name lookup within a site. A null name matches every configuration of
        /// the site, and only a lone configuration is returned. Any result other than exactly one
        /// row gives null.
        /// </summary>
        public TEFConfigFile GetTEFConfig(CatalogSite site, string configName)
        {
            List<TEFConfigFile> configs = new List<TEFConfigFile>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                DetachedCriteria criteria = DetachedCriteria.For<TEFConfigFile>()
                    .CreateAlias("Site", "s")
                    .Add(Restrictions.Eq("s.Id", site.Id));
                if (configName != null)
                {
                    criteria = criteria.Add(Restrictions.Eq("Name", configName).IgnoreCase());
                }
                configs = new List<TEFConfigFile>(criteria
                    .GetExecutableCriteria(session)
                    .List<TEFConfigFile>());
            }
            if (configs.Count() != 1) return null;
            return configs.First();
        }

        /// <summary>
        /// Returns the configuration only if its id matches and it belongs to the given site, so an
        /// id from another site yields null. SetMaxResults(1) limits the result to one row, and
        /// UniqueResult returns null when nothing matches.
        /// </summary>
        public TEFConfigFile GetTEFConfig(CatalogSite site, long catalogId)
        {
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                TEFConfigFile teFConfigFile = DetachedCriteria.For<TEFConfigFile>()
                    .CreateAlias("Site", "s")
                    .Add(Restrictions.Eq("s.Id", site.Id))
                    .Add(Restrictions.Eq("Id", catalogId))
                    .SetMaxResults(1)
                    .GetExecutableCriteria(session)
                    .UniqueResult<TEFConfigFile>();

                return teFConfigFile;
            }
        }

        /// <summary>
        /// Returns all TEF configurations for the site, unpaged and in database order.
        /// </summary>
        public List<TEFConfigFile> GetTEFConfigs(CatalogSite site)
        {
            List<TEFConfigFile> configs = new List<TEFConfigFile>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                configs = new List<TEFConfigFile>(DetachedCriteria.For<TEFConfigFile>()
                    .CreateAlias("Site", "s")
                    .Add(Restrictions.Eq("s.Id", site.Id))
                    .GetExecutableCriteria(session)
                    .List<TEFConfigFile>());
            }
            return configs;
        }

        /// <summary>
        /// A null item is ignored. A non-null item is placed in a new single-element list for
        /// AddItems.
        /// </summary>
        public void AddTEFConfigFile(TEFConfigFile item)
        {
            if (item == null) return;
            List<TEFConfigFile> list = new List<TEFConfigFile>();
            list.Add(item);
            _CatalogDB.AddItems<TEFConfigFile>(list);
        }

        /// <summary>
        /// Ignores null and updates a single item through the list-based helper.
        /// </summary>
        public void UpdateTEFConfigFile(TEFConfigFile item)
        {
            if (item == null) return;
            List<TEFConfigFile> list = new List<TEFConfigFile>();
            list.Add(item);
            _CatalogDB.UpdateItems<TEFConfigFile>(list);
        }

        /// <summary>
        /// Loads the configuration by id first, so a missing id ends without calling the store.
        /// </summary>
        public void RemoveTEFConfigFile(Int64 catalogId)
        {
            TEFConfigFile TEFConfigFile = GetTEFConfig(catalogId);
            if (TEFConfigFile == null) return;
            _CatalogDB.RemoveItems<TEFConfigFile>(new List<TEFConfigFile>() { TEFConfigFile });
        }

        /// <summary>
        /// Removes the given instance directly, without reloading it and without a null check.
        /// </summary>
        public void RemoveTEFConfigFile(TEFConfigFile catalogTefItem)
        {
            _CatalogDB.RemoveItems<TEFConfigFile>(new List<TEFConfigFile>() { catalogTefItem });
        }
        #endregion

        #region Tasks

        /// <summary>
        /// Filters tasks by TaskName and ItemId, each exact and each applied only when non-null.
        /// With both null, every task is returned. Both filters together require both to match.
        /// </summary>
        public List<SGTask> GetTasks(string taskName = null, string itemId = null)
        {
            List<SGTask> tasks = new List<SGTask>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                DetachedCriteria criteria = DetachedCriteria.For<SGTask>();

                if (taskName != null)
                {
                    criteria = criteria.Add(Restrictions.Eq("TaskName", taskName));
                }
                if (itemId != null)
                {
                    criteria = criteria.Add(Restrictions.Eq("ItemId", itemId));
                }
                tasks = new List<SGTask>(criteria
                .GetExecutableCriteria(session)
                .List<SGTask>());
            }
            return tasks;
        }

        /// <summary>
        /// Uses the same filters as GetTasks but returns only the last row of the list. No ordering
        /// is requested, so "last" follows the database's return order. Returns null when nothing
        /// matches.
        /// </summary>
        public SGTask GetTask(string taskName = null, string itemId = null)
        {
            List<SGTask> tasks = new List<SGTask>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                DetachedCriteria criteria = DetachedCriteria.For<SGTask>();

                if (taskName != null)
                {
                    criteria = criteria.Add(Restrictions.Eq("TaskName", taskName));
                }
                if (itemId != null)
                {
                    criteria = criteria.Add(Restrictions.Eq("ItemId", itemId));
                }
                tasks = new List<SGTask>(criteria
                .GetExecutableCriteria(session)
                .List<SGTask>());
            }
            return tasks.LastOrDefault();
        }

        /// <summary>
        /// Skips the store call for an empty list; a null list throws on Count.
        /// </summary>
        public void AddTasks(List<SGTask> items)
        {
            if (items.Count > 0)
            {
                _CatalogDB.AddItems<SGTask>(items);
            }
        }

        /// <summary>
        /// Skips the store call for an empty list; a null list throws on Count.
        /// </summary>
        public void UpdateTasks(List<SGTask> items)
        {
            if (items.Count > 0)
            {
                _CatalogDB.UpdateItems<SGTask>(items);
            }
        }
        #endregion

        #region Formal meta data list
        /// <summary>
        /// Fetches formal metadata by primary key, or null if absent.
        /// </summary>
        public FormalMetadata GetMetadata(long id)
        {
            IList<FormalMetadata> metadata = new List<FormalMetadata>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                metadata = new List<FormalMetadata>(DetachedCriteria.For<FormalMetadata>()
                .Add(Restrictions.IdEq(id))
                .GetExecutableCriteria(session)
                .List<FormalMetadata>());
            }
            return metadata.FirstOrDefault();
        }

        /// <summary>
        /// Wraps the single item so it goes through the same per-item existence check as
        /// RemoveMetadatas.
        /// </summary>
        public void RemoveMetadata(FormalMetadata item)
        {
            RemoveMetadatas(new List<FormalMetadata>() { item });
        }

        /// <summary>
        /// Checks each item's id against the database, one query per item, and removes only items
        /// whose id still exists. Items already gone are dropped from the batch instead of being
        /// sent to RemoveItems. An empty input returns before any query.
        /// </summary>
        public void RemoveMetadatas(List<FormalMetadata> items)
        {
            if (items.Count == 0)
            {
                return;
            }
            List<FormalMetadata> formals = new List<FormalMetadata> { };
            foreach (var item in items)
            {
                var temp = GetMetadata(item.Id);
                if (temp != null) 
                {
                    // The caller's instance is added, not the reloaded temp object.
                    formals.Add(item);
                }
            }
            _CatalogDB.RemoveItems<FormalMetadata>(formals);
        }
        #endregion

        #region Settings
        /// <summary>
        /// Returns the first ClusterSetting row. First throws InvalidOperationException when the
        /// table is empty, so callers need at least one row present. Extra rows are ignored, in
        /// database order.
        /// </summary>
        public ClusterSetting GetClusterSetting()
        {
            List<ClusterSetting> settings = new List<ClusterSetting>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                settings = new List<ClusterSetting>(DetachedCriteria.For<ClusterSetting>()
                .GetExecutableCriteria(session)
                .List<ClusterSetting>());
            }
            return settings.First();
        }

        /// <summary>
        /// Ignores null. Writes through UpdateTableDirect with an Entity list, a different helper
        /// from the UpdateItems used elsewhere in this class.
        /// </summary>
        public void UpdateClusterSetting(ClusterSetting item)
        {
            if (item == null) return;
            _CatalogDB.UpdateTableDirect(new List<Entity>() { item });
        }
        #endregion

        #region Categories

        /// <summary>
        /// Returns null unless exactly one row has the id, so an unknown id gives null rather than
        /// an exception.
        /// </summary>
        public Category GetCategory(long id)
        {
            List<Category> categories = new List<Category>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                categories = new List<Category>(DetachedCriteria.For<Category>()
                        .Add(Restrictions.IdEq(id))
                        .GetExecutableCriteria(session)
                        .List<Category>());
            }
            if (categories.Count() != 1) return null;
            return categories.First();
        }

        /// <summary>
        /// Returns null for a null site rather than an empty list. Paging follows GetSettings:
        /// positive skip and max values are applied, and anything else is ignored.
        /// </summary>
        public List<Category> GetCategories(CatalogSite site, int? skipRecords = null, int? maxRecords = null)
        {
            if (site == null) return null;
            List<Category> categories = new List<Category>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                DetachedCriteria criteria = DetachedCriteria.For<Category>()
                    .CreateAlias("Site", "s")
                    .Add(Restrictions.Eq("s.Id", site.Id));
                if (skipRecords != null && skipRecords > 0)
                {
                    criteria.SetFirstResult(skipRecords.Value);
                }
                if (maxRecords != null && maxRecords > 0)
                {
                    criteria.SetMaxResults(maxRecords.Value);
                }
                categories = new List<Category>(criteria
                    .GetExecutableCriteria(session)
                    .List<Category>());
            }
            return categories;
        }

        /// <summary>
        /// Builds the path the name would have under parentId and checks it against every category
        /// of the site, ignoring case. For example, "Road Map" under a parent with path "Maps"
        /// becomes "Maps\Road+Map", which matches an existing "maps\road+map". Throws when the name
        /// is empty or longer than 256 characters after trimming.
        /// </summary>
        public bool IsCategoryNameExists(CatalogSite site, string name, long? parentId)
        {
            string pathToCheck = BuildCategoryPath(name, parentId);
            // Loads all of the site's categories and compares in memory. ToLower on both sides
            // makes the match case-insensitive.
            return GetCategories(site).Exists(x => x.Path.ToLower() == pathToCheck.ToLower());
        }

        /// <summary>
        /// Resolves the category's decoded name and checks whether that name would collide under
        /// parentId. This supports moving a category. The category itself is not excluded, so
        /// moving it back under its current parent reports a match.
        /// </summary>
        public bool IsCategoryNameExists(CatalogSite site, long categoryId, long? parentId)
        {
            Category category = GetCategory(categoryId);            
            return IsCategoryNameExists(site,category.NameDecoded, parentId);
        }

        /// <summary>
        /// Checks a rename by rebuilding the path from the category's own ParentPath and the new
        /// name. The category's own id is excluded, so renaming to the same name, or changing only
        /// letter case, is not reported as a conflict.
        /// </summary>
        public bool IsRenamedCategoryExists(long categoryId, string newName)
        {
            Category category = GetCategory(categoryId);
            string pathToCheck = BuildCategoryPath(newName, category.ParentPath);
            return GetCategories(category.Site).Exists(x => x.Path.ToLower() == pathToCheck.ToLower() && x.Id != categoryId);
        }

        /// <summary>
        /// Resolves the parent's stored path from its id. A null parentId, or an id with no single
        /// matching category, gives a null parent path, which yields a top-level path.
        /// </summary>
        private string BuildCategoryPath(string decodedName, long? parentId)
        {
            Category parent = parentId != null ? GetCategory(parentId.Value) : null;
            return BuildCategoryPath(decodedName, parent?.Path);
        }

        /// <summary>
        /// Validates the name, URL-encodes the trimmed name and joins it to the parent path with a
        /// backslash. The parent path is used as stored, already encoded. Encoding turns a
        /// backslash inside a name into %5c, so a name cannot add path levels. For example, "a\b"
        /// under "Top" becomes "Top\a%5cb".
        /// </summary>
        private string BuildCategoryPath(string decodedName, string encodedParentPath)
        {
            // The length check runs on the untrimmed argument before encoding. An illegal length
            // throws a plain Exception with a localized message, and nothing is built.
            if (!CheckCategoryNameLength(decodedName))
            { 
                throw new Exception(Localization.L._("Categories_CategoryNameLengthIllegal"));
            }            

            string encodedName = System.Web.HttpUtility.UrlEncode(decodedName?.Trim() ?? "");
            string path = "";
            // A null, empty or whitespace-only parent path counts as no parent, and the encoded
            // name alone becomes the path.
            if (string.IsNullOrEmpty(encodedParentPath?.Trim() ?? ""))
            {
                path = encodedName;
            }
            else
            {
                path = encodedParentPath + @"\" + encodedName;
            }
            return path;
        }

        /// <summary>
        /// Accepts 1 to 256 characters after trimming. "   " fails because it trims to zero, and a
        /// 257-character name fails. The limit applies to the decoded name, so the encoded path
        /// segment can be longer. A null name throws.
        /// </summary>
        public bool CheckCategoryNameLength(string name)
        { 
            return name.Trim().Length > 0 && name.Trim().Length < 257;
        }

        /// <summary>
        /// Builds and validates the path first, so an illegal name throws before the order value is
        /// computed or anything is stored. CalcCategoryOrderValue receives the neighbouring order
        /// ids and the parent to place the new category. The returned instance is the same object
        /// handed to AddItems.
        /// </summary>
        public Category AddCategory(CatalogSite site, string name, long? parentId, long? beforeOrderId, long? afterOrderId)
        {
            string path = BuildCategoryPath(name,parentId);

            double orderValue = CalcCategoryOrderValue(site, beforeOrderId, afterOrderId, parentId);

            // Only Site, Path and OrderValue are set here. The name is held in encoded form inside
            // Path.
            Category category = new Category { Site = site, Path = path , OrderValue = orderValue };           

            _CatalogDB.AddItems<Category>(new List<Category>() { category });

            return category;
        }
        #endregion
    }
}

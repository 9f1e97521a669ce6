/*
 * Reads and removes catalog records through NHibernate criteria queries. Each method opens its own
 * stateless session from the current database context and disposes it before returning. Queries
 * are built per call with DetachedCriteria, and filters are added only for the arguments supplied.
 * Lookups over many ids split the id list into fixed-size chunks, so each IN restriction holds a
 * bounded number of values. Removal first collects the matching versionings inside a session, then
 * passes them to the catalog database's removal method after that session has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Catalog.Model;
using NHibernate;
using NHibernate.Criterion;
using System.Threading.Tasks;
using static Catalog.Model.CatalogAPI;

namespace Catalog.API
{
    public static class ApiSettings
    {
        /// <summary>
        /// Returns a single row count for T. Users and data sources are limited to Site.Id equal to
        /// siteId. Spatial items go through CriteriaHelper.CriteriaExcludedTypes. Any other type is
        /// counted unfiltered, and siteId is ignored.
        /// </summary>
        public static async Task<long> CountTotalRecordsAsync<T>(long? siteId = null) where T : class
        {
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // UniqueResult is synchronous, so it runs on the thread pool. The await sits
                // inside the using block, so the session stays open until the count returns.
                return await Task.Run(() =>
                {
                    var criteria = DetachedCriteria.For<T>()
                    .SetProjection(Projections.RowCountInt64());

                    // The type tests use exact equality, so a subclass of these types gets none of
                    // the filters below.
                    if (typeof(T) == typeof(CatalogUser))
                    {
                        criteria.Add(Restrictions.Eq("Site.Id", siteId));
                    }
                    else if (typeof(T) == typeof(CatalogDataSource))
                    {
                        criteria.Add(Restrictions.Eq("Site.Id", siteId));
                    }
                    else if (typeof(T) == typeof(Model.SpatialItem))
                    {
                        // The helper's return value replaces criteria, so its restrictions are
                        // kept.
                        criteria = CriteriaHelper.CriteriaExcludedTypes<T>(criteria);
                    }

                    return criteria
                   .GetExecutableCriteria(session)
                   .UniqueResult<long>(); // Efficiently get the total count
                });
            }
        }

        /// <summary>
        /// Matches ProjectVersionings through the linked CatalogItem Id against the spatial item Ids.
        /// A null list throws in Select before the empty check is reached.
        /// </summary>
        public static async Task<List<Model.ProjectVersionings>> GetVersionsAsync(List<Model.SpatialItem> spatialItems)
        {
            var spatialItemIds = spatialItems.Select(x => x.Id).ToList();

            // Check if spatialItemIds is empty or null, and return early if true
            if (spatialItemIds == null || spatialItemIds.Count == 0)
            {
                return new List<Model.ProjectVersionings>();
            }

            // Initialize a list to store the project versionings
            var projectVersionings = new List<Model.ProjectVersionings>();

            // Open a stateless session for querying
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Each chunk is a separate query, and results are appended in chunk order. For
                // example, 1,200 ids give chunks of 500, 500 and 200, which means three queries.
                // The inner join leaves out versionings with no linked CatalogItem.
                int chunkSize = 500;

                // Loop through the spatialItemIds in chunks of 500
                for (int i = 0; i < spatialItemIds.Count; i += chunkSize)
                {
                    // Get the subset of IDs for this chunk
                    var chunkIds = spatialItemIds.Skip(i).Take(chunkSize).ToList();

                    // Retrieve the relevant project versionings for this chunk
                    var chunkProjectVersionings = await DetachedCriteria.For<Model.ProjectVersionings>()
                        .CreateAlias("CatalogItem", "ci", NHibernate.SqlCommand.JoinType.InnerJoin)
                        .Add(Restrictions.In("ci.Id", chunkIds.ToArray())) // Get item versions for this chunk
                        .GetExecutableCriteria(session)
                        .ListAsync<Model.ProjectVersionings>();

                    // Add the retrieved project versionings to the result list
                    projectVersionings.AddRange(chunkProjectVersionings);
                }
            }

            return projectVersionings;
        }
        /// <summary>
        /// Deletes every ProjectVersionings whose FileRepository id is in the list. A null or empty
        /// list throws ArgumentException before any session opens. A chunkSize below 1 makes
        /// Enumerable.Chunk throw, and that exception is caught, logged and rethrown below.
        /// </summary>
        public static async Task RemoveProjectVersionsAsync(List<long> fileRepositoryIds, int chunkSize = 50)
        {
            if (fileRepositoryIds == null || fileRepositoryIds.Count == 0)
                throw new ArgumentException("The list of file repository IDs cannot be null or empty.");

            try
            {
                var projectVersionings = new List<ProjectVersionings>();

                using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    foreach (var chunk in fileRepositoryIds.Chunk(chunkSize))
                    {
                        // CreateAlias with no join type uses an inner join, so versionings without
                        // a FileRepository are never matched.
                        var chunkProjectVersionings = await DetachedCriteria.For<ProjectVersionings>()
                            .CreateAlias("FileRepository", "fr") // Create alias for FileRepository
                            .Add(Restrictions.In("fr.Id", chunk.ToArray())) // Filter based on IDs in this chunk
                            .GetExecutableCriteria(session)
                            .ListAsync<ProjectVersionings>();

                        // Add the retrieved project versionings to the result list
                        projectVersionings.AddRange(chunkProjectVersionings);
                    }
                }

                // Removal runs only when something matched, and only after the read session has
                // been disposed.
                if (projectVersionings.Any())
                    await _CatalogDB.RemoveItemsAsync<Model.ProjectVersionings>(projectVersionings);
            }
            catch (Exception ex)
            {
                // Log the error and rethrow
                Console.WriteLine("An error occurred: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
                // A bare throw rethrows the same exception with its original stack trace, so
                // callers still see the failure after it is logged.
                throw;
            }
        }
        /// <summary>
        /// All supplied filters are combined with AND. An empty or null key skips the key filter,
        /// and a null site skips the site filter. IsGlobalSetting false adds no restriction at all,
        /// so non-global settings are not singled out. For example, a site with IsGlobalSetting
        /// true returns only that site's rows that are flagged global.
        /// </summary>
        public static async Task<List<Settings>> GetSiteSettingsAsync(CatalogSite site, string? key = null, bool IsGlobalSetting = false)
        {
            List<Settings> result = new List<Settings>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                DetachedCriteria dc = DetachedCriteria.For<Settings>();
                if (!string.IsNullOrEmpty(key))
                {
                    dc = dc.Add(Restrictions.Eq("Key", key));
                }

                if (site != null)
                {
                    // The join is a left outer join, but the equality on s.Id still drops settings
                    // that have no site.
                    dc = dc.CreateAlias("Site", "s", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
                    dc.Add(Restrictions.Eq("s.Id", site.Id));
                }

                if (IsGlobalSetting)
                {
                    dc = dc.Add(Restrictions.Eq("IsGlobalSetting", IsGlobalSetting));
                }

                var resultInDB = await dc
                .GetExecutableCriteria(session)
                .ListAsync<Settings>();

                return new List<Settings>(resultInDB);
        }
        }

        /// <summary>
        /// Returns a site's own settings together with every global setting. The key filter, when
        /// given, is ANDed with that OR. A null site adds neither condition, so every setting is
        /// returned, filtered only by key if one is given.
        /// </summary>
        public static async Task<List<Settings>> GetSiteSettingsWithGlobalsAsync(CatalogSite site, string? key = null)
        {
            List<Settings> result = new List<Settings>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                DetachedCriteria dc = DetachedCriteria.For<Settings>();

                if (!string.IsNullOrEmpty(key))
                {
                    dc = dc.Add(Restrictions.Eq("Key", key));
                }

                if (site != null)
                {
                    dc = dc.CreateAlias("Site", "s", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
                    dc.Add(Restrictions.Disjunction()
                     .Add(Restrictions.Eq("s.Id", site.Id))
                    .Add(Restrictions.Eq("IsGlobalSetting", true)));
                }

                // Execute the query
                var resultInDB = await dc
                    .GetExecutableCriteria(session)
                    .ListAsync<Settings>();

                return new List<Settings>(resultInDB);
            }
        }

        /// <summary>
        /// Returns the versionings whose linked CatalogItem id equals layerId. The result is an
        /// empty list when none match.
        /// </summary>
        public static async Task<List<ProjectVersionings>> GetProjectVersionAsync(long layerId)
        {
            var result = new List<ProjectVersionings>();
            using (IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                result = new List<ProjectVersionings>(await DetachedCriteria.For<ProjectVersionings>()
                .CreateAlias("CatalogItem", "ci", NHibernate.SqlCommand.JoinType.InnerJoin)
                .Add(Restrictions.Eq("ci.Id", layerId))
                .GetExecutableCriteria(session)
                .ListAsync<ProjectVersionings>());
            }
            return result;
        }
    }

}

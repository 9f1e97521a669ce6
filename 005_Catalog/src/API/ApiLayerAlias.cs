/*
 * Stores and looks up layer aliases, each attached to a site. Spatial items refer to up to two
 * aliases through Alias1 and Alias2. Most lookups open a stateless session and run an NHibernate
 * criteria query filtered by site, by alias text or by Id, and return null when nothing matches.
 * IsAliasInDifferentLayer uses raw SQL to find other spatial items that already use an alias name,
 * applying the global and site-specific scope rules. The bulk add, update and remove methods hand
 * their lists directly to CatalogAPI._CatalogDB.
 */
using IxvaTo.Common;
using Catalog.Model;
using Npgsql;
using System.Data.Common;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Param;
using NHibernate.SqlCommand;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Transform;

namespace Catalog.API
{
    public static class ApiLayerAlias
    {
        /// <summary>
        /// A null list is ignored, but an empty list is still passed to AddItemsAsync. The same
        /// holds for the remove and update methods below.
        /// </summary>
        public static async Task InsertAliasesAsync(List<LayerAlias> items)
        {
            if (items == null)
            {
                return;
            }
            await CatalogAPI._CatalogDB.AddItemsAsync<LayerAlias>(items);
        }

        public static async Task<List<LayerAlias>> GetAliasesAsync(long siteId)
        {
            List<LayerAlias> alias = new List<LayerAlias>();
            DetachedCriteria criteria = DetachedCriteria.For<LayerAlias>()
                                       .CreateAlias("Site", "_Site")
                                       .Add(Restrictions.Eq("_Site.Id", siteId));

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                alias = await Task.Run(() => criteria.GetExecutableCriteria(session).List<LayerAlias>() as List<LayerAlias>);
            }
            return alias;
        }

        /// <summary>
        /// Although the join is left outer, the filter on s.Id keeps only aliases tied to the given
        /// site.
        /// </summary>
        public static async Task<List<LayerAlias>> GetAliasesBySiteAsync(CatalogSite site)
        {
            List<LayerAlias> alias = new List<LayerAlias>();

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                alias = new List<LayerAlias>
                (
                await DetachedCriteria.For<LayerAlias>()
                 .CreateAlias("Site", "s", JoinType.LeftOuterJoin)
                 .Add(Restrictions.Eq("s.Id", site.Id))
                 .GetExecutableCriteria(session).ListAsync<LayerAlias>());
            }
            return alias;
        }

        /// <summary>
        /// Trims the name and compares it case-insensitively, so " Roads " matches "roads".
        /// SetMaxResults(1) limits the query to one row, so UniqueResult does not fail when a site
        /// holds duplicate aliases. A null name throws at Trim.
        /// </summary>
        public static async Task<LayerAlias> GetLayerAliasByNameAsync(long siteId, string name)
        {
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                LayerAlias aliasResult = await DetachedCriteria.For<LayerAlias>()
                 .CreateAlias("Site", "s", JoinType.InnerJoin)
                 .Add(Restrictions.Eq("s.Id", siteId))
                 .Add(Restrictions.Eq("Alias", name.Trim()).IgnoreCase())
                 .SetMaxResults(1)
                 .GetExecutableCriteria(session).UniqueResultAsync<LayerAlias>();

                return aliasResult;
            }
        }

        /// <summary>
        /// Each returned tuple describes one other spatial item whose Alias1 or Alias2 has the same
        /// text, ignoring case. An empty list means there are no conflicts. Found is true on every
        /// entry.
        /// </summary>
        public static async Task<List<(bool Found, string LayerName, long LayerId, bool IsDifferentSite, long SiteId, string SiteName)>> IsAliasInDifferentLayer(long siteId, long spatialItemId,
            string aliasName, bool isNewAliasGlobal = false)
        {
            List<(bool, string, long, bool, long, string)> duplicates = new List<(bool, string, long, bool, long, string)>();

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // An item's site comes from the user who owns it. The item being edited
                // (spatialItemId) is excluded. If either the new alias or the existing one is
                // global, matches from any site count. If both are site-specific, only matches in
                // the same site count.
                var sql = @"
            SELECT si.Name as LayerName, si.Id as LayerId, s.Id as SiteId, s.Name as SiteName
            FROM spatialitems si
            INNER JOIN layeraliases la 
                ON si.Alias1 = la.Id OR si.Alias2 = la.Id
            INNER JOIN users u 
                ON u.Id = si.UserId
            INNER JOIN sites s 
                ON s.Id = u.site
            WHERE LOWER(la.Alias) = LOWER(:aliasName) 
                AND si.Id != :spatialItemId
                AND (
                    -- If the new alias is global OR the existing alias is global, check all sites
                    (:isNewAliasGlobal OR la.IsGlobalAlias)
                    OR 
                    -- If both are site-specific, only check within the same site
                    (NOT :isNewAliasGlobal AND NOT la.IsGlobalAlias AND s.Id = :siteId)
                )";

                var results = await session.CreateSQLQuery(sql)
                    .SetParameter("siteId", siteId)
                    .SetParameter("aliasName", aliasName)
                    .SetParameter("spatialItemId", spatialItemId)
                    .SetParameter("isNewAliasGlobal", isNewAliasGlobal)
                    .ListAsync<object[]>();

                foreach(var row in results)
                {
                    if(row != null)
                    {
                        // Column positions follow the SELECT order: 0 LayerName, 1 LayerId, 2
                        // SiteId, 3 SiteName. For example, with siteId 5, a match from site 8
                        // gives IsDifferentSite true and SiteId 8. A null name becomes an empty
                        // string.
                        long itemSiteId = Convert.ToInt64(row[2]);
                        bool isFromDifferentSite = itemSiteId != siteId;

                        //(Found, LayerName, LayerId, IsFromDifferentSite, itemSiteId, SiteName)
                        duplicates.Add((
                            true, 
                            row[0]?.ToString() ?? string.Empty, 
                            Convert.ToInt64(row[1]), 
                            isFromDifferentSite,
                            itemSiteId,
                            row[3]?.ToString() ?? string.Empty
                        ));
                    }
                }
            }

            return duplicates;
        }

        /// <summary>
        /// Retrieves a layer alias if it exists within a specific site.
        /// </summary>
        /// <param name="siteId">The ID of the site.</param>
        /// <param name="name">The name of the alias to search for.</param>
        /// <returns>Returns the layer alias if found, otherwise null.</returns>
        public static async Task<LayerAlias> GetLayerAliasInLayerAsync(long siteId, string name)
        {
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                LayerAlias aliasResult = await DetachedCriteria.For<LayerAlias>()
                    .CreateAlias("Site", "s", JoinType.InnerJoin)
                     .Add(Restrictions.Eq("s.Id", siteId))
                     .Add(Restrictions.Eq("Alias", name.Trim()).IgnoreCase())
                     .SetMaxResults(1)
                    .GetExecutableCriteria(session).UniqueResultAsync<LayerAlias>();

                return aliasResult;
            }
        }

        /// <summary>
        /// Retrieves a layer alias by the layer site and layer id.
        /// </summary>
        /// <param name="siteId">The site where the layer alias exist.</param>
        /// <param name="layerId">The unique identifier of the layer.</param>
        /// <returns>The alias corresponding to the given ID.</returns>
        public static async Task<LayerAlias> GetLayerAliasAsync(long siteId, long layerId)
        {
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<LayerAlias>()
                    .CreateAlias("Site", "s", JoinType.LeftOuterJoin)
                    .Add(Restrictions.Eq("s.Id", siteId))
                    .Add(Restrictions.Eq("Id", layerId))
                    .SetMaxResults(1);

                LayerAlias alias = await criteria.GetExecutableCriteria(session).UniqueResultAsync<LayerAlias>();

                return alias;
            }
        }

        public static async Task RemoveLayerAliasesAsync(List<LayerAlias> items)
        {
            if (items == null)
            {
                return;
            }
            await CatalogAPI._CatalogDB.RemoveItemsAsync<LayerAlias>(items);
        }

        public static async Task UpdateLayerAliasesAsync(List<LayerAlias> items)
        {
            if (items == null)
            {
                return;
            }
            await CatalogAPI._CatalogDB.UpdateItemsAsync<LayerAlias>(items);
        }

        /// <summary>
        /// Gathers each layer's Alias1 and then its Alias2, skipping nulls. For example, layers
        /// [L1(A, null), L2(B, C)] give [A, B, C]. An alias shared by several layers appears once
        /// per reference, and a null list throws in the foreach.
        /// </summary>
        internal static List<LayerAlias> GetAliasesFromLayers(List<SpatialItem> layers)
        {
            List<LayerAlias> aliases = new List<LayerAlias>();
            foreach (SpatialItem layer in layers)
            {
                if (layer.Alias1 != null)
                {
                    aliases.Add(layer.Alias1);
                }

                if (layer.Alias2 != null)
                {
                    aliases.Add(layer.Alias2);
                }
            }
            return aliases;
        }

        /// <summary>
        /// Does the same for a single layer and returns an empty list when the layer is null.
        /// </summary>
        private static List<LayerAlias> GetLayerAliases(SpatialItem layer)
        {
            List<LayerAlias> aliases = new List<LayerAlias>();
            if (layer == null)
            {
                return aliases;
            }

            if (layer.Alias1 != null)
            {
                aliases.Add(layer.Alias1);
            }

            if (layer.Alias2 != null)
            {
                aliases.Add(layer.Alias2);
            }

            return aliases;
        }

        /// <summary>
        /// Looks up the alias by Id alone, with no site filter, and returns null when it does not
        /// exist.
        /// </summary>
        public static async Task<LayerAlias> GetLayerAliasByIdAsync(long aliasId)
        {
            using(IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var alias = await DetachedCriteria.For<LayerAlias>()
                    .Add(Restrictions.Eq("Id", aliasId))
                    .SetMaxResults(1)
                    .GetExecutableCriteria(session).UniqueResultAsync<LayerAlias>();

                return alias;
            }
        }
    }
}

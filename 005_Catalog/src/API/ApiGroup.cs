/*
 * Reads, creates, updates and deletes catalog groups, which belong to a site. Lookups filter by
 * site and read through a short-lived NHibernate stateless session. The await stays inside the
 * using block, so the session is disposed only after the query finishes. GetGroupsAsync builds
 * separate criteria for the page of rows and for the counts, and passes them all to
 * CriteriaHelper. RemoveGroupAsync relies on GroupHasUsersAsync and IsLastGroupAsync to refuse
 * unsafe deletes. It also removes the group's layer accesses before it deletes the group row.
 */
using Catalog.Model;
using IxvaTo.Common;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Catalog.API.Utilities;

namespace Catalog.API
{
    public static class ApiGroup
    {
        /// <summary>
        /// Returns one page of groups from the site together with the counts that
        /// CriteriaHelper.ExecuteCriteriaAsync computes. The ids filter and the search filter go on
        /// both criteria and countCriteria, so the filtered count matches the rows being paged.
        /// totalCriteria is built with the flag set to true and gets neither filter.
        /// </summary>
        public static async Task<(List<T>, long, long, string, string)> GetGroupsAsync<T>
                (CatalogSite site, string searchString = null,
                Dictionary<string, FieldDetails> fieldsTranslate = null,
                int? skipRecords = 0,
                int? maxRecords = 0,
                string sortByColumn = "",
                bool? isOrderByDesc = false, List<long> ids = null, Metadata metadata = null) where T : CatalogGroup
        {
            List<T> lstGroups = new List<T>();
            DetachedCriteria criteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id, false);

            DetachedCriteria countCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id, false)
                .SetProjection(Projections.RowCountInt64());

            DetachedCriteria totalCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id, true)
                .SetProjection(Projections.RowCountInt64());

            if (ids != null)
            {
                criteria.Add(Restrictions.In("Id", ids));
                countCriteria.Add(Restrictions.In("Id", ids));
            }

            if (!string.IsNullOrEmpty(searchString))
            {
                // When the search string yields field parameters, it is parsed into an expression
                // tree, field names are mapped and complex columns are resolved. Otherwise it
                // becomes a free-text match across the entity's columns. In both branches the same
                // criterion object is added to the page and count queries.
                if (CriteriaHelper.SmartExtractSearchStringParameters<T>(searchString).Any())
                {
                    searchString = CriteriaHelper.CleanSearchString(searchString);
                    SearchStringParser parser = new SearchStringParser();
                    ExpressionDescriptor e = parser.Parse(searchString);
                    e = CriteriaHelper.ReplaceFieldNames<T>(e);
                    e = CriteriaHelper.HandleComplexColumnsForEntity<T>(e, metadata);
                    ExpressionDescriptor ex = new ExpressionDescriptor();
                    var c = ex.IterateDecriptor(e);
                    criteria.Add(c);
                    countCriteria.Add(c);
                }
                else
                {
                    var criterion = CriteriaHelper.CreateSearchAnyWhereForEntity<T>(searchString, metadata);
                    criteria.Add(criterion);
                    countCriteria.Add(criterion);
                }
            }

            // Sorting is applied only to the page query, because the row counts do not depend on
            // order.
            criteria = CriteriaHelper.ApplySorting<T>(criteria, sortByColumn, isOrderByDesc.GetValueOrDefault());

            return await CriteriaHelper.ExecuteCriteriaAsync<T>(CatalogAPI._CatalogDB, maxRecords, skipRecords, criteria, countCriteria, totalCriteria);
        }

        public static async Task<CatalogGroup> GetGroupAsync(CatalogSite site, long groupId)
        {
            CatalogGroup group = null;

            DetachedCriteria criteria = DetachedCriteria.For<CatalogGroup>();

            criteria
            .CreateAlias("Site", "s")
            .Add(Restrictions.Eq("s.Id", site.Id))
            .Add(Restrictions.Eq("Id", groupId));

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                group = await Task.Run(() => criteria.GetExecutableCriteria(session).UniqueResult<CatalogGroup>());
            }

            return group;
        }

        /// <summary>
        /// Compares lower-cased names, so "Admins" and "admins" match the same group within the
        /// site. If more than one group matches, UniqueResult throws instead of picking one.
        /// </summary>
        public static async Task<CatalogGroup> GetGroupAsync(long siteId, string groupName)
        {
            CatalogGroup group = null;

            DetachedCriteria criteria = DetachedCriteria.For<CatalogGroup>();

            criteria
            .CreateAlias("Site", "s")
            .Add(Restrictions.Eq("s.Id", siteId))
            .Add(Restrictions.Eq(Projections.SqlFunction("lower", NHibernateUtil.String, Projections.Property("Name")), groupName.ToLower()));

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                group = await Task.Run(() => criteria.GetExecutableCriteria(session).UniqueResult<CatalogGroup>());
            }

            return group;
        }

        /// <summary>
        /// Matches the exact name within the site and leaves out the group whose Id equals
        /// excludeGroupId. Passing a group's own Id means any result is a different group with the
        /// same name. SingleOrDefault throws if several groups match.
        /// </summary>
        public static async Task<CatalogGroup> GetGroupAsync(string groupName, long siteId, long excludeGroupId=0)
        {
            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return await Task.Run(() =>
                {
                    CatalogGroup groupAlias = null;
                    CatalogSite siteAlias = null;

                    return session.QueryOver(() => groupAlias)
                        .JoinAlias(() => groupAlias.Site, () => siteAlias)
                        .Where(() => groupAlias.Name == groupName)
                        .And(() => groupAlias.Id != excludeGroupId)
                        .And(() => siteAlias.Id == siteId)
                        .SingleOrDefault();
                }
                );
            }
        }

        public static async Task AddGroupAsync(CatalogGroup item)
        {
            await CatalogAPI._CatalogDB.AddItemsAsync<CatalogGroup>(new List<CatalogGroup> { item });
        }

        public static async Task UpdateGroupAsync(CatalogGroup item)
        {
            await UpdateGroupsAsync(new List<CatalogGroup> { item });
        }

        /// <summary>
        /// A null or empty list returns without touching the database. UpdateGroupAsync sends its
        /// single item through here as a one-element list.
        /// </summary>
        public static async Task UpdateGroupsAsync(List<CatalogGroup> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            await CatalogAPI._CatalogDB.UpdateItemsAsync<CatalogGroup>(items);
        }

        /// <summary>
        /// Checks run in a fixed order and each one throws before anything is deleted: the group
        /// must exist, it must have no users, and unless forced it must not be the site's last
        /// group. Only after that are its layer accesses and then the group removed.
        /// </summary>
        public static async Task RemoveGroupAsync(long id, bool forceLastGroupDelete = false)
        {
            List<CatalogGroup> list = new List<CatalogGroup>();

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                list = new List<CatalogGroup>
                (
                    await DetachedCriteria.For<CatalogGroup>()
                        .Add(Restrictions.IdEq(id))
                        .GetExecutableCriteria(session).ListAsync<CatalogGroup>());
            }

            CatalogGroup group = list.FirstOrDefault();

            if (group == null)
            {
                throw new Exception("Group not found");
            }
            if (await GroupHasUsersAsync(group.Id) > 0)
            {
                throw new Exception("Group is linked to users. Unlink group from users before deleting the group.");
            }

            //Removing the last group may lock admins out of the entire site. So never remove the last group unless it's forced.
            if(forceLastGroupDelete == false)
            {
                var review = await IsLastGroupAsync(group);
                if(review)
                {
                    throw new Exception("Cannot remove last group");
                }
            }

            CatalogAPI a = CatalogAPI.Instance;
            
            //removing the layer accesses before removing the group
            List<LayerAccess> layerAccessesToBeRemoved;
            // Passing an empty id list and the group's Id fetches the layer accesses tied to this
            // group.
            layerAccessesToBeRemoved = await CatalogAPI.Instance.GetLayerAccessesAsync(new List<long>(), null, group.Id, null, true);
            await a.RemoveLayersAccessesAsync(layerAccessesToBeRemoved);
            
            if (group != null)
                await CatalogAPI._CatalogDB.RemoveItemsAsync<CatalogGroup>(new List<CatalogGroup> { group });
        }

        /// <summary>
        /// Loads every group in the same site as the given group. It returns true only when the
        /// site has exactly one group and that group has this Id. For example, groups {7} with Id 7
        /// give true, groups {7, 9} give false, and a site with no groups gives false.
        /// </summary>
        public static async Task<bool> IsLastGroupAsync(CatalogGroup group)
        {
            List<CatalogGroup> list = new List<CatalogGroup>();

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                list = new List<CatalogGroup>
                (
                    await DetachedCriteria.For<CatalogGroup>()
                        .CreateAlias("Site", "s")
                        .Add(Restrictions.Eq("s.Id", group.Site.Id))
                        .GetExecutableCriteria(session).ListAsync<CatalogGroup>());
            }

            return (list.Count == 1 && list.First().Id == group.Id) ? true : false;
        }

        /// <summary>
        /// Returns the number of users whose _Group is this group. Callers treat any count above
        /// zero as linked.
        /// </summary>
        public static async Task<int> GroupHasUsersAsync(long groupId)
        {
            int groupRefence = 0;

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                groupRefence = await DetachedCriteria.For<CatalogUser>()
                .CreateAlias("_Group", "g")
                .Add(Restrictions.Eq("g.Id", groupId))
                .SetProjection(Projections.Count(Projections.Id()))
                .GetExecutableCriteria(session).UniqueResultAsync<int>();
            }

            return groupRefence;
        }

        /// <summary>
        /// Applies no site filter, so groups from every site are returned.
        /// </summary>
        public static async Task<List<CatalogGroup>> GetAllGroupsAsync()
        {
            DetachedCriteria criteria = DetachedCriteria.For<CatalogGroup>();

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return await Task.Run(() => criteria.GetExecutableCriteria(session).List<CatalogGroup>().ToList());
            }
        }

    }
}

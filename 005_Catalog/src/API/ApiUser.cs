using Catalog.API.Utilities;
using Catalog.Model;
using NHibernate;
using NHibernate.Criterion;
using IxvaTo.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Catalog.API
{
    public static class ApiUser
    {
        /// <summary>
        /// Add new catalog user
        /// </summary>
        /// <param name="item">user</param>
        public static async Task AddUserAsync(CatalogUser item)
        {
            // A null user is ignored without error, so callers get no signal that nothing was
            // added.
            if (item == null)
            {
                return;
            }

            // Strict requirement to not allow creation of user named "Guest" 
            if (item.Username!= null  && item.Username.ToLower()=="guest")
            {
                throw new Exception("Username called \"Guest\" is illegal");
            }
            await CatalogAPI._CatalogDB.AddItemsAsync(new List<CatalogUser>{ item });
        }

        /// <summary>
        /// Get All users of catalog site
        /// </summary>
        /// <param name="site">catalog site</param>
        /// <returns>List of catalog users</returns>
        public static async Task<List<CatalogUser>> GetUsersSiteAsync(CatalogSite site)
        {
            return await Task.Run(() =>
            {
                var users = new List<CatalogUser>();
                using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    // A stateless session gives detached entities with no first-level cache, so
                    // changes to the returned users are not tracked.
                    users = new List<CatalogUser>(DetachedCriteria.For<CatalogUser>()
                        .CreateAlias("Site", "s").Add(Restrictions.Eq("s.Id", site.Id))
                        .GetExecutableCriteria(session)
                        .List<CatalogUser>());
                }
                return users;
            });
        }
        /// <summary>
        /// Searches for all users with Admin or Publish permission in the given site
        /// </summary>
        /// <param name="site">Site in which to search for users</param>
        /// <returns>List of all editors or admins for the given site</returns>
        public static async Task<List<CatalogUser>> GetEditorUsersAsync(CatalogSite site)
        {
            return await Task.Run(() =>
            {
                var users = new List<CatalogUser>();
                using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    users = new List<CatalogUser>(DetachedCriteria.For<CatalogUser>()
                        .CreateAlias("Site", "s").Add(Restrictions.Eq("s.Id", site.Id))
                        .Add(Restrictions.In("Permission", new List<UserPermission>
                        {
                            new UserPermission(UserPermissionType.SuperAdmin),
                            new UserPermission(UserPermissionType.SiteAdmin),
                            new UserPermission(UserPermissionType.Publisher)
                        }))
                        .GetExecutableCriteria(session)
                        .List<CatalogUser>());
                }
                return users;
            });
        }

        /// <summary>
        /// Get a user by its username (can be site admin, site user, publish site user or super admin)
        /// </summary>
        /// <param name="username">username</param>
        public static async Task<CatalogUser> GetUserByUsernameAsync(string username)
        {

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<CatalogUser>().Add(Restrictions.Eq("Username", username).IgnoreCase());

                // The query is run on a worker thread because the synchronous List call would
                // otherwise block the caller. The session must stay open until that task finishes,
                // which the await inside the using block ensures.
                var results = await Task.Run(() =>
                {
                    return new List<CatalogUser>(criteria.GetExecutableCriteria(session).List<CatalogUser>());
                });

                // Unlike GetUserAsync, this takes the first match across all sites when a
                // case-insensitive username exists more than once, so the result can depend on row
                // order.
                return results.Count>0? results.First() : null;
            }
        }

        /// <summary>
        /// Gets user by the given username. When the permission type is super admin, super admin users are searched; otherwise the search is limited to the given site.
        /// </summary>
        /// <param name="site">catalog site</param>
        /// <param name="username">username of the user to search</param>
        /// <param name="permissionType">option to filter by permission type</param>
        /// <returns>The user, or null if there is not exactly one matching user</returns>
        public static async Task<CatalogUser> GetUserAsync(CatalogSite site, string username, UserPermissionType? permissionType = null)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<CatalogUser>()
                .CreateAlias("Site", "s").Add(Restrictions.Eq("Username", username).IgnoreCase());
                    
                // A null permission type also takes this branch, so the search is limited to the
                // given site. Only an explicit SuperAdmin drops the site filter and matches super
                // admins in any site, in which case site is not read.
                if (permissionType != UserPermissionType.SuperAdmin)
                {
                    criteria.Add(Restrictions.Eq("s.Id", site.Id));
                }
                else
                {
                    criteria.Add(Restrictions.Eq("Permission", new UserPermission(UserPermissionType.SuperAdmin)));
                }
                var executableCriteria = criteria.GetExecutableCriteria(session);
                users = await Task.Run(() =>
                {
                    return new List<CatalogUser>(executableCriteria.List<CatalogUser>());
                });
            }
            // Zero matches and more than one match both give null. A case-insensitive username
            // that matches in several rows is treated as not found rather than picking one.
            return users.Count == 1 ? users.First() : null;
        }

        /// <summary>
        /// Gets user by its ID. The site used in order to limit the search for users by security concern.
        /// </summary>
        /// <param name="site">catalog site</param>
        /// <param name="userId">user id</param>  
        /// <returns>User object</returns>
        public static async Task<CatalogUser> GetUserAsync(CatalogSite site, long userId)
        {
            List<CatalogUser> users = new List<CatalogUser>();

            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                // Both the id and the site must match, so a valid id from another site returns
                // null.
                var criteria = DetachedCriteria.For<CatalogUser>()
                    .CreateAlias("Site", "s").Add(Restrictions.Eq("Id", userId)).Add(Restrictions.Eq("s.Id", site.Id));

                var executableCriteria = criteria.GetExecutableCriteria(session);
                users = await Task.Run(() =>
                {
                    return new List<CatalogUser>(executableCriteria.List<CatalogUser>());
                });
            }
            return users.Count == 1 ? users.FirstOrDefault() : null;
        }
        /// <summary>
        /// Get list of users of catalog with pagination
        /// </summary>
        /// <typeparam name="T">generic type that accepts only CatalogUser as base class</typeparam>
        /// <param name="site">catalog site</param>
        /// <param name="searchString">search string which will decide on specific users</param>
        /// <param name="fieldsTranslate">fields translate</param>
        /// <param name="sortByColumn">sortByColumn</param>
        /// <param name="maxRecords">maximum limit of records to be fetched</param>
        /// <param name="skipRecords">skip record so fecth the records in chunks</param>
        /// <param name="metadata">metadata used when building the search</param>
        /// <returns>List of users</returns>
        public static async Task<(List<T> Users, long UsersTotal, long UsersFiltered, string SearchCriteria, string SortingCriteria)> GetUsersAsync<T>(CatalogSite site = null, string searchString = null, Dictionary<string, FieldDetails> fieldsTranslate = null, string sortByColumn = "", bool? isOrderByDesc = false, int? skipRecords = null, int? maxRecords = null, List<long> userIds = null, Metadata metadata = null) where T : CatalogUser
        {

            // Three criteria are built from the same base. criteria returns the page of rows.
            // criteriaCount counts rows after the id and search filters. criteriaTotal is built
            // with the extra flag and gets neither filter, so it gives the unfiltered total for
            // the site.
            var criteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site?.Id ?? -1);
            var criteriaCount = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site?.Id ?? -1).SetProjection(Projections.RowCountInt64());
            var criteriaTotal = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site?.Id ?? -1, true)
                  .SetProjection(Projections.RowCountInt64());

            List<T> results = new List<T>();

            // An empty userIds list is still added as an IN restriction, which is different from
            // passing null. Null means no id filter.
            if (userIds != null)
            {
                criteria.Add(Restrictions.In("Id", userIds));
                criteriaCount.Add(Restrictions.In("Id", userIds));
            }

            

            // Each filter is added to both criteria and criteriaCount, so that UsersFiltered stays
            // in step with the rows returned.
            if (!string.IsNullOrEmpty(searchString) )
            {
                // When the search string holds field parameters, it is parsed into a field
                // expression. Otherwise it falls back to a free-text search across the entity.
                if (CriteriaHelper.SmartExtractSearchStringParameters<T>(searchString).Any())
                {
                    searchString = CriteriaHelper.CleanSearchString(searchString);
                    SearchStringParser parser = new SearchStringParser();

                    var descriptor = parser.Parse(searchString);
                    descriptor = CriteriaHelper.ReplaceFieldNames<T>(descriptor);
                    descriptor = CriteriaHelper.HandleComplexColumnsForEntity<T>(descriptor, metadata);
                    var filter = new ExpressionDescriptor();
                    var exp = filter.IterateDecriptor(descriptor);
                    criteria.Add(exp);
                    criteriaCount.Add(exp);

                }
                else
                {
                    var searchAnyWhere = CriteriaHelper.CreateSearchAnyWhereForEntity<T>(searchString, metadata);
                    criteria.Add(searchAnyWhere);
                    criteriaCount.Add(searchAnyWhere);
                }
            }           

            // Sorting is applied only to the row query. The count queries need no ordering. A null
            // isOrderByDesc sorts ascending.
            criteria = CriteriaHelper.ApplySorting<T>(criteria, sortByColumn, isOrderByDesc.GetValueOrDefault());

            // When maxRecords and skipRecords are null, they are passed through as they are, to be
            // handled by the executor.
            return await CriteriaHelper.ExecuteCriteriaAsync<T>(CatalogAPI._CatalogDB, maxRecords, skipRecords, criteria, criteriaCount, criteriaTotal);
        }

        /// <summary>
        /// Checks if user is the last super admin
        /// </summary>
        /// <param name="user">catalog user </param>
        /// <returns>True if given user is a super admin and there are no more super admins; otherwise, false.</returns>
        public static async Task<bool> IsLastSuperAdminUserAsync(CatalogUser user)
        {
            // Only super admins can be the last one, so other users return false without a
            // database query.
            if(user.Permission.GetPermissionType() != UserPermissionType.SuperAdmin)
            {
                return false;
            }
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<CatalogUser>()
                       .Add(Restrictions.Eq("Permission", new UserPermission(UserPermissionType.SuperAdmin)));

                // Counts every super admin in the database, not just the user's site. The user is
                // already known to be a super admin, so a count of exactly 1 means the user is the
                // only one; a count of 2 or more returns false.
                return await criteria
                   .SetProjection(Projections.Count(Projections.Id()))
                   .GetExecutableCriteria(session).UniqueResultAsync<Int32>() == 1;
            }
        }
        
        /// <summary>
        /// Remove catalog user
        /// </summary>
        /// <param name="userId">user</param>
        public static async Task RemoveUserAsync(long userId)
        {
            List<CatalogUser> users = new List<CatalogUser>();
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                users = new List<CatalogUser>(await DetachedCriteria.For<CatalogUser>()
                .Add(Restrictions.IdEq(userId))
                .GetExecutableCriteria(session)
                .ListAsync<CatalogUser>());
            }
            if (users.Count==0)
            {
                // A missing id throws rather than returning quietly, unlike AddUserAsync and
                // UpdateUserAsync, which ignore null input.
                throw new Exception("Failed to remove user: user id=" + userId + " does not exist");
            }
            CatalogUser userToRemove = users[0];
            // Checked before any layers, file stores or accesses are deleted, so refusing to
            // remove the last super admin leaves everything of that user in place.
            if (await IsLastSuperAdminUserAsync(userToRemove))
            {
                throw new Exception("Cannot remove last administrator user");
            }
            (List<SpatialItem> DataSources, long, long, string, string) layers = await ApiSpatialItem.GetLayersAsync<SpatialItem>(
                userToRemove.Site,
                showDeleted: false,
                ownerId: userToRemove.Id);
            if (layers.DataSources.Any())
            {
                await ApiSpatialItem.DeleteLayersPermanentlyAsync(layers.DataSources);
            }
            List<FileRepository> repositories = await ApiFileRepository.GetFileRepositoryByUserAsync(userToRemove.Id);
            if(repositories != null)
            {
                await ApiFileRepository.RemoveFileRepositoryAsync(repositories);
            }
            // Runs after the user's own layers and file stores are gone and before the user row is
            // deleted, so data sources can be handed to a default owner while the user still
            // exists.
            await ApiDataSource.UpdateDataSourcesDefaultOwnerAsync(userToRemove, null);
            // getAll asks for every access entry of the user, and these are removed before the
            // user row itself.
            var layerAccesses = await CatalogAPI.Instance.GetLayerAccessesAsync(null, userId: userToRemove.Id);
            await CatalogAPI.Instance.RemoveLayersAccessesAsync(layerAccesses);
            if (userToRemove != null)
            {
                // Hard delete runs last, after every dependent record is handled. If any earlier
                // step throws, the user row stays.
                await RemoveCatalogUserAsync(userToRemove);
            }
        }

        /// <summary>
        /// Update catalog user
        /// </summary>
        /// <param name="item">user</param>
        public static async Task UpdateUserAsync(CatalogUser item)
        {
            if (item == null)
            {
                return;
            }
            
            await UpdateUsersAsync(new List<CatalogUser> { item });
        }

        /// <summary>
        /// Update catalog users
        /// </summary>
        /// <param name="items">user list</param>
        public static async Task UpdateUsersAsync(List<CatalogUser> items)
        {
            if (items == null)
            {
                return;
            }

            // Strict requirement to not allow creation of user named "Guest" 
            if (items.Any(x => x != null && x.Username != null && x.Username.ToLower() == "guest"))
            {
                throw new Exception("Username called \"Guest\" is illegal");
            }
            await CatalogAPI._CatalogDB.UpdateItemsAsync(items);
        }


        /// <summary>
        /// Remove catalog user - hard delete
        /// </summary>
        /// <param name="user">user</param>
        internal static async Task RemoveCatalogUserAsync(CatalogUser user)
        {
            await CatalogAPI._CatalogDB.RemoveItemsAsync(new List<CatalogUser> { user });
        }

        /// <summary>
        /// Gets all users in the DB
        /// </summary>
        /// <returns>returns the list of users</returns>
        public static async Task<List<CatalogUser>> GetAllUsersAsync()
        {
            var criteria = DetachedCriteria.For<CatalogUser>();
            // Loads every user from every site with no paging.
            using (IStatelessSession session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return await Task.Run(() =>
                {
                    return criteria.GetExecutableCriteria(session).List<CatalogUser>().ToList();
                });
            }
        }
    }
}

#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Catalog.API.Utilities;
using Catalog.Model;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using IxvaTo.Common;

#endregion

namespace Catalog.API;

/// <summary>
/// Provides async data source management operations including retrieval, addition, update, and removal of data sources
/// in the catalog system.
/// </summary>
/// <remarks>ApiDataSource offers static asynchronous methods for interacting with catalog data sources, enabling
/// clients to perform CRUD operations and query related metadata. Methods that perform
/// update or delete operations may affect associated groups and layers, depending on the method used. All database
/// interactions are mediated through CatalogAPI, and changes are committed asynchronously.</remarks>
public static class ApiDataSource
{
    /// <summary>
    /// Asynchronously retrieves the specified data source by its identifier.
    /// </summary>
    /// <param name="dataSourceId">The unique identifier of the data source to retrieve.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the <see
    /// cref="CatalogDataSource"/> with the specified identifier, or <see langword="null"/> if no matching data source is
    /// found.</returns>
    public static async Task<CatalogDataSource> GetDataSourceAsync(long dataSourceId)
    {
        var criteria = DetachedCriteria.For<CatalogDataSource>().Add(Restrictions.IdEq(dataSourceId));

        IList<CatalogDataSource> dataSources;
        using (var statelessSession = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            dataSources = await criteria.GetExecutableCriteria(statelessSession).ListAsync<CatalogDataSource>();
        }

        // Only an exact single match counts. Zero rows, or more than one, gives null.
        return dataSources.Count == 1
            ? dataSources.First()
            : null;
    }

    /// <summary>
    /// Asynchronously retrieves a data source by its unique identifier for a specified site.
    /// </summary>
    /// <param name="dataSourceId">The unique identifier of the data source to retrieve.</param>
    /// <param name="site">The site context used to search for the data source. Cannot be null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the data source if found;
    /// otherwise, null.</returns>
    public static async Task<CatalogDataSource> GetDataSourceAsync(long dataSourceId, CatalogSite site)
    {
        var criteria = DetachedCriteria.For<CatalogDataSource>()
            .CreateAlias("Site", "s")
            .Add(Restrictions.Eq("s.Id", site.Id))
            .Add(Restrictions.Eq("Id", dataSourceId));

        IList<CatalogDataSource> dataSources;
        using (var statelessSession = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            dataSources = await criteria.GetExecutableCriteria(statelessSession).ListAsync<CatalogDataSource>();
        }

        // If several rows match, the first one the database returns is used, and no ordering is
        // applied. The same holds for the name lookup below.
        return dataSources.Count >= 1
            ? dataSources.First()
            : null;
    }

    /// <summary>
    /// Asynchronously retrieves the first data source matching the specified name within the given site.
    /// </summary>
    /// <param name="dataSourceName">The name of the data source to search for. The search is case-insensitive and matches exact names only.</param>
    /// <param name="site">The site in which to search for the data source. This parameter cannot be null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the first matching <see
    /// cref="CatalogDataSource"/> if found; otherwise, <see langword="null"/> if no data source matches the specified criteria.</returns>
    public static async Task<CatalogDataSource> GetDataSourceAsync(string dataSourceName, CatalogSite site)
    {
        var criteria = DetachedCriteria.For<CatalogDataSource>()
            .CreateAlias("Site", "s")
            .Add(Restrictions.Eq("s.Id", site.Id))
            .Add(Restrictions.Eq("Name", dataSourceName)
                .IgnoreCase());

        IList<CatalogDataSource> dataSources;
        using (var statelessSession = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            dataSources = await criteria.GetExecutableCriteria(statelessSession).ListAsync<CatalogDataSource>();
        }

        return dataSources.Count >= 1
            ? dataSources.First()
            : null;
    }

    /// <summary>
    /// Asynchronously removes the data source identified by the specified catalog ID.
    /// </summary>
    /// <param name="catalogId">The unique identifier of the data source to remove.</param>
    /// <param name="deletePermanently">true to permanently delete the data source, removing it from the database; false to mark it as deleted for
    /// recovery purposes.</param>
    /// <returns>A task that represents the asynchronous remove operation.</returns>
    public static async Task RemoveDataSourceAsync(long catalogId, bool deletePermanently = false)
    {
        // Throws if no data source has this id, because the lookup returns null and ds.Site is
        // read without a check.
        var ds = await GetDataSourceAsync(catalogId);
        var (spatialItems, _, _, _, _) = await ApiSpatialItem.GetLayersAsync<SpatialItem>(ds.Site,
            null, false, null, null, null, "", false, null, 0L, 0L, null, null, null,
            ds, false, null, null, false
            );

        // If this is a normal delete proceed as normal, mark as deleted.
        if ((await ApiSpatialItem.GetDeletedLayersAsync(ds)).Count > 0 || spatialItems.Count > 0)


        {
            //Ok This is a soft delete with layers we need to mark it and move on.
            if (!deletePermanently)
            {
                // Each layer gets IsDeleted and a UTC DeletedAt stamp. The data source and the
                // aliases get only the flag.
                foreach (var l in spatialItems)
                {
                    UpdateItemDeleted(l);
                }

                ds.IsDeleted = true;
                
                var aliases = new List<LayerAlias>();
                // One layer can add up to two aliases. If the same alias hangs off several layers
                // it is added more than once and marked more than once.
                foreach (var item in spatialItems)
                {
                    if (item.Alias1 != null) aliases.Add(item.Alias1);
                    if (item.Alias2 != null) aliases.Add(item.Alias2);
                }


                foreach (var alias in aliases)
                {
                    alias.IsDeleted = true;
                }

                // Save markings
                await CatalogAPI._CatalogDB.UpdateItemsAsync(aliases);
                await CatalogAPI._CatalogDB.UpdateItemsAsync(spatialItems);
                await CatalogAPI._CatalogDB.UpdateItemsAsync(new List<CatalogDataSource> { ds });
                return;
            }
        }


        // Do delete permanently


        await ApiSpatialItem.DeleteLayersPermanentlyAsync(spatialItems, null);
        // The filter string "_DataSource.Id = {catalogId}" is read by the group query. Groups must
        // drop their reference before the data source row is removed, or they would still point at
        // a missing record.
        var groups = (await ApiGroup.GetGroupsAsync<CatalogGroup>(ds.Site, $"_DataSource.Id = {catalogId}", null, 0, 0, "", false, null, null)).Item1;
        foreach (var group in groups)
        {
            group._DataSource = null;
        }

        // The groups are saved before the data source is removed, and that order matters.
        // Reversing it would leave rows that still reference the data source at the moment of
        // deletion.
        await ApiGroup.UpdateGroupsAsync(groups);
        await RemoveDataSourceListAsync(new List<CatalogDataSource> { ds });
    }

    /// <summary>
    /// Asynchronously removes the specified data sources from the database.
    /// </summary>
    /// <param name="items">A list of data sources to remove. If the list is null or contains no elements, the method returns without
    /// performing any action.</param>
    /// <returns>A task that represents the asynchronous remove operation.</returns>
    public static async Task RemoveDataSourceListAsync(List<CatalogDataSource> items)
    {
        // A null or empty list is a no-op, so no database call is made.
        if (items == null || items.Count == 0)
        {
            return;
        }

        await CatalogAPI._CatalogDB.RemoveItemsAsync(items);
    }


    /// <summary>
    /// Asynchronously updates the default owner for all data sources associated with the specified current owner,
    /// assigning them to a new owner.
    /// </summary>
    /// <remarks>Default owner records of the current owner are reassigned to the new owner, or removed when the new owner is null.
    /// If the new owner is null, automatic scanning is turned off for the affected data sources.</remarks>
    /// <param name="currentOwner">The catalog user whose data sources will be updated. All data sources currently owned by this user will be
    /// reassigned.</param>
    /// <param name="newOwner">The catalog user who will become the new owner of all affected data sources.</param>
    /// <returns>A task that represents the asynchronous update operation.</returns>
    public static async Task UpdateDataSourcesDefaultOwnerAsync(CatalogUser currentOwner, CatalogUser newOwner)
    {
        var dsDefaultOwners = await GetDataSourcesDefaultOwnersAsync(currentOwner);

        // If the user has no default-owner records, nothing is written.
        if (dsDefaultOwners.Count == 0)
        {
            return;
        }

        var items = new List<CatalogDataSource>();

        foreach (var item in dsDefaultOwners)
        {
            item.Owner = newOwner;
            // The data source is added to the update list only when ownership is cleared, so it
            // can switch off AutoScan. When a new owner is given, the data source rows are not
            // saved at all. Only the Owner set on the default-owner records changes, and those
            // records are then saved.
            if (newOwner == null)
            {
                item._DataSource.AutoScan = false;
                items.Add(item._DataSource);
            }
        }

        await UpdateDataSourceAsync(items);

        // The default-owner records are written after the data source update. With a non-null
        // newOwner they are saved with the Owner assigned above; otherwise they are removed.
        if (newOwner == null)
            await CatalogAPI._CatalogDB.RemoveItemsAsync(dsDefaultOwners);
        else
            await CatalogAPI._CatalogDB.UpdateItemsAsync(dsDefaultOwners);
    }


    /// <summary>
    /// Asynchronously updates the specified list of data sources in the catalog.
    /// </summary>
    /// <param name="items">The list of data sources to update. If null or empty, the method returns without performing any action.</param>
    /// <returns>A task that represents the asynchronous update operation.</returns>
    public static async Task UpdateDataSourceAsync(List<CatalogDataSource> items)
    {
        // A null or empty list returns at once. This matters for
        // UpdateDataSourcesDefaultOwnerAsync, whose list stays empty whenever a new owner is
        // given.
        if (items == null || items.Count == 0)
        {
            return;
        }

        await CatalogAPI._CatalogDB.UpdateItemsAsync(items);
    }


    /// <summary>
    /// Asynchronously retrieves the list of data source default owners associated with the specified catalog user.
    /// </summary>
    /// <param name="catalogUser">The catalog user for whom to retrieve data source default owners. If null, an empty list is returned.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of <see
    /// cref="DataSourceDefaultOwner"/> objects associated with the specified catalog user. The list is empty if no
    /// matching owners are found.</returns>
    public static async Task<List<DataSourceDefaultOwner>> GetDataSourcesDefaultOwnersAsync(CatalogUser catalogUser)
    {
        var results = new List<DataSourceDefaultOwner>();
        // null owner will try to search for null value so just skip the process.
        if (catalogUser == null)
        {
            return results;
        }

        var criteria = DetachedCriteria.For<DataSourceDefaultOwner>()
            .CreateAlias("Owner", "o", JoinType.LeftOuterJoin)
            .Add(Restrictions.Eq("o.Id", catalogUser.Id));

        using (var statelessSession = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
        {
            results = new List<DataSourceDefaultOwner>(await criteria.GetExecutableCriteria(statelessSession).ListAsync<DataSourceDefaultOwner>());
        }

        return results;
    }


    /// <summary>
    /// Asynchronously retrieves a list of data source default owners along with their associated data sources and
    /// owners.
    /// </summary>
    /// <returns>A task representing the asynchronous operation. The task result contains a list of <see
    /// cref="DataSourceDefaultOwner"/> objects with their associated data sources and owners.</returns>
    public static async Task<List<DataSourceDefaultOwner>> GetDataSourceDefaultOwners()
    {
        // This runs the blocking List call on a pool thread, not as an async query. The inner
        // joins on _DataSource and Owner leave out records missing either one.
        return await Task.Run(() =>
        {
            var results = new List<DataSourceDefaultOwner>();
            using (var statelessSession = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                results = new List<DataSourceDefaultOwner>(DetachedCriteria.For<DataSourceDefaultOwner>("dso")
                    .CreateAlias("dso._DataSource", "ds")
                    .CreateAlias("dso.Owner", "owner")
                    .GetExecutableCriteria(statelessSession)
                    .List<DataSourceDefaultOwner>());
            }
            return results;
        });
    }


    /// <summary>
    /// Asynchronously retrieves a filtered and sorted list of data sources for the specified site, along with optional
    /// search metadata and record counts.
    /// </summary>
    /// <remarks>The method supports advanced search syntax in the search string, allowing for field-specific
    /// queries and enhanced filtering. The returned counts are calculated before pagination is applied. This method is
    /// asynchronous and should be awaited to obtain the results.</remarks>
    /// <typeparam name="T">The type of CatalogDataSource objects to retrieve.</typeparam>
    /// <param name="site">The site whose data sources are to be retrieved. This parameter is required and determines the scope of the search.</param>
    /// <param name="metadata">Optional metadata used to customize or enhance the search operation. Can be null if additional metadata is not
    /// required.</param>
    /// <param name="showDeleted">Filters by the deleted flag: true returns only deleted data sources, false only active ones; null applies
    /// no filter.</param>
    /// <param name="searchString">A search string used to filter data sources by matching fields or advanced search syntax. If null or empty, no
    /// filtering is applied.</param>
    /// <param name="maxRecords">The maximum number of records to return. Use with <paramref name="skipRecords"/> to implement pagination.</param>
    /// <param name="skipRecords">The number of records to skip before starting to return results. Use in conjunction with <paramref
    /// name="maxRecords"/> for paginated queries.</param>
    /// <param name="sortByColumn">The name of the column by which to sort the results.</param>
    /// <param name="isOrderByDesc">Specifies whether to sort the results in descending order. Set to true for descending order; false for ascending
    /// order.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a tuple with the retrieved
    /// data sources, the total number of matching records before pagination, the total number of records in the result
    /// set, and strings for internal use.</returns>
    public static async Task<(List<T> dataSources, long filteredCount, long totalCount, string nextPage, string prevPage)> GetDataSourcesAsync<T>(CatalogSite site, Metadata metadata = default, bool? showDeleted = false, string searchString = default, int? maxRecords = default, int? skipRecords = default, string sortByColumn = "", bool? isOrderByDesc = false) where T : CatalogDataSource
    {
        // Three criteria are built. baseCriteria fetches the rows, baseFilterCriteria counts the
        // rows that pass the filters, and baseCountCriteria counts the site total. The extra true
        // argument is passed only to the total count.
        var baseCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id);
        var baseFilterCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id).SetProjection(Projections.RowCountInt64());
        var baseCountCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id, true).SetProjection(Projections.RowCountInt64());

        // A null showDeleted skips the flag filter. The site total never gets this filter, so it
        // counts both deleted and active rows.
        if (showDeleted != default)
        {
            //add isdelete to the result and filter criteria
            baseCriteria.Add(Restrictions.Eq("IsDeleted", showDeleted));
            baseFilterCriteria.Add(Restrictions.Eq("IsDeleted", showDeleted));
        }

        if (!string.IsNullOrEmpty(searchString))
        {
            //smarter searchstring control
            if (CriteriaHelper.SmartExtractSearchStringParameters<T>(searchString).Any())
            {
                // Cleaning happens before parsing, so the parser sees the cleaned string rather
                // than the raw input.
                searchString = CriteriaHelper.CleanSearchString(searchString);

                var parser = new SearchStringParser();
                var expressionDescriptor = parser.Parse(searchString);
                expressionDescriptor = CriteriaHelper.ReplaceFieldNames<T>( expressionDescriptor);
                expressionDescriptor = CriteriaHelper.HandleComplexColumnsForEntity<T>(expressionDescriptor, metadata);
                var descriptor = new ExpressionDescriptor();
                var iterated = descriptor.IterateDecriptor(expressionDescriptor);
                // The same restriction instance goes on both the row query and the filtered count.
                // This keeps filteredCount in step with the rows returned.
                baseCriteria.Add(iterated);
                baseFilterCriteria.Add(iterated);
            }
            else
            {
                var searchDisjunction = CriteriaHelper.CreateSearchAnyWhereForEntity<T>(searchString, metadata);
                baseCriteria.Add(searchDisjunction);
                baseFilterCriteria.Add(searchDisjunction);
            }

        }

        // Sorting goes only on the row query, since the count queries are projections. A null
        // isOrderByDesc sorts ascending.
        baseCriteria = CriteriaHelper.ApplySorting<T>(baseCriteria, sortByColumn, isOrderByDesc.GetValueOrDefault());

        // Paging from maxRecords and skipRecords is applied inside the helper. The two counts are
        // computed without paging.
        return await CriteriaHelper.ExecuteCriteriaAsync<T>(CatalogAPI._CatalogDB, maxRecords, skipRecords, baseCriteria, baseFilterCriteria, baseCountCriteria);
    }


    /// <summary>
    /// Asynchronously inserts a list of data sources into the catalog database.
    /// </summary>
    /// <param name="items">A list of <see cref="CatalogDataSource"/> objects to insert. If the list is null or empty, no action is taken.</param>
    /// <returns>A task that represents the asynchronous insert operation.</returns>
    public static async Task InsertDataSourcesAsync(List<CatalogDataSource> items)
    {
        // A null or empty list skips the insert call.
        if (items == null || items.Count == 0)
            return;

        await CatalogAPI._CatalogDB.AddItemsAsync(items);
    }

    private static void UpdateItemDeleted(SpatialItem item)
    {
        // A null item is ignored rather than throwing.
        if (item == null)
            return;
        item.IsDeleted = true;
        // The time is stored in UTC. Soft-deleted layers carry this stamp, while their data source
        // and aliases do not.
        item.DeletedAt = DateTime.UtcNow;
    }
}

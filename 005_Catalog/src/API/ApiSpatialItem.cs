/*
 * Reads, searches, updates and deletes catalog layers (SpatialItem rows) through NHibernate. Many
 * of its queries open a stateless session from CatalogAPI._CatalogDB and run synchronous criteria
 * inside Task.Run. The central search builds a fetch criteria and a matching count criteria and
 * adds every filter to both, so the returned page and the searched total agree, while a third
 * count ignores the filters. Soft deletion marks layers and their aliases as deleted, drops their
 * access entries, and then saves items, aliases and file rows. Permanent deletion removes upload
 * folders first, then deletes project versions, file rows, accesses, layers, spatial references
 * and aliases in that order. Updates insert or update spatial references and metadata before the
 * layers that point at them.
 */
using Catalog.API.Utilities;
using Catalog.Model;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using LanriDor;
using IxvaTo.Common;
using System.Configuration;

namespace Catalog.API
{
    /// <summary>
    /// Holds no state of its own; every member is static and reaches the database through the
    /// shared CatalogAPI._CatalogDB.
    /// </summary>
    public static class ApiSpatialItem
    {
        #region SpatialItem

        /// <summary>
        /// Finds one layer by id, but only when its owning user belongs to siteId: the two inner
        /// joins go from the item to its user and from the user to that user's site. A layer owned
        /// by another site's user comes back as null, just like a missing id.
        /// </summary>
        public static async Task<SpatialItem> GetLayerAsync(long siteId, long layerId, bool showDeleted = false)
        {
            // The await sits inside the using block, so the stateless session is disposed only
            // after the background query has finished with it.
            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return await Task.Run(() =>
                {

                    // These locals are never assigned; they exist only so the QueryOver lambdas
                    // can name the joined entities as aliases.
                    SpatialItem spatialItem = null;
                    CatalogUser userAlias = null;
                    CatalogSite siteAlias = null;

                    var query = session.QueryOver(() => spatialItem)
                     .JoinAlias(() => spatialItem.ItemUser, () => userAlias)
                     .JoinAlias(() => userAlias.Site, () => siteAlias)
                     .Where(() => siteAlias.Id == siteId)
                     .And(() => spatialItem.Id == layerId);

                    // With showDeleted true no IsDeleted condition is added, so deleted and live
                    // layers both match. In this branch showDeleted is false, so the comparison
                    // keeps only live layers.
                    if (!showDeleted)
                    {
                        query = query.And(() => spatialItem.IsDeleted == showDeleted);
                    }

                    // SingleOrDefault yields null when nothing matches; the id condition means at
                    // most one row is expected.
                    var temp = query.SingleOrDefault();


                    return temp;
                });
            }
        }
        /// <summary>
        /// Unlike GetLayerAsync, this lookup has no site scoping and always leaves out deleted
        /// layers; a missing or deleted id gives null.
        /// </summary>
        public static async Task<SpatialItem> GetLayerByIdAsync(long layerId)
        {
            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return await Task.Run(() =>
                {

                    var temp = session.QueryOver<SpatialItem>()
                        .Where(x => x.Id == layerId)
                        .And(x => x.IsDeleted == false)
                        .SingleOrDefault();

                    return temp;
                });
            }
        }
        /// <summary>
        /// Rejects a null or empty list up front with ArgumentException instead of sending an empty
        /// IN clause. No IsDeleted condition is applied, so deleted layers of those users are
        /// returned too.
        /// </summary>
        public static async Task<List<SpatialItem>> GetLayersByUserIdsAsync(List<long> userIds)
        {
            if (userIds == null || userIds.Count == 0)
            {
                throw new ArgumentException("The list of user IDs cannot be null or empty.");
            }

            // The detached criteria is built without a session and is only bound to the stateless
            // session inside the task, at GetExecutableCriteria.
            var fetchCriteria = DetachedCriteria.For<SpatialItem>()
                .CreateAlias("ItemUser", "iu")
                .Add(Restrictions.In("iu.Id", userIds)); // Add IN clause for user IDs

            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return await Task.Run(() =>
                {
                    var temp = fetchCriteria.GetExecutableCriteria(session).List<SpatialItem>().ToList();
                    return temp;
                });
            }
        }
        /// <summary>
        /// Counts every layer linked to the data source, deleted ones included, through a RowCount
        /// projection; a data source with no layers gives 0.
        /// </summary>
        public static async Task<int> GetLayerCountByDataSourceIdAsync(long dataSourceId)
        {
            DetachedCriteria criteria = DetachedCriteria.For<SpatialItem>()
           .CreateAlias("dataSource", "_DataSource")
           .Add(Restrictions.Eq("_DataSource.Id", dataSourceId))
           .SetProjection(Projections.RowCount());

            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                return await Task.Run(() =>
                {
                    return criteria.GetExecutableCriteria(session).UniqueResult<int>();
                });
            }
        }
        /// <summary>
        /// Splits a flags value into the defined single-bit members it contains. Composite members
        /// and the zero member are dropped from the candidate set, so a value of 6 yields the
        /// members defined as 2 and 4, when such members exist. Bits that have no single-bit member
        /// of their own are lost.
        /// </summary>
        public static List<SpatialItemType> FlattenSpatialItemType(SpatialItemType type)
        {
            var allSingles = Enum.GetValues(typeof(SpatialItemType))
                .Cast<SpatialItemType>()
                .Where(t => (int)t != 0 && IsSingleBit((int)t))
                .ToList();

            // Distinct matters when two enum names share one value, since Enum.GetValues then
            // returns that value once per name.
            return allSingles
                .Where(t => type.HasFlag(t))
                .Distinct()
                .ToList();
        }
        /// <summary>
        /// Subtracting one flips the lowest set bit and every bit below it, so the AND is zero only
        /// when a single bit was set: 8 &amp; 7 is 0, while 6 &amp; 5 is 4.
        /// </summary>
        private static bool IsSingleBit(int value)
        {
            return value != 0 && (value & (value - 1)) == 0;
        }
        /// <summary>
        /// Returns one page of layers plus two counts, or an empty page with an error key when
        /// anything throws. Filters are skipped when their parameter is null, zero or empty, and a
        /// null requestingUser means no read-permission filter at all. The searchString is read as
        /// a bbox filter, as a field expression, or as free text, in that order of precedence.
        /// </summary>
        public static async Task<(List<T> items, long totalRecords, long totalSearchedRecords, string invalidStringKey, string invalidParamName)> GetLayersAsync<T>(CatalogSite site, Metadata? metadata = null, bool? showDeleted = false, string? searchString = null, int? maxRecords = null, int? skipRecords = null, string sortByColumn = "", bool? isOrderByDesc = false, string? bbox = null, long groupId = 0, long ownerId = 0, long? categoryId = null, List<long> layerIdList = null, List<long> userIdList = null, CatalogDataSource catalogDataSource = null, bool excludePublishLevelReadZero = false, List<string>? layerTypes = null, CatalogUser? requestingUser = null, bool isArcGISRequesting = false) where T : SpatialItem
        {

            try
            {
                // Set only when the parsed search contains polygons that cross or cover the globe;
                // it decides whether the query runs inside SpatialScope.
                bool needSpatial = false;
                // Collects the criteria of valid globe-covering polygons; further down it is ORed
                // with the rest of the search.
                Disjunction orCriteria = Restrictions.Disjunction();

                // fetchCriteria and countSearchCriteria receive exactly the same filters below, so
                // the page and totalSearchedRecords describe the same set; only fetchCriteria gets
                // sorting.
                var fetchCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id);
                var countSearchCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id).SetProjection(Projections.RowCountInt64());
                // Built with an extra true argument and given none of the filters below, so its
                // count does not change with the search, type or permission parameters.
                var countDeletedCriteria = CriteriaHelper.CreateBaseCriteriaForEntity<T>(site.Id, true).SetProjection(Projections.RowCountInt64());

                // The default false keeps only live layers, true keeps only deleted ones, and null
                // applies no IsDeleted condition, so both kinds are counted and returned.
                if (showDeleted.HasValue)
                {
                    fetchCriteria.Add(Restrictions.Eq("IsDeleted", showDeleted));
                    countSearchCriteria.Add(Restrictions.Eq("IsDeleted", showDeleted));
                }

                if (requestingUser != null)
                {
                    // Super and site admins skip the read-permission filter and see every layer of
                    // the site. Everyone else sees All and SelectedList layers, Site layers of
                    // their own site, Group layers of their group and Private layers they own.
                    if (requestingUser.Permission.GetPermissionType() != UserPermissionType.SuperAdmin && requestingUser.Permission.GetPermissionType() != UserPermissionType.SiteAdmin)
                    {
                        // Each Restrictions.Or wraps the criterion built so far, so the result is
                        // one OR chain of five cases. The same criterion object is added to both
                        // the fetch and the count criteria.
                        AbstractCriterion accessCriterion = Restrictions.Eq("PublishLevelRead.Id", (long)PublishLevelType.All);
                        if (requestingUser != null)
                        {
                            accessCriterion = Restrictions.Or(accessCriterion, Restrictions.And(Restrictions.Eq("PublishLevelRead.Id", (long)PublishLevelType.Site), Restrictions.Eq("_Site.Id", requestingUser.Site.Id)));
                            accessCriterion = Restrictions.Or(accessCriterion, Restrictions.And(Restrictions.Eq("PublishLevelRead.Id", (long)PublishLevelType.Group), Restrictions.Eq("_Group.Id", requestingUser._Group.Id)));
                            accessCriterion = Restrictions.Or(accessCriterion, Restrictions.And(Restrictions.Eq("PublishLevelRead.Id", (long)PublishLevelType.Private), Restrictions.Eq("_User.Id", requestingUser.Id)));
                            accessCriterion = Restrictions.Or(accessCriterion, Restrictions.Eq("PublishLevelRead.Id", (long)PublishLevelType.SelectedList));
                        }

                        fetchCriteria.Add(accessCriterion);
                        countSearchCriteria.Add(accessCriterion);
                    }
                }

                if (excludePublishLevelReadZero)
                {
                    // This drops None-level layers from both the page and the search count.
                    fetchCriteria.Add(Restrictions.Not(Restrictions.Eq("PublishLevelRead.Id", (long)PublishLevelType.None)));
                    countSearchCriteria.Add(Restrictions.Not(Restrictions.Eq("PublishLevelRead.Id", (long)PublishLevelType.None)));
                }

                // An empty id list is treated as no filter rather than as a filter that matches
                // nothing.
                if (layerIdList != null && layerIdList.Any())
                {
                    fetchCriteria.Add(Restrictions.In("Id", layerIdList));
                    countSearchCriteria.Add(Restrictions.In("Id", layerIdList));
                }

                // Type names are turned into the set of single-bit SpatialItemType values to
                // match. Unknown names are skipped silently, and when none of them parse, the type
                // filter is left out entirely, so every type is returned.
                if (layerTypes != null && layerTypes.Count > 0)
                {
                    var wanted = new HashSet<SpatialItemType>();

                    foreach (var raw in layerTypes)
                    {
                        // A null entry becomes an empty string, which fails TryParse and is
                        // ignored.
                        var token = raw?.Trim() ?? string.Empty;

                        // Both spellings map straight to TerraExplorerProject without flattening,
                        // so that member is matched as it is even if its value has more than one
                        // bit.
                        if (token.Equals("TerraExplorerProject", StringComparison.OrdinalIgnoreCase) ||
                            token.Equals("TerraExplorer Project", StringComparison.OrdinalIgnoreCase))
                        {
                            wanted.Add(SpatialItemType.TerraExplorerProject);
                        }
                        else
                        {
                            // The enum member is named _3dml because a C# identifier cannot start
                            // with a digit, so the plain name is rewritten before parsing.
                            if (token.Equals("3dml", StringComparison.OrdinalIgnoreCase))
                            {
                                token = "_3dml";
                            }

                            // Enum.TryParse also accepts numeric strings and comma-separated
                            // names. For example, "5" parses to the value 5 even if no member has
                            // it, and flattening then adds the defined single-bit members for 1
                            // and 4.
                            if (Enum.TryParse(typeof(SpatialItemType), token, ignoreCase: true, out object parsed)
                                && parsed is SpatialItemType rootType)
                            {
                                foreach (var t in FlattenSpatialItemType(rootType))
                                    wanted.Add(t);
                            }
                        }
                    }

                    if (wanted.Count > 0)
                    {
                        fetchCriteria.Add(Restrictions.In("Type", wanted.ToList()));
                        countSearchCriteria.Add(Restrictions.In("Type", wanted.ToList()));
                    }
                }

                // ArcGIS requests leave out layers flagged IsO3DMLVirtualLayer. A null flag counts
                // as not virtual, which is why IsNull is ORed with the false check.
                if (isArcGISRequesting)
                {
                    fetchCriteria.Add(
                        Restrictions.Or(
                            Restrictions.IsNull("IsO3DMLVirtualLayer"),
                            Restrictions.Eq("IsO3DMLVirtualLayer", false)
                        )
                    );

                    countSearchCriteria.Add(
                        Restrictions.Or(
                            Restrictions.IsNull("IsO3DMLVirtualLayer"),
                            Restrictions.Eq("IsO3DMLVirtualLayer", false)
                        )
                    );
                }

                //adding filter by Datasource
                if (catalogDataSource != null)
                {
                    // DetachedCriteria.Add changes the criteria in place and returns it, so the
                    // reassignment here has the same effect as the bare Add calls used elsewhere.
                    fetchCriteria = fetchCriteria.Add(Restrictions.Eq("_DataSource.Id", catalogDataSource.Id));
                    countSearchCriteria = countSearchCriteria.Add(Restrictions.Eq("_DataSource.Id", catalogDataSource.Id));
                }

                //adding filter by group
                if (groupId != 0)
                {
                    // A groupId of 0 means no group filter; any other value keeps only layers of
                    // that group.
                    fetchCriteria = fetchCriteria.Add(Restrictions.Eq("_Group.Id", groupId));
                    countSearchCriteria = countSearchCriteria.Add(Restrictions.Eq("_Group.Id", groupId));
                }

                //adding filter by user
                if (ownerId != 0)
                {
                    // An ownerId of 0 means no owner filter. When userIdList is also given, both
                    // conditions apply, so the owner must also be in that list.
                    fetchCriteria = fetchCriteria.Add(Restrictions.Eq("_User.Id", ownerId));
                    countSearchCriteria = countSearchCriteria.Add(Restrictions.Eq("_User.Id", ownerId));
                }

                //adding filter by category
                if (categoryId != null)
                {
                    // Any categoryId below 1, such as 0 or -1, selects layers with no category
                    // instead of looking a category up.
                    if (categoryId < 1)
                    {
                        fetchCriteria = fetchCriteria.Add(Restrictions.IsNull("CategoryItem"));
                        countSearchCriteria = countSearchCriteria.Add(Restrictions.IsNull("CategoryItem"));
                    }
                    else
                    {
                        var category = await ApiCategory.GetCategoryAsync(site.Id, categoryId.Value);
                        // An id that does not resolve in this site adds no category condition, so
                        // the search is not narrowed by category at all.
                        if (category != null)
                        {
                            // The IN list holds the ids returned for the category's tree, so a
                            // layer in any of those categories matches.
                            var possibleCategories = (await ApiCategory.GetAllCategoryTree(category)).Select(x => x.Id).ToList();
                            fetchCriteria = fetchCriteria.Add(Restrictions.Conjunction()
                                                              .Add(Restrictions.IsNotNull("CategoryItem"))
                                                              .Add(Restrictions.In("CategoryItem", possibleCategories))
                                                              );
                            countSearchCriteria = countSearchCriteria.Add(Restrictions.Conjunction()
                                                              .Add(Restrictions.IsNotNull("CategoryItem"))
                                                              .Add(Restrictions.In("CategoryItem", possibleCategories))
                                                              );
                        }
                    }
                }

                if (userIdList != null && userIdList.Count > 0)
                {
                    fetchCriteria.Add(Restrictions.In("_User.Id", userIdList));
                    countSearchCriteria.Add(Restrictions.In("_User.Id", userIdList));
                }

                // A search string containing bbox= in any letter case is handled only as a
                // bounding-box filter and never reaches the expression or free-text paths. If
                // BboxCriteria's pattern does not match, no search condition is added.
                if (searchString != null && searchString.ToLower().Contains("bbox="))
                {
                    BboxCriteria(searchString, fetchCriteria, countSearchCriteria);
                }
                else if (!string.IsNullOrWhiteSpace(searchString))
                {
                    //search string
                    var searchStringMatches = CriteriaHelper.LayerExtractSearchStringParameters<T>(searchString);
                    // When the string holds recognized field parameters it is parsed as an
                    // expression; otherwise the else branch falls back to a free-text match across
                    // fields.
                    if (searchStringMatches.Any())
                    {
                        // there are parameters in the search string, looking for exact match and not substring!
                        searchString = CriteriaHelper.CleanSearchString(searchString);

                        // handle of compound parameters.
                        searchString = CriteriaHelper.NormalizeSearchString(searchString);
                        // Should parsing or any helper below throw, the outer catch returns an
                        // empty page with the invalid-expression key for searchString.
                        SearchStringParser parser = new SearchStringParser();

                        // Parsing CQL into a searchDescription
                        var expressionDescriptor = parser.Parse(searchString);

                        // Check if we need replacing and adding complex columns 
                        var searchDescriptor = CriteriaHelper.HandleComplexColumnsForEntity<T>(CriteriaHelper.ReplaceFieldNames<T>(expressionDescriptor), metadata);

                        // Both lists are filled by ExtractPolygonAndReturnCleanDescriptor, which
                        // also returns the descriptor with the polygons taken out.
                        List<string> polygonsCrossGlobe = new List<string>();
                        List<string> polygonsCoversGlobe = new List<string>();
                        // Extract the polygon string from the searchDescription and returning a clean searchDescription without the polygon.
                        ExpressionDescriptor? cleanSearchString = CriteriaHelper.ExtractPolygonAndReturnCleanDescriptor(searchDescriptor, polygonsCrossGlobe, polygonsCoversGlobe);

                        // Check if there are search polygons crosses the global and use spatial indexes info
                        if (polygonsCrossGlobe.Any() || polygonsCoversGlobe.Any())
                        {
                            needSpatial = true;
                        }

                        // Stays null when the expression held nothing but polygons; in that case
                        // only polygon criteria are added.
                        ICriterion fasterCriteria = null;

                        // Create the basic criteria from the searchDescriptor without the polygon.
                        if (cleanSearchString != null)
                        {
                            // A fresh ExpressionDescriptor is used only to call IterateDecriptor,
                            // which turns the cleaned descriptor into an NHibernate criterion.
                            ExpressionDescriptor iterateCriteria = new ExpressionDescriptor();
                            fasterCriteria = iterateCriteria.IterateDecriptor(cleanSearchString);
                        }

                        ICriterion polygonsCrossGlobeCriterias = null;

                        // Find the polygons that crosses the globe and in the basic search criteria need to apply AND and in other criteria we need to inforce OR
                        if (polygonsCrossGlobe.Any())
                        {
                            // Globe-crossing polygons are ANDed, so a layer must meet every one of
                            // their criteria. Polygons whose criterion comes back null are
                            // skipped.
                            Conjunction polygonsCrossGlobeConjunction = Restrictions.Conjunction();
                            foreach (var polygonWkt in polygonsCrossGlobe)
                            {
                                var cw = CriteriaHelper.BuildPolygonCriterion(polygonWkt);
                                if (cw != null)
                                {
                                    polygonsCrossGlobeConjunction.Add(cw);
                                }
                            }

                            polygonsCrossGlobeCriterias = polygonsCrossGlobeConjunction;
                        }

                        var isAddedContainsCriteria = false;

                        // Find the polygons that contains the globe and in all search criteria inforce or 
                        if (polygonsCoversGlobe.Any())
                        {
                            // Only valid polygons are added to the OR criteria
                            foreach (var polygon in polygonsCoversGlobe)
                            {
                                // Covering polygons are checked by the database before use, and
                                // each check opens its own session. An invalid polygon is dropped
                                // without error.
                                if (IsPolygonValid(CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory, polygon))
                                {
                                    var contains = CriteriaHelper.BuildPolygonCriterion(polygon);
                                    if (contains != null)
                                    {
                                        orCriteria.Add(contains);
                                        isAddedContainsCriteria = true;
                                    }
                                }
                            }
                        }

                        // Criteria junction to aggregat the needed criterias
                        var junction = Restrictions.Conjunction();

                        // Adding the faster criteria
                        if (fasterCriteria != null)
                        {
                            junction.Add(fasterCriteria);
                        }

                        // Add the polygons criteria that does not cross the global
                        if (polygonsCrossGlobeCriterias != null)
                        {
                            junction.Add(polygonsCrossGlobeCriterias);
                        }

                        // if a containing polygon is present, OR it with the rest of the criteria
                        if (isAddedContainsCriteria)
                        {
                            // A layer then matches when it meets the combined text and
                            // crossing-polygon conditions, or any covering polygon's criterion.
                            // For example, with one text condition and one covering polygon, a
                            // layer that fails the text condition is still returned if it
                            // satisfies the polygon's criterion.
                            Disjunction orCrossesContainsCriteria = Restrictions.Disjunction();
                            orCrossesContainsCriteria.Add(junction)
                                                     .Add(orCriteria);
                            fetchCriteria.Add(orCrossesContainsCriteria);
                            countSearchCriteria.Add(orCrossesContainsCriteria);
                        }
                        else
                        {
                            fetchCriteria.Add(junction);
                            countSearchCriteria.Add(junction);
                        }

                    }
                    else
                    {
                        // free text search
                        Disjunction searchAnyCriteria = CriteriaHelper.CreateSearchAnyWhereForEntity<T>(searchString, metadata);
                        // The free-text disjunction comes from CriteriaHelper and, like the other
                        // filters, is shared by both criteria.
                        fetchCriteria.Add(searchAnyCriteria);
                        countSearchCriteria.Add(searchAnyCriteria);
                    }

                }

                // Sorting is applied to fetchCriteria only, since ordering does not change a row
                // count.
                fetchCriteria = CriteriaHelper.ApplySorting<T>(fetchCriteria, sortByColumn, isOrderByDesc.GetValueOrDefault());

                if (needSpatial)
                {
                    // The using declaration keeps the SpatialScope open until the awaited
                    // execution has completed and the method returns.
                    using var scope = SpatialScope.Enter();
                    return await CriteriaHelper.ExecuteCriteriaAsync<T>(CatalogAPI._CatalogDB, maxRecords, skipRecords, fetchCriteria, countSearchCriteria, countDeletedCriteria);
                }

                return await CriteriaHelper.ExecuteCriteriaAsync<T>(CatalogAPI._CatalogDB, maxRecords, skipRecords, fetchCriteria, countSearchCriteria, countDeletedCriteria);
            }
            catch (Exception)
            {
                // Every exception in the search, database failures included, is reported the same
                // way: an empty list, zero counts and the invalid-expression key pointing at
                // searchString.
                return (new List<T>(), 0, 0, "Layer_Search_Get_invalid_expression", "searchString");
            }
        }
        /// <summary>
        /// Asks the database whether the WKT polygon is valid in SRID 4326, using a regular session
        /// rather than a stateless one. Only a result whose text parses as the integer 1 counts as
        /// valid; null or any other text reads as invalid.
        /// </summary>
        private static bool IsPolygonValid(ISessionFactory sessionFactory, string polygonWkt)
        {
            var sql = "SELECT ST_IsValid(ST_GeomFromText(:polygonWkt, 4326))";
            using (var session = sessionFactory.OpenSession())
            {
                var scalar = session.CreateSQLQuery(sql).SetString("polygonWkt", polygonWkt).UniqueResult();
                if (scalar != null && int.TryParse(scalar.ToString(), out var parsed))
                    return parsed == 1;
                return false;
            }
        }
        /// <summary>
        /// Finds the layer whose first or second alias has aliasId. Left joins keep layers that
        /// have only one alias in play, and Take(1) returns only one layer even if several match.
        /// Deleted layers are not filtered out.
        /// </summary>
        public static async Task<SpatialItem> GetSpatialItemByAliasIdAsync(long aliasId)
        {
            return await Task.Run(() =>
            {
                // Here the session is opened inside the task, so it is created and disposed on the
                // worker thread.
                using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    // SpatialItem alias
                    SpatialItem spatialItem = null;
                    // Alias mapping
                    LayerAlias alias1 = null;
                    LayerAlias alias2 = null;
                    
                    var result = session.QueryOver(() => spatialItem)
                                        .JoinAlias(() => spatialItem.Alias1, () => alias1, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                        .JoinAlias(() => spatialItem.Alias2, () => alias2, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                        .Where(Restrictions.Or(
                                                Restrictions.Eq(Projections.Property(() => alias1.Id), aliasId),
                                                Restrictions.Eq(Projections.Property(() => alias2.Id), aliasId))
                                        )
                                        .Take(1)
                                        .List();

                    return result.FirstOrDefault();
                }
            });
        }
        /// <summary>
        /// A null or empty id list returns an empty list without touching the database. Deleted
        /// layers are excluded, and ids that match nothing are simply missing from the result.
        /// </summary>
        public static async Task<List<SpatialItem>> GetLayersAsync(List<long> catalogIds)
        {
            var layers = new List<SpatialItem>();
            if (catalogIds == null || catalogIds.Count == 0)
            {
                return layers;
            }
            DetachedCriteria criteria;
            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                criteria = DetachedCriteria.For<SpatialItem>()
                    .Add(Restrictions.In("Id", catalogIds))
                    .Add(Restrictions.Not(Restrictions.Eq("IsDeleted", true)));

                layers = await Task.Run(() =>
                {
                    // The NHibernate result list is copied into a new List so it can be returned
                    // as List<SpatialItem>.
                    return new List<SpatialItem>(criteria.GetExecutableCriteria(session).List<SpatialItem>());
                });
            }
            return layers;
        }

        /// <summary>
        /// Category ids are resolved before the task starts because they come from async calls. The
        /// category filter itself is then applied in memory to the loaded deleted layers.
        /// </summary>
        public static async Task<List<SpatialItem>> GetDeletedLayersAsync(CatalogSite site, long userId = 0, long? categoryId = null)
        {
            var possibleCategories = new HashSet<long>();

            // Only a positive categoryId triggers a lookup; 0 or below leaves the set empty and
            // later selects uncategorized layers.
            if (categoryId != null && categoryId > 0)
            {
                var category = await ApiCategory.GetCategoryAsync(site.Id, (long)categoryId);
                if (category != null)
                {
                    var allCategories = await ApiCategory.GetAllCategoryTree(category);
                    possibleCategories = new HashSet<long>(allCategories.Select(x => x.Id));
                }
            }


            return await Task.Run(() =>
            {
                List<SpatialItem> deletedLayers;
                using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    // Inner joins from the item to its user and from the user to the site keep
                    // only deleted layers whose owner belongs to the given site.
                    var criteria = DetachedCriteria.For<SpatialItem>()
                                      .CreateAlias("ItemUser", "iu")
                                      .CreateAlias("iu.Site", "ius")
                                      .Add(Restrictions.Eq("ius.Id", site.Id))
                                      .Add(Restrictions.Eq("IsDeleted", true));


                    // A userId of 0 or below means layers of all users in the site.
                    if (userId > 0)
                    {
                        criteria = criteria.Add(Restrictions.Eq("iu.Id", userId));
                    }


                    deletedLayers = new List<SpatialItem>(criteria.GetExecutableCriteria(session).List<SpatialItem>());
                }
                if (categoryId == null)
                {
                    return deletedLayers;
                }
                // A categoryId below 1 keeps uncategorized layers; otherwise a layer matches when
                // its category id is in the tree set. If the category was not found the set is
                // empty, so, for example, categoryId 5 with no such category gives an empty list.
                return deletedLayers.Where(x => categoryId < 1 ? x.CategoryItem == null : possibleCategories.Contains(x.CategoryItem?.Id ?? 0)).ToList();
            });

        }

        /// <summary>
        /// Returns the pending items stored under sessionId in ascending Id order; an unknown
        /// session gives an empty list.
        /// </summary>
        public static async Task<List<AwaitingSpatialItems>> GetTempLayersAsync(string sessionId)
        {
            return await Task.Run(() =>
            {
                List<AwaitingSpatialItems> temp_items;
                using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
                {
                    var criteria = DetachedCriteria.For<AwaitingSpatialItems>()
                        .Add(Restrictions.Eq("Session", sessionId))
                        .AddOrder(Order.Asc("Id"));

                    temp_items = new List<AwaitingSpatialItems>(criteria.GetExecutableCriteria(session).List<AwaitingSpatialItems>());
                }
                return temp_items;
            });
        }

        public static List<SpatialItem> DeleteDirForSpatialItems(List<SpatialItem> spatialItems, List<FileRepository> listfileRepository)
        {
            List<SpatialItem> failedDeleteDirForSpatialItems = new List<SpatialItem>();

            foreach (var fileRepo in listfileRepository)
            {
                var failedDeleteDirSpatialItem = spatialItems.Where(x => x.Id == fileRepo.CatalogItem.Id).FirstOrDefault();
            }

            //Removing failed item
            return spatialItems.Where(item => !failedDeleteDirForSpatialItems.Any(failedItem => failedItem.Id == item.Id)).ToList();
        }

        /// <summary>
        /// A null data source returns null, not an empty list. Only deleted layers of that data
        /// source are returned, and the query uses ListAsync directly instead of Task.Run.
        /// </summary>
        public static async Task<List<SpatialItem>> GetDeletedLayersAsync(CatalogDataSource ds)
        {
            if (ds == null)
            {
                return null;
            }

            List<SpatialItem> deletedLayers = new List<SpatialItem>();


            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<SpatialItem>()
                                  .CreateAlias("dataSource", "ds")
                                  .Add(Restrictions.Eq("ds.Id", ds.Id))
                                  .Add(Restrictions.Eq("IsDeleted", true));

                deletedLayers = new List<SpatialItem>(await criteria.GetExecutableCriteria(session).ListAsync<SpatialItem>());
            }

            return deletedLayers;

        }



        // Delete layers
        public static async Task<int> DeleteLayersAsync(List<SpatialItem> layers, long siteId)
        {
            // Soft-deletes the layers. Each one is flagged and stamped in memory, and its aliases
            // and file rows are gathered. Access entries are then removed, and only after that are
            // layers, aliases and files written back. The return value counts distinct layer
            // objects, so a layer listed twice is counted once.
            var listAliases = new List<LayerAlias>();
            var listSpatialItems = new List<SpatialItem>();
            var listFiles = new List<FileRepository>();

            int totalDeleted = 0;

            foreach (var layer in layers)
            {
                layer.IsDeleted = true;
                // DeletedAt is stored as UTC time.
                layer.DeletedAt = DateTime.UtcNow;

                // Only this layer's own aliases are taken on each pass. The Contains check below
                // keeps them from being added twice to the save list.
                var aliases = new List<LayerAlias> { layer.Alias1, layer.Alias2 }.Where(x => x != null).ToList();
                aliases?.ForEach(x => x.IsDeleted = true);

                aliases = aliases.Where(x => !listAliases.Contains(x)).ToList();
                listAliases.AddRange(aliases);

                if (!listSpatialItems.Contains(layer))
                {
                    totalDeleted = totalDeleted + 1;
                    listSpatialItems.Add(layer);
                }

                // Each file row is pointed at this in-memory layer, so the saved files reference
                // the instance being flagged.
                var files = await ApiFileRepository.GetFileRepositoryByCatalogIdAsync(layer.Id);
                files.ForEach(x => x.CatalogItem = layer);
                listFiles.AddRange(files);

                // A missing CancelRemoveLayerTgDll setting reads as 0, so layer removal runs
                // unless the setting is exactly 1.
                if ((ConfigurationManager.AppSettings["CancelRemoveLayerTgDll"] ?? "0") != "1")
                {
                    // Each test asks whether the layer's type bits are a subset of the flag value.
                    // If Raster had the value 6, a type of 2 would pass because 2 & 6 is 2, while
                    // a type of 1 would fail because 1 & 6 is 0.
                    if ((layer.Type & SpatialItemType.Raster) == layer.Type ||
                        (layer.Type & SpatialItemType.TerraBuilderProject) == layer.Type)
                    {
                        CatalogAPI.RemoveLayer(layer.GetFullPath());
                    }
                }
            }

            var t = CatalogAPI.Instance;

            // Access entries are looked up for every input layer id, including layers listed
            // twice, and are removed before the flagged rows are saved.
            var layerAccessesToCheck = await
                CatalogAPI.Instance.GetLayerAccessesAsync(layers.Select(x => x.Id).ToList(), null, null, null, true);

            await t.RemoveLayersAccessesAsync(layerAccessesToCheck);

            CatalogAPI._CatalogDB.UpdateItems(listSpatialItems);
            UpdateAliases(listAliases);
            CatalogAPI._CatalogDB.UpdateItems(listFiles);

            return totalDeleted;
        }

        // Delete layers permanently
        public static async Task<int> DeleteLayersPermanentlyAsync(List<SpatialItem> layers, Dictionary<long, (SpatialItem item, string error)> itemsFailedDeleteResources = null)
        {
            // Permanently removes layers, their folders on disk and their related rows, and
            // returns how many input layers were removed. A null list returns 0 with nothing done.
            // When given, itemsFailedDeleteResources receives each layer whose folder could not be
            // deleted.
            int totalDeleted = 0;
            if (layers == null)
            {
                return totalDeleted;
            }

            var listAliases = new List<LayerAlias>();
            var listFiles = new List<FileRepository>();
            var listSpatialItems = new List<SpatialItem>();
            var listSpatialRefs = new List<SpatialReference>();
            var listProjectVersionings = new List<ProjectVersionings>();

            foreach (var layer in layers)
            {
                // Only layers from an SG_Upload data source have folders deleted in this loop;
                // other layers go straight to collecting aliases and versions.
                if (layer.dataSource.DataSourceType == CatalogDataSourceType.SG_Upload)
                {
                    bool deleteSucceed = true;
                    var filesRepos = await ApiFileRepository.GetFileRepositoryByCatalogAsync(layer.Id);
                    foreach (var filesRepo in filesRepos)
                    {
                        // SG upload use Guid folders, so here we get the parent folder of the first file.
                        var folder = Directory.GetParent(filesRepo.FullPath).FullName;
                        // Sometimes, if SG upload inside a workspace folder, the Guid folder doesn't exist, so here we delete the workspace folder.
                        folder = string.IsNullOrEmpty(folder) ? filesRepo.FullPath : folder;

                        deleteSucceed = CatalogAPI.Instance.DeleteFolder(folder, layer, out string error);
                        if (deleteSucceed == false)
                        {
                            // The loop stops at the first failed folder either way. The failure is
                            // recorded only when a dictionary was passed and the layer is not yet
                            // in it, so the first error per layer is kept.
                            if (itemsFailedDeleteResources == null || itemsFailedDeleteResources.ContainsKey(layer.Id))
                            {
                                break;
                            }

                            itemsFailedDeleteResources.Add(layer.Id, (layer, error));
                            break;
                        }

                        // Note! don't delete the files in SG_UPLOAD. It causes users to get and go over the client max file number limit!
                    }

                    // Don't delete destination folder (made by SG upload) and don't delete SD's

                    if (!deleteSucceed)
                    {
                        // A layer whose folder deletion failed is skipped entirely: its aliases,
                        // versions and row are left alone, and it is not counted.
                        continue;
                    }

                    // File rows are queued for removal only after all of the layer's folders were
                    // deleted.
                    listFiles.AddRange(filesRepos);
                }

                // Aliases are collected here but removed last, after the layer rows.
                if (layer.Alias1 != null)
                {
                    listAliases.Add(layer.Alias1);
                }

                if (layer.Alias2 != null)
                {
                    listAliases.Add(layer.Alias2);
                }

                // Project versions are fetched one layer at a time and removed before any file
                // row.
                var settingsFiles = await ApiSettings.GetVersionsAsync(new List<SpatialItem>() { layer });
                listProjectVersionings.AddRange(settingsFiles);

                // The Contains check stops a layer listed twice from being removed or counted
                // twice.
                if (!listSpatialItems.Contains(layer))
                {
                    listSpatialItems.Add(layer);
                    totalDeleted = totalDeleted + 1;
                }

                if (layer.SourceGeoInformation.ProjectionSource != null)
                {
                    listSpatialRefs.Add(layer.SourceGeoInformation.ProjectionSource);
                }

                if (layer.SourceGeoInformation.ProjectionWKTFull != null)
                {
                    listSpatialRefs.Add(layer.SourceGeoInformation.ProjectionWKTFull);
                }

                if (layer.LatLonGeoInformation.ProjectionSource != null && !listSpatialRefs.Contains(layer.LatLonGeoInformation.ProjectionSource))
                {
                    listSpatialRefs.Add(layer.LatLonGeoInformation.ProjectionSource);
                }
            }

            // Delete resources folder
            var resourceFolders = layers.Where(x => x.ResourcesFolderId != null).Select(y => y.ResourcesFolderId).ToList();
            // A resource folder item is removed only when every item in it is among the layers
            // being removed in this call. It is added to listSpatialItems but not to totalDeleted,
            // so the return value counts only input layers.
            foreach (var resourceFolder in resourceFolders)
            {
                var layer = resourceFolder;
                // Several layers can share one folder; once the folder has been added, later
                // copies fail this check and are skipped.
                if (!listSpatialItems.Contains(layer))
                {
                    bool deleteSucceed = true;

                    var resourceFolderItems = await ApiFileRepository.GetResourceFolderItemsAsync(layer.Id);
                    // All is true for an empty sequence, so a folder with no items is also
                    // deleted.
                    if (resourceFolderItems.All(x => listSpatialItems.Exists(y => y.Id == x.Id)))
                    {
                        var filesRepos = await ApiFileRepository.GetFileRepositoryByCatalogAsync(layer.Id);

                        foreach (var filesRepo in filesRepos)
                        {


                            // For upload, the folder structure is FileTransferArea/Randomstr/title/file
                            // For editor transver, the folder structure is FileTransferArea/Randomstr/file
                            // we need to delete the Randomstr/title/ folder(related to upload type) and Randomstr/ folder togethor
                            string upload_relative_folder = CatalogAPI.GetBaseUploadDir(filesRepo.FullPath, filesRepo.RelativePath);
                            deleteSucceed = CatalogAPI.Instance.DeleteFolder(upload_relative_folder, layer, out string error);
                            if (deleteSucceed == false)
                            {
                                break;
                            }

                            listFiles.AddRange(await ApiFileRepository.GetFilesRepositoryAsync(layer.ItemUser.Site, upload_relative_folder, RepositoryField.FullPath, true));
                        }

                        if (deleteSucceed)
                        {
                            // The folder item joins the removal list only if every folder deletion
                            // succeeded.
                            listSpatialItems.Add(layer);
                        }
                    }
                }
            }

            {
                // The layers' project versions go first, then those tied to the files, then the
                // file rows, so no version row is left pointing at a removed file. Folder items can
                // add the same files that a layer already added, so each file is removed once.
                await CatalogAPI._CatalogDB.RemoveItemsAsync(listProjectVersionings);

                // Grouping by Id keeps the first row of each id, so two queued rows with Id 7
                // become one.
                listFiles = listFiles.GroupBy(x => x.Id).Select(y => y.First()).ToList();
                var listFileIds = listFiles.Select(x => x.Id).ToList();

                if (listFileIds.Any())
                {
                    // Project versions tied to these file ids are removed before the file rows
                    // themselves.
                    await ApiSettings.RemoveProjectVersionsAsync(listFileIds);
                }

                if (listFiles.Any())
                {
                    await CatalogAPI._CatalogDB.RemoveItemsAsync(listFiles);
                }
            }

            {
                var t = CatalogAPI.Instance;
                // Access entries are looked up for every input layer id, not only for the layers
                // queued for removal.
                var layerAccessesToCheck = await
                    CatalogAPI.Instance.GetLayerAccessesAsync(layers.Select(x => x.Id).ToList(), null, null, null, true);

                await t.RemoveLayersAccessesAsync(layerAccessesToCheck);
            }

            // Items with a ResourcesFolderId are placed before items without one, so they are
            // removed first. List.Sort is not stable, so the order within each group is not kept.
            listSpatialItems.Sort((a, b) =>
            {
                if (a.ResourcesFolderId != null && b.ResourcesFolderId == null) return -1;
                if (a.ResourcesFolderId == null && b.ResourcesFolderId != null) return 1;
                return 0;
            });

            await CatalogAPI._CatalogDB.RemoveItemsAsync(listSpatialItems);

            //Delete SpatialRef
            List<long> spatialReferencesIdsToDelete = [];
            // Spatial reference ids are read from the removed items, using their lat-lon
            // Projection and both source references. The references themselves are deleted only
            // after the item rows that point at them are gone.
            spatialReferencesIdsToDelete.AddRange(listSpatialItems.Where(x => x.LatLonGeoInformation?.Projection != null).Select(x => x.LatLonGeoInformation.Projection.Id));
            spatialReferencesIdsToDelete.AddRange(listSpatialItems.Where(x => x.SourceGeoInformation?.ProjectionSource != null).Select(x => x.SourceGeoInformation.ProjectionSource.Id));
            spatialReferencesIdsToDelete.AddRange(listSpatialItems.Where(x => x.SourceGeoInformation?.ProjectionWKTFull != null).Select(x => x.SourceGeoInformation.ProjectionWKTFull.Id));

            // The ids are looked up in chunks, so a long list does not produce a single huge IN
            // clause.
            List<SpatialReference> toRemoveSpatialReferences = await GetSpatialItemRefernacesByIdsAsync(spatialReferencesIdsToDelete);

            await CatalogAPI._CatalogDB.RemoveItemsAsync(toRemoveSpatialReferences);

            await ApiLayerAlias.RemoveLayerAliasesAsync(listAliases);

            return totalDeleted;
        }

        /// <summary>
        /// Gathers the projection references of the items. Source references are added without a
        /// duplicate check, and the lat-lon reference is added only if the list does not already
        /// contain it, so two items sharing one source reference yield it twice.
        /// </summary>
        internal static List<SpatialReference> GetSpatialRefrences(List<SpatialItem> spatialItems)
        {
            List<SpatialReference> spatialReferences = new List<SpatialReference>();

            foreach (var spatialItem in spatialItems)
            {
                if (spatialItem.SourceGeoInformation.ProjectionSource != null)
                {
                    spatialReferences.Add(spatialItem.SourceGeoInformation.ProjectionSource);
                }

                if (spatialItem.SourceGeoInformation.ProjectionWKTFull != null)
                {
                    spatialReferences.Add(spatialItem.SourceGeoInformation.ProjectionWKTFull);
                }

                if (spatialItem.LatLonGeoInformation.ProjectionSource != null && !spatialReferences.Contains(spatialItem.LatLonGeoInformation.ProjectionSource))
                {
                    spatialReferences.Add(spatialItem.LatLonGeoInformation.ProjectionSource);
                }
            }

            return spatialReferences;
        }

        /// <summary>
        /// Looks references up in batches of chunkSize ids to keep each IN list bounded: 1,200 ids
        /// with the default 500 run three queries of 500, 500 and 200. An empty id list runs no
        /// query and returns an empty list.
        /// </summary>
        internal static async Task<List<SpatialReference>> GetSpatialItemRefernacesByIdsAsync(List<long> ids, int chunkSize = 500)
        {
            var results = new List<SpatialReference>();

            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                foreach (var chunk in ids.Chunk(chunkSize))
                {
                    var chunkResults = await DetachedCriteria.For<SpatialReference>()
                        .Add(Restrictions.In("Id", chunk.ToList()))
                        .GetExecutableCriteria(session)
                        .ListAsync<SpatialReference>();

                    results.AddRange(chunkResults);
                }
            }

            return results;
        }
        /// <summary>
        /// The inner join on CategoryItem leaves out uncategorized layers; deleted layers are not
        /// filtered out.
        /// </summary>
        internal static async Task<List<SpatialItem>> GetSpatialItemsByCategoryIdsAsync(List<long> categoryIds)
        {

            using (var session = CatalogAPI._CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession())
            {
                var criteria = DetachedCriteria.For<SpatialItem>()
                    .CreateAlias("CategoryItem", "ci")
                    .Add(Restrictions.In("ci.Id", categoryIds));

                return (await criteria.GetExecutableCriteria(session).ListAsync<SpatialItem>()).ToList();
            }
        }
        /// <summary>
        /// Rebuilds the .qix spatial index of a shapefile layer when the index is missing or older
        /// than the .shp file. Null items, empty paths and other extensions return without work,
        /// and any exception is logged, never thrown.
        /// </summary>
        public static void RebuildIndexIfNeeded(SpatialItem item)
        {
            if (item == null)
            {
                return;
            }

            try
            {
                string spatialPath = item.GetFullPath();
                if (string.IsNullOrEmpty(spatialPath))
                {
                    return;
                }

                string outputFileExt = System.IO.Path.GetExtension(spatialPath);
                // The extension check ignores case, so roads.SHP qualifies and its index path
                // becomes roads.qix.
                if (outputFileExt == null || outputFileExt.ToLower() != ".shp")
                {
                    return;
                }

                string outputIndexFilePath = System.IO.Path.ChangeExtension(spatialPath, "qix");

                // Skip if index file exists and is at least as new as the shapefile.
                if (File.Exists(outputIndexFilePath) &&
                    File.GetLastWriteTime(outputIndexFilePath) >= File.GetLastWriteTime(spatialPath))
                    return;

                Catalog.Adapter.SGScannerAdapter.RebuildIndexForShapeFile(item);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to build index to layer {item.CatalogIDDescription}", ex);
            }
        }
        /// <summary>
        /// Saves one layer without touching its spatial references or metadata; UpdateLayersAsync
        /// handles those.
        /// </summary>
        public static async Task UpdateLayerAsync(SpatialItem spatialItem)
        {
            await CatalogAPI._CatalogDB.UpdateItemsAsync<SpatialItem>([spatialItem]);
        }
        /// <summary>
        /// Saves layers along with their projection references and metadata. Each reference or
        /// metadata object is inserted when transient and updated otherwise, and all of them are
        /// written before the layers, so the rows the layers point at exist first. Index
        /// rebuilding, when requested, runs after all database writes.
        /// </summary>
        public static async Task UpdateLayersAsync(List<SpatialItem> items, bool rebuildIndexIfNeeded = false)
        {
            var spatialReferenceToAdd = new List<SpatialReference>();
            var spatialReferenceToUpdate = new List<SpatialReference>();
            foreach (var item in items)
            {
                // The source ProjectionSource and the lat-lon ProjectionSource are dereferenced
                // without a null check, so each item must have both; ProjectionWKTFull is
                // optional.
                if (!item.SourceGeoInformation.ProjectionSource.IsTransient())
                {
                    spatialReferenceToUpdate.Add(item.SourceGeoInformation.ProjectionSource);
                }
                else
                {
                    spatialReferenceToAdd.Add(item.SourceGeoInformation.ProjectionSource);
                }

                if (item.SourceGeoInformation.ProjectionWKTFull != null)
                {
                    if (!item.SourceGeoInformation.ProjectionWKTFull.IsTransient())
                    {
                        spatialReferenceToUpdate.Add(item.SourceGeoInformation.ProjectionWKTFull);
                    }
                    else
                    {
                        spatialReferenceToAdd.Add(item.SourceGeoInformation.ProjectionWKTFull);
                    }
                }

                if (!item.LatLonGeoInformation.ProjectionSource.IsTransient())
                {
                    spatialReferenceToUpdate.Add(item.LatLonGeoInformation.ProjectionSource);
                }
                else
                {
                    spatialReferenceToAdd.Add(item.LatLonGeoInformation.ProjectionSource);
                }
            }

            // Items with empty or null metadata are left out of both lists; the rest are split by
            // whether their metadata is transient.
            var metadataToUpdate = items.Where(y => !y.MetadataIsEmptyOrNull && !y.Metadata.IsTransient()).Select(x => x.Metadata).ToList();
            var metadataToAdd = items.Where(y => !y.MetadataIsEmptyOrNull && y.Metadata.IsTransient()).Select(x => x.Metadata).ToList();

            await CatalogAPI._CatalogDB.UpdateItemsAsync<FormalMetadata>(metadataToUpdate);
            await CatalogAPI._CatalogDB.AddItemsAsync<FormalMetadata>(metadataToAdd);

            await CatalogAPI._CatalogDB.UpdateItemsAsync<SpatialReference>(spatialReferenceToUpdate);
            await CatalogAPI._CatalogDB.AddItemsAsync<SpatialReference>(spatialReferenceToAdd);
            await CatalogAPI._CatalogDB.UpdateItemsAsync<SpatialItem>(items);

            var itemDictionary = items.ToDictionary(x => x.Id, y => y);
            await GetLayersAsync(items.Select(x => x.Id).ToList());

            // Each index rebuild catches its own errors, so one failing item does not stop the
            // rest or undo the saved rows.
            if (rebuildIndexIfNeeded)
            {
                foreach (var item in items)
                {
                    RebuildIndexIfNeeded(item);
                }
            }
        }

        #endregion



        #region "Helper"
        // SpatialItem types to be excluded from dataset responses 
        public static ICriteria SpatialLayersExcludedTypes(ICriteria criteria)
        {
            // Excludes rows whose exact type is one of these four values; types that merely share
            // bits with them are not excluded. The criteria must have an _SpatialItem alias, and
            // it is changed in place and returned.
            SpatialItemType[] spatialItemTypesToRemove = { SpatialItemType.Unsupported, SpatialItemType.OSM, SpatialItemType.ResourcesFolder, SpatialItemType.TerraExplorerProjectMobile };
            criteria.Add(Restrictions.Not(Restrictions.In("_SpatialItem.Type", spatialItemTypesToRemove)));
            return criteria;
        }
        /// <summary>
        /// A null list is skipped; an empty list is passed on unchanged.
        /// </summary>
        private static void UpdateAliases(List<LayerAlias> items)
        {
            if (items == null) { return; }

            CatalogAPI._CatalogDB.UpdateItems(items);
        }

        /// <summary>
        /// Reads bbox=x1,y1,x2,y2,mode from the search string and adds the same box condition to
        /// both criteria. Corner order does not matter: for bbox=10,20,0,5 the box spans x 0 to 10
        /// and y 5 to 20.
        /// </summary>
        private static void BboxCriteria(string searchString, DetachedCriteria fetchCriteria, DetachedCriteria countCriteria)
        {
            // Each coordinate group accepts any run of non-comma characters, and the mode must be
            // containbyandcross or intersect; anything else fails the match and adds nothing.
            var match = System.Text.RegularExpressions.Regex.Match(searchString, "bbox[=]([^,]+)[,]([^,]+)[,]([^,]+)[,]([^,]+)[,](containbyandcross|intersect)",
                System
                    .Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                // Parsing uses the invariant culture, so the decimal separator is a dot. A
                // non-numeric group makes double.Parse throw, which GetLayersAsync turns into its
                // invalid-expression result.
                var x1 = double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                var x2 = double.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

                var minx = Math.Min(x1, x2);
                var width = Math.Abs(x1 - x2);

                var y1 = double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                var y2 = double.Parse(match.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);

                var miny = Math.Min(y1, y2);
                var height = Math.Abs(y1 - y2);

                if (match.Groups[5].Value.ToLower() == "containbyandcross")
                {
                    // Keeps layers whose lat-lon box encloses the query box. With bbox=10,20,0,5
                    // the layer needs TopLeftX at most 0, BottomRightX at least 10, BottomRightY
                    // at most 5 and TopLeftY at least 20.
                    var junction = Restrictions.Conjunction()
                         .Add(Restrictions.Le("LatLonGeoInformation.BoundingBox.TopLeftX", minx))
                         .Add(Restrictions.Ge("LatLonGeoInformation.BoundingBox.BottomRightX", minx + width))
                         .Add(Restrictions.Le("LatLonGeoInformation.BoundingBox.BottomRightY", miny))
                         .Add(Restrictions.Ge("LatLonGeoInformation.BoundingBox.TopLeftY", miny + height));
                    // Add changes the passed criteria objects in place, which is how the caller
                    // sees the filter; reassigning the parameters has no effect outside this
                    // method.
                    fetchCriteria = fetchCriteria.Add(junction);
                    countCriteria = countCriteria.Add(junction);
                }
                else if (match.Groups[5].Value.ToLower() == "intersect")
                {
                    // Keeps layers whose box overlaps the query box. The comparisons are strict,
                    // so boxes that only touch at an edge do not match. With bbox=10,20,0,5 this
                    // needs BottomRightX above 0, TopLeftX below 10, BottomRightY below 20 and
                    // TopLeftY above 5.
                    var junction = Restrictions.Conjunction()
                        .Add(Restrictions.Gt("LatLonGeoInformation.BoundingBox.BottomRightX", minx))
                        .Add(Restrictions.Lt("LatLonGeoInformation.BoundingBox.TopLeftX", minx + width))
                        .Add(Restrictions.Lt("LatLonGeoInformation.BoundingBox.BottomRightY", miny + height))
                        .Add(Restrictions.Gt("LatLonGeoInformation.BoundingBox.TopLeftY", miny));
                    fetchCriteria = fetchCriteria.Add(junction);
                    countCriteria = countCriteria.Add(junction);
                }
            }
        }
        #endregion
    }
}

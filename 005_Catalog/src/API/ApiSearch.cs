using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Catalog.ColumnsSchema;
using Catalog.Model;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using static Catalog.Model.CatalogAPI;
using NHibernate.SqlCommand;
using System.Text.RegularExpressions;

namespace Catalog.API
{
    public static class ApiSearch
    {
        /// <summary>
        /// Returns a display name for autocomplete rows: the file name, without a short alphabetic extension,
        /// followed by '.{id}', so items with the same name can be told apart.
        /// </summary>
        private static string BuildDisplayNameWithId(string name, long? id)
        {
            // Only the last path segment is kept. A null name becomes "", which yields ".{id}".
            string fileName = System.IO.Path.GetFileName(name ?? string.Empty);
            string ext = System.IO.Path.GetExtension(fileName);
            // Only 1–5 ASCII letters after the dot count as an extension. For example, "roads.shp"
            // with id 42 gives "roads.42", but "v1.2" keeps its whole name and gives "v1.2.42".
            bool realExt = !string.IsNullOrEmpty(ext) && ext.Length >= 2 && ext.Length <= 6
                           && ext.AsSpan(1).ToArray().All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
            string baseName = realExt ? System.IO.Path.GetFileNameWithoutExtension(fileName) : fileName;
            // A null id gives a name ending in a bare ".", because concatenation renders null as
            // empty.
            return baseName + '.' + id;
        }

        /// <summary>
        /// Performs an autocomplete search across different entities (e.g., Sites, Layers, Datasources, Groups, Users).
        /// This method builds a dynamic query based on the provided entity type and search parameters. It utilizes
        /// NHibernate's projection and criteria features to filter and retrieve specific properties.
        ///
        /// The method can handle searches for:
        /// - Sites: Filters by Name, PublicUrl, or Description.
        /// - Layers: Filters by Name, CatalogID, Alias, or Tags.
        /// - Datasources: Filters by Name, Description, DataSourceType, Server, AutoScan, or DiskPath.
        /// - Groups: Filters by Name, Description, or DataSource's Name.
        /// - Users: Filters by Username, DisplayName, Group Name, or Permission Description.
        ///
        /// The results are projected into tuples, where the first element is the entity's ID, and the second is
        /// the value of the specified column.
        /// </summary>
        /// <param name="siteId">The ID of the site to filter results.</param>
        /// <param name="pageName">The page name, e.g., Sites, Layers, Users.</param>
        /// <param name="columnName">The column name to search against.</param>
        /// <param name="searchString">The search keyword.</param>
        /// <param name="maxRecords">The maximum number of records to return.</param>
        /// <param name="skipRecords">The number of records to skip.</param>
        /// <param name="excludeIds">Optional — item IDs already visible in the browser; exclude them from results.</param>
        /// <returns>A list of tuples with the entity ID and the corresponding column value.</returns>
        public static async Task<List<Tuple<long?, string>>> AutoCompleteSearch<T>(
            long siteId,
            string pageName,
            string columnName,
            string searchString,
            int? maxRecords,
            int? skipRecords,
            List<long> excludeIds = null) where T : class
        {
            // This is set only for Layers columns that run a separate query. When it is non-null
            // it, not criteria, receives the paging and is executed.
            IQuery productDataSourcesQuery = null;

            using IStatelessSession session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();
            var criteria = session.CreateCriteria<T>();

            if (excludeIds != null && excludeIds.Any())
            {
                // This is skipped for an empty list, because an empty IN () is not valid SQL on
                // most databases.
                criteria.Add(Restrictions.Not(Restrictions.In("Id", excludeIds.ToArray())));
            }

            // Page names are compared case-insensitively against the enum names. An unknown page
            // adds no projection and no restriction, so whole entities come back through the
            // non-tuple branch.
            if (string.Equals(pageName, SgPages.Sites.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                AutoCompleteSearchSites(siteId, columnName, searchString, criteria);
            }
            else if (string.Equals(pageName, SgPages.Layers.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                productDataSourcesQuery = AutoCompleteSearchLayers(siteId, columnName, searchString, criteria, session);
            }
            else if (string.Equals(pageName, SgPages.Datasources.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                AutoCompleteSearchDataSoruces(siteId, columnName, searchString, criteria);
            }
            else if (string.Equals(pageName, SgPages.Groups.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                AutoCompleteSearchGroups(siteId, columnName, searchString, criteria);
            }
            else if (string.Equals(pageName, SgPages.Users.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                AutoCompleteSearchUsers(siteId, columnName, searchString, criteria);
            }

            // Only positive values page the query. Null, zero and negatives leave NHibernate's
            // defaults.
            if (skipRecords is > 0)
            {
                if (productDataSourcesQuery != null)
                {
                    productDataSourcesQuery.SetFirstResult(skipRecords.Value);
                }
                else
                {
                    criteria.SetFirstResult(skipRecords.Value);
                }
            }

            // For Layers by Name a limit of 25 is already set, and a positive maxRecords here
            // replaces it.
            if (maxRecords is > 0)
            {
                if (productDataSourcesQuery != null)
                {
                    productDataSourcesQuery.SetMaxResults(maxRecords.Value);
                }
                else
                {
                    criteria.SetMaxResults(maxRecords.Value);
                }
            }

            if (productDataSourcesQuery != null)
            {
                // Every separate query projects an id and one string column. For Alias the id is
                // the constant -1.
                var results = productDataSourcesQuery.List<object[]>();
                return results
                    .Select(row => Tuple.Create(row[0] == null ? (long?)null : Convert.ToInt64(row[0]), (string)row[1]))
                    .ToList();
            }
            else
            {
                // Executes the search and returns results as [id, column] tuples
                var list = await criteria.ListAsync();

                var results = list.Cast<object>()
                    .Select(row =>
                    {
                        // A projection of two or more properties yields object[] rows. A single
                        // GroupProperty projection yields the bare value, which is handled by the
                        // else branch.
                        if (row is object[] tuple)
                        {
                            long? id = tuple[0] == null ? null : (long?)tuple[0];
                            // A bool is rendered as "True"/"False", and a null value becomes the
                            // text "null".
                            string columnValue = tuple[1] is bool b ? b.ToString() : tuple[1] as string ?? tuple[1]?.ToString() ?? "null";
                            // When searching spatial items by Name, append the item's id to the name
                            // so items with the same name can be told apart.
                            if (typeof(T) == typeof(SpatialItem) && columnName.Equals("name", StringComparison.OrdinalIgnoreCase))
                            {
                                // The id may arrive as another integer type from the projection,
                                // so it is converted to long rather than cast.
                                var idObj = tuple.Length > 0 ? tuple[0] : null;
                                string siName  = tuple.Length > 1 ? (tuple[1]?.ToString() ?? string.Empty) : string.Empty;
                                long?  siId    = idObj == null ? (long?)null : (idObj is long l ? l : Convert.ToInt64(idObj));
                                return Tuple.Create(siId, BuildDisplayNameWithId(siName, siId));
                            }
                            return Tuple.Create(id, columnValue);
                        }
                        else
                        {
                            string columnValue = row is bool b ? b.ToString() : row as string ?? row?.ToString() ?? "null";
                            // Distinct-value rows carry no entity id, so the id is null.
                            return Tuple.Create<long?, string>(null, columnValue);
                        }
                    })
                    .ToList();

                return results;
            }
        }

        /// <summary>
        /// Performs a search based on dynamic criteria for different entity types such as SpatialItem, CatalogUser,
        /// CatalogGroup, and CatalogSite. This method allows users to apply various filters such as string
        /// operators (e.g., "LIKE", "="); all parsed conditions are combined with OR.
        ///
        /// The method accepts a search record and dynamically builds NHibernate criteria based on the provided search
        /// parameters. When the search string holds no conditions, it is matched against several fields of the
        /// entity type (e.g., CatalogUser).
        /// </summary>
        /// <param name="rcd">The search parameters for querying.</param>
        /// <returns>
        /// The paginated list of matching rows, the total count of matching rows across all pages
        /// (computed with the same filters but without skip/take), and an error message when a column is not valid.
        /// </returns>
        public static async Task<(List<T> Results, int TotalCount, string ErrorMessage)> CustomSearchAsync<T>(SearchRecord rcd) where T : class
        {
            // Groups: 1 is an optional leading AND/OR, which is captured but never used to combine
            // conditions. Group 2 is the column and 3 is the operator. Group 4 is the value, which
            // can be a quoted string, a %-wrapped token or a bare token. Example: "Name LIKE 'ab'"
            // gives Column=Name, ArithmeticOperator=LIKE and SearchValue='ab', and the quotes are
            // stripped further down.
            string pattern = @"(?:\b(AND|OR)\b\s+)?([^\s]+)\s*(=|<>|<=|>=|<|>|LIKE)\s*('([^']*(?:''[^']*)*)'|\%([^%]+)\%|([^\s]+))";

            bool hasSearchCondition = false;
            var parameters = new List<SearchStringParameters>();

            // A search string with no "column operator value" triple produces no matches. It then
            // falls to the free-text branch, which tries the whole string against several fields
            // at once.
            var matches = Regex.Matches(rcd.searchString, pattern, RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                hasSearchCondition = true;

                parameters.Add(new SearchStringParameters
                {
                    SqlOperator = match.Groups[1].Value,
                    Column = match.Groups[2].Value,
                    ArithmeticOperator = match.Groups[3].Value,
                    SearchValue = match.Groups[4].Value.Replace("'", "")
                });
            }

            using var session = _CatalogDB.CurrentDatabaseContext.SessionFactory.OpenStatelessSession();

            // `fetchCriteria` returns the paginated list; `countCriteria` carries the same filters
            // and is used for the total row count.
            var fetchCriteria = session.CreateCriteria<T>();
            // Both criteria must receive exactly the same restrictions. Otherwise TotalCount no
            // longer describes the rows that paging walks through.
            var countCriteria = session.CreateCriteria<T>();

            if (rcd.excludeIds != null)
            {
                fetchCriteria.Add(Restrictions.Not(Restrictions.In("Id", rcd.excludeIds)));
                countCriteria.Add(Restrictions.Not(Restrictions.In("Id", rcd.excludeIds)));
            }

            bool validateOnly = true;

            if (typeof(T) == typeof(SpatialItem))
            {
                // The "Category" alias is shared by both criteria, so a column such as
                // Category_Path can resolve to Category.Path once underscores become dots.
                fetchCriteria.CreateAlias("CategoryItem", "Category", JoinType.LeftOuterJoin);
                countCriteria.CreateAlias("CategoryItem", "Category", JoinType.LeftOuterJoin);
                fetchCriteria = ApiSpatialItem.SpatialLayersExcludedTypes(fetchCriteria);
                countCriteria = ApiSpatialItem.SpatialLayersExcludedTypes(countCriteria);
            }

            var orCondition = Restrictions.Disjunction();

            if (hasSearchCondition)
            {
                // Site scoping applies only to these three types. SpatialItem rows in the
                // condition branch are not limited to rcd.siteId here.
                if (typeof(T) == typeof(CatalogUser) || typeof(T) == typeof(CatalogGroup) || typeof(T) == typeof(CatalogSite))
                {
                    fetchCriteria.Add(Restrictions.Eq("Site.Id", rcd.siteId));
                    countCriteria.Add(Restrictions.Eq("Site.Id", rcd.siteId));
                }

                foreach (var item in parameters)
                {
                    if (typeof(T) == typeof(SpatialItem))
                    {
                        // CatalogSite has no column check, so validateOnly stays true and any
                        // column name is accepted for it.
                        validateOnly = SpatialItemsColumns.FromClient.ValidColumns.Contains(item.Column);
                    }
                    else if (typeof(T) == typeof(CatalogUser))
                    {
                        // CatalogUser columns are checked against the SiteColumns list, not
                        // against a user-specific list.
                        validateOnly = SiteColumns.FromClient.ValidColumns.Contains(item.Column);
                    }
                    else if (typeof(T) == typeof(CatalogGroup))
                    {
                        validateOnly = GroupColumns.FromClient.ValidColumns.Contains(item.Column);
                    }

                    if (!validateOnly)
                    {
                        // One unknown column rejects the whole search, with an empty page, a zero
                        // count and a message key for the client.
                        return (new List<T>(), 0, "Common_Column_NotValid");
                    }

                    // Client columns use "_" for a path step, so Group_Name becomes Group.Name.
                    // Every underscore is replaced, so a property whose name contains "_" cannot
                    // be addressed this way.
                    item.Column = item.Column.Replace("_", ".");
                    // LIKE is a prefix match, so the value has % appended, and a value of "ab"
                    // matches "abc" but not "cab".
                    if (item.ArithmeticOperator.ToLower() == "like")
                    {
                        orCondition.Add(Restrictions.Like(item.Column, item.SearchValue, MatchMode.Start));
                    }
                    else
                    {
                        // A value that parses as a long is bound as a long, and anything else is
                        // bound as a string. So "007" is compared as 7.
                        object value = long.TryParse(item.SearchValue, out var longVal) ? longVal : item.SearchValue;
                        switch (item.ArithmeticOperator)
                        {
                            case "=":
                                // The literal text null turns "= null" into IS NULL, because SQL
                                // "= NULL" never matches.
                                if (value.ToString() == "null")
                                {
                                    orCondition.Add(Restrictions.IsNull(item.Column));
                                }
                                else
                                {
                                    orCondition.Add(Restrictions.Eq(item.Column, value));
                                }
                                break;
                            // The pattern never captures "!=", so this label is only reachable if
                            // the pattern changes.
                            case "!=":
                            case "<>":
                                orCondition.Add(Restrictions.Not(Restrictions.Eq(item.Column, value)));
                                break;
                            case ">":
                                orCondition.Add(Restrictions.Gt(item.Column, value));
                                break;
                            case "<":
                                orCondition.Add(Restrictions.Lt(item.Column, value));
                                break;
                            case ">=":
                                orCondition.Add(Restrictions.Ge(item.Column, value));
                                break;
                            case "<=":
                                orCondition.Add(Restrictions.Le(item.Column, value));
                                break;

                            default:
                                // This is reachable only if the pattern's operator list gains an
                                // entry that no case handles.
                                throw new InvalidOperationException("Unsupported operator: " + item.ArithmeticOperator);
                        }
                    }
                }
            }
            else
            {
                if (typeof(T) == typeof(CatalogUser))
                {
                    OrCriteriaForCatalogUser(rcd, fetchCriteria, orCondition);
                    // The same disjunction is passed twice, so its Like terms are added twice.
                    // That is harmless because OR with a duplicate does not change the result, but
                    // the aliases and the site filter must be added to each criteria on its own.
                    OrCriteriaForCatalogUser(rcd, countCriteria, orCondition);
                    // The free-text string is also tried as a bool, a date and a number against
                    // the shared fields. For example, "5" additionally matches
                    // LimitSessionsValue=5 or LimitStorageValueMB=5.
                    AddCommonOrConditions(rcd, orCondition);
                }
                else if (typeof(T) == typeof(CatalogGroup))
                {
                    OrCriteriaForCatalogGroup(rcd, fetchCriteria, orCondition);
                    OrCriteriaForCatalogGroup(rcd, countCriteria, orCondition);
                    AddCommonOrConditions(rcd, orCondition);
                }
                else if (typeof(T) == typeof(CatalogSite))
                {
                    OrCriteriaForCatalogSite(rcd, fetchCriteria, orCondition);
                    OrCriteriaForCatalogSite(rcd, countCriteria, orCondition);
                    AddCommonOrConditions(rcd, orCondition);
                }
                else if (typeof(T) == typeof(SpatialItem))
                {
                    // Spatial items in free-text mode are matched by Name prefix only.
                    orCondition.Add(Restrictions.Like("Name", rcd.searchString, MatchMode.Start));
                }
            }

            // Exactly one disjunction holds the whole OR. An empty Disjunction in NHibernate
            // renders as a false condition, so a type with no free-text branch returns no rows.
            fetchCriteria.Add(orCondition);
            countCriteria.Add(orCondition);

            // The row count runs before paging is applied, so it covers every page. This criteria
            // gets a RowCount projection and is not reused afterwards.
            int totalResults = await Task.Run(() => countCriteria.SetProjection(Projections.RowCount()).UniqueResult<int>());

            // maxRecords and skipRecords are nullable. A null compared with > 0 is false, so no
            // limit or offset is set.
            if (rcd.maxRecords > 0)
            {
                fetchCriteria = fetchCriteria.SetMaxResults(rcd.maxRecords.Value);
            }

            if (rcd.skipRecords > 0)
            {
                fetchCriteria = fetchCriteria.SetFirstResult(rcd.skipRecords.Value);
            }

            var results = await Task.Run(() => fetchCriteria.List<T>());

            return (results.ToList(), totalResults, string.Empty);
        }

        #region Helpers Methods

        /// <summary>
        /// Adds OR conditions specifically for the Site entity to the provided criteria.
        /// This method restricts search results by the site ID and adds an OR condition with Like
        /// restrictions on the Site's "Name" and "Description" properties.
        /// </summary>
        /// <param name="rcd">The search record containing the necessary parameters like siteId and searchString.</param>
        /// <param name="criteria">The existing NHibernate criteria to which conditions will be added.</param>
        /// <param name="orCondition">The disjunction (OR condition) to which the site-specific Like restrictions will be added.</param>
        private static void OrCriteriaForCatalogSite(SearchRecord rcd, ICriteria criteria, Disjunction orCondition)
        {
            // The site filter goes on the criteria, outside the OR, so every alternative stays
            // within one site.
            criteria.Add(Restrictions.Eq("Site.Id", rcd.siteId));
            orCondition.Add(Restrictions.Like("Name", rcd.searchString, MatchMode.Start));
            orCondition.Add(Restrictions.Like("Description", rcd.searchString, MatchMode.Start));
        }

        /// <summary>
        /// Adds OR conditions specifically for the Group entity to the provided criteria.
        /// This method restricts search results by the site ID and adds an OR condition with Like
        /// restrictions on the Group's "Name" and "Description" properties.
        /// </summary>
        /// <param name="rcd">The search record containing the necessary parameters like siteId and searchString.</param>
        /// <param name="criteria">The existing NHibernate criteria to which conditions will be added.</param>
        /// <param name="orCondition">The disjunction (OR condition) to which the group-specific Like restrictions will be added.</param>
        private static void OrCriteriaForCatalogGroup(SearchRecord rcd, ICriteria criteria, Disjunction orCondition)
        {
            criteria.Add(Restrictions.Eq("Site.Id", rcd.siteId));
            orCondition.Add(Restrictions.Like("Name", rcd.searchString, MatchMode.Start));
            orCondition.Add(Restrictions.Like("Description", rcd.searchString, MatchMode.Start));
        }

        /// <summary>
        /// Adds OR conditions for the CatalogUser entity, allowing to search by Username, DisplayName, Group Name,
        /// or Permission Level. This method also ensures the conditions are tied to the correct site.
        /// </summary>
        /// <param name="rcd">The search record containing the necessary parameters like siteId and searchString.</param>
        /// <param name="criteria">The existing NHibernate criteria to which conditions will be added.</param>
        /// <param name="orCondition">The disjunction (OR condition) to which CatalogUser-specific conditions will be added.</param>
        private static void OrCriteriaForCatalogUser(SearchRecord rcd, ICriteria criteria, Disjunction orCondition)
        {
            // These are inner joins, so users without a group or a permission never appear in
            // free-text results.
            criteria.CreateAlias("_Group", "Groups", JoinType.InnerJoin)
                    .CreateAlias("Permission", "PermissionLevels", JoinType.InnerJoin);

            orCondition.Add(Restrictions.Like("Username", rcd.searchString, MatchMode.Start));
            orCondition.Add(Restrictions.Like("DisplayName", rcd.searchString, MatchMode.Start));
            orCondition.Add(Restrictions.Like("Groups.Name", rcd.searchString, MatchMode.Start));
            orCondition.Add(Restrictions.Like("PermissionLevels.Name", rcd.searchString, MatchMode.Start));
            // The site filter is added after the aliases. It is ANDed with the whole disjunction,
            // not with a single term.
            criteria.Add(Restrictions.Eq("Site.Id", rcd.siteId));
        }

        /// <summary>
        /// Adds common OR conditions for properties like isActive, ExpireDate, LimitSessionsValue, LimitStorageValueMB
        /// to the search criteria.
        /// These conditions are tried to match the search string with those fields.
        /// </summary>
        /// <param name="rcd">The search record containing the necessary parameters like searchString.</param>
        /// <param name="orCondition">The disjunction (OR condition) to which the conditions will be added.</param>
        private static void AddCommonOrConditions(SearchRecord rcd, Disjunction orCondition)
        {
            if (bool.TryParse(rcd.searchString, out bool boolVal))
            {
                orCondition.Add(Restrictions.Eq("IsActive", boolVal));
            }
            if (DateTime.TryParse(rcd.searchString, out DateTime dateTimeVal))
            {
                orCondition.Add(Restrictions.Eq("ExpireDate", dateTimeVal));
            }
            if (long.TryParse(rcd.searchString, out long longVal))
            {
                orCondition.Add(Restrictions.Eq("LimitSessionsValue", longVal));
            }
            // This is the same parse as above. Both limit columns are compared with one value.
            if (long.TryParse(rcd.searchString, out long longVal2))
            {
                orCondition.Add(Restrictions.Eq("LimitStorageValueMB", longVal2));
            }
        }

        /// <summary>
        /// Performs an autocomplete search for sites based on the specified column name and search string.
        ///
        /// The method supports searching by the following column names:
        /// - "Name": Filters sites by their Name using a "contains" match.
        /// - "publicUrl": Filters sites by their Name using a "contains" match.
        /// - "Description": Returns the description based on the search string.
        ///
        /// Each query uses NHibernate projections to select relevant properties and applies appropriate filtering criteria.
        /// </summary>
        /// <param name="siteId">The ID of the site to filter results.</param>
        /// <param name="columnName">The column name to search against (e.g., "Name", "publicUrl", or "Description").</param>
        /// <param name="searchString">The keyword to filter results based on the column.</param>
        /// <param name="criteria">The NHibernate criteria instance to which projections and restrictions are added.</param>
        ///
        /// <remarks>
        /// This method dynamically alters the query criteria based on the column name and search string.
        /// If an unsupported column name is passed, it falls back to ensuring no rows are returned by applying a
        /// false condition in the SQL expression (`1 = 0`).
        /// </remarks>

        private static void AutoCompleteSearchSites(long siteId, string columnName, string searchString, ICriteria criteria)
        {
            if (string.Equals(columnName, "Name".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                criteria
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.Property("Id"))
                        .Add(Projections.Property("Name")))
                    .Add(Restrictions.Like("Name", searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "publicUrl".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // The publicUrl column is matched and projected on Name, not on a URL property.
                criteria
                   .SetProjection(Projections.ProjectionList()
                       .Add(Projections.Property("Id"))
                       .Add(Projections.Property("Name")))
                   .Add(Restrictions.Like("Name", searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "Description".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Grouping by the property returns each distinct description once, without ids.
                string propertyName = "Description";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else
            {
                // This is an always-false SQL condition. It keeps an unsupported column from
                // listing every site.
                criteria.Add(Expression.Sql("1 = 0"));
            }
        }


        /// <summary>
        /// Performs an autocomplete search for data sources based on the specified column name and search string.
        ///
        /// The method supports searching by the following column names:
        /// - "Name": Filters data sources by name using a "contains" match.
        /// - "Description": Filters data sources by description using a "contains" match.
        /// - "dataSourceType": Filters data sources by type using a "contains" match on the string representation
        ///   of the DataSourceType property.
        /// - "Server": Filters data sources by server (using ConnPath) with a "contains" match.
        /// - "AutoScan": Returns the distinct AutoScan values.
        /// - "diskPath": Filters data sources by disk path (using ConnPath) with a "contains" match.
        ///
        /// For each query, the method applies NHibernate projections to select only the required properties and
        /// uses WHERE criteria to filter records by siteId and search string.
        /// </summary>
        /// <param name="siteId">The ID of the site to filter results.</param>
        /// <param name="columnName">The column/property name to search against (e.g., "Name", "Description",
        /// "dataSourceType", "Server", "AutoScan", or "diskPath").</param>
        /// <param name="searchString">The keyword to filter results based on the column.</param>
        /// <param name="criteria">The NHibernate criteria instance to which projections and restrictions
        /// are added.</param>
        /// <remarks>
        /// This method uses the 'GroupProperty' function with similiar values into one record
        /// Modifies the <paramref name="criteria"/> by applying projections and restrictions based on
        /// the specified column name and search string. If an unsupported column
        /// name is passed, the method ensures no rows are returned by applying a SQL false condition
        /// (<c>1 = 0</c>) in the criteria.
        /// </remarks>
        private static void AutoCompleteSearchDataSoruces(long siteId, string columnName, string searchString, ICriteria criteria)
        {
            // Every data source query is limited to the given site through the "s" alias.
            criteria.CreateAlias("Site", "s")
                .Add(Restrictions.Eq("s.Id", siteId));
            if (string.Equals(columnName, "Name".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "Name";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "Description".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "Description";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "dataSourceType", StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "DataSourceType";
                criteria
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.GroupProperty(
                            Projections.SqlFunction("str",NHibernateUtil.String,
                            Projections.Property(propertyName)))))
                    .Add(Restrictions.Like(
                        Projections.SqlFunction("str", NHibernateUtil.String,
                        Projections.Property(propertyName)),
                        searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "Server", StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "ConnPath";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "AutoScan", StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "AutoScan";
                // No search filter is applied, so every distinct AutoScan value for the site is
                // returned.
                criteria.SetProjection(Projections.GroupProperty(propertyName));
            }
            else if (string.Equals(columnName, "diskPath", StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "ConnPath";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else
            {
                criteria.Add(Expression.Sql("1 = 0")); 
            }
        }

        /// <summary>
        /// Performs an autocomplete search for groups based on the specified column name and search string.
        ///
        /// The method supports searching by the following column names:
        /// - "Name": Filters groups by group name using a "contains" match.
        /// - "Description": Filters groups by description using a "contains" match.
        /// - "uploadDataSource.name": Filters groups by the name of the upload data source (related to the group) using a "contains" match.
        ///
        /// For each query, the method applies NHibernate projections and criteria to select only the required properties and
        /// adds conditions to filter the records by siteId and the search string.
        /// </summary>
        /// <param name="siteId">The ID of the site to filter results.</param>
        /// <param name="columnName">The column/property name to search against (e.g., "Name", "Description", or "uploadDataSource.name").</param>
        /// <param name="searchString">The keyword to filter results based on the column.</param>
        /// <param name="criteria">The NHibernate criteria instance to which projections and restrictions are added.</param>
        /// <remarks>
        /// Modify the <paramref name="criteria"/> by applying projections and restrictions based on the specified column name and search string.
        /// If an unsupported column name is passed, the method ensures no rows are returned by applying a SQL false condition (<c>1 = 0</c>) in the criteria.
        /// </remarks>
        private static void AutoCompleteSearchGroups(long siteId, string columnName, string searchString, ICriteria criteria)
        {
            criteria.CreateAlias("Site", "_Site");
            criteria.Add(Restrictions.Eq("_Site.Id", siteId));
            if (string.Equals(columnName, "Name".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                criteria
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.Property("Id"))
                        .Add(Projections.Property("Name")))
                    .Add(Restrictions.Like("Name", searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "Description".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "Description";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "uploadDataSource.name", StringComparison.OrdinalIgnoreCase))
            {
                // The alias is a local name only. It has to be spelled the same on the next line
                // to resolve.
                criteria.CreateAlias("_DataSource", "_Dataource");
                string propertyName = "_Dataource.Name";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else
            {
                criteria.Add(Expression.Sql("1 = 0"));
            }
        }

        /// <summary>
        /// Performs an autocomplete search for users based on the specified column name and search string.
        ///
        /// The method supports searching by the following column names:
        /// - "Username": Filters users by username using a "contains" match.
        /// - "DisplayName": Filters users by display name using a "contains" match.
        /// - "group.Name": Filters users by their group's name using a "contains" match.
        /// - "permission.Description": Filters users by their permission's description using a "contains" match.
        ///
        /// Each query uses NHibernate projections and criteria to select relevant properties and applies filtering
        /// criteria so that only records matching the siteId and the search string are returned.
        /// </summary>
        /// <param name="siteId">The ID of the site to filter results.</param>
        /// <param name="columnName">The column/property name to search against (e.g., "Username", "DisplayName", "group.Name", or "permission.Description").</param>
        /// <param name="searchString">The keyword to filter results based on the column.</param>
        /// <param name="criteria">The NHibernate criteria instance to which projections and restrictions are added.</param>
        /// <remarks>
        /// This method modifies the provided <paramref name="criteria"/> instance by applying projections and restrictions
        /// based on the specified column name and search string. If an unsupported column name is passed,
        /// the method ensures no rows are returned by applying a SQL false condition (<c>1 = 0</c>) in the criteria.
        /// </remarks>
        private static void AutoCompleteSearchUsers(long siteId, string columnName, string searchString, ICriteria criteria)
        {
            // These aliases are inner joins, so users without a group or permission are left out
            // for every column.
            criteria.CreateAlias("_Group", "_group");
            criteria.CreateAlias("Permission", "_Permission");
            criteria.CreateAlias("Site", "_Site");
            criteria.Add(Restrictions.Eq("_Site.Id", siteId));
            if (string.Equals(columnName, "Username".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                criteria
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.Property("Id"))
                        .Add(Projections.Property("Username")))
                    .Add(Restrictions.Like("Username", searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "DisplayName".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "DisplayName";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "group.name".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "_group.Name";
                criteria
                   .SetProjection(Projections.GroupProperty(propertyName))
                   .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "permission.description".ToString(), StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "_Permission.Description";
                criteria
                   .SetProjection(Projections.GroupProperty(propertyName))
                   .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else
            {
                criteria.Add(Expression.Sql("1 = 0"));
            }

        }

        /// <summary>
        /// Escapes SQL LIKE wildcard characters (%, _) in search string.
        /// </summary>
        private static string EscapeLike(string s)
            => (s ?? string.Empty)
                .Replace(@"\", @"\\")
                .Replace("%", @"\%")
                .Replace("_", @"\_");

        /// <summary>
        /// Performs an autocomplete search for layers based on the specified column name and search string.
        ///
        /// The method supports searching by the following column names:
        /// - "Name": Filters layers by name using a "contains" match.
        /// - "catalogID": Filters layers by layer name using a "contains" match.
        /// - "tags": Filters layers by tags using a "contains" match.
        ///
        /// Each query uses NHibernate projections and criteria to select relevant properties and adds conditions
        /// to ensure that the records match the provided siteId and search string.
        /// </summary>
        /// <param name="siteId">The ID of the site to filter results.</param>
        /// <param name="columnName">The column/property name to search against (e.g., "Name", "catalogID", or "tags").</param>
        /// <param name="searchString">The keyword used to filter results based on the column.</param>
        /// <param name="criteria">The NHibernate criteria instance to which projections and restrictions are added.</param>
        /// <remarks>
        /// This method modifies the <paramref name="criteria"/> by applying projections and restrictions based on
        /// the specified column name and search string.
        /// </remarks>
        private static IQuery AutoCompleteSearchLayers(
            long siteId,
            string columnName,
            string searchString,
            ICriteria criteria,
            IStatelessSession session = null)
        {
            IQuery productDataSourcesQuery = null;
            if (string.Equals(columnName, "Name", StringComparison.OrdinalIgnoreCase))
            {
                // A trailing ".{digits}" is read as an id, which matches the display names built
                // by BuildDisplayNameWithId. For example, "roads.42" gives a name part of "roads"
                // and an id of 42.
                string raw = (searchString ?? string.Empty).Trim();
                var m = System.Text.RegularExpressions.Regex.Match(raw, @"^(?<base>.+)\.(?<id>\d+)$");
                string namePart = m.Success ? m.Groups["base"].Value.Trim() : raw;
                var idPart = m.Success && long.TryParse(m.Groups["id"].Value, out var parsedId) ? (long?)parsedId : null;

                criteria.SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property("Id"))
                    .Add(Projections.Property("Name")));

                // Rows whose IsDeleted is null count as not deleted.
                criteria.Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("IsDeleted"))
                    .Add(Restrictions.Eq("IsDeleted", false)))
                    .Add(Restrictions.Not(Restrictions.In("Type", new object[] {
                                    SpatialItemType.Unsupported,
                                    SpatialItemType.ResourcesFolder,
                                    SpatialItemType.TerraExplorerProjectMobile
                })));

                // For an empty or whitespace name, all visible layers are listed, up to 25 in name
                // order.
                if (!string.IsNullOrWhiteSpace(namePart))
                {
                    string safe = EscapeLike(namePart);

                    // The second term already covers the first, because "%x%" includes "x%". With
                    // the id present, the match is narrowed to that single row.
                    Junction nameSearchConditions = Restrictions.Disjunction()
                        .Add(new LikeExpression("Name", safe + "%", '\\', false))
                        .Add(new LikeExpression("Name", "%" + safe + "%", '\\', false));

                    Junction finalConditions = Restrictions.Conjunction()
                        .Add(nameSearchConditions);

                    if (idPart.HasValue)
                    {
                        finalConditions.Add(Restrictions.Eq("Id", idPart.Value));
                    }

                    criteria.Add(finalConditions);
                }

                criteria.AddOrder(Order.Asc("Name"));
                criteria.SetMaxResults(25);
            }
            else if (string.Equals(columnName, "catalogID", StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "LayerName";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "tags", StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "LayerTags";
                criteria.SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "owner.username", StringComparison.OrdinalIgnoreCase))
            {
                // This collects the ids of users who own at least one layer on the site, so only
                // owners are suggested.
                var userIdsQuery = session.CreateCriteria<SpatialItem>()
                    .CreateAlias("ItemUser", "_User")
                    .CreateAlias("_User.Site", "_Site")
                    .Add(Restrictions.Eq("_Site.Id", siteId))
                    .SetProjection(Projections.Distinct(Projections.Property("ItemUser.Id")))
                    .List<long>();

                // An IN with an empty list is not valid, so a query that returns nothing stands
                // in.
                if (!userIdsQuery.Any())
                {
                    productDataSourcesQuery = session.CreateQuery("select u.Id, u.Username from CatalogUser u where 1=0");
                }
                else
                {
                    productDataSourcesQuery = session.CreateQuery(@"
                    select u.Id, u.Username 
                    from CatalogUser u 
                    where u.Id in (:userIds)
                    and (:searchString is null or u.Username like :searchPattern)
                ")
                    .SetParameterList("userIds", userIdsQuery)
                    .SetParameter("searchString", searchString)
                    .SetParameter("searchPattern", "%" + searchString + "%");
                }
            }
            else if (string.Equals(columnName, "CategoryPath", StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "_Category.Path";
                criteria.SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "dataSource.name", StringComparison.OrdinalIgnoreCase))
            {
                // These are the ids of data sources used by layers whose owners belong to the
                // site.
                var ids = session.CreateCriteria<SpatialItem>()
                 .CreateAlias("dataSource", "_DataSource")
                 .CreateAlias("ItemUser", "_User")
                 .CreateAlias("_User.Site", "_Site")   
                 .Add(Restrictions.Eq("_Site.Id", siteId))
                 .SetProjection(Projections.Distinct(Projections.Property("dataSource.Id")))
                 .List<long>();

                if (!ids.Any())
                {
                    productDataSourcesQuery = session.CreateQuery("select d.Id, d.Name from CatalogDataSource d where 1=0");
                }
                else
                {
                    // Build an HQL you can execute
                    productDataSourcesQuery = session.CreateQuery(@"
                    select d.Id, d.Name
                    from CatalogDataSource d
                    where d.Id in (:ids)
                      and (:searchString is null or d.Name like :searchPattern)
                ")
                    .SetParameterList("ids", ids)
                    .SetParameter("searchString", searchString)
                    .SetParameter("searchPattern", "%" + searchString + "%");
                }
            }
            else if (string.Equals(columnName, "publishLevelReadType", StringComparison.OrdinalIgnoreCase))
            {
                criteria.SetProjection(Projections.ProjectionList().Add(Projections.Property("AllowedSitesViewAccessToDB")));
                // The second SetProjection replaces the first, so only the grouped distinct values
                // remain.
                criteria.SetProjection(Projections.GroupProperty("AllowedSitesViewAccessToDB"));
            }
            else if (string.Equals(columnName, "publishLevelWriteType", StringComparison.OrdinalIgnoreCase))
            {
            }
            else if (string.Equals(columnName, "ViewAccess", StringComparison.OrdinalIgnoreCase))
            {
                criteria.SetProjection(Projections.ProjectionList().Add(Projections.Property("AllowedSitesViewAccessToDB")));
                criteria.SetProjection(Projections.GroupProperty("AllowedSitesViewAccessToDB"));
            }
            else if (string.Equals(columnName, "EditAccess", StringComparison.OrdinalIgnoreCase))
            {
                criteria.SetProjection(Projections.GroupProperty("AllowedSitesEditAccessToDB"));
            }
            else if (string.Equals(columnName, "description", StringComparison.OrdinalIgnoreCase))
            {
                string propertyName = "Description";
                criteria
                    .SetProjection(Projections.GroupProperty(propertyName))
                    .Add(Restrictions.IsNotNull(propertyName))
                    .Add(Restrictions.Like(propertyName, searchString, MatchMode.Anywhere));
            }
            else if (string.Equals(columnName, "type", StringComparison.OrdinalIgnoreCase))
            {
            }
            else if (string.Equals(columnName, "Alias", StringComparison.OrdinalIgnoreCase))
            {
                // SQL query to fetch distinct alias based on search string
                string query = @"
                            SELECT DISTINCT -1 AS EntityId, la.Alias 
                            FROM SpatialItems AS si
                            INNER JOIN LayerAliases AS la
                                ON si.Alias1 = la.Id OR si.Alias2 = la.Id
                            INNER JOIN Users AS u 
                                ON u.Id = si.UserId
                            INNER JOIN Sites AS s
                                ON s.Id = u.site   
                            WHERE s.Id = :siteId AND la.IsDeleted = 0";

                // The condition and its parameter must be added together. A bound name that is
                // missing from the SQL, or an unbound one that is present, fails.
                if (!string.IsNullOrEmpty(searchString))
                {
                    query += " AND la.Alias LIKE :searchString";
                }

                // Create the native SQL query
                productDataSourcesQuery = session.CreateSQLQuery(query)
                    .SetParameter("siteId", siteId);

                if (!string.IsNullOrEmpty(searchString))
                {
                    productDataSourcesQuery.SetParameter("searchString", "%" + searchString + "%");
                }
            }
            // Site scoping through the layer's owner is applied only on the criteria path. The
            // separate queries carry their own site filter.
            if (productDataSourcesQuery == null)
            {
                criteria.CreateAlias("ItemUser", "_User");
                criteria.CreateAlias("_User.Site", "_Site");
                // A left join keeps layers without a category. Other branches, such as
                // CategoryPath, filter on the "_Category" alias.
                criteria.CreateAlias("CategoryItem", "_Category", JoinType.LeftOuterJoin);
                criteria.Add(Restrictions.Eq("_Site.Id", siteId));
            }
            return productDataSourcesQuery;
            
        }
        #endregion
    }
}

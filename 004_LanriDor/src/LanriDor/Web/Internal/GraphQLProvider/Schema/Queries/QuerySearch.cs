/*
 * Answers autocomplete requests for list-page filter columns. AutoCompleteSearchAsync authorizes
 * the caller, resolves the current server site, and dispatches on the page name to one
 * page-specific helper. Each helper first checks the column against that page's set of valid
 * columns and throws a BadRequest GraphQLException if it is not there. It then appends suggestions
 * to a list owned by the caller, taken from ApiSearch, the statistics or messages API, or enum
 * metadata for fixed-value columns. The caller sorts what was collected and, for the IsActive
 * column, appends three fixed status labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AutoMapper;
using Catalog;
using Catalog.API;
using Catalog.ColumnsSchema;
using Catalog.Model;
using Catalog.StatisticsAPI;
using HotChocolate;
using HotChocolate.Execution;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    /// <summary>
    /// Keeps the mapper services and configuration from its constructor; the autocomplete entry
    /// point is internal and every helper below it is private.
    /// </summary>
    public class QuerySearch : HotChocolate.Types.ObjectType
    {
        private readonly MapperServices _mapperServices;
        private readonly IConfiguration _configuration;

        public QuerySearch(MapperServices mapperServices, IConfiguration configuration)
        {
            _mapperServices = mapperServices;
            _configuration = configuration;
        }

        /// <summary>
        /// Runs authorization before the page name is examined. It throws BadRequest when no branch
        /// matches the page name, and otherwise returns the helpers' suggestions sorted by Value,
        /// plus the IsActive extras.
        /// </summary>
        internal async Task<List<AutoCompleteSearchDto>> AutoCompleteSearchAsync(RecordAutoCompleteSearch rcd)
        {
            // validate API Access (unpublished)
            var authResult = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher, true);
            
            // The site's catalog item scopes every search below, either by its Id for ApiSearch or
            // as the whole item for the statistics and messages APIs.
            var serverSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            var autoCompleteSearchDtoList = new List<AutoCompleteSearchDto>();
            // Set only inside a matching branch, so a page name outside the seven SgPages values
            // reaches the BadRequest throw below.
            bool isValidPage = false;

            // Matching is ordinal and case-insensitive against the enum member names, so "sites"
            // and "SITES" both select the Sites helper.
            if (string.Equals(rcd.pageName, SgPages.Sites.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isValidPage = true;
                await AutoCompleteSearchSites(rcd, serverSite, autoCompleteSearchDtoList);
            }
            else if (string.Equals(rcd.pageName, SgPages.Layers.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isValidPage = true;
                await AutoCompleteSearchLayers(rcd, serverSite, autoCompleteSearchDtoList);
            }
            else if (string.Equals(rcd.pageName, SgPages.Users.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isValidPage = true;
                await AutoCompleteSearchUsers(rcd, serverSite, autoCompleteSearchDtoList);
            }
            else if (string.Equals(rcd.pageName, SgPages.Groups.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isValidPage = true;
                await AutoCompleteSearchGroups(rcd, serverSite, autoCompleteSearchDtoList);
            }
            else if (string.Equals(rcd.pageName, SgPages.Datasources.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                isValidPage = true;
                await AutoCompleteSearchDatasources(rcd, serverSite, autoCompleteSearchDtoList);
            }
            else if (string.Equals(rcd.pageName, SgPages.Reports.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // The Reports branch is one of only two that uses the authorization result: it
                // passes the caller's catalog user and the reports metadata on to the statistics
                // API.
                var datasourceInfoMetadata = QueryReport.GetReportsMetadata();

                isValidPage = true;
                await AutoCompleteSearchDataReports(rcd, serverSite, authResult.user.CatalogItem, datasourceInfoMetadata, autoCompleteSearchDtoList);
            }
            else if (string.Equals(rcd.pageName, SgPages.SystemOperationsReports.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Follows the same pattern as Reports, but with system-operations metadata and the
                // messages API.
                var datasourceInfoMetadata = QueryReport.GetSystemOperationsMetadata();

                isValidPage = true;
                await AutoCompleteSearchSystemOperations(rcd, serverSite, authResult.user.CatalogItem, datasourceInfoMetadata, autoCompleteSearchDtoList);
            }

            // This runs only after no branch matched. Column errors inside a helper have already
            // thrown by this point.
            if (!isValidPage)
                throw new GraphQLException(new HotChocolate.Error { Message = "pageName value is not valid" }.WithCode(HttpStatusCode.BadRequest.ToString()));

            // Sorting given list of AutoCompleteSearchDto by alphabetically
            var sortedAutoCompleteSearchDtoList = autoCompleteSearchDtoList.OrderBy(x => x.Value).ToList();

            // Hard-coding extra values for the IsActive column
            if (string.Equals(rcd.columnName, "IsActive", StringComparison.OrdinalIgnoreCase))
            {
                // These labels are appended after sorting, so they always come last in this fixed
                // order. Each carries the default EntityId, 0, and they are added whatever the
                // search string is.
                var isActiveTypeString = new string[] {
                        "Active",
                        "Not Active",
                        "Expired",
                        };
                foreach (var item in isActiveTypeString)
                {
                    sortedAutoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = default, Value = item });
                }
            }
            return sortedAutoCompleteSearchDtoList;
        }

        /// <summary>
        /// Builds a case-insensitive set from the client column names, so "Name" and "name" are
        /// both accepted. Paging (maxRecords, skipRecords) and excludeIds go straight to ApiSearch,
        /// which returns (entityId, value) pairs.
        /// </summary>
        private static async Task AutoCompleteSearchSites(RecordAutoCompleteSearch rcd, ServerSite serverSite, List<AutoCompleteSearchDto> autoCompleteSearchDtoList)
        {
            var validColumns = new HashSet<string>(SiteColumns.FromClient.ValidColumns, StringComparer.OrdinalIgnoreCase);
            if (!validColumns.Contains(rcd.columnName))
                throw new GraphQLException(new HotChocolate.Error { Message = "Not valid column for Sites" }.WithCode(HttpStatusCode.BadRequest.ToString()));

            // Each returned pair becomes one DTO. The entity id is kept so the client can tell
            // apart rows that share a value.
            var autoCompleteSearchList = await ApiSearch.AutoCompleteSearch<CatalogSite>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds);
            foreach (var (entityId, autoCompleteSearchDto) in autoCompleteSearchList)
                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = entityId, Value = autoCompleteSearchDto });
        }

        /// <summary>
        /// Same validate-then-search pattern as Sites, run against CatalogGroup with the group
        /// column set.
        /// </summary>
        private async Task AutoCompleteSearchGroups(RecordAutoCompleteSearch rcd, ServerSite serverSite, List<AutoCompleteSearchDto> autoCompleteSearchDtoList)
        {
            var validColumns = new HashSet<string>(GroupColumns.FromClient.ValidColumns, StringComparer.OrdinalIgnoreCase);
            if (!validColumns.Contains(rcd.columnName))
                throw new GraphQLException(new HotChocolate.Error { Message = "Not valid column for Groups" }.WithCode(HttpStatusCode.BadRequest.ToString()));

            var autoCompleteSearchList = await ApiSearch.AutoCompleteSearch<CatalogGroup>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds);
            foreach (var (entityId, autoCompleteSearchDto) in autoCompleteSearchList)
                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = entityId, Value = autoCompleteSearchDto });
        }

        /// <summary>
        /// Same pattern as Sites, run against CatalogUser with the user column set.
        /// </summary>
        private static async Task AutoCompleteSearchUsers(RecordAutoCompleteSearch rcd, ServerSite serverSite, List<AutoCompleteSearchDto> autoCompleteSearchDtoList)
        {
            var validColumns = new HashSet<string>(UserColumns.FromClient.ValidColumns, StringComparer.OrdinalIgnoreCase);
            if (!validColumns.Contains(rcd.columnName))
                throw new GraphQLException(new HotChocolate.Error { Message = "Not valid column for Users" }.WithCode(HttpStatusCode.BadRequest.ToString()));

            var autoCompleteSearchList = await ApiSearch.AutoCompleteSearch<CatalogUser>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds);
            foreach (var (entityId, autoCompleteSearchDto) in autoCompleteSearchList)
                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = entityId, Value = autoCompleteSearchDto });
        }

        /// <summary>
        /// Validates the column, then takes one of three paths: enum metadata for dataSourceType, a
        /// collapsed True/False list for AutoScan, or a plain ApiSearch for every other valid
        /// column.
        /// </summary>
        private async Task AutoCompleteSearchDatasources(RecordAutoCompleteSearch rcd, ServerSite serverSite, List<AutoCompleteSearchDto> autoCompleteSearchDtoList)
        {
            var validColumns = new HashSet<string>(DataSourceColumns.FromClient.ValidColumns, StringComparer.OrdinalIgnoreCase);

            string message = "Not valid column for Datasources";
            HttpStatusCode code = HttpStatusCode.BadRequest;
            
            if (!validColumns.Contains(rcd.columnName))
                throw new GraphQLException(new HotChocolate.Error { Message = message }.WithCode(code.ToString()));

            // Suggestions for dataSourceType come from CatalogDataSourceType metadata, not from
            // stored rows, so paging and excludeIds are not applied here.
            if (string.Equals(rcd.columnName, "dataSourceType", StringComparison.OrdinalIgnoreCase))
            {
                var data = SharedFunctions.BuildEnumsMetaData<CatalogDataSourceType>();
                if (data.Enums.TryGetValue(nameof(CatalogDataSourceType), out var enums))
                {
                    foreach (var item in enums)
                    {
                        // A metadata entry is offered only if its name also parses,
                        // case-insensitively, as a CatalogDataSourceTypeForAutoComplete member and
                        // its Value is not null. That enum therefore acts as a whitelist.
                        if (Enum.TryParse(typeof(CatalogDataSourceTypeForAutoComplete), item.Name, true, out var enumValue) && item.Value != null)
                        {
                            // The match runs on item.Value with a case-sensitive Contains, but the
                            // suggestion stored is item.Name. For example, an entry whose Value
                            // contains the search text contributes its Name.
                            if (string.IsNullOrEmpty(rcd.searchString))
                            {
                                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { Value = item.Name, EntityId = default });
                            }
                            else if (!string.IsNullOrEmpty(rcd.searchString) && item.Value.Contains(rcd.searchString))
                            {
                                //add items whose value has a partial match with rcd.searchString
                                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { Value = item.Name, EntityId = default });
                            }
                        }
                    }
                }
            }
            else if(string.Equals(rcd.columnName, nameof(CatalogDataSource.AutoScan), StringComparison.OrdinalIgnoreCase))
            {
                // AutoScan rows are reduced to their distinct strings. Only exact, case-sensitive
                // "True" and "False" produce a suggestion, each once and with EntityId 0, so any
                // number of rows collapses to at most two entries.
                var autoCompleteSearchList = await ApiSearch.AutoCompleteSearch<CatalogDataSource>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds);
                var groupedColumnStringList = autoCompleteSearchList.Select(x => x.Item2).Distinct().ToList();
                if (groupedColumnStringList.Contains("True") == true)
                {
                    autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = default, Value = "True" });
                }

                if (groupedColumnStringList.Contains("False") == true)
                {
                    autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = default, Value = "False" });
                }
            }
            else
            {
                // For every other column, each result is added with its own entity id; the values
                // are also collected into groupedColumnStringList.
                var groupedColumnStringList = new List<string>();

                var autoCompleteSearchList = await ApiSearch.AutoCompleteSearch<CatalogDataSource>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds);
                foreach (var (entityId, autoCompleteSearchDto) in autoCompleteSearchList)
                {
                    groupedColumnStringList.Add(autoCompleteSearchDto);
                    autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = entityId, Value = autoCompleteSearchDto });
                }
            }
        }

        /// <summary>
        /// Validates the column against the spatial-item column set, then branches. "type" and the
        /// publish-level columns read enum metadata. ViewAccess and EditAccess decode stored id
        /// arrays. Owner.username searches users. Name and all other columns search spatial items.
        /// </summary>
        private async Task AutoCompleteSearchLayers(RecordAutoCompleteSearch rcd, ServerSite serverSite, List<AutoCompleteSearchDto> autoCompleteSearchDtoList)
        {
            var validColumns = new HashSet<string>(SpatialItemsColumns.FromClient.ValidColumns, StringComparer.OrdinalIgnoreCase);
            string message = "Not valid column for Layers";
            HttpStatusCode code = HttpStatusCode.BadRequest;

            if (!validColumns.Contains(rcd.columnName))
                throw new GraphQLException(new HotChocolate.Error { Message = message }.WithCode(code.ToString()));

            var groupedColumnStringList = new List<string>();

            // Builds an optional type filter from extraParameters.LayerTypes. When the set ends up
            // empty, because no types were given or none parsed, every whitelisted type is
            // offered.
            if (string.Equals(rcd.columnName, "type", StringComparison.OrdinalIgnoreCase))
            {
                var allowedSpatialItemTypes = new HashSet<SpatialItemType>();

                if (rcd.extraParameters?.LayerTypes != null && rcd.extraParameters.LayerTypes.Count > 0)
                {
                    foreach (var requestedType in rcd.extraParameters.LayerTypes)
                    {
                        // A null entry becomes an empty string, and surrounding spaces are trimmed
                        // before matching.
                        var normalized = (requestedType?.Trim() ?? string.Empty);

                        // Both spellings map straight to TerraExplorerProject. This skips the
                        // parse and flatten steps below.
                        if (normalized.Equals("TerraExplorerProject", StringComparison.OrdinalIgnoreCase)
                            || normalized.Equals("TerraExplorer Project", StringComparison.OrdinalIgnoreCase))
                        {
                            allowedSpatialItemTypes.Add(SpatialItemType.TerraExplorerProject);
                            continue;
                        }

                        // C# enum member names cannot start with a digit, so the request text
                        // "3dml" is rewritten to the member name "_3dml" before parsing.
                        if (normalized.Equals("3dml", StringComparison.OrdinalIgnoreCase))
                        {
                            normalized = "_3dml";
                        }

                        // A parsed type is expanded through FlattenSpatialItemType, and every type
                        // it yields is allowed. Names that fail to parse are dropped without any
                        // error.
                        if (Enum.TryParse(typeof(SpatialItemType), normalized, true, out var enumValue) && enumValue is SpatialItemType parsedType)
                        {
                            foreach (var flattenedType in ApiSpatialItem.FlattenSpatialItemType(parsedType))
                            {
                                allowedSpatialItemTypes.Add(flattenedType);
                            }
                        }
                    }
                }
                
                var data = SharedFunctions.BuildEnumsMetaData<SpatialItemType>();
                if (data.Enums.TryGetValue(nameof(SpatialItemType), out var enums))
                {
                    foreach (var item in enums)
                    {
                        // SpatialItemTypeForAutoComplete whitelists which metadata entries can
                        // appear at all. Entries with a null Value are skipped.
                        if (Enum.TryParse(typeof(SpatialItemTypeForAutoComplete), item.Name, true, out var enumValue) && item.Value != null)
                        {
                            // When a filter exists, an entry survives only if its name parses to
                            // an allowed type. For example, LayerTypes ["3dml"] keeps only entries
                            // whose names are among the types flattened from _3dml.
                            if (allowedSpatialItemTypes.Count > 0 && Enum.TryParse(typeof(SpatialItemType), item.Name, true, out var parsedEnumValue) && parsedEnumValue is SpatialItemType parsedType)
                            {
                                if (!allowedSpatialItemTypes.Contains(parsedType))
                                {
                                    continue;
                                }
                            }

                            // Unlike Datasources, the stored suggestion here is item.Value, and
                            // the search-text match is case-sensitive.
                            if (string.IsNullOrEmpty(rcd.searchString))
                            {
                                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { Value = item.Value, EntityId = default });
                            }
                            else if (!string.IsNullOrEmpty(rcd.searchString) && item.Value.Contains(rcd.searchString))
                            {
                                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { Value = item.Value, EntityId = default });
                            }
                        }
                    }
                }
            }
            else if (string.Equals(rcd.columnName, "publishLevelReadType", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rcd.columnName, "publishLevelWriteType", StringComparison.OrdinalIgnoreCase))
            {
                // Read and write publish-level columns share one list drawn from PublishLevelType
                // metadata.
                var data = SharedFunctions.BuildEnumsMetaData<PublishLevelType>();
                if (data.Enums.TryGetValue(nameof(PublishLevelType), out var enums))
                {
                    foreach (var item in enums)
                    {
                        // Here EntityId carries the enum's numeric value from item.Number, cast to
                        // long, so the client gets the level number along with its label.
                        if (Enum.TryParse(typeof(PublishLevelType), item.Name, true, out var enumValue) && item.Value != null)
                        {

                            if (string.IsNullOrEmpty(rcd.searchString))
                            {
                                //add all items from which user can select
                                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { Value = item.Value, EntityId = (long)item.Number });
                            }
                            else if (!string.IsNullOrEmpty(rcd.searchString) && item.Value.Contains(rcd.searchString))
                            {
                                //add items whose value has a partial match with rcd.searchString
                                autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { Value = item.Value, EntityId = (long)item.Number });
                            }
                        }
                    }
                }
            }
            else
            {
                if (string.Equals(rcd.columnName, "ViewAccess", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rcd.columnName, "EditAccess", StringComparison.OrdinalIgnoreCase))
                {
                    // The search runs with an empty search string and no excludeIds, so the search
                    // text is applied later, in memory, to the decoded level labels rather than to
                    // the raw stored strings. Paging still limits the rows fetched.
                    var autoCompleteSearchList1 = await ApiSearch.AutoCompleteSearch<SpatialItem>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, string.Empty, rcd.maxRecords, rcd.skipRecords, null);
                    foreach (var (entityId, autoCompleteSearchDto) in autoCompleteSearchList1)
                    {
                        groupedColumnStringList.Add(autoCompleteSearchDto);
                    }

                    // Filter and validate JSON strings
                    string pattern = @"^\[\d+(,\d+)*\]$";
                    // Keeps only compact integer arrays such as "[1,2,3]". Strings such as "[1,
                    // 2]" with a space, "[]" or null are dropped, which ensures the
                    // deserialization below receives valid input.
                    groupedColumnStringList.RemoveAll(item => string.IsNullOrEmpty(item) || !System.Text.RegularExpressions.Regex.IsMatch(item, pattern));

                    // Deserialize and process valid JSON strings
                    var publishLevelTypeIntData = new List<string>();
                    // Flattens and de-duplicates the ids across rows. For example, "[1,2]" and
                    // "[2,3]" become 1, 2, 3.
                    var publishLevelTypeStringDatas = groupedColumnStringList
                        .Cast<string>() 
                        .Where(jsonString => !string.IsNullOrEmpty(jsonString))
                        .SelectMany(jsonString => JsonConvert.DeserializeObject<List<long>>(jsonString)) 
                        .Distinct() 
                        .ToList(); 

                    var publishLevelTypeString = new List<string>();
                    foreach (var publishLevelTypeStringData in publishLevelTypeStringDatas)
                    {
                        // Each id is cast to PublishLevelType and lowercased. A number with no
                        // defined member turns into its digit text, which matches no metadata key
                        // below.
                        publishLevelTypeString.Add(((PublishLevelType)publishLevelTypeStringData).ToString().ToLower());
                    }

                    //get names from list of publish level type integer values.
                    var data = SharedFunctions.BuildEnumsMetaData<PublishLevelType>();
                    // Keys are compared in lowercase against the decoded names, and the matching
                    // entry's Value, its display label, is what gets collected.
                    if (data.Enums.TryGetValue(nameof(PublishLevelType), out var enums))
                    {
                        foreach (var item in enums)
                        {
                            if (!string.IsNullOrEmpty(item?.Value) && publishLevelTypeString.Contains(item.Key.ToLower()))
                            {
                                publishLevelTypeIntData.Add(item.Value);
                            }
                        }

                    }

                    // This filter is case-insensitive, unlike the enum branches above. Results
                    // carry EntityId 0 because they are labels, not rows.
                    var filteredItems = publishLevelTypeIntData.Where(item => string.IsNullOrEmpty(rcd.searchString) || item.Contains(rcd.searchString, StringComparison.OrdinalIgnoreCase)).ToList();

                    foreach (var filteredItem in filteredItems)
                    {
                        autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { Value = filteredItem, EntityId = default });
                    }
                }
                else if (string.Equals(rcd.columnName, nameof(LayerDto.Owner) + ".username", StringComparison.OrdinalIgnoreCase))
                {
                    // The column name is formed from nameof(LayerDto.Owner) plus ".username" and
                    // is searched against CatalogUser instead of SpatialItem.
                    var autoCompleteSearchList1 = await ApiSearch.AutoCompleteSearch<CatalogUser>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds);
                    foreach (var (entityId, autoCompleteSearchDto) in autoCompleteSearchList1)
                    {
                        autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = entityId, Value = autoCompleteSearchDto });
                    }
                }
                else if (string.Equals(rcd.columnName, nameof(SpatialItem.Name), StringComparison.OrdinalIgnoreCase))
                {
                    // Name is searched directly on SpatialItem with the request's search text,
                    // paging and excludeIds.
                    var autoCompleteSearchList1 = await ApiSearch.AutoCompleteSearch<SpatialItem>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds);
                    foreach (var (entityId, autoCompleteSearchDto) in autoCompleteSearchList1)
                    {
                        autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = entityId, Value = autoCompleteSearchDto });
                    }
                }
                else
                {
                    // For any other valid column, any failure from the search is replaced with a
                    // generic BadRequest "Not valid column". The original exception is not passed
                    // on.
                    try
                    {
                        var autoCompleteSearchList1 = await ApiSearch.AutoCompleteSearch<SpatialItem>(serverSite.CatalogItem.Id, rcd.pageName, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds);
                        foreach (var (entityId, autoCompleteSearchDto) in autoCompleteSearchList1)
                        {
                            autoCompleteSearchDtoList.Add(new AutoCompleteSearchDto { EntityId = entityId, Value = autoCompleteSearchDto });
                        }
                        return;
                    }
                    catch (Exception)
                    {
                        message = "Not valid column";
                        code = HttpStatusCode.BadRequest;
                        throw new GraphQLException(new HotChocolate.Error { Message = message }.WithCode(code.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Validates against the data-reports column set, then delegates to the StatisticsAPI
        /// singleton. It passes the site's catalog item, the current user and the reports metadata,
        /// which can be null, and maps each result's EntityId and Value into a DTO.
        /// </summary>
        private static async Task AutoCompleteSearchDataReports(
            RecordAutoCompleteSearch rcd,
            ServerSite serverSite,
            CatalogUser currentUser,
            Metadata? metadata,
            List<AutoCompleteSearchDto> autoCompleteSearchDtoList)
        {
            var validColumns = new HashSet<string>(DataReportsColumn.FromClient.ValidColumns, StringComparer.OrdinalIgnoreCase);
            if (!validColumns.Contains(rcd.columnName))
                throw new GraphQLException(new HotChocolate.Error { Message = "Not valid column for Reports" }.WithCode(HttpStatusCode.BadRequest.ToString()));

            // Unlike ApiSearch, this call receives the whole catalog item and the user, not just
            // the site Id.
            var autoCompleteSearchList = await Catalog.StatisticsAPI.StatisticsAPI.Instance.AutoCompleteSearch(serverSite.CatalogItem, currentUser, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds, metadata);

            autoCompleteSearchDtoList.AddRange(autoCompleteSearchList.Select(x => new AutoCompleteSearchDto { EntityId = x.EntityId, Value = x.Value }));
        }

        /// <summary>
        /// Mirrors the reports helper, but validates against the system-operations column set and
        /// queries the MessagesAPI singleton. On an invalid column it throws the same "Not valid
        /// column for Reports" message.
        /// </summary>
        private static async Task AutoCompleteSearchSystemOperations(
            RecordAutoCompleteSearch rcd,
            ServerSite serverSite,
            CatalogUser currentUser,
            Metadata? metadata,
            List<AutoCompleteSearchDto> autoCompleteSearchDtoList)
        {
            var validColumns = new HashSet<string>(SystemOperationsColumn.FromClient.ValidColumns, StringComparer.OrdinalIgnoreCase);
            if (!validColumns.Contains(rcd.columnName))
                throw new GraphQLException(new HotChocolate.Error { Message = "Not valid column for Reports" }.WithCode(HttpStatusCode.BadRequest.ToString()));

            // Results are mapped one-to-one into DTOs and appended after any entries already in
            // the shared list.
            var autoCompleteSearchList = await Catalog.MessagesAPI.MessagesAPI.Instance.AutoCompleteSearch(serverSite.CatalogItem, currentUser, rcd.columnName, rcd.searchString, rcd.maxRecords, rcd.skipRecords, rcd.excludeIds, metadata);

            autoCompleteSearchDtoList.AddRange(autoCompleteSearchList.Select(x => new AutoCompleteSearchDto { EntityId = x.EntityId, Value = x.Value }));
        }
    }
}

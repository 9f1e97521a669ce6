/*
 * Builds the GraphQL root query type for a HotChocolate server. Configure adds one field per
 * private helper, and each helper declares the field's arguments, return type, description and
 * resolver. When a field is resolved, its resolver reads the arguments from the resolver context
 * and bundles them with the current HttpContext into a request record; a few resolvers pass the
 * context itself instead. The resolver then hands that record to one of the injected query
 * services and returns the service's result. The only state shared between fields is the set of
 * fifteen constructor dependencies, which the resolver closures read.
 */
using System;
using System.Collections.Generic;
using HotChocolate.Types;
using HotChocolate.Resolvers;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.Types;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    /// <summary>
    /// Configure runs while the schema is being built, but the resolver lambdas it registers run
    /// later, once per field selection in a request. Those lambdas capture this instance, so they
    /// read the readonly fields below at request time.
    /// </summary>
    public class Queries : ObjectType
    {
        /// <summary>
        /// This accessor is read inside each resolver, not in the constructor, so HttpContext is
        /// the context of the request being resolved at that moment. The null-forgiving operator
        /// used throughout assumes that resolvers only run inside an HTTP request.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Each service backs one group of fields. For example, _queryLayer resolves the layer file
        /// time, TBP info, layer list, deleted layer, layer access and associated layer fields,
        /// while _queryLogic resolves only ProjectVersions.
        /// </summary>
        private readonly QueryLogic _queryLogic;
        private readonly QueryLayer _queryLayer;
        private readonly QueryDataSource _queryDataSource;
        private readonly QueryUser _queryUser;
        private readonly QuerySettings _querySettings;
        private readonly QueryGroup _queryGroup;
        private readonly QuerySite _querySite;
        private readonly QueryCategory _queryCategory;
        private readonly QuerySearch _querySearch;
        private readonly QueryLayerAlias _queryLayerAlias;
        private readonly QueryAwaitingLayer _queryAwaitingLayer;
        private readonly QueryReport _queryReport;
        private readonly QueryOverview _queryOverview;
        private readonly QueryHelp _queryHelp;

        /// <summary>
        /// Stores the injected services as they are. A null service is not detected here; it only
        /// shows up when a resolver that uses it is executed.
        /// </summary>
        public Queries(
            IHttpContextAccessor httpContextAccessor,
            QueryLogic queryLogic,
            QueryLayer queryLayer,
            QueryDataSource queryDataSource,
            QueryUser queryUser,
            QuerySettings querySettings,
            QueryGroup queryGroup,
            QuerySite querySite,
            QueryCategory queryCategory,
            QuerySearch querySearch,
            QueryLayerAlias queryLayerAlias,
            QueryAwaitingLayer queryAwaitingLayer,
            QueryReport queryReport,
            QueryOverview queryOverview,
            QueryHelp queryHelp
        )
        {
            // Assigned once here; after construction no code in this type reassigns any of these
            // fields.
            _httpContextAccessor = httpContextAccessor;
            _queryLogic = queryLogic;
            _queryLayer = queryLayer;
            _queryDataSource = queryDataSource;
            _queryUser = queryUser;
            _querySettings = querySettings;
            _queryGroup = queryGroup;
            _querySite = querySite;
            _queryCategory = queryCategory;
            _querySearch = querySearch;
            _queryLayerAlias = queryLayerAlias;
            _queryAwaitingLayer = queryAwaitingLayer;
            _queryReport = queryReport;
            _queryOverview = queryOverview;
            _queryHelp = queryHelp;
        }

        /// <summary>
        /// Each helper call adds one field to the root type. A new query helper only becomes part
        /// of the schema once its call is added to this list; otherwise the field never appears.
        /// </summary>
        protected override void Configure(IObjectTypeDescriptor descriptor)
        {
            // This text is attached to the root query type itself and is what clients see for it
            // through introspection.
            descriptor
                .Description("The root type for all GraphQL queries. Use these queries to fetch data such as users, settings, layers, and more.");

            // The calls run in the order written; nothing in this type depends on that order
            // beyond the order in which fields are registered.
            AutoCompleteSearch(descriptor);
            AwaitingSpatialItems(descriptor);
            Categories(descriptor);
            DataSourceAccess(descriptor);
            Datasource(descriptor);
            DatasourceOwners(descriptor);
            Datasources(descriptor);
            DatasourceVerifyConnection(descriptor);
            DeletedLayers(descriptor);
            Group(descriptor);
            Groups(descriptor);
            LayerAlias(descriptor);
            LayerFileTime(descriptor);
            LayerTbpInfo(descriptor);
            Layers(descriptor);
            LayersAccess(descriptor);
            AssociatedLayers(descriptor);
            ProjectVersions(descriptor);
            RestartServer(descriptor);
            ServerInfo(descriptor);
            Settings(descriptor);
            Sites(descriptor);
            Users(descriptor);
            CurrentUser(descriptor);
            GenerateAccessToken(descriptor);
            HelpSettings(descriptor);
            ReportsType(descriptor);
            DataReports(descriptor);
            SystemOperationsReports(descriptor);
            GetMessageReportsById(descriptor);
            ExportDataReports(descriptor);
            ExportDataSystemOperations(descriptor);
            DataOverview(descriptor);
        }

        /// <summary>
        /// Exposes a layer's version history, delegating to _queryLogic with a
        /// RecordProductVersion.
        /// </summary>
        private void ProjectVersions(IObjectTypeDescriptor descriptor)
        {
            // Because layerId is declared non-null, GraphQL validation rejects a query that omits
            // it before the resolver runs, so the long read below always has a supplied value.
            // timeOffset is optional.
            descriptor.Field("ProjectVersions")
                .Argument("layerId", a => a.Type<NonNullType<LongType>>())
                .Argument("timeOffset", a => a.Type<LongType>())
                .Type<ListType<ProjectVersioningsDtoType>>()
                .Description("Retrieve the version history of a specific project layer, including version details and timestamps.")
                .Resolve(async context =>
                {
                    var layerId = context.ArgumentValue<long>("layerId");
                    // When the caller omits timeOffset, the value forwarded to
                    // RecordProductVersion is null.
                    var timeOffset = context.ArgumentValue<string>("timeOffset");

                    // The record carries the request context, the layer id and the offset. The
                    // service's list is returned as the field value without further shaping.
                    var recordlayerId = new RecordProductVersion(_httpContextAccessor.HttpContext!, layerId, timeOffset);
                    return await _queryLogic.GetProjectVersions(recordlayerId);
                });
        }

        /// <summary>
        /// Paged, searchable, sortable site listing, built on the same RecordSearch shape as the
        /// Users, Groups and Datasources fields.
        /// </summary>
        private void Sites(IObjectTypeDescriptor descriptor)
        {
            // Every argument here is optional. Omitted values arrive as null and are passed
            // through unchanged; unlike DataReports, this resolver supplies no paging defaults of
            // its own.
            descriptor.Field("Sites")
                .Type<SiteSummaryDtoType>()
                .Description("Retrieve a list of sites with support for pagination, filtering, and sorting. Use parameters like 'skipRecords' and 'maxRecords' to customize the range of results.")
                .Argument("skipRecords", a => a.Type<IntType>())
                .Argument("maxRecords", a => a.Type<IntType>())
                .Argument("searchString", a => a.Type<StringType>())
                .Argument("sortByColumn", a => a.Type<StringType>())
                .Argument("isOrderByDesc", a => a.Type<BooleanType>())
                .Resolve(async context =>
                {
                    var maxRecords = context.ArgumentValue<int?>("maxRecords");
                    var skipRecords = context.ArgumentValue<int?>("skipRecords");
                    var searchString = context.ArgumentValue<string>("searchString");
                    var sortByColumn = context.ArgumentValue<string?>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool?>("isOrderByDesc");

                    // RecordSearch takes maxRecords before skipRecords, which is the reverse of
                    // the declaration order above, so swapping them here would silently swap page
                    // size and offset. The two string.Empty values fill the positions where Layers
                    // passes null. The trailing false, false fill the positions that DataReports
                    // fills with includeSummary and currentSiteDataOnly.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, string.Empty, string.Empty, searchString, maxRecords, skipRecords, sortByColumn, isOrderByDesc, false, false);
                    return await _querySite.GetSitesAsync(recordSearch);
                });
        }

        /// <summary>
        /// Paged user listing, resolved through _queryUser.
        /// </summary>
        private void Users(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("Users")
                .Type<UserSummaryDtoType>()
                .Description("Retrieve a list of users with optional pagination and filtering. Use 'skipRecords' and 'maxRecords' to define the result range, and 'searchString' to filter by name or details.")
                .Argument("skipRecords", a => a.Type<IntType>())
                .Argument("maxRecords", a => a.Type<IntType>())
                .Argument("searchString", a => a.Type<StringType>())
                .Argument("sortByColumn", a => a.Type<StringType>())
                .Argument("isOrderByDesc", a => a.Type<BooleanType>())
                .Resolve(async context =>
                {
                    var maxRecords = context.ArgumentValue<int?>("maxRecords");
                    var skipRecords = context.ArgumentValue<int?>("skipRecords");
                    var searchString = context.ArgumentValue<string>("searchString");
                    var sortByColumn = context.ArgumentValue<string?>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool?>("isOrderByDesc");

                    // Same record shape as Sites, with only the service call differing. Any change
                    // to RecordSearch's parameter list has to be mirrored in every one of these
                    // constructor calls.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, string.Empty, string.Empty, searchString, maxRecords, skipRecords, sortByColumn, isOrderByDesc, false, false);
                    return await _queryUser.GetUsersAsync(recordSearch);
                });
        }

        /// <summary>
        /// Returns the caller's own user details.
        /// </summary>
        private void CurrentUser(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("CurrentUser")
                .Type<CurrentUserDtoType>()
                .Description("Retrieve details of the currently logged-in user.")
                .Resolve(async context =>
                {
                    // The raw HttpContext is passed instead of a record, so whoever is the current
                    // user is determined by GetCurrentUserAsync from the request.
                    return await _queryUser.GetCurrentUserAsync(_httpContextAccessor.HttpContext!);
                });
        }

        /// <summary>
        /// Declared as a query field with a synchronous resolver whose value is a string.
        /// </summary>
        private void GenerateAccessToken(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("GenerateAccessToken")
                .Type<StringType>()
                .Description("Generate a new access token for the current user.")
                .Resolve(context =>
                {
                    // The service is called again on every selection of this field, so two aliased
                    // selections in one query produce two calls.
                    return _queryUser.GenerateAccessToken(_httpContextAccessor.HttpContext!);
                });
        }

        /// <summary>
        /// Single group lookup by id.
        /// </summary>
        private void Group(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("Group")
                .Type<GroupDtoType>()
                .Argument("groupId", a => a.Type<IntType>())
                .Description("Retrieve details of a specific group by its unique identifier.")
                .Resolve(async context =>
                {
                    // The id is wrapped with the request context in RecordGroupId, and the
                    // service's result is returned as the GroupDto value.
                    var groupId = context.ArgumentValue<long>("groupId");
                    var recordGroupId = new RecordGroupId(_httpContextAccessor.HttpContext!, groupId);
                    return await _queryGroup.GetGroupAsync(recordGroupId);
                });
        }

        /// <summary>
        /// Paged group listing, resolved through _queryGroup.
        /// </summary>
        private void Groups(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("Groups")
                .Type<GroupSummaryDtoType>()
                .Description("Retrieve a list of groups with optional pagination and filtering. Use 'skipRecords' and 'maxRecords' for pagination, and 'searchString' for filtering by name or description.")
                .Argument("skipRecords", a => a.Type<IntType>())
                .Argument("maxRecords", a => a.Type<IntType>())
                .Argument("searchString", a => a.Type<StringType>())
                .Argument("sortByColumn", a => a.Type<StringType>())
                .Argument("isOrderByDesc", a => a.Type<BooleanType>())
                .Resolve(async context =>
                {
                    var maxRecords = context.ArgumentValue<int?>("maxRecords");
                    var skipRecords = context.ArgumentValue<int?>("skipRecords");
                    var searchString = context.ArgumentValue<string>("searchString");
                    var sortByColumn = context.ArgumentValue<string?>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool?>("isOrderByDesc");

                    // Same RecordSearch layout as Sites and Users; keep the
                    // maxRecords-then-skipRecords order.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, string.Empty, string.Empty, searchString, maxRecords, skipRecords, sortByColumn, isOrderByDesc, false, false);
                    return await _queryGroup.GetGroupsAsync(recordSearch);
                });
        }

        /// <summary>
        /// Single data source lookup.
        /// </summary>
        private void Datasource(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("Datasource")
                .Argument("dataSourceId", a => a.Type<IntType>())
                .Type<DataSourceDtoType>()
                .Description("Retrieve details of a specific data source by its unique identifier.")
                .Resolve(async context =>
                {
                    // The id is read as an int here. DataSourceAccess builds the same
                    // RecordDataSourceId from a long instead.
                    var sequalId = context.ArgumentValue<int>("dataSourceId");
                    var dataSourceId = new RecordDataSourceId(_httpContextAccessor.HttpContext!, sequalId);
                    return await _queryDataSource.GetDataSourceAsync(dataSourceId);
                });
        }

        /// <summary>
        /// Paged data source listing. Its arguments are declared in a different order than in
        /// Sites, which has no effect on the RecordSearch call because each argument is read by
        /// name.
        /// </summary>
        private void Datasources(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("Datasources")
                .Type<DataSourceSummaryDtoType>()
                .Description("Retrieve a list of data sources with optional pagination, filtering, and sorting. Use 'skipRecords' and 'maxRecords' to define the result range and 'searchString' for filtering by name or description.")
                .Argument("searchString", a => a.Type<StringType>())
                .Argument("skipRecords", a => a.Type<IntType>())
                .Argument("maxRecords", a => a.Type<IntType>())
                .Argument("sortByColumn", a => a.Type<StringType>())
                .Argument("isOrderByDesc", a => a.Type<BooleanType>())
                .Resolve(async context =>
                {
                    var maxRecords = context.ArgumentValue<int?>("maxRecords");
                    var skipRecords = context.ArgumentValue<int?>("skipRecords");
                    var searchString = context.ArgumentValue<string>("searchString");
                    var sortByColumn = context.ArgumentValue<string?>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool?>("isOrderByDesc");

                    // Positional layout identical to the other listing fields: two empty strings,
                    // then search, max, skip, sort column, sort direction, false, false.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, string.Empty, string.Empty, searchString, maxRecords, skipRecords, sortByColumn, isOrderByDesc, false, false);
                    return await _queryDataSource.GetDataSourcesAsync(recordSearch);
                });

        }

        /// <summary>
        /// Checks a connection described by an input object and returns the action result DTO, all
        /// within a query field.
        /// </summary>
        private void DatasourceVerifyConnection(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("DatasourceVerifyConnection")
                .Argument("dataSourceVerifyConnctionInputDto", a => a.Type<DataSourceConnctionInputDtoType>())
                .Type<DataSourceActionResultDtoType>()
                .Description("Verify the connection string for a data source to ensure it is valid and operational.")
                .Resolve(context =>
                {
                    // HotChocolate maps the input object argument onto
                    // DataSourceConnctionInputDto; the resolver forwards that object unchanged.
                    var connction = context.ArgumentValue<DataSourceConnctionInputDto>("dataSourceVerifyConnctionInputDto");

                    var recorddataSourceConnctionInputDto = new RecordDataSourceConnctionInputDto(_httpContextAccessor.HttpContext!, connction);
                    // The resolver is synchronous, so VerifyConnection's return value is handed
                    // back directly, without awaiting.
                    return _queryDataSource.VerifyConnection(recorddataSourceConnctionInputDto);
                });
        }

        /// <summary>
        /// Takes no arguments; the candidate owner list depends only on the request.
        /// </summary>
        private void DatasourceOwners(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("DatasourceOwners")
                .Type<ListType<UserDtoType>>()
                .Description("Retrieve a list of potential owners for a data source.")
                .Resolve(async context =>
                {
                    // RecordContext carries only the HttpContext, and the same wrapper is used by
                    // RestartServer, ReportsType and HelpSettings.
                    var recordContext = new RecordContext(_httpContextAccessor.HttpContext!);
                    return await _queryDataSource.GetDataSourceOwnersAsync(recordContext);
                });
        }

        /// <summary>
        /// Settings listing with optional sorting but no paging arguments.
        /// </summary>
        private void Settings(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("Settings")
                .Argument("sortByColumn", a => a.Type<StringType>())
                .Argument("isOrderByDesc", a => a.Type<BooleanType>())
                .Type<SettingsDtoType>()
                .Description("Retrieve settings specific to the site, as well as global application settings.")
                .Resolve(context =>
                {
                    var sortByColumn = context.ArgumentValue<string?>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool?>("isOrderByDesc");

                    // An omitted or null sort flag becomes false. For example, { sortByColumn:
                    // "name" } produces RecordSettings(ctx, "name", false), while omitting
                    // everything produces RecordSettings(ctx, null, false).
                    var recordSettings = new RecordSettings(_httpContextAccessor.HttpContext!, sortByColumn, isOrderByDesc ?? false);
                    return _querySettings.GetSettings(recordSettings);
                });
        }

        /// <summary>
        /// Exposed as a query field returning a Boolean.
        /// </summary>
        private void RestartServer(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("RestartServer")
                .Type<BooleanType>()
                .Description("Restart the server to apply updates or configuration changes.")
                .Resolve(context =>
                {
                    var recordContext = new RecordContext(_httpContextAccessor.HttpContext!);
                    // RestartServer is invoked every time this field is selected, including when
                    // it is aliased several times in one query or sent again by a client.
                    return _querySettings.RestartServer(recordContext);
                });
        }

        /// <summary>
        /// Server information field, whose description states that it is available without login.
        /// </summary>
        private void ServerInfo(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("ServerInfo")
                .Type<SettingsServerInfoDtoType>()
                .Description("Retrieve server information, such as version and capabilities. Login is not required.")
                .Resolve(context =>
                {
                    // Unlike most fields, the raw HttpContext is passed straight to GetServerInfo
                    // rather than wrapped in a record.
                    return _querySettings.GetServerInfo(_httpContextAccessor.HttpContext!);
                });
        }

        /// <summary>
        /// Category list with optional paging only.
        /// </summary>
        private void Categories(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("Categories")
                .Description("Retrieve a list of categories with optional pagination using skipRecords and maxRecords.")
                .Type<ListType<CategoryDtoType>>()
                .Argument("skipRecords", a => a.Type<IntType>())
                .Argument("maxRecords", a => a.Type<IntType>())
                .Resolve(async context =>
                {
                    var skipRecords = context.ArgumentValue<int?>("skipRecords");
                    var maxRecords = context.ArgumentValue<int?>("maxRecords");

                    // RecordPaginated takes skipRecords before maxRecords, the opposite of
                    // RecordSearch, so the two must not be copied between these constructors in
                    // the same order. Omitted values are passed as null.
                    var paginatedRecord = new RecordPaginated(_httpContextAccessor.HttpContext!, skipRecords, maxRecords);
                    return await _queryCategory.GetCategoriesAsync(paginatedRecord);
                });
        }

        /// <summary>
        /// File time details for one layer.
        /// </summary>
        private void LayerFileTime(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("LayerFileTime")
                .Argument("layerId", a => a.Type<NonNullType<LongType>>())
                .Type<LayerFileTimeDtoType>()
                .Description("Retrieve the file time details of a specific layer.")
                .Resolve(async context =>
                {
                    // layerId is non-null in the schema, so a long value is always present here.
                    // RecordlayerId pairs it with the request context.
                    var layerId = context.ArgumentValue<long>("layerId");
                    var recordlayerId = new RecordlayerId(_httpContextAccessor.HttpContext!, layerId);
                    return await _queryLayer.GetLayerFileTime(recordlayerId);
                });
        }

        /// <summary>
        /// TBP information for one layer. The record is identical to LayerFileTime's; only the
        /// service method differs.
        /// </summary>
        private void LayerTbpInfo(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("LayerTbpInfo")
                .Argument("layerId", a => a.Type<NonNullType<LongType>>())
                .Type<LayerTbpInfoDtoType>()
                .Description("Retrieve the TBP information for a specific layer.")
                .Resolve(async context =>
                {
                    var layerId = context.ArgumentValue<long>("layerId");
                    var recordlayerId = new RecordlayerId(_httpContextAccessor.HttpContext!, layerId);
                    return await _queryLayer.GetLayerTbpInfo(recordlayerId);
                });
        }

        /// <summary>
        /// Alias lookup by layer name rather than by id.
        /// </summary>
        private void LayerAlias(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("LayerAlias")
                .Description("Retrieve the alias details of a specific layer by its name.")
                .Argument("layerName", a => a.Type<StringType>())
                .Type<LayerAliasDtoType>()
                .Resolve(async context =>
                {
                    // layerName is optional in the schema, so RecordLayerAliasName can receive
                    // null when the caller leaves it out.
                    var layerName = context.ArgumentValue<string>("layerName");
                    var recordlayerName = new RecordLayerAliasName(_httpContextAccessor.HttpContext!, layerName);
                    return await _queryLayerAlias.GetLayerAliasAsync(recordlayerName);
                });
        }

        /// <summary>
        /// The most flexible listing: RecordSearch paging and sorting, plus a current-user switch
        /// and an extra-parameters input object.
        /// </summary>
        private void Layers(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("Layers")
                .Description("Retrieve a list of layers with support for filtering, pagination, and sorting. Optionally, filter results by layers associated with the current user.")
                .Type<LayerSummaryDtoType>()
                .Argument("searchString", a => a.Type<StringType>())
                .Argument("skipRecords", a => a.Type<IntType>())
                .Argument("maxRecords", a => a.Type<IntType>())
                .Argument("sortByColumn", a => a.Type<StringType>())
                .Argument("isOrderByDesc", a => a.Type<BooleanType>())
                .Argument("showLayersByCurrentUser", a => a.Type<BooleanType>())
                .Argument("extraParameters", a => a.Type<LayerExtraParametersInputType>())
                .Resolve(async context =>
                {
                    var searchString = context.ArgumentValue<string?>("searchString");
                    var skipRecords = context.ArgumentValue<int?>("skipRecords");
                    var maxRecords = context.ArgumentValue<int?>("maxRecords");
                    var sortByColumn = context.ArgumentValue<string?>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool?>("isOrderByDesc");
                    // Both extras are nullable here and are resolved to concrete values just
                    // before the service call.
                    var showLayersByCurrentUser = context.ArgumentValue<bool?>("showLayersByCurrentUser");
                    var extraParameters = context.ArgumentValue<LayerExtraParametersInput?>("extraParameters");

                    // null, null take the positions that Sites and similar fields fill with
                    // string.Empty.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, null, null, searchString, maxRecords, skipRecords, sortByColumn, isOrderByDesc, false, false);
                    // A missing current-user flag becomes false, and a missing extraParameters
                    // object yields null layer types. For example, a query with neither argument
                    // calls GetLayersAsync(record, false, null).
                    return await _queryLayer.GetLayersAsync(recordSearch, showLayersByCurrentUser ?? false, extraParameters?.LayerTypes);
                });
        }

        /// <summary>
        /// Access entries for a set of layers, given as a list of ids.
        /// </summary>
        private void LayersAccess(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("LayersAccess")
                .Type<AccessEntitiesSummaryDtoType>()
                .Argument("layerIds", a => a.Type<ListType<LongType>>())
                .Description("Retrieve access details for entities associated with specified layers, including read and write permissions.")
                .Resolve(async context =>
                {
                    // The list is read as nullable because the argument type is not non-null.
                    var layerIds = context.ArgumentValue<List<long>?>("layerIds");
                    // The null-forgiving operator only silences the compiler; an omitted layerIds
                    // still reaches RecordlayerIds as null.
                    var recordlayerIds = new RecordlayerIds(_httpContextAccessor.HttpContext!, layerIds!);
                    return await _queryLayer.GetLayersAccessAsync(recordlayerIds);
                });
        }

        /// <summary>
        /// Associated-layer lookup that reuses the RecordlayerIds record built by LayersAccess.
        /// </summary>
        private void AssociatedLayers(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("AssociatedLayers")
                .Type<AssociatedLayersResultDtoType>()
                .Description("Retrieve the view access of public project layers and their associated layers.")
                .Argument("layerIds", a => a.Type<ListType<LongType>>().Description("Array of Layer IDs."))
                .Resolve(async context =>
                {
                    // As in LayersAccess, an omitted list is passed on as null despite the
                    // null-forgiving operator below.
                    var layerIds = context.ArgumentValue<List<long>?>("layerIds");
                    var recordlayerIds = new RecordlayerIds(_httpContextAccessor.HttpContext!, layerIds!);
                    return await _queryLayer.GetAssociatedLayersAsync(recordlayerIds);
                });
        }

        /// <summary>
        /// Access entries for one data source.
        /// </summary>
        private void DataSourceAccess(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("DataSourceAccess")
                .Type<AccessEntitiesSummaryDtoType>()
                .Argument("dataSourceId", a => a.Type<LongType>())
                .Description("Retrieve access details for entities associated with a specific data source, including read and write permissions.")
                .Resolve(async context =>
                {
                    // The id is read as a long here, whereas Datasource reads it as an int for the
                    // same record type.
                    var dataSourceId = context.ArgumentValue<long>("dataSourceId");
                    var recordDataSourceId = new RecordDataSourceId(_httpContextAccessor.HttpContext!, dataSourceId);
                    return await _queryDataSource.GetDataSourceAccessAsync(recordDataSourceId);
                });
        }

        /// <summary>
        /// Listing of deleted layers. It has the same paging and sorting arguments as Layers but no
        /// current-user or extra-parameter arguments.
        /// </summary>
        private void DeletedLayers(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("DeletedLayers")
                .Type<LayerSummaryDtoType>()
                .Argument("searchString", a => a.Type<StringType>())
                .Argument("skipRecords", a => a.Type<IntType>())
                .Argument("maxRecords", a => a.Type<IntType>())
                .Argument("sortByColumn", a => a.Type<StringType>())
                .Argument("isOrderByDesc", a => a.Type<BooleanType>())
                .Description("Retrieve a list of deleted layers with options for pagination and sorting.")
                .Resolve(async context =>
                {
                    var searchString = context.ArgumentValue<string?>("searchString");
                    var skipRecords = context.ArgumentValue<int?>("skipRecords");
                    var maxRecords = context.ArgumentValue<int?>("maxRecords");
                    var sortByColumn = context.ArgumentValue<string?>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool?>("isOrderByDesc");

                    // Two more positional values, null and true, are passed after the pair of
                    // false values. These trailing values set this record apart from the one built
                    // by Layers; everything else matches.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, null, null, searchString, maxRecords, skipRecords, sortByColumn, isOrderByDesc, false, false, null, true);
                    return await _queryLayer.GetDeletedLayersAsync(recordSearch);
                });
        }

        /// <summary>
        /// Items found in a data source scan that are awaiting approval, keyed by scan session.
        /// </summary>
        private void AwaitingSpatialItems(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("AwaitingSpatialItems")
                .Argument("sessionId", a => a.Type<NonNullType<UuidType>>())
                .Type<ListType<AwaitingSpatialItemDtoType>>()
                .Description("Retrieve a list of spatial items discovered during a datasource scan that require approval before being added.")
                .Resolve(async context =>
                {
                    // The non-null UUID argument arrives already parsed as a Guid, so no string
                    // parsing happens here.
                    var sessionId = context.ArgumentValue<Guid>("sessionId");
                    var recordSessionId = new RecordSessionId(_httpContextAccessor.HttpContext!, sessionId);
                    // The parentheses make the await finish before the property access. Only
                    // AwaitingSpatialItemList is returned, and any other members of the service
                    // result are not exposed by this field.
                    return (await _queryAwaitingLayer.GetAwaitingSpatialItemsAsync(recordSessionId)).AwaitingSpatialItemList;
                });
        }

        /// <summary>
        /// Auto-complete driven entirely by one input object instead of separate arguments.
        /// </summary>
        private void AutoCompleteSearch(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("AutoCompleteSearch")
                .Argument("searchInputDto", a => a.Type<AutoCompleteInputDtoType>())
                .Type<ListType<AutoCompleteSearchDtoType>>()
                .Description("Perform an auto-complete search based on a page name and selected search field.")
                .Resolve(async context =>
                {
                    // The input object is mapped onto AutoCompleteInputDto, and the next line
                    // reads its members directly.
                    var searchInputDto = context.ArgumentValue<AutoCompleteInputDto>("searchInputDto");

                    // Page name, column, search text, limit, excluded ids and extra parameters
                    // come from the DTO. The literal 0 sits in the position that follows
                    // MaxRecords, which RecordSearch calls use for skipRecords, so callers cannot
                    // set that value.
                    var recordAutoCompleteSearch = new RecordAutoCompleteSearch(_httpContextAccessor.HttpContext!, searchInputDto.PageName, searchInputDto.ColumnName, searchInputDto.SearchString, searchInputDto.MaxRecords, 0, searchInputDto.ExcludeIds, searchInputDto.ExtraParameters);
                    return await _querySearch.AutoCompleteSearchAsync(recordAutoCompleteSearch);
                });
        }

        /// <summary>
        /// Report type list with no arguments; the description restricts it to administrators, but
        /// this resolver performs no role check of its own.
        /// </summary>
        private void ReportsType(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("ReportsType")
                .Type<ReportTypesDtoType>()
                .Description("Retrieve the list of available report types. Accessible to Site Admin and Super Admin users only.")
                .Resolve(context =>
                {
                    var recordContext = new RecordContext(_httpContextAccessor.HttpContext!);
                    // Synchronous call; the value returned by GetReportTypes becomes the field
                    // result directly.
                    return _queryReport.GetReportTypes(recordContext);
                });
        }

        private void DataReports(IObjectTypeDescriptor descriptor)
        {
            // The non-null result type means that if the service returns null, GraphQL reports an
            // error for this field and the null propagates up to the parent result.
            descriptor.Field("DataReports")
                .Description("Retrieve data reports based on filters, pagination, and sorting.")
                .Argument("searchString", a => a.Type<StringType>().Description("Search query string."))
                .Argument("skipRecords", a => a.Type<IntType>().Description("Number of records to skip."))
                .Argument("maxRecords", a => a.Type<IntType>().Description("Maximum number of records to fetch."))
                .Argument("sortByColumn", a => a.Type<StringType>().Description("The column to sort by."))
                .Argument("isOrderByDesc", a => a.Type<BooleanType>().Description("True for descending order, false for ascending."))
                .Argument("includeSummary", a => a.Type<BooleanType>().Description("Specifies whether to include the reports summary."))
                .Argument("currentSiteDataOnly", a => a.Type<BooleanType>().Description("Specifies whether to display only the data relevant to the current site."))
                .Type<NonNullType<ReportsResultDtoType>>() 
                .Resolve(async context =>
                {
                    var searchString = context.ArgumentValue<string?>("searchString");
                    // Paging defaults are applied here: 0 to skip and 100 to fetch. For example, {
                    // skipRecords: 50 } produces skip 50 with max 100, and no arguments produce
                    // skip 0 with max 100.
                    var skipRecords = context.ArgumentValue<int?>("skipRecords") ?? 0;
                    var maxRecords = context.ArgumentValue<int?>("maxRecords") ?? 100;
                    var sortByColumn = context.ArgumentValue<string>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool>("isOrderByDesc");
                    var includeSummary = context.ArgumentValue<bool>("includeSummary");
                    var currentSiteDataOnly = context.ArgumentValue<bool>("currentSiteDataOnly");

                    // includeSummary and currentSiteDataOnly fill the two positions that the plain
                    // listing fields set to false.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, null, null, searchString, maxRecords, skipRecords, sortByColumn, isOrderByDesc, includeSummary, currentSiteDataOnly);

                    return await _queryReport.GetReportsAsync(recordSearch);
                });
        }

        /// <summary>
        /// Mirrors DataReports argument for argument, including the 0 and 100 paging defaults; only
        /// the service method and the result type differ, so changes to one usually belong in the
        /// other.
        /// </summary>
        private void SystemOperationsReports(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("SystemOperationsReports")
                .Description("Retrieve system operations reports based on filters, pagination, and sorting.")
                .Argument("searchString", a => a.Type<StringType>().Description("Search query string."))
                .Argument("skipRecords", a => a.Type<IntType>().Description("Number of records to skip."))
                .Argument("maxRecords", a => a.Type<IntType>().Description("Maximum number of records to fetch."))
                .Argument("sortByColumn", a => a.Type<StringType>().Description("The column to sort by."))
                .Argument("isOrderByDesc", a => a.Type<BooleanType>().Description("True for descending order, false for ascending."))
                .Argument("includeSummary", a => a.Type<BooleanType>().Description("Specifies whether to include the system operations summary."))
                .Argument("currentSiteDataOnly", a => a.Type<BooleanType>().Description("Specifies whether to display only the data relevant to the current site."))
                .Type<NonNullType<ReportsSystemOperationsResultDtoType>>() 
                .Resolve(async context =>
                {
                    var searchString = context.ArgumentValue<string?>("searchString");
                    // Same defaults as DataReports: skip 0 and max 100 when omitted.
                    var skipRecords = context.ArgumentValue<int?>("skipRecords") ?? 0;
                    var maxRecords = context.ArgumentValue<int?>("maxRecords") ?? 100;
                    var sortByColumn = context.ArgumentValue<string>("sortByColumn");
                    var isOrderByDesc = context.ArgumentValue<bool>("isOrderByDesc");
                    var includeSummary = context.ArgumentValue<bool>("includeSummary");
                    var currentSiteDataOnly = context.ArgumentValue<bool>("currentSiteDataOnly");

                    // Same positional layout as DataReports, with maxRecords before skipRecords.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, null, null, searchString, maxRecords, skipRecords, sortByColumn, isOrderByDesc, includeSummary, currentSiteDataOnly);

                    return await _queryReport.GetSystemOperationsReportsAsync(recordSearch);
                });
        }

        /// <summary>
        /// Single message report by id.
        /// </summary>
        private void GetMessageReportsById(IObjectTypeDescriptor descriptor)
        {
            // ObjectType<MessageReportDto> lets HotChocolate infer the output fields from the
            // DTO's members, instead of using a dedicated type class as the other fields do.
            descriptor.Field("GetMessageReportsById")
                .Type<ObjectType<MessageReportDto>>()
                .Description("Retrieve a message report by its ID.")
                .Argument("id", a => a.Type<NonNullType<LongType>>().Description("The unique ID of the message report."))
                .Resolve(async context =>
                {
                    var id = context.ArgumentValue<long>("id");

                    // RecordEntityId pairs the non-null id with the request context for
                    // GetMessageReportsByIdAsync.
                    var recordEntityId = new RecordEntityId(_httpContextAccessor.HttpContext!, id);

                    return await _queryReport.GetMessageReportsByIdAsync(recordEntityId);
                });
        }

        /// <summary>
        /// Export of data reports filtered only by search text and site scope.
        /// </summary>
        private void ExportDataReports(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("ExportDataReports")
                .Type<ExportReportsResultDtoType>()
                .Description("Exports data reports to a CSV file, based on filters.")
                .Argument("searchString", a => a.Type<StringType>().Description("Search query string."))
                .Argument("currentSiteDataOnly", a => a.Type<BooleanType>().Description("Specifies whether to export only the data relevant to the current site."))
                .Type<NonNullType<ExportReportsResultDtoType>>()
                .Resolve(async context =>
                {
                    var searchString = context.ArgumentValue<string?>("searchString");
                    var currentSiteDataOnly = context.ArgumentValue<bool>("currentSiteDataOnly");

                    // Only the context, the two nulls, the search text and the named
                    // currentSiteDataOnly are passed. Paging and sorting take whatever defaults
                    // RecordSearch declares, so no skip or limit is set here.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, null, null, searchString, currentSiteDataOnly: currentSiteDataOnly);

                    return await _queryReport.ExportReportsAsync(recordSearch);
                });
        }

        /// <summary>
        /// System-operations export, built the same way as ExportDataReports.
        /// </summary>
        private void ExportDataSystemOperations(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("ExportDataSystemOperations")
                .Type<ExportSystemOperationsResultDtoType>()
                .Description("Exports system operations to a CSV file, based on filters.")
                .Argument("searchString", a => a.Type<StringType>().Description("Search query string."))
                .Argument("currentSiteDataOnly", a => a.Type<BooleanType>().Description("Specifies whether to export only the data relevant to the current site."))
                .Type<NonNullType<ExportSystemOperationsResultDtoType>>()
                .Resolve(async context =>
                {
                    var searchString = context.ArgumentValue<string?>("searchString");
                    var currentSiteDataOnly = context.ArgumentValue<bool>("currentSiteDataOnly");

                    // Same reduced RecordSearch as ExportDataReports; only the service method
                    // differs.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!, null, null, searchString, currentSiteDataOnly: currentSiteDataOnly);

                    return await _queryReport.ExportSystemOperationsAsync(recordSearch);
                });
        }

        /// <summary>
        /// Overview field with no arguments and a non-null result.
        /// </summary>
        private void DataOverview(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("DataOverview")
                .Description("Retrieves overview data for the server or current site.")
                .Type<NonNullType<OverviewResultDtoType>>()
                .Resolve(async context =>
                {
                    // A RecordSearch holding only the HttpContext. Whether the overview covers the
                    // server or the current site is decided by GetOverviewAsync, not by this
                    // resolver.
                    var recordSearch = new RecordSearch(_httpContextAccessor.HttpContext!);

                    return await _queryOverview.GetOverviewAsync(recordSearch);
                });
        }

        /// <summary>
        /// Help page settings, resolved synchronously.
        /// </summary>
        private void HelpSettings(IObjectTypeDescriptor descriptor)
        {
            descriptor.Field("HelpSettings")
                .Type<HelpSettingsDtoType>()
                .Description("Retrieve Help Page settings, including external links if allowed.")
                .Resolve(context =>
                {
                    // RecordContext wraps the request context; GetHelpSettings decides which links
                    // are included.
                    var recordContext = new RecordContext(_httpContextAccessor.HttpContext!);
                    return _queryHelp.GetHelpSettings(recordContext);
                });
        }
    }
}

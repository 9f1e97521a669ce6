/*
 * Builds the GraphQL mutation root type using Hot Chocolate's code-first descriptor API. Configure
 * sets the type description, then calls one private helper per mutation, and each helper adds a
 * single field with its name, arguments, return type, description and a resolver lambda. Each
 * resolver reads its arguments from the resolver context and takes the current HttpContext from
 * the shared accessor. It wraps the input, or each list element, together with that context in a
 * Record value and hands it to one of the injected Mutation* services, returning that service's
 * result. Only the two data-source resolvers catch exceptions and turn them into a failed result
 * object; every other resolver lets exceptions leave the lambda.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.NodeTypesAndInputs;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Types;
using LanriDor.Web.Internal.GraphQLProvider.Types;
using HotChocolate.Subscriptions;
using HotChocolate;
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
    /// <summary>
    /// Root mutation object type. The constructor stores the services in fields, and Hot Chocolate
    /// calls Configure while building the schema. The resolver lambdas created there capture this
    /// instance, so they read the fields each time a request executes a mutation, not when the
    /// schema is built.
    /// </summary>
    public class Mutations : ObjectType
    {
        /// <summary>
        /// Source of the request context for every resolver. Each lambda reads HttpContext when it
        /// runs, so each Record carries the context of the request being executed rather than one
        /// fixed when the schema was built.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITopicEventSender _topicEventSender;
        /// <summary>
        /// Services for each entity area. Each resolver below forwards its Record, or its list of
        /// Records, to a method on one of these fields and returns that method's result.
        /// </summary>
        private readonly MutationLogic _mutationLogic;
        private readonly MutationLayer _mutationLayer;
        private readonly MutationDataSource _mutationDataSource;
        private readonly MutationUser _mutationUser;
        private readonly MutationGroup _mutationGroup;
        private readonly MutationCategory _mutationCategory;
        private readonly MutationSettings _mutationSettings;
        private readonly MutationSite _mutationSite;
        private readonly MutationLayerAlias _mutationLayerAlias;
        private readonly MutationAwaitingLayer _mutationAwaitingLayer;
        private readonly MutationSystemOperation _mutationSystemOperation;
        /// <summary>
        /// Application configuration, read by the CreateDataSource resolver through the
        /// GraphQL:ExecutionTimeoutSeconds key, with 3600 used when the key is absent.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        /// <summary>
        /// Receives every dependency from the service container and stores each one unchanged. No
        /// null checks are made, so a null dependency only shows up when a resolver first
        /// dereferences the field that holds it.
        /// </summary>
        public Mutations(
            IHttpContextAccessor httpContextAccessor,
            [Service] ITopicEventSender topicEventSender,
            MutationLogic mutationLogic,
            MutationLayer mutationLayer,
            MutationDataSource mutationDataSource,
            MutationUser mutationUser,
            MutationGroup mutationGroup,
            MutationCategory mutationCategory,
            MutationSettings mutationSettings,
            MutationSite mutationSite,
            MutationLayerAlias mutationLayerAlias,
            MutationAwaitingLayer mutationAwaitingLayer,
            MutationSystemOperation mutationSystemOperation,
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _httpContextAccessor = httpContextAccessor;
            _topicEventSender = topicEventSender;
            _mutationLogic = mutationLogic;
            _mutationLayer = mutationLayer;
            _mutationDataSource = mutationDataSource;
            _mutationUser = mutationUser;
            _mutationGroup = mutationGroup;
            _mutationCategory = mutationCategory;
            _mutationSettings = mutationSettings;
            _mutationSite = mutationSite;
            _mutationLayerAlias = mutationLayerAlias;
            _mutationAwaitingLayer = mutationAwaitingLayer;
            _mutationSystemOperation = mutationSystemOperation;
            _configuration = configuration; 
        }

        /// <summary>
        /// Adds every mutation field to the one descriptor passed in. A new mutation needs both a
        /// helper method and a call in the list below, because a helper that is never called adds
        /// nothing to the schema.
        /// </summary>
        protected override void Configure(IObjectTypeDescriptor descriptor)
        {
            descriptor.Description("The root type for all GraphQL mutations. Use these mutations to modify data, including creating, updating, or deleting entities such as users, layers, sites, and categories.");

            // The GraphQL field name comes from the string passed to Field inside each helper, not
            // from the helper's method name. The two match here, but renaming a method alone does
            // not rename the field clients call.
            AddCategory(descriptor);
            AwaitingLayersSelection(descriptor);
            ClearLayersCache(descriptor);
            UpdateLayersPublicProject(descriptor);
            CreateDataSource(descriptor);
            CreateGroup(descriptor);
            CreateSite(descriptor);
            CreateUser(descriptor);
            CreateUsers(descriptor);
            DeleteCategory(descriptor);
            DeleteDataSources(descriptor);
            DeleteGroups(descriptor);
            DeleteLayers(descriptor);
            DeleteLayersPermanently(descriptor);
            DeleteSetting(descriptor);
            DeleteTefData(descriptor);
            DeleteSites(descriptor);
            DeleteUser(descriptor);
            DeleteUsers(descriptor);
            MoveCategory(descriptor);
            RenameCategory(descriptor);
            RestoreDeletedLayers(descriptor);
            UpdateDataSource(descriptor);
            UpdateGroup(descriptor);
            UpdateGroups(descriptor);
            UpdateLayerAlias(descriptor);
            UpdateLayers(descriptor);
            UpdateSettings(descriptor);
            UpdateSettingsTefData(descriptor);
            UpdateSites(descriptor);
            UpdateUsers(descriptor);
            SetLastSeenId(descriptor);
        }

        /// <summary>
        /// Adds UpdateLayerAlias, which takes a single alias input object and returns the alias
        /// service's action result.
        /// </summary>
        private void UpdateLayerAlias(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateLayerAlias")
                .Argument("layerAliasesInputDto", a => a.Type<LayerAliasesInputDtoType>())
                .Description("Update the aliases associated with layers.")
                .Type<LayerAliasInputActionResultDtoType>()
                .Resolve(async context =>
                {
                    // The name given to ArgumentValue must match the name declared with Argument
                    // above, here layerAliasesInputDto. The argument is declared without
                    // NonNullType, so GraphQL validation does not reject a request that leaves it
                    // out, and such a request still reaches this resolver.
                    var layerAliasesInputDto = context.ArgumentValue<LayerAliasesInputDto>("layerAliasesInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    // The Record bundles the request context with the client input, so the service
                    // receives both as one value instead of reaching for the accessor itself.
                    RecordLayerAliasInput recordLayerAliasesInputDto = new RecordLayerAliasInput(httpContext, layerAliasesInputDto);

                    LayerAliasInputActionResultDto actionResultDto = await _mutationLayerAlias.UpdateLayersAliasAsync(recordLayerAliasesInputDto);

                    return actionResultDto;
                });
        }

        /// <summary>
        /// Adds CreateSite, which takes one site input object and returns the site action result
        /// produced by the site service.
        /// </summary>
        private void CreateSite(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("CreateSite")
                .Argument("siteInputDto", a => a.Type<SiteInputDtoType>())
                .Type<SiteActionResultDtoType>()
                .Description("Create a new site with the specified details.")
                .Resolve(async context =>
                {
                    var siteInputDto = context.ArgumentValue<SiteInputDto>("siteInputDto");

                    var httpContext = _httpContextAccessor.HttpContext; 

                    // Pairs the current request context with the site input before the create
                    // call.
                    RecordSiteInputDto recordSiteInputDto = new RecordSiteInputDto(httpContext, siteInputDto);

                    SiteActionResultDto siteActionResultDto = await _mutationSite.CreateSiteAsync(recordSiteInputDto);

                    return siteActionResultDto;
                });
        }

        /// <summary>
        /// Adds UpdateSites. Both the list and each element are NonNullType, so GraphQL validation
        /// rejects an omitted list or a null entry before this resolver runs. An empty list still
        /// passes validation and reaches the service.
        /// </summary>
        private void UpdateSites(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateSites")
                .Argument("siteInputDtoList", a => a.Type<NonNullType<ListType<NonNullType<SiteInputDtoType>>>>())
                .Type<NonNullType<SiteActionResultDtoType>>()
                .Description("Update multiple sites with the provided details.")
                .Resolve(async context =>
                {
                    var siteInputDtoList = context.ArgumentValue<List<SiteInputDto>>("siteInputDtoList");

                    var httpContext = _httpContextAccessor.HttpContext;

                    // HttpContext is fetched once and shared by all Records. For a list of three
                    // site inputs the service receives three Records, each holding that same
                    // context and its own DTO, in the client's order.
                    List<RecordSiteInputDto> recordSiteInputDtoList = siteInputDtoList.Select(dto => new RecordSiteInputDto(httpContext, dto)).ToList();

                    SiteActionResultDto siteActionResultDto = await _mutationSite.UpdateSitesAsync(recordSiteInputDtoList);

                    return siteActionResultDto;
                });
        }

        /// <summary>
        /// Adds DeleteSites. The list itself is nullable while its entries are not, so validation
        /// rejects a null name inside the list but not a missing list.
        /// </summary>
        private void DeleteSites(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteSites")
                .Argument("siteNames", a => a.Type<ListType<NonNullType<StringType>>>())
                .Type<NonNullType<SiteActionResultDtoType>>()
                .Description("Delete multiple sites by their names.")
                .Resolve(context =>
                {
                    // If the value read here is null, the Select below is called on a null source.
                    // Enumerable.Select then throws ArgumentNullException, and nothing in this
                    // resolver catches it.
                    var siteNames = context.ArgumentValue<List<string>>("siteNames");
                    var httpContext = _httpContextAccessor.HttpContext;

                    // ToList materialises one RecordSiteName per name before the service is
                    // called, so duplicate names produce duplicate Records.
                    List<RecordSiteName> recordSiteNameList = siteNames.Select(siteName => new RecordSiteName(httpContext, siteName)).ToList();

                    // The service's task is returned directly instead of awaited here. Unlike the
                    // async lambdas elsewhere, this resolver returns that task itself as its
                    // result.
                    return _mutationSite.DeleteSitesAsync(recordSiteNameList);
                });
        }

        /// <summary>
        /// Adds CreateDataSource. An exception raised inside the try block below is turned into an
        /// ordinary DataSourceActionResultDto marked as failed, so the client receives data rather
        /// than a GraphQL error for those failures.
        /// </summary>
        private void CreateDataSource(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("CreateDataSource")
                .Argument("dataSourceInputDto", a => a.Type<DataSourceInputDtoType>())
                .Type<DataSourceActionResultDtoType>()
                .Description("Create a new data source with the provided details.")
                .Resolve(async context =>
                {
                    // Get the execution timeout from configuration (default: 1 hour)
                    var timeoutSeconds = _configuration.GetValue<int>("GraphQL:ExecutionTimeoutSeconds", 3600);
                    
                    // Argument conversion is inside the try as well, so a failure while reading
                    // dataSourceInputDto is reported in the same failed-result form as one thrown
                    // by the service.
                    try
                    {
                        var dataSourceInputDto = context.ArgumentValue<DataSourceInputDto>("dataSourceInputDto");

                        var httpContext = _httpContextAccessor.HttpContext;

                        RecordDataSourceInputDto recordDataSourceInputDto = new RecordDataSourceInputDto(httpContext, dataSourceInputDto);

                        DataSourceActionResultDto dataSourceActionResultDto = await _mutationDataSource.CreateDataSourceAsync(recordDataSourceInputDto);

                        return dataSourceActionResultDto;
                    }
                    catch (Exception ex)
                    {
                        // Log the error and return an error result
                        Logger.Error("Unhandled exception occurred during CreateDataSource", ex);
                        // The failure result keeps both DTO lists as empty, non-null lists so
                        // callers can iterate them without null checks; only Metadata is null. The
                        // single ActionResultDto carries the message: an exception whose Message
                        // is "Connection refused" becomes ErrorMessage "Unhandled exception:
                        // Connection refused", with Key set to an empty string.
                        return new DataSourceActionResultDto{
                            ActionResultDtoList = new List<ActionResultDto>
                            {
                                new ActionResultDto
                                {
                                    // SuccessStatus false marks the failure case. Only ex.Message
                                    // is copied into the result; the exception object itself goes
                                    // to Logger.Error, not to the client.
                                    SuccessStatus = false,
                                    ErrorMessage = "Unhandled exception: " + ex.Message,
                                    Key = string.Empty
                                }
                            },
                            DataSourceDtoList = new List<DataSourceDto>(),
                            AwaitingSpatialItemDtoList = new List<AwaitingSpatialItemDto>(),
                            Metadata = null
                        };
                    }
                });
        }

        /// <summary>
        /// Adds UpdateDataSource, which has the same shape and the same exception-to-result
        /// conversion as CreateDataSource but calls the update service and reads no configuration
        /// value.
        /// </summary>
        private void UpdateDataSource(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateDataSource")
                .Argument("dataSourceInputDto", a => a.Type<DataSourceInputDtoType>())
                .Type<DataSourceActionResultDtoType>()
                .Description("Update the details of an existing data source.")
                .Resolve(async context =>
                {
                    // As in CreateDataSource, argument reading, Record construction and the
                    // service call all sit inside the try, so a failure in any of them is
                    // converted.
                    try
                    {
                        var dataSourceInputDto = context.ArgumentValue<DataSourceInputDto>("dataSourceInputDto");

                        var httpContext = _httpContextAccessor.HttpContext;

                        RecordDataSourceInputDto recordDataSourceInputDto = new RecordDataSourceInputDto(httpContext, dataSourceInputDto);

                        DataSourceActionResultDto dataSourceActionResultDto = await _mutationDataSource.UpdateDataSourceAsync(recordDataSourceInputDto);

                        return dataSourceActionResultDto;
                    }
                    catch (Exception ex)
                    {
                        // Log the error and return an error result
                        Logger.Error("Unhandled exception occurred during UpdateDataSource", ex);
                        // Built field for field like CreateDataSource's failure result, so clients
                        // can handle a failure from either field with the same code; only the
                        // logged text differs.
                        return new DataSourceActionResultDto{
                            ActionResultDtoList = new List<ActionResultDto>
                            {
                                new ActionResultDto
                                {
                                    SuccessStatus = false,
                                    ErrorMessage = "Unhandled exception: " + ex.Message,
                                    Key = string.Empty
                                }
                            },
                            DataSourceDtoList = new List<DataSourceDto>(),
                            AwaitingSpatialItemDtoList = new List<AwaitingSpatialItemDto>(),
                            Metadata = null
                        };
                    }
                });
        }

        /// <summary>
        /// Adds DeleteDataSources. Both the list and its entries are nullable in the schema, unlike
        /// DeleteSites, whose entries are NonNullType.
        /// </summary>
        private void DeleteDataSources(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteDataSources")
                .Argument("dataSourceIds", a => a.Type<ListType<LongType>>())
                .Type<DataSourceActionResultDtoType>()
                .Description("Delete multiple data sources by their IDs.")
                .Resolve(context =>
                {
                    var dataSourceIds = context.ArgumentValue<List<long>>("dataSourceIds");
                    var httpContext = _httpContextAccessor.HttpContext;

                    // Builds one RecordDataSourceId per ID, all sharing one HttpContext. An empty
                    // list produces an empty Record list, which is passed to the service as is,
                    // and the service's task is returned without await.
                    List<RecordDataSourceId> recordDataSourceIdList = dataSourceIds.Select(id => new RecordDataSourceId(httpContext, id)).ToList();

                    return _mutationDataSource.DeleteDataSourcesAsync(recordDataSourceIdList);
                });
        }

        /// <summary>
        /// Adds UpdateLayers, a batch update that takes a nullable list of layer inputs and returns
        /// the layer service's action result.
        /// </summary>
        private void UpdateLayers(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateLayers")
                .Argument("layerInputDtoList", a => a.Type<ListType<LayerInputDtoType>>())
                .Type<LayerInputActionResultDtoType>()
                .Description("Update the details of multiple layers.")
                .Resolve(async context =>
                {
                    var layerInputDtoList = context.ArgumentValue<List<LayerInputDto>>("layerInputDtoList");

                    var httpContext = _httpContextAccessor.HttpContext;

                    // Each layer input is wrapped with the same request context. A null list would
                    // make Select throw here before the service is reached.
                    List<RecordLayerInputDto> recordLayerInputDtoList = layerInputDtoList.Select(dto => new RecordLayerInputDto(httpContext, dto)).ToList();

                    LayerInputActionResultDto actionResultDto = await _mutationLayer.UpdateLayersAsync(recordLayerInputDtoList);

                    return actionResultDto;
                });
        }

        /// <summary>
        /// Adds AwaitingLayersSelection. Unlike the other fields, it takes five separate arguments
        /// instead of one input object, so the resolver reads each one and assembles the Record
        /// itself.
        /// </summary>
        private void AwaitingLayersSelection(IObjectTypeDescriptor descriptor)
        {
            // dataSourceName and scanId are NonNullType and therefore required; dataSourceId,
            // defaultOwnerId and the item list may be omitted by the client.
            descriptor
                .Field("AwaitingLayersSelection")
                .Argument("dataSourceName", a => a.Type<NonNullType<StringType>>())
                .Argument("dataSourceId", a => a.Type<LongType>())
                .Argument("defaultOwnerId", a => a.Type<LongType>())
                .Argument("scanId", a =>
                {
                    a.Type<NonNullType<StringType>>();
                    a.Description("The scan identifier for the spatial item.");
                })
                .Argument("awaitingSpatialItemInputDtoList", a => a.Type<ListType<AwaitingSpatialItemInputDtoType>>())
                .Type<LayerInputActionResultDtoType>()
                .Description("Approve or process spatial items discovered during a data source scan.")
                .Resolve(async context =>
                {
                    // Arguments are read in a different order from their declaration; the read
                    // order has no effect. Only the positional order in the Record constructor
                    // below matters.
                    var awaitingSpatialItemInputDtoList = context.ArgumentValue<List<AwaitingSpatialItemInputDto>>("awaitingSpatialItemInputDtoList");
                    var dataSourceName = context.ArgumentValue<string>("dataSourceName");
                    var dataSourceId = context.ArgumentValue<long>("dataSourceId");
                    var scanId = context.ArgumentValue<string>("scanId");
                    var defaultOwnerId = context.ArgumentValue<long>("defaultOwnerId");

                    // Values are passed positionally after the context: name, dataSourceId,
                    // defaultOwnerId, scanId, list. dataSourceId and defaultOwnerId are both long,
                    // so swapping them would still compile; keep this order matched to the
                    // Record's constructor parameters.
                    RecordAwaitingLayersToApprove recordAwaitingLayersToApprove = new RecordAwaitingLayersToApprove( _httpContextAccessor.HttpContext,
                        dataSourceName,
                         dataSourceId,
                        defaultOwnerId,
                        scanId,
                        awaitingSpatialItemInputDtoList
                    );

                    // Hands the single assembled Record to the awaiting-layer service and returns
                    // its layer action result.
                    LayerInputActionResultDto layerInputActionResultDto = await _mutationAwaitingLayer.AwaitingLayersSelection(recordAwaitingLayersToApprove);

                    return layerInputActionResultDto;
                });
        }

        /// <summary>
        /// Adds RestoreDeletedLayers. Unlike the delete fields, it sends the whole ID list and one
        /// isSelectAll flag together in a single RecordListId rather than one Record per ID.
        /// </summary>
        private void RestoreDeletedLayers(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("RestoreDeletedLayers")
                .Argument("layerIds", a => a.Type<ListType<LongType>>())
                .Argument("isSelectAll", a => a.Type<BooleanType>())
                .Type<LayersActionResultDtoType>()
                .Description("Restore layers that were previously deleted.")
                .Resolve(async context =>
                {
                    var layerIds = context.ArgumentValue<List<long>>("layerIds");
                    // A missing or explicit null isSelectAll becomes false. For example, arguments
                    // layerIds [5, 9] with no flag reach the Record as ([5, 9], false).
                    var isSelectAll = context.ArgumentValue<bool?>("isSelectAll") ?? false;

                    // layerIds goes into the Record without any Select, so a null list does not
                    // throw here. It is passed along as null together with the flag for the
                    // service to interpret.
                    var recordListId = new RecordListId(_httpContextAccessor.HttpContext, layerIds, isSelectAll);

                    LayersActionResultDto layersActionResultDto = await _mutationLayer.RestoreDeletedLayersAsync(recordListId);

                    return layersActionResultDto;
                });
        }

        /// <summary>
        /// Adds DeleteLayers, which builds one Record per layer ID and takes no isSelectAll
        /// argument.
        /// </summary>
        private void DeleteLayers(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteLayers")
                .Argument("layerIdList", a => a.Type<ListType<LongType>>())
                .Type<LayersActionResultDtoType>()
                .Description("Delete multiple layers by their IDs.")
                .Resolve(async context =>
                {
                    var layerIds = context.ArgumentValue<List<long>>("layerIdList");

                    // The third Record argument is the literal false, so every Record built by
                    // this field carries false in that position. The accessor is read once per
                    // element rather than once per call.
                    List<RecordLayerId> recordLayerIdList = layerIds.Select(layerId =>new RecordLayerId(_httpContextAccessor.HttpContext, layerId, false) ).ToList();

                    LayersActionResultDto layersActionResultDto = await _mutationLayer.DeleteLayersAsync(recordLayerIdList);

                    return layersActionResultDto;
                });
        }

        /// <summary>
        /// Adds DeleteLayersPermanently, which shares the per-ID Record shape of DeleteLayers but
        /// also accepts an isSelectAll flag.
        /// </summary>
        private void DeleteLayersPermanently(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteLayersPermanently")
                .Argument("layerIdList", a => a.Type<ListType<LongType>>())
                .Argument("isSelectAll", a => a.Type<BooleanType>())
                .Type<LayersActionResultDtoType>()
                .Description("Permanently delete multiple layers by their IDs.")
                .Resolve(async context =>
                {
                    var layerIds = context.ArgumentValue<List<long>>("layerIdList");
                    // As in RestoreDeletedLayers, a missing or null flag becomes false.
                    var isSelectAll = context.ArgumentValue<bool?>("isSelectAll") ?? false;

                    // The single flag value is copied into every per-ID Record. For layerIdList
                    // [3, 4] with isSelectAll true, the service gets two Records that each hold
                    // true. For an empty list it gets no Records, so the flag does not reach the
                    // service.
                    List<RecordLayerId> recordLayerIdList = layerIds.Select(layerId => new RecordLayerId(_httpContextAccessor.HttpContext, layerId, isSelectAll)).ToList();

                    LayersActionResultDto layersActionResultDto = await _mutationLayer.DeleteLayersPermanentlyAsync(recordLayerIdList);

                    return layersActionResultDto;
                });
        }

        /// <summary>
        /// Adds ClearLayersCache, which uses the same per-ID Record list as DeleteLayers, with the
        /// third argument fixed to false.
        /// </summary>
        private void ClearLayersCache(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("ClearLayersCache")
                .Argument("layerIdList", a => a.Type<ListType<LongType>>())
                .Type<LayersActionResultDtoType>()
                .Description("Clear the cache for multiple layers by their IDs.")
                .Resolve(async context =>
                {
                    var layerIds = context.ArgumentValue<List<long>>("layerIdList");

                    // As in DeleteLayers, each ID is wrapped with false in the third position, so
                    // no select-all value reaches the cache service from this field.
                    List<RecordLayerId> recordLayerIdList = layerIds.Select(layerId =>
                    new RecordLayerId(_httpContextAccessor.HttpContext, layerId, false)).ToList();

                    LayersActionResultDto layersActionResultDto = await _mutationLayer.ClearLayersCacheAsync(recordLayerIdList);

                    return layersActionResultDto;
                });
        }

        /// <summary>
        /// Adds UpdateLayersPublicProject. Both its input and its result are NonNullType:
        /// validation rejects a request without the input, and a null result from the service
        /// becomes a GraphQL error instead of null data.
        /// </summary>
        private void UpdateLayersPublicProject(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateLayersPublicProject")
                .Argument("layerPublicProjectInput", a => a.Type<NonNullType<LayerPublicProjectInputType>>())
                .Type<NonNullType<ActionResultDtoType>>()
                .Description("Update the public project status of layers.")
                .Resolve(async context =>
                {
                    var layerPublicProjectInput = context.ArgumentValue<LayerPublicProjectInputDto>("layerPublicProjectInput");

                    var httpContext = _httpContextAccessor.HttpContext;

                    // The whole input object goes into one Record; this field does not split it
                    // per layer.
                    RecordLayerPublicProject recordLayerPublicProject = new RecordLayerPublicProject(httpContext, layerPublicProjectInput);

                    ActionResultDto actionResultDto = await _mutationLayer.UpdateLayersPublicProjectAsync(recordLayerPublicProject);

                    return actionResultDto;
                });
        }

        /// <summary>
        /// Adds CreateUser, which creates one user but returns the multi-user result type that
        /// CreateUsers also uses. The service method is CreateUser, without the Async suffix, and
        /// its value is returned directly.
        /// </summary>
        private void CreateUser(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("CreateUser")
                .Argument("userInputDto", a => a.Type<UserInputDtoType>())
                .Type<UsersActionResultDtoType>()
                .Description("Create a new user.")
                .Resolve(context =>
                {
                    var userInputDto = context.ArgumentValue<UserInputDto>("userInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordUserInputDto recordUserInputDto = new RecordUserInputDto(httpContext, userInputDto);

                    return _mutationUser.CreateUser(recordUserInputDto);
                });
        }

        /// <summary>
        /// Adds CreateUsers. The list and its elements are nullable in the schema.
        /// </summary>
        private void CreateUsers(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("CreateUsers")
                .Argument("userInputDtoList", a => a.Type<ListType<UserInputDtoType>>())
                .Type<UsersActionResultDtoType>()
                .Description("Create multiple users.")
                .Resolve(context =>
                {
                    var userInputDtoList = context.ArgumentValue<List<UserInputDto>>("userInputDtoList");

                    var httpContext = _httpContextAccessor.HttpContext;

                    // One Record per user input, all sharing one HttpContext. A null list would
                    // make Select throw before CreateUsers is called.
                    List<RecordUserInputDto> recordUserInputDtoList = userInputDtoList.Select(userInputDto => new RecordUserInputDto(httpContext, userInputDto)).ToList();

                    return _mutationUser.CreateUsers(recordUserInputDtoList);
                });
        }

        /// <summary>
        /// Adds UpdateUsers, which builds the same per-input Record list as CreateUsers but calls
        /// UpdateUsersAsync.
        /// </summary>
        private void UpdateUsers(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateUsers")
                .Argument("userInputDtoList", a => a.Type<ListType<UserInputDtoType>>())
                .Type<UsersActionResultDtoType>()
                .Description("Update the details of multiple users.")
                .Resolve(context =>
                {
                    var userInputDtoList = context.ArgumentValue<List<UserInputDto>>("userInputDtoList");

                    var httpContext = _httpContextAccessor.HttpContext;

                    List<RecordUserInputDto> recordUserInputDtoList = userInputDtoList.Select(userInputDto => new RecordUserInputDto(httpContext, userInputDto)).ToList();

                    return _mutationUser.UpdateUsersAsync(recordUserInputDtoList);
                });
        }

        /// <summary>
        /// Adds DeleteUser. It returns a plain ActionResultDtoType, while DeleteUsers returns
        /// UsersActionResultDtoType, so clients select different fields from the two mutations.
        /// </summary>
        private void DeleteUser(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteUser")
                .Argument("username", a => a.Type<NonNullType<StringType>>())
                .Type<ActionResultDtoType>()
                .Description("Delete a single user by their username.")
                .Resolve(context =>
                {
                    // username is NonNullType, so validation guarantees a string is present when
                    // this line runs.
                    var username = context.ArgumentValue<string>("username");
                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordUserName recordUserName = new RecordUserName(httpContext, username);

                    return _mutationUser.DeleteUserAsync(recordUserName);
                });
        }

        /// <summary>
        /// Adds DeleteUsers. Entries are NonNullType but the list is not, matching DeleteSites.
        /// </summary>
        private void DeleteUsers(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteUsers")
                .Argument("userNameList", a => a.Type<ListType<NonNullType<StringType>>>())
                .Type<UsersActionResultDtoType>()
                .Description("Delete multiple users by their usernames.")
                .Resolve(context =>
                {
                    var userNames = context.ArgumentValue<List<string>>("userNameList");
                    var httpContext = _httpContextAccessor.HttpContext;

                    // Builds one RecordUserName per name in the client's order. The task returned
                    // by DeleteUsersAsync is returned without await.
                    List<RecordUserName> recordUserName = userNames.Select(username => new RecordUserName(httpContext, username)).ToList();

                    return _mutationUser.DeleteUsersAsync(recordUserName);
                });
        }

        /// <summary>
        /// Adds CreateGroup, which creates a single group but returns the multi-group action result
        /// type.
        /// </summary>
        private void CreateGroup(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("CreateGroup")
                .Argument("groupInputDto", a => a.Type<GroupInputDtoType>())
                .Type<GroupsActionResultDtoType>()
                .Description("Create a new group.")
                .Resolve(context =>
                {
                    var groupInputDto = context.ArgumentValue<GroupInputDto>("groupInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordGroupInputDto recordGroupInputDto = new RecordGroupInputDto(httpContext, groupInputDto);

                    return _mutationGroup.CreateGroupAsync(recordGroupInputDto);
                });
        }

        /// <summary>
        /// Adds UpdateGroup. It returns GroupDtoType, the group itself, rather than the
        /// action-result wrapper that UpdateGroups returns.
        /// </summary>
        private void UpdateGroup(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateGroup")
                .Argument("groupInputDto", a => a.Type<GroupInputDtoType>())
                .Type<GroupDtoType>()
                .Description("Update the details of a group.")
                .Resolve(context =>
                {
                    var groupInputDto = context.ArgumentValue<GroupInputDto>("groupInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordGroupInputDto recordGroupInputDto = new RecordGroupInputDto(httpContext, groupInputDto);

                    // UpdateGroup, without the Async suffix, is called and its value returned
                    // directly.
                    return _mutationGroup.UpdateGroup(recordGroupInputDto);
                });
        }

        /// <summary>
        /// Adds UpdateGroups, a batch version that awaits the service and returns a
        /// GroupsActionResultDto.
        /// </summary>
        private void UpdateGroups(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateGroups")
                .Argument("groupInputDtoList", a => a.Type<ListType<GroupInputDtoType>>())
                .Type<GroupsActionResultDtoType>()
                .Description("Update the details of multiple groups.")
                .Resolve(async context =>
                {
                    var groupInputDtoList = context.ArgumentValue<List<GroupInputDto>>("groupInputDtoList");

                    var httpContext = _httpContextAccessor.HttpContext;

                    // Wraps every group input with the shared request context before the single
                    // service call.
                    List<RecordGroupInputDto> recordGroupInputDtoList = groupInputDtoList.Select(groupInputDto => new RecordGroupInputDto(httpContext, groupInputDto)).ToList();

                    GroupsActionResultDto groupsActionResultDto = await _mutationGroup.UpdateGroupsAsync(recordGroupInputDtoList);

                    return groupsActionResultDto;
                });
        }

        /// <summary>
        /// Adds DeleteGroups. Its return type is ObjectType&lt;GroupsActionResultDto&gt;, letting
        /// Hot Chocolate infer the GraphQL type from the DTO class instead of naming a descriptor
        /// type as the other group fields do.
        /// </summary>
        private void DeleteGroups(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteGroups")
                .Argument("groupIdList", a => a.Type<NonNullType<ListType<NonNullType<LongType>>>>())
                .Type<NonNullType<ObjectType<GroupsActionResultDto>>>()
                .Description("Delete multiple groups by their IDs.")
                .Resolve(async context =>
                {
                    var groupIdList = context.ArgumentValue<List<long>>("groupIdList");
                    var httpContext = _httpContextAccessor.HttpContext;

                    // One RecordGroupId per ID, all sharing one HttpContext.
                    List<RecordGroupId> recordGroupIdList = groupIdList.Select(groupId =>
                    new RecordGroupId(httpContext, groupId)).ToList();

                    GroupsActionResultDto groupsActionResultDto = await _mutationGroup.DeleteGroupsAsync(recordGroupIdList);

                    return groupsActionResultDto;
                });
        }

        /// <summary>
        /// Adds UpdateSettings, which passes the whole settings input in a single Record to the
        /// settings service.
        /// </summary>
        private void UpdateSettings(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateSettings")
                .Argument("settingsInputDto", a => a.Type<SettingsInputDtoType>())
                .Type<ActionResultDtoType>()
                .Description("Update system settings with the provided configuration.")
                .Resolve(context =>
                {
                    var settingsInputDto = context.ArgumentValue<SettingsInputDto>("settingsInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordSettingsInputDto recordSettingsInputDto = new RecordSettingsInputDto(httpContext, settingsInputDto);

                    return _mutationSettings.UpdateSettings(recordSettingsInputDto);
                });
        }

        /// <summary>
        /// Adds DeleteSetting. settingsKey is nullable, so a request without a key still reaches
        /// the service.
        /// </summary>
        private void DeleteSetting(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteSetting")
                .Argument("settingsKey", a => a.Type<StringType>())
                .Type<ActionResultDtoType>()
                .Description("Delete a specific setting using its key.")
                .Resolve(context =>
                {
                    var key = context.ArgumentValue<string>("settingsKey");
                    var httpContext = _httpContextAccessor.HttpContext;

                    // The key is wrapped unchanged; any check on empty or missing keys is left to
                    // DeleteSettings.
                    RecordSettingKey recordSettingKey = new RecordSettingKey(httpContext, key);

                    return _mutationSettings.DeleteSettings(recordSettingKey);
                });
        }

        /// <summary>
        /// Adds DeleteTefData. tefId is NonNullType, so it is always present, and it is wrapped in
        /// the generic RecordEntityId rather than a TEF-specific Record.
        /// </summary>
        private void DeleteTefData(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteTefData")
                .Argument("tefId", a => a.Type<NonNullType<LongType>>())
                .Type<ActionResultDtoType>()
                .Description("Delete a TEF configuration by its ID.")
                .Resolve(context =>
                {
                    var tefId = context.ArgumentValue<long>("tefId");
                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordEntityId recordEntityId = new RecordEntityId(httpContext, tefId);

                    return _mutationSettings.DeleteTefData(recordEntityId);
                });
        }

        /// <summary>
        /// Adds UpdateSettingsTefData. Its argument name starts with a capital S, unlike every
        /// other argument in this type, and GraphQL names are case-sensitive, so clients must send
        /// SettingsTefDataInputDto exactly.
        /// </summary>
        private void UpdateSettingsTefData(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("UpdateSettingsTefData")
                .Argument("SettingsTefDataInputDto", a => a.Type<SettingsTefDataInputDtoType>())
                .Type<ActionResultDtoType>()
                .Description("Update TerraExplorer Fusion settings with the provided data.")
                .Resolve(context =>
                {
                    // This string must match the capitalised name declared in Argument above.
                    // Changing only one of the two makes the resolver read an undeclared argument
                    // name.
                    var settingsTefDataInputDto = context.ArgumentValue<SettingsTefDataInputDto>("SettingsTefDataInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordSettingsTefDataInputDto recordSettingsTefDataInputDto = new RecordSettingsTefDataInputDto(httpContext, settingsTefDataInputDto);

                    return _mutationSettings.UpdateSettingsTefData(recordSettingsTefDataInputDto);
                });
        }

        /// <summary>
        /// Adds AddCategory, which wraps the category input with the request context and returns
        /// the category action result from AddCategory.
        /// </summary>
        private void AddCategory(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("AddCategory")
                .Argument("categoryInputDto", a => a.Type<CategoryInputDtoType>())
                .Type<CategoryActionResultDtoType>()
                .Description("Add a new category to the system.")
                .Resolve(context =>
                {
                    var categoryInputDto = context.ArgumentValue<CategoryInputDto>("categoryInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordCategoryInputDto recordCategoryInputDto = new RecordCategoryInputDto(httpContext, categoryInputDto);

                    return _mutationCategory.AddCategory(recordCategoryInputDto);
                });
        }

        /// <summary>
        /// Adds RenameCategory. It returns CategoryDtoType, the category itself, rather than an
        /// action-result wrapper.
        /// </summary>
        private void RenameCategory(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("RenameCategory")
                .Argument("renameCategoryInputDto", a => a.Type<RenameCategoryInputDtoType>())
                .Type<CategoryDtoType>()
                .Description("Rename an existing category.")
                .Resolve(context =>
                {
                    var renameCategoryInputDto = context.ArgumentValue<RenameCategoryInputDto>("renameCategoryInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordRenameCategoryInputDto recordRenameCategoryInputDto = new RecordRenameCategoryInputDto(httpContext, renameCategoryInputDto);

                    return _mutationCategory.RenameCategory(recordRenameCategoryInputDto);
                });
        }

        /// <summary>
        /// Adds DeleteCategory. It returns a list of action results rather than a single result.
        /// categoryId is nullable in the schema even though it is read as long.
        /// </summary>
        private void DeleteCategory(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("DeleteCategory")
                .Argument("categoryId", a => a.Type<LongType>())
                .Type<ListType<ActionResultDtoType>>()
                .Description("Delete a category by its ID.")
                .Resolve(context =>
                {
                    var categoryId = context.ArgumentValue<long>("categoryId");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordCategoryId recordCategoryId = new RecordCategoryId(httpContext, categoryId);

                    return _mutationCategory.DeleteCategory(recordCategoryId);
                });
        }

        /// <summary>
        /// Adds MoveCategory, which forwards one move input, wrapped with the request context, and
        /// returns a single ActionResultDto.
        /// </summary>
        private void MoveCategory(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("MoveCategory")
                .Argument("moveCategoryInputDto", a => a.Type<MoveCategoryInputDtoType>())
                .Type<ActionResultDtoType>()
                .Description("Move a category to a new parent category.")
                .Resolve(context =>
                {
                    var moveCategoryInputDto = context.ArgumentValue<MoveCategoryInputDto>("moveCategoryInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordMoveCategoryInputDto recordMoveCategoryInputDto = new RecordMoveCategoryInputDto(httpContext, moveCategoryInputDto);

                    return _mutationCategory.MoveCategory(recordMoveCategoryInputDto);
                });
        }

        /// <summary>
        /// Adds SetLastSeenId, the only field backed by the system-operation service. It wraps one
        /// input object and returns that service's result directly.
        /// </summary>
        private void SetLastSeenId(IObjectTypeDescriptor descriptor)
        {
            descriptor
                .Field("SetLastSeenId")
                .Argument("systemOperationInputDto", a => a.Type<SystemOperationInputDtoType>())
                .Type<SystemOperationsActionResultDtoType>()
                .Description("Set the last seen ID for a user.")
                .Resolve(context =>
                {
                    var systemOperationInputDto = context.ArgumentValue<SystemOperationInputDto>("systemOperationInputDto");

                    var httpContext = _httpContextAccessor.HttpContext;

                    RecordSystemOperationInputDto recordSystemOperationInputDto = new RecordSystemOperationInputDto(httpContext, systemOperationInputDto);

                    return _mutationSystemOperation.SetLastSeenId(recordSystemOperationInputDto);
                });
        }
    }
}

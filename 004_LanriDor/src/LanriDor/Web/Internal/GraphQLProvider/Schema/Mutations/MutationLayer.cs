/*
 * Implements the layer mutations of the GraphQL schema: batch update, soft delete, permanent
 * delete, restore, cache clearing, and setting or removing public-project status. Each entry point
 * first authorizes the caller through AuthServices using the HTTP context of the first (or only)
 * record, then resolves the current server site from that same context. Update, delete, restore
 * and cache clearing then work through the layers one by one and collect ActionResultDto entries,
 * so one failing layer does not stop the rest. Every outcome is also written to the messages API,
 * with a localized title and message that fall back to English text. Failure messages end in
 * "Reason: " so that the specific reason can be appended.
 */
using Catalog.API;
using Catalog.Model;
using HotChocolate.Types;
using Microsoft.Extensions.Logging;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using MessagesAPI = Catalog.MessagesAPI;

/// <summary>
/// https://chillicream.com/docs/hotchocolate/defining-a-schema/mutations
/// </summary>
namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
    /// <summary>
    /// A schema object type that holds the injected logger and mapper used by the mutation methods
    /// below. Item-level validation problems are returned as ActionResultDto entries rather than
    /// thrown, so callers must inspect SuccessStatus and ErrorMessage on each entry.
    /// </summary>
    public class MutationLayer : ObjectType
    {
        private readonly ILogger<MutationLayer> _logger;
        /// <summary>
        /// Maps between the input and output DTOs and the stored SpatialItem model; only
        /// UpdateLayersAsync uses it, in both directions.
        /// </summary>
        private readonly MapperServices _mapperServices;
        private readonly MutationDataSource _mutationDataSource;
        public MutationLayer(ILogger<MutationLayer> logger, MapperServices mapperServices, MutationDataSource mutationDataSource)
        {
            this._logger = logger;
            this._mapperServices = mapperServices;
            this._mutationDataSource = mutationDataSource;
        }
        
        /// <summary>
        /// Updates a batch of layers for a caller with at least SiteAdmin permission. Authorization
        /// and site lookup read rcdList[0].httpContext, so the list needs at least one record.
        /// Failed checks add entries to ActionResultDtoList. A successfully saved layer adds no
        /// entry there; it appears as a LayerDto in LayerDtoList instead. One record can yield
        /// several error entries, for example both an invalid WKT and a missing category.
        /// </summary>
        internal async Task<LayerInputActionResultDto> UpdateLayersAsync(List<RecordLayerInputDto> rcdList)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin);
            var actionResults = new List<ActionResultDto>();
            var layerDtoList = new List<LayerDto>();
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);

            // Collects every requested id up front so that the current access rows for all layers
            // can be fetched in a single call, not once per record.
            var rcdLayerIds = rcdList?.Select(x => x.layerInputDto.Id)?.ToList() ?? new List<long>();
            // Groups the access rows by layer id. For example, two rows for layer 5 and one row
            // for layer 9 give {5: [a, b], 9: [c]}. A layer with no rows gets no key, and
            // HandleLayerAccesses substitutes an empty list for it.
            var allCurrentLayerAccesses = (await CatalogAPI.Instance.GetLayerAccessesAsync(rcdLayerIds, null, null, null, true)).GroupBy(y => y.Layer.Id).ToDictionary(z => z.Key, z => z.ToList()); ;

            foreach (var rcd in rcdList)
            {
                // Filled by HandleLayerAccesses with the diff between the requested and the stored
                // permissions. These lists are persisted only after the layer itself has been
                // saved.
                var layerAccessToAdd = new List<LayerAccess>();
                var layerAccessToRemove = new List<LayerAccess>();
                // Gates the save at the end of the loop body. Once a check fails, the remaining
                // checks still run, so the client receives every reason in one response.
                var isValid = true;
                var actionResult = new ActionResultDto { ErrorMessage = string.Empty, SuccessStatus = true };
                var title = Localization.Current.ContainsKey("Log_Layer_Update_Failed_Title") ?
                            Localization.L._("Log_Layer_Update_Failed_Title") :
                            "Layer Update Failed";
                // The fallback message ends in "Reason: "; each failure path appends its own
                // reason text before logging. For layer 12, a missing category gives "...layer
                // '12'. Reason: " followed by the reason text.
                var message = Localization.Current.ContainsKey("Log_Layer_Update_Failed_Message") ?
                              Localization.L._("Log_Layer_Update_Failed_Message", rcd.layerInputDto.Id) :
                              $"An error occurred while trying to update the layer '{rcd.layerInputDto.Id}'. Reason: ";

                // The layer is looked up within the current site's catalog item. An id that
                // belongs to another site comes back null here and is reported as not existing.
                var layer = await ApiSpatialItem.GetLayerAsync(currentSite.CatalogItem.Id, rcd.layerInputDto.Id);
                // Validate Layer does not exist
                if (layer == null)
                {
                    // The layer could not be found, so the later checks cannot dereference it.
                    // After recording the error and logging it, the loop moves straight to the
                    // next record.
                    actionResult.SuccessStatus = false;
                    string key = "Entity_Layer_NotExists";
                    var result = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    actionResults.Add(new ActionResultDto { ErrorMessage = result, Key = rcd.layerInputDto.Id.ToString() });
                    isValid = false;
                    message += result;
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    continue;
                }

                // Validate that ID is not transient
                if (isValid && layer.IsTransient())
                {
                    actionResult.SuccessStatus = false;
                    string key = "Entity_Layer_IsTransient";
                    var result = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    actionResults.Add(new ActionResultDto { ErrorMessage = result, Key = rcd.layerInputDto.Id.ToString() });
                    isValid = false;
                    message += result;
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }

                // Each step of the path is null-conditional, so any missing level skips WKT
                // validation. Only the first element of ValidateWkt's tuple is used. Errors from
                // this check are keyed "wkt" rather than by layer id.
                var wkt = rcd.layerInputDto?.SourceGeoInformation?.ProjectionSource?.Wkt?.Trim();
                if (wkt != null)
                {
                    var (isValidWkt, _) = CatalogAPI.ValidateWkt(wkt);
                    if (!isValidWkt)
                    {
                        actionResult.SuccessStatus = false;
                        string key = "Entity_Layer_Wkt_NotValid";
                        var result = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                        actionResults.Add(new ActionResultDto { ErrorMessage = result, Key = "wkt" });
                        isValid = false;
                    }
                }

                // Category
                layer.CategoryItem = null;
                // The category is cleared on the in-memory layer before this check. Omitting
                // CategoryId therefore removes the layer's category when the record is saved. When
                // a CategoryId is given, it is resolved within the current site, and the loaded
                // category replaces any client-supplied data.
                if (rcd.layerInputDto.CategoryId != null)
                {
                    var currentCatalogItem = currentSite.CatalogItem;
                    var category = await ApiCategory.GetCategoryAsync(currentCatalogItem.Id, rcd.layerInputDto.CategoryId.Value);
                    if (category == null)
                    {
                        actionResult.SuccessStatus = false;
                        string key = "Entity_Category_NotExists";
                        var result = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                        actionResult.Key = rcd.layerInputDto.CategoryId.ToString();
                        actionResults.Add(new ActionResultDto { ErrorMessage = result, Key = rcd.layerInputDto.CategoryId.ToString() });
                        isValid = false;
                    }
                    else
                    {
                        //set the category from database.
                        layer.CategoryItem = category;
                    }
                }

                // Asking for public-project status on a layer that is not a TerraExplorerProject
                // is a validation error. For TerraExplorerProject layers, the requested value is
                // applied only when the server settings allow public projects.
                if (rcd.layerInputDto.IsPublicProject == true && (layer.Type != SpatialItemType.TerraExplorerProject))
                {
                    actionResult.SuccessStatus = false;
                    string key = "Layers_Invalid_TerraExplorer_Project";
                    var result = Localization.Current.ContainsKey(key) ? Localization.L._(key) : "Only TerraExplorer Project layers can be set as public projects.";
                    actionResults.Add(new ActionResultDto { ErrorMessage = result, Key = rcd.layerInputDto.Id.ToString() });
                    isValid = false;
                }
                else if (layer.Type == SpatialItemType.TerraExplorerProject)
                {
                    if (SFSSettings.Instance.IsPublicProjectAllowed)
                    {
                        // A null IsPublicProject in the input keeps the layer's stored value, so
                        // omitting the field never clears the status.
                        layer.IsPublicProject = rcd.layerInputDto.IsPublicProject ?? layer.IsPublicProject;
                    }
                    else if (!currentSite.CatalogItem.IsPublicProjectAllowed)
                    {
                        actionResult.SuccessStatus = false;
                        string key = "Layers_Site_Restriction_Public_Project";
                        var result = Localization.Current.ContainsKey(key) ? Localization.L._(key) : "Your site does not allow setting projects as public.";
                    }
                    else
                    {
                        actionResult.SuccessStatus = false;
                        string key = "Layers_License_Restriction_Public_Project";
                        var result = Localization.Current.ContainsKey(key) ? Localization.L._(key) : "Your license does not allow setting projects as public.";
                    }
                }

                // Mapping and the access diff happen only for records that passed every check, so
                // a rejected record leaves nothing queued for saving.
                if (isValid)
                {
                    // Only SuperAdmin counts as admin here, although SiteAdmin passes the gate.
                    // The flag is passed to the mapper and to the access diff, and it decides
                    // whether site accesses are included when the rows are read back.
                    bool isAdminUser = cookieDetails.userPermissionType == UserPermissionType.SuperAdmin;
                    // Map properties from LayerInputDto to SpatialItem
                    _mapperServices.MapLayerInputDtoToSpatialItem(rcd.layerInputDto, layer, cookieDetails.user, isAdminUser);
                    // Appends to layerAccessToAdd and layerAccessToRemove in place. The dictionary
                    // passed in holds the rows read before any record in this batch was saved.
                    HandleLayerAccesses(allCurrentLayerAccesses, rcd, layer, isAdminUser, layerAccessToAdd, layerAccessToRemove);
                    // now update the edited layer
                    try
                    {
                        // The order is: layer first, then removals, then additions. If the layer
                        // update throws, no access changes are made. If a removal or addition
                        // throws, the layer is already saved, yet the record is reported as a
                        // failure and produces no LayerDto.
                        await ApiSpatialItem.UpdateLayersAsync(new List<SpatialItem>(1) { layer });

                        // Remove permissions
                        await CatalogAPI.Instance.RemoveLayersAccessesAsync(layerAccessToRemove);

                        // Add permissions
                        await CatalogAPI.Instance.AddLayersAccessesAsync(layerAccessToAdd);

                        // On success, title and message are replaced with the success texts, which
                        // name the layer instead of its id.
                        title = Localization.Current.ContainsKey("Log_Layer_Update_Title") ?
                                Localization.L._("Log_Layer_Update_Title") :
                                "Layer Update Successful";
                        message = Localization.Current.ContainsKey("Log_Layer_Update_Message") ?
                                  Localization.L._("Log_Layer_Update_Message", layer.Name) :
                                  "The layer '" + layer.Name + "' was successfully updated.";
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                    catch (Exception exception)
                    {
                        // The exception text is appended to the failure message and returned as
                        // the record's error. The continue skips building a LayerDto for this
                        // record.
                        _logger.LogError("Exception Message: {0}, Exception Source: {1}", exception.Message.ToString(), exception.Source?.ToString());
                        message += exception.Message;
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                        actionResults.Add(new ActionResultDto { ErrorMessage = exception.Message, Key = rcd.layerInputDto.Id.ToString() });
                        continue;
                    }

                    // The DTO is built from the in-memory layer and returned for every record
                    // that passed validation and was saved.
                    layer.LayerAccessesContext = await CatalogAPI.Instance.GetLayerAccessesAsync(new List<long> { layer.Id }, includeSites: isAdminUser);
                    var layerDto = _mapperServices.MapSpatialItemToLayerDto(layer);
                    layerDtoList.Add(layerDto);
                }
            }

            // The two lists are independent: failures go into ActionResultDtoList, and each
            // successful save adds one LayerDto.
            return new LayerInputActionResultDto
            {
                ActionResultDtoList = actionResults,
                LayerDtoList = layerDtoList
            };
        }

        /// <summary>
        /// Turns the read and write id lists from the input into EntityDetails entries, each marked
        /// as checked and not partially checked. It passes them to CatalogAPI.HandleAccesses
        /// together with the layer's stored rows, and that call decides which LayerAccess rows go
        /// into the add and remove lists. A null ReadAccess or WriteAccess skips that access type
        /// entirely, leaving its permissions untouched.
        /// </summary>
        private static void HandleLayerAccesses(
            Dictionary<long, List<LayerAccess>> allCurrentLayerAccesses,
            RecordLayerInputDto rcd,
            SpatialItem layer,
            bool isAdminUser,
            List<LayerAccess> layerAccessToAdd,
            List<LayerAccess> layerAccessToRemove)
        {
            // A layer with no stored rows gets a fresh empty list. The same list is passed to both
            // the read and the write handling.
            var layerAccessesFromDb = allCurrentLayerAccesses.ContainsKey(rcd.layerInputDto.Id) ?
                allCurrentLayerAccesses[rcd.layerInputDto.Id] :
                new List<LayerAccess>();

            if (rcd.layerInputDto.ReadAccess != null)
            {
                // Example: SiteReadEntities [1] and GroupReadEntities [7, 8] give three entries:
                // Site 1, Group 7 and Group 8. The site, group and user lists are concatenated in
                // that order.
                var readEntityDetails = new List<EntityDetails>();

                // Each entity list is optional. A null list contributes nothing; it does not clear
                // that entity type.
                if (rcd.layerInputDto.ReadAccess?.SiteReadEntities != null)
                {
                    readEntityDetails.AddRange(rcd.layerInputDto.ReadAccess?.SiteReadEntities?.Select(x => new EntityDetails
                    {
                        TypeOfEntity = EntityType.Site,
                        EntityId = x,
                        IsChecked = true,
                        IsPartialChecked = false
                    }) ?? new List<EntityDetails>());
                }

                if (rcd.layerInputDto.ReadAccess?.GroupReadEntities != null)
                {
                    readEntityDetails.AddRange(rcd.layerInputDto.ReadAccess?.GroupReadEntities?.Select(x => new EntityDetails
                    {
                        TypeOfEntity = EntityType.Group,
                        EntityId = x,
                        IsChecked = true,
                        IsPartialChecked = false
                    }) ?? new List<EntityDetails>());
                }

                if (rcd.layerInputDto.ReadAccess?.UserReadEntities != null)
                {
                    readEntityDetails.AddRange(rcd.layerInputDto.ReadAccess?.UserReadEntities?.Select(x => new EntityDetails
                    {
                        TypeOfEntity = EntityType.User,
                        EntityId = x,
                        IsChecked = true,
                        IsPartialChecked = false
                    }) ?? new List<EntityDetails>());
                }

                // Handle Read access
                CatalogAPI.Instance.HandleAccesses(
                    layer,
                    readEntityDetails,
                    layerAccessesFromDb,
                    LayerAccessType.Read,
                    isAdminUser,
                    layerAccessToAdd,
                    layerAccessToRemove);
            }

            // Built the same way as the read list, but from the write entity lists, and passed
            // with LayerAccessType.Write.
            if (rcd.layerInputDto.WriteAccess != null)
            {
                var writeEntityDetails = new List<EntityDetails>();

                if (rcd.layerInputDto.WriteAccess?.SiteWriteEntities != null)
                {
                    writeEntityDetails.AddRange(rcd.layerInputDto.WriteAccess?.SiteWriteEntities?.Select(x => new EntityDetails
                    {
                        TypeOfEntity = EntityType.Site,
                        EntityId = x,
                        IsChecked = true,
                        IsPartialChecked = false
                    }) ?? new List<EntityDetails>());
                }

                if (rcd.layerInputDto.WriteAccess?.GroupWriteEntities != null)
                {
                    writeEntityDetails.AddRange(rcd.layerInputDto.WriteAccess?.GroupWriteEntities?.Select(x => new EntityDetails
                    {
                        TypeOfEntity = EntityType.Group,
                        EntityId = x,
                        IsChecked = true,
                        IsPartialChecked = false
                    }) ?? new List<EntityDetails>());
                }

                if (rcd.layerInputDto.WriteAccess?.UserWriteEntities != null)
                {
                    writeEntityDetails.AddRange(rcd.layerInputDto.WriteAccess?.UserWriteEntities?.Select(x => new EntityDetails
                    {
                        TypeOfEntity = EntityType.User,
                        EntityId = x,
                        IsChecked = true,
                        IsPartialChecked = false
                    }) ?? new List<EntityDetails>());
                }

                // Handle Write access
                CatalogAPI.Instance.HandleAccesses(
                    layer,
                    writeEntityDetails,
                    layerAccessesFromDb,
                    LayerAccessType.Write,
                    isAdminUser,
                    layerAccessToAdd,
                    layerAccessToRemove);
            }
        }

        /// <summary>
        /// Permanently deletes layers for a SiteAdmin by calling the shared delete routine with the
        /// permanent flag set.
        /// </summary>
        internal async Task<LayersActionResultDto> DeleteLayersPermanentlyAsync(List<RecordLayerId> rcdList)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin);
            var result = await SaveDeleteLayersAsync(rcdList, true);
            return result;
        }

        /// <summary>
        /// Soft-deletes layers for a SiteAdmin through the shared delete routine. Layers are marked
        /// as deleted and can later be brought back with RestoreDeletedLayersAsync.
        /// </summary>
        internal async Task<LayersActionResultDto> DeleteLayersAsync(List<RecordLayerId> rcdList)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin);
            var result = await SaveDeleteLayersAsync(rcdList, false);
            return result;    
        }

        /// <summary>
        /// Restores soft-deleted layers of the current site. Every id that is processed adds
        /// exactly one ActionResultDto, keyed by the id. When isSelectAll is set, the ids sent by
        /// the client are ignored and every deleted layer of the site is restored instead.
        /// </summary>
        internal async Task<LayersActionResultDto> RestoreDeletedLayersAsync(RecordListId rcd)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);
            var actionResultDtoList = new List<ActionResultDto>();
            var layerDtoList = new List<LayerDto>();
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            var rcdList = rcd.ids;

            // When select all is true, get all deleted layers from db
            if (rcd.isSelectAll)
            {
                var spatialItems = await ApiSpatialItem.GetDeletedLayersAsync(currentSite.CatalogItem);
                // This replaces the client's id list, so a select-all request works even when the
                // client has only seen one page of deleted layers.
                rcdList = spatialItems.Select(l => l.Id).ToList();
            }

            foreach (var id in rcdList)
            {
                var isValid = true;
                // The result starts as a success and is flipped to a failure on any error, so the
                // entry added at the end of the iteration always reflects the final outcome.
                var actionResult = new ActionResultDto { ErrorMessage = string.Empty, SuccessStatus = true, Key = id.ToString() };
                var title = Localization.Current.ContainsKey("Log_Layer_Restore_Failed_Title") ?
                            Localization.L._("Log_Layer_Restore_Failed_Title") :
                            "Layer Restore Failed";
                var message = Localization.Current.ContainsKey("Log_Layer_Restore_Failed_Message") ?
                              Localization.L._("Log_Layer_Restore_Failed_Message", id) :
                              $"An error occurred while trying to restore the layer '{id}'. Reason: ";
                var spatialItem = await ApiSpatialItem.GetLayerAsync(currentSite.CatalogItem.Id, id, true);
                // Validate Layer does not exist
                if (spatialItem == null)
                {
                    string key = "Entity_Layer_NotExists";
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    isValid = false;
                    message += actionResult.ErrorMessage;
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.RestoreLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }

                if (isValid)
                {
                    try
                    {
                        // Update layer as not deleted.
                        spatialItem.IsDeleted = false;
                        // The layer is saved before its data source. If the data-source update
                        // throws, the layer stays restored, but the entry reports a failure.
                        await ApiSpatialItem.UpdateLayerAsync(spatialItem);

                        // set datasource not as deleted
                        if (spatialItem.dataSource?.IsDeleted == true)
                        {
                            spatialItem.dataSource.IsDeleted = false;
                            await ApiDataSource.UpdateDataSourceAsync(new List<CatalogDataSource>() { spatialItem.dataSource });
                        }

                        title = Localization.Current.ContainsKey("Log_Layer_Restore_Title") ?
                                Localization.L._("Log_Layer_Restore_Title") :
                                "Layer Restore Successful";
                        message = Localization.Current.ContainsKey("Log_Layer_Restore_Message") ?
                                  Localization.L._("Log_Layer_Restore_Message", spatialItem.Name) :
                                  "The layer '" + spatialItem.Name + "' was successfully restored.";
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.RestoreLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                    catch (Exception exception)
                    {
                        actionResult.SuccessStatus = false;
                        // The client sees both the exception message and its source, and the same
                        // text is appended to the logged failure message.
                        actionResult.ErrorMessage = "Exception Message: " + exception.Message.ToString() + ", Exception Source: " + exception.Source?.ToString();
                        _logger.LogError("Exception Message: {0}, Exception Source: {1}", exception.Message.ToString(), exception.Source?.ToString());
                        message += actionResult.ErrorMessage;
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.RestoreLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                }
                actionResultDtoList.Add(actionResult);
            }

            return new LayersActionResultDto
            {
                ActionResultDtoList = actionResultDtoList,
                LayerDtoList = layerDtoList
            };
        }

        /// <summary>
        /// Shared body of soft and permanent deletion. It builds the list of target ids from either
        /// the records or a select-all query, then deletes the layers one at a time. Each id adds
        /// exactly one ActionResultDto, keyed by the layer id, and exceptions are caught per layer
        /// so the batch continues. LayerDtoList is always returned empty.
        /// </summary>
        private async Task<LayersActionResultDto> SaveDeleteLayersAsync(List<RecordLayerId> rcdList, bool IsPermanentDelete)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);
            var actionResultDtoList = new List<ActionResultDto>();
            var layerDtoList = new List<LayerInputDto>();

            List<long> rcdLayerIds;

            // When select all is true, get all layers from db
            if (rcdList.Count > 0 && rcdList[0].isSelectAll)
            {
                if (IsPermanentDelete)
                {
                    var deletedLayers = await ApiSpatialItem.GetDeletedLayersAsync(currentSite.CatalogItem);
                    rcdLayerIds = deletedLayers.Select(l => l.Id).ToList();
                }
                else
                {
                    // Get all layers and delete them, if there would be too many of them, then we will have more requests for deletion from the client-side while total count of layers exceeds the query limit per page
                    var (spatialItems, _, _, _, _) = await ApiSpatialItem.GetLayersAsync<SpatialItem>(currentSite.CatalogItem);
                    rcdLayerIds = spatialItems.Select(l => l.Id).ToList();
                }
            }
            else
            {
                // Without select-all, the layerId of each record is used in the order the records
                // were given.
                rcdLayerIds = rcdList.Select(r => r.layerId).ToList();
            }

            foreach (var layerId in rcdLayerIds)
            {
                var actionResult = new ActionResultDto { ErrorMessage = string.Empty, SuccessStatus = true, Key = layerId.ToString() };
                var title = Localization.Current.ContainsKey("Log_Layer_Deletion_Failed_Title") ?
                            Localization.L._("Log_Layer_Deletion_Failed_Title") :
                            "Layer Deletion Failed";
                // This message names the layer by id because the layer has not been loaded yet.
                // Later branches rebuild it using the layer name.
                var message = Localization.Current.ContainsKey("Log_Layer_Deletion_Failed_Message") ?
                              Localization.L._("Log_Layer_Deletion_Failed_Message", layerId) :
                              $"An error occurred while trying to delete the layer '{layerId}'. Reason: ";
                try
                {
                    // Get layer
                    var spatialItem = await ApiSpatialItem.GetLayerAsync(currentSite.CatalogItem.Id, layerId, true);
                    // Validate layer does not exist
                    if (spatialItem == null)
                    {
                        actionResult.SuccessStatus = false;
                        string key = "Entity_Layer_NotExists";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                        message += actionResult.ErrorMessage;
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                    else
                    {
                        var layerList = new List<SpatialItem> { spatialItem };
                        // The permanent path reports per-layer failures through a dictionary
                        // rather than an exception; the soft path relies on exceptions, which the
                        // outer catch handles.
                        if (IsPermanentDelete)
                        {
                            // DeleteLayersPermanentlyAsync fills this dictionary with an entry for
                            // each layer it could not delete, keyed by layer id. No entry for this
                            // layer's id means the deletion succeeded. For example, a result of
                            // {12: (layer, "in use")} makes layer 12 report "in use".
                            var failedLayers = new Dictionary<long, (SpatialItem layer, string errorMessage)>();

                            await ApiSpatialItem.DeleteLayersPermanentlyAsync(layerList, failedLayers);

                            if (failedLayers.ContainsKey(spatialItem.Id))
                            {
                                actionResult.SuccessStatus = false;
                                actionResult.ErrorMessage = failedLayers[spatialItem.Id].errorMessage;

                                // Title and message are rebuilt with the layer name, so the log
                                // shows the name rather than the numeric id.
                                title = Localization.Current.ContainsKey("Log_Layer_Deletion_Failed_Title") ?
                                        Localization.L._("Log_Layer_Deletion_Failed_Title") :
                                        "Layer Deletion Failed";
                                message = Localization.Current.ContainsKey("Log_Layer_Deletion_Failed_Message") ?
                                          Localization.L._("Log_Layer_Deletion_Failed_Message", spatialItem.Name) :
                                          "An error occurred while trying to delete the layer '" + spatialItem.Name + "'. Reason: ";
                                message += actionResult.ErrorMessage;
                                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                            }
                            else
                            {
                                title = Localization.Current.ContainsKey("Log_Layer_Deletion_Title") ?
                                        Localization.L._("Log_Layer_Deletion_Title") :
                                        "Layer Deletion Successful";
                                message = Localization.Current.ContainsKey("Log_Layer_Deletion_Message") ?
                                          Localization.L._("Log_Layer_Deletion_Message", spatialItem.Name) :
                                          "The layer '" + spatialItem.Name + "' was successfully deleted.";
                                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                            }
                        }
                        else
                        {
                            // The in-memory item is marked deleted before it is handed to
                            // DeleteLayersAsync together with the site id.
                            spatialItem.IsDeleted = true;
                            await ApiSpatialItem.DeleteLayersAsync(layerList, currentSite.CatalogItem.Id);
                            title = Localization.Current.ContainsKey("Log_Layer_Deletion_Title") ?
                                    Localization.L._("Log_Layer_Deletion_Title") :
                                    "Layer Deletion Successful";
                            message = Localization.Current.ContainsKey("Log_Layer_Deletion_Message") ?
                                      Localization.L._("Log_Layer_Deletion_Message", spatialItem.Name) :
                                      "The layer '" + spatialItem.Name + "' was successfully deleted.";
                            MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                        }

                        layerList.Add(spatialItem);
                    }
                }
                catch (Exception exception)
                {
                    actionResult.SuccessStatus = false;
                    // Here the full exception.ToString(), including the stack trace, becomes the
                    // error text returned to the client and appended to the message.
                    actionResult.ErrorMessage = exception.ToString();
                    _logger.LogError("Exception occurred while deleting user {layerId}. Exception Message: {Message}, Exception Source: {Source}", layerId, exception.Message, exception.Source);
                    message += actionResult.ErrorMessage;
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }
                actionResultDtoList.Add(actionResult);
            }

            return new LayersActionResultDto
            {
                ActionResultDtoList = actionResultDtoList,
                LayerDtoList = new List<LayerDto>()
            };
        }

        /// <summary>
        /// Clears the cached data of each given layer. This needs only Publisher permission, a
        /// lower bar than the SiteAdmin required by the other layer mutations. Each record adds one
        /// ActionResultDto keyed by its layerId, and exceptions are caught per record.
        /// </summary>
        internal async Task<LayersActionResultDto> ClearLayersCacheAsync(List<RecordLayerId> rcdList)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.Publisher);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);
            List<ActionResultDto> actionResultDtoList = new List<ActionResultDto>();

            foreach (var rcd in rcdList)
            {
                var actionResult = new ActionResultDto { ErrorMessage = string.Empty, SuccessStatus = true, Key = rcd.layerId.ToString() };
                var title = Localization.Current.ContainsKey("Log_Layer_Cache_Clear_Failed_Title") ?
                            Localization.L._("Log_Layer_Cache_Clear_Failed_Title") :
                            "Layer Cache Clear Failed";
                var message = Localization.Current.ContainsKey("Log_Layer_Cache_Clear_Failed_Message") ?
                              Localization.L._("Log_Layer_Cache_Clear_Failed_Message", rcd.layerId) :
                              $"An error occurred while trying to clear the cache for layer '{rcd.layerId}'. Reason: ";

                try
                {
                    // Get layer
                    var spatialItem = await ApiSpatialItem.GetLayerAsync(currentSite.CatalogItem.Id, rcd.layerId, false);

                    // Validate layer does not exist
                    if (spatialItem == null)
                    {
                        // This branch adds its own entry and then continues. Skipping the shared
                        // add at the end of the loop keeps it to one entry per record.
                        actionResult.SuccessStatus = false;
                        string key = "Entity_Layer_NotExists";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                        message += actionResult.ErrorMessage;
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.ClearLayerCache, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                        actionResultDtoList.Add(actionResult);
                        continue; // Skip to the next rcd
                    }

                    // ClearLayerCache reports the outcome as a bool. False becomes a cache-clear
                    // failure entry rather than an exception.
                    var test = SFSSettings.Instance.ClearLayerCache(spatialItem);

                    if (!test)
                    {
                        actionResult.SuccessStatus = false;
                        string key = "Entity_Layer_Cached_ClearFailed";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                        message += actionResult.ErrorMessage;
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.ClearLayerCache, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                    else
                    {
                        title = Localization.Current.ContainsKey("Log_Layer_Cache_Clear_Title") ?
                                Localization.L._("Log_Layer_Cache_Clear_Title") :
                                "Layer Cache Clear Successful";
                        message = Localization.Current.ContainsKey("Log_Layer_Cache_Clear_Message") ?
                                  Localization.L._("Log_Layer_Cache_Clear_Message", spatialItem.Name) :
                                  "The cache for layer '" + spatialItem.Name + "' was successfully cleared.";
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.ClearLayerCache, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                }
                catch (Exception exception)
                {
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = exception.ToString();
                    _logger.LogError("Exception occurred while clearing layerId:{layerId} cache. Exception Message: {Message}, Exception Source: {Source}", rcd.layerId, exception.Message, exception.Source);
                    message += actionResult.ErrorMessage;
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.ClearLayerCache, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }
                actionResultDtoList.Add(actionResult);
            }

            return new LayersActionResultDto
            {
                ActionResultDtoList = actionResultDtoList,
                LayerDtoList = new List<LayerDto>()
            };
        }

        /// <summary>
        /// Sets or removes public-project status for a group of layers and returns one
        /// ActionResultDto for the whole request. Every layer is checked and changed in memory,
        /// then all of them are saved in a single UpdateLayersAsync call. Because the loop returns
        /// at the first failing layer, either every fetched layer is saved or none is.
        /// </summary>
        internal async Task<ActionResultDto> UpdateLayersPublicProjectAsync(RecordLayerPublicProject rcd)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            var title = Localization.Current.ContainsKey("Log_Layer_PublicProject_Update_Failed_Title") ?
                        Localization.L._("Log_Layer_PublicProject_Update_Failed_Title") :
                        "Layer Public Project Update Failed";
            // Picks a localized "set" or "remove" word from the flag. The word is inserted into
            // both the failure and the success messages, so one template serves both operations.
            var setOrRemovePublicProject = rcd.layerPublicProjectInputDto.isPublicProject ?
                                           Localization.Current.ContainsKey("Log_Layer_PublicProject_Set") ?
                                           Localization.L._("Log_Layer_PublicProject_Set") :
                                           "set" :
                                           Localization.Current.ContainsKey("Log_Layer_PublicProject_Remove") ?
                                           Localization.L._("Log_Layer_PublicProject_Remove") :
                                           "remove";
            var message = Localization.Current.ContainsKey("Log_Layer_PublicProject_Update_Failed_Message") ?
                          string.Format(Localization.L._("Log_Layer_PublicProject_Update_Failed_Message"), setOrRemovePublicProject) :
                          "An error occurred while trying to " + setOrRemovePublicProject + " the public project status. Reason: ";

            // The authorization result carries a haveAccess flag that this method checks
            // explicitly. An unauthorized caller gets a failure result instead of an exception.
            if (!cookieDetails.haveAccess)
            {
                string key1 = "Validation_User_Unauthorized";
                var unauthorizedMessage = Localization.Current.ContainsKey(key1) ? Localization.L._(key1) : key1;
                message += unauthorizedMessage;
                // currentSite may still be null at this point, hence the null-conditional access
                // to its catalog item.
                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, rcd.layerPublicProjectInputDto.isPublicProject ? OperationEnum.SetPublicProject : OperationEnum.RemovePublicProject, currentSite?.CatalogItem, cookieDetails.user.CatalogItem);
                return new ActionResultDto { ErrorMessage = unauthorizedMessage, SuccessStatus = false };
            }

            if (currentSite == null)
            {
                string key1 = "Common_ServerSite_NotExists";
                var message1 = Localization.Current.ContainsKey(key1) ? Localization.L._(key1) : key1;
                message += message1;
                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, rcd.layerPublicProjectInputDto.isPublicProject ? OperationEnum.SetPublicProject : OperationEnum.RemovePublicProject, currentSite?.CatalogItem, cookieDetails.user.CatalogItem);
                return new ActionResultDto { ErrorMessage = message1, SuccessStatus = false };
            }

            var actionResult = new ActionResultDto { ErrorMessage = string.Empty, SuccessStatus = true };

            // When setting, the fetch covers layerIds plus projectLayers with duplicates removed;
            // when removing, it covers only projectLayers. Example: layerIds [1, 2] and
            // projectLayers [2, 5] give [1, 2, 5] when setting and [2, 5] when removing.
            var layerIds = rcd.layerPublicProjectInputDto.isPublicProject ? rcd.layerPublicProjectInputDto.layerIds.Concat(rcd.layerPublicProjectInputDto.projectLayers).Distinct().ToList() : rcd.layerPublicProjectInputDto.projectLayers;
            // Fetches the requested layers within the current site. A non-empty errorKey signals
            // that the lookup failed, and the key is localized for the client.
            var (spatialItems, _, _, errorKey, _) = await ApiSpatialItem.GetLayersAsync<SpatialItem>(site: currentSite.CatalogItem, layerIdList: layerIds);

            if (!string.IsNullOrEmpty(errorKey))
            {
                actionResult.SuccessStatus = false;
                actionResult.ErrorMessage = Localization.Current.ContainsKey(errorKey) ? Localization.L._(errorKey) : errorKey;
                message += actionResult.ErrorMessage;
                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, rcd.layerPublicProjectInputDto.isPublicProject ? OperationEnum.SetPublicProject : OperationEnum.RemovePublicProject, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                return actionResult;
            }
            
            // A request that matches no layers is reported as a retrieval failure rather than as a
            // successful update of nothing.
            if (spatialItems == null || spatialItems.Count == 0)
            {
                actionResult.SuccessStatus = false;
                actionResult.ErrorMessage = Localization.Current.ContainsKey("Layers_Failed_To_Retrieve_Layers") ? Localization.L._("Layers_Failed_To_Retrieve_Layers") : "Failed to retrieve layers.";
                message += actionResult.ErrorMessage;
                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, rcd.layerPublicProjectInputDto.isPublicProject ? OperationEnum.SetPublicProject : OperationEnum.RemovePublicProject, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                return actionResult;
            }

            foreach (var layer in spatialItems)
            {
                // Neither of these two checks depends on the layer. So if public projects are
                // disallowed by the license or by the site, the request fails on the first
                // iteration, before anything is saved.
                if (!SFSSettings.Instance.IsPublicProjectAllowed)
                {
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = Localization.Current.ContainsKey("Layers_License_Restriction_Public_Project") ? Localization.L._("Layers_License_Restriction_Public_Project") : "Your license does not allow setting projects as public.";
                    message += actionResult.ErrorMessage;
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    return actionResult;
                }

                if (!currentSite.CatalogItem.IsPublicProjectAllowed)
                {
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = Localization.Current.ContainsKey("Layers_Site_Restriction_Public_Project") ? Localization.L._("Layers_Site_Restriction_Public_Project") : "Your site does not allow setting projects as public.";
                    message += actionResult.ErrorMessage;
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayer, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    return actionResult;
                }

                //Handle rolling read access
                if (rcd.layerPublicProjectInputDto.isPublicProject)
                {
                    // When setting, every fetched layer, including those listed only in layerIds,
                    // has its read publish level replaced by a PublishLevel with Id 4. Removing
                    // leaves read levels as they are.
                    layer.PublishLevelRead = new PublishLevel() { Id = 4 };
                }

                // Only layers listed in projectLayers must be TerraExplorer projects and have
                // their IsPublicProject flag changed. A layer in that list with another type
                // aborts the whole request, and changes already made in memory are discarded.
                if (rcd.layerPublicProjectInputDto.projectLayers.Contains(layer.Id))
                {
                    if (layer.Type != SpatialItemType.TerraExplorerProject)
                    {
                        actionResult.SuccessStatus = false;
                        string key = "Layers_Invalid_TerraExplorer_Project";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : "The layers are not TerraExplorer Project.";
                        message += actionResult.ErrorMessage;
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, rcd.layerPublicProjectInputDto.isPublicProject ? OperationEnum.SetPublicProject : OperationEnum.RemovePublicProject, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                        return actionResult;
                    }

                    layer.IsPublicProject = rcd.layerPublicProjectInputDto.isPublicProject;
                }
            }

            try
            {
                // All fetched layers are saved together, including those whose only change was the
                // read publish level.
                await ApiSpatialItem.UpdateLayersAsync(spatialItems);

                title = Localization.Current.ContainsKey("Log_Layer_PublicProject_Update_Title") ?
                        Localization.L._("Log_Layer_PublicProject_Update_Title") :
                        "Layer Public Project Update Successful";
                message = Localization.Current.ContainsKey("Log_Layer_PublicProject_Update_Message") ?
                          Localization.L._("Log_Layer_PublicProject_Update_Message", setOrRemovePublicProject) :
                          "The public project status for layers was successfully " + setOrRemovePublicProject + ".";
                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, rcd.layerPublicProjectInputDto.isPublicProject ? OperationEnum.SetPublicProject : OperationEnum.RemovePublicProject, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
            }
            catch (Exception)
            {
                // The exception detail is replaced by a generic localized message in both the
                // result and the logged text.
                actionResult.SuccessStatus = false;
                actionResult.ErrorMessage = Localization.Current.ContainsKey("Layers_UpdatePublicProjectsAsync_Failed_Generic") ? Localization.L._("Layers_UpdatePublicProjectsAsync_Failed_Generic") : "An error occurred while updating layers";
                message += actionResult.ErrorMessage;
                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, rcd.layerPublicProjectInputDto.isPublicProject ? OperationEnum.SetPublicProject : OperationEnum.RemovePublicProject, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                return actionResult;
            }

            // Success is stated explicitly on the way out, although no earlier path reaches this
            // line with a failure recorded.
            actionResult.SuccessStatus = true;
            actionResult.ErrorMessage = string.Empty;
            return actionResult;
        }

        /// <summary>
        /// Turns a view-access string into a PublishLevel. A null or empty string gives All.
        /// Parsing ignores case, so "all" and "All" both give All. Enum.TryParse also accepts
        /// numeric strings. Any other value throws ArgumentException.
        /// </summary>
        private PublishLevel SetParsePublishLevel(string viewAccess)
        {
            if (string.IsNullOrEmpty(viewAccess))
            {
                return new PublishLevel().SetType(PublishLevelType.All); // Default value
            }
            if (Enum.TryParse<PublishLevelType>(viewAccess, true, out var result))
            {
                return new PublishLevel().SetType(result);
            }
            else
            {
                throw new ArgumentException($"Invalid PublishLevelType value: {viewAccess}");
            }
        }
    }
}

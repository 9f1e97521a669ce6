/*
 * Handles a request that sets, reassigns or deletes the one or two aliases of a layer in the
 * current site. The request is authorized first and then checked in order: names, the cross-site
 * permission for global aliases, and duplicates within the request. Each rejection returns early
 * with a single error result and an error entry in the message log. Aliases held by other layers
 * are then detached, but only after the caller confirms. Finally the layer's targeted slots are
 * cleared, and each input is updated, deleted or created and attached to slot 1 or 2 before the
 * layer is saved again.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations;

using AutoMapper;
using Catalog.API;
using Catalog.Model;
using HotChocolate;
using HotChocolate.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using MessagesAPI = Catalog.MessagesAPI;

/// <summary>
/// Holds the alias mutation logic; only UpdateLayersAliasAsync is reachable from outside the class,
/// and the static helpers below it build its input list, attach aliases and shape early error
/// results.
/// </summary>
public class MutationLayerAlias : ObjectType
{
    /// <summary>
    /// Used only in the per-alias catch block; every other outcome is reported through MessagesAPI
    /// instead.
    /// </summary>
    private readonly ILogger<MutationLayer> _logger;
    private readonly MapperServices _mapperServices;
    public MutationLayerAlias(ILogger<MutationLayer> logger, MapperServices mapperServices)
    {
        this._logger = logger;
        _mapperServices = mapperServices;
    }

    /// <summary>
    /// Takes up to two alias inputs for one layer and returns a result whose ActionResultDtoList
    /// holds exactly one entry on every path, either the first rejection or the shared
    /// success/failure result built from the loop.
    /// </summary>
    internal async Task<LayerAliasInputActionResultDto> UpdateLayersAliasAsync(RecordLayerAliasInput rcd)
    {
        // Shared by the early-return helpers and the final return; each path adds one entry to it.
        var actionResultList = new List<ActionResultDto>();

        var layerAliasDtoList = new List<LayerAliasDto>();
        // Requires site-admin rights; aux.user is used as the acting user in every message logged
        // below.
        var aux = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin, true);
        var currentServerSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

        // Builds the list before any validation, so ReturnError can take its first entry; it also
        // sets AliasOneOrTwo on each input, which the attach step depends on.
        List<LayerAliasInputDto> layerAliasInputDtos = BuildLayerAliasInputDtoList(rcd);

        // Read only to get a display name for messages; when the layer is not found, the text
        // falls back to "LayerID_" plus the id, e.g. "LayerID_42".
        var layer = await ApiSpatialItem.GetLayerAsync(currentServerSite.CatalogItem.Id, rcd.layerAliasesInputDto.LayerId);
        var layerName = layer?.Name ?? $"LayerID_{rcd.layerAliasesInputDto.LayerId}";

        // An empty or missing name skips name validation, since such an input means no alias or a
        // deletion; only a non-empty name that fails ValidateNames<LayerAlias> stops the request.
        if (!string.IsNullOrEmpty(rcd.layerAliasesInputDto?.LayerAlias1?.LayerAliasInputDto?.Name) && !SharedFunctions.ValidateNames<LayerAlias>(rcd.layerAliasesInputDto.LayerAlias1.LayerAliasInputDto.Name))
        {
            var title = Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Title") ? Localization.L._("Log_LayerAlias_Update_Failed_Title") : "Layer Alias Update Failed";
            var message = Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Message") ? Localization.L._("Log_LayerAlias_Update_Failed_Message", rcd.layerAliasesInputDto.LayerAlias1.LayerAliasInputDto.Name, layerName) : $"An error occurred while trying to update the layer alias '{rcd.layerAliasesInputDto.LayerAlias1.LayerAliasInputDto.Name}' for layer '{layerName}'. Reason: ";
            var valueError = Localization.Current.ContainsKey("Entity_LayerAlias_NotValidName") ? Localization.L._("Entity_LayerAlias_NotValidName") : "The provided name is not valid.";
            message += valueError;
            MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayerAlias, currentServerSite.CatalogItem, aux.user.CatalogItem);
            // The list is non-empty here because slot 1 has a name, so First() returns the slot 1
            // input.
            return ReturnError(actionResultList, layerAliasInputDtos.First(), "Entity_LayerAlias_NotValidName");
        }

        // Same check as above for slot 2; here the failure text is built with string.Format rather
        // than by passing the arguments to the localizer.
        if (!string.IsNullOrEmpty(rcd.layerAliasesInputDto?.LayerAlias2?.LayerAliasInputDto?.Name) && !SharedFunctions.ValidateNames<LayerAlias>(rcd.layerAliasesInputDto.LayerAlias2.LayerAliasInputDto.Name))
        {
            var title = Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Title") ? Localization.L._("Log_LayerAlias_Update_Failed_Title") : "Layer Alias Update Failed";
            var message = Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Message") ? string.Format(Localization.L._("Log_LayerAlias_Update_Failed_Message"), rcd.layerAliasesInputDto.LayerAlias2.LayerAliasInputDto.Name, layerName) : $"An error occurred while trying to update the layer alias '{rcd.layerAliasesInputDto.LayerAlias2.LayerAliasInputDto.Name}' for layer '{layerName}'. Reason: ";
            var valueError = Localization.Current.ContainsKey("Entity_LayerAlias_NotValidName") ? Localization.L._("Entity_LayerAlias_NotValidName") : "The provided name is not valid.";
            message += valueError;
            MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayerAlias, currentServerSite.CatalogItem, aux.user.CatalogItem);
            return ReturnError(actionResultList, layerAliasInputDtos.First(), "Entity_LayerAlias_NotValidName");
        }

        // Cross-site settings validation
        var crossSiteSettingsValidation = AuthServices.ValidateUserPermission(UserPermissionType.SuperAdmin, aux.user);

        // A user without super-admin rights may not mark either alias as global; a non-global
        // alias passes this check whatever the user's rights.
        if (!crossSiteSettingsValidation.haveAccess && ((rcd.layerAliasesInputDto?.LayerAlias1 != null && rcd.layerAliasesInputDto?.LayerAlias1?.LayerAliasInputDto?.IsGlobalAlias == true) || (rcd.layerAliasesInputDto?.LayerAlias2 != null && rcd.layerAliasesInputDto?.LayerAlias2?.LayerAliasInputDto?.IsGlobalAlias == true)))
        {
            var title = Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Title") ? Localization.L._("Log_LayerAlias_Update_Failed_Title") : "Layer Alias Update Failed";
            // When both inputs are global, the message names the slot 1 alias.
            var aliasName = rcd.layerAliasesInputDto?.LayerAlias1?.LayerAliasInputDto?.IsGlobalAlias == true ? rcd.layerAliasesInputDto.LayerAlias1.LayerAliasInputDto.Name : rcd.layerAliasesInputDto?.LayerAlias2?.LayerAliasInputDto?.Name;
            var msg = Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Message") ? string.Format(Localization.L._("Log_LayerAlias_Update_Failed_Message"), aliasName, layerName) : $"An error occurred while trying to update the layer alias '{aliasName}' for layer '{layerName}'. Reason: ";
            var msg2 = Localization.Current.ContainsKey("Entity_LayerAlias_CrossSiteNotAllowed") ? Localization.L._("Entity_LayerAlias_CrossSiteNotAllowed") : "Cross-site settings are not allowed for this user.";
            msg += msg2;

            MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, msg, OperationTypeEnum.Admin, OperationEnum.EditLayerAlias, currentServerSite.CatalogItem, aux.user.CatalogItem);
            return ReturnError(actionResultList, layerAliasInputDtos.First(), "Entity_LayerAlias_CrossSiteNotAllowed");
        }

        // Find duplicated aliases
        var duplicateAliases = layerAliasInputDtos
            .Where(x => !string.IsNullOrEmpty(x.Name))
            .GroupBy(x => x.Name)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();
        if (duplicateAliases.Any())
        {
            var title = Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Title") ? Localization.L._("Log_LayerAlias_Update_Failed_Title") : "Layer Alias Update Failed";
            // All duplicated names are joined with ", " into the one message, e.g. "Roads" for two
            // inputs both named Roads.
            var message = Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Message") ? string.Format(Localization.L._("Log_LayerAlias_Update_Failed_Message"), string.Join(", ", duplicateAliases), layerName) : $"An error occurred while trying to update the layer alias '{string.Join(", ", duplicateAliases)}' for layer '{layerName}'. Reason: ";
            var valueError = Localization.Current.ContainsKey("Entity_LayerAlias_DuplicateAliases") ? Localization.L._("Entity_LayerAlias_DuplicateAliases") : "Duplicate aliases are not allowed for a layer.";
            message += valueError;
            MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayerAlias, currentServerSite.CatalogItem, aux.user.CatalogItem);
            return ReturnError(actionResultList, layerAliasInputDtos.First(), "Entity_LayerAlias_DuplicateAliases");
        }

        // This one object becomes the final result: the loop below overwrites its Key and sets it
        // to failure when any alias throws, so one failure marks the whole result as failed.
        var actionResultDto = new ActionResultDto();
        actionResultDto.Key = string.Empty;
        actionResultDto.ErrorMessage = string.Empty;
        actionResultDto.SuccessStatus = true;

        // Validate if any alias provided exists in a different site or layer
        foreach (var layerAliasInputDto in layerAliasInputDtos.Where(a => !string.IsNullOrEmpty(a.Name)))
        {
            // Returns matches of this name on other layers, possibly in other sites, for the given
            // global flag; a missing LayerId is passed as 0.
            var foundLayerAlias = await ApiLayerAlias.IsAliasInDifferentLayer(currentServerSite.CatalogItem.Id, rcd.layerAliasesInputDto?.LayerId ?? 0, layerAliasInputDto.Name, layerAliasInputDto.IsGlobalAlias);
            if (foundLayerAlias.Any())
            {
                // Without confirmation, the first alias found elsewhere stops the whole request
                // before anything is changed, and the result carries ErrorCode "duplicateAlias"
                // with a question text; sending ConfirmReassignAlias skips this and goes on to
                // detach.
                var confirmReassign = rcd.layerAliasesInputDto?.ConfirmReassignAlias ?? false;

                if (!confirmReassign)
                {
                    string message;
                    // A single match produces a message naming that layer, and its site too when
                    // it is in a different site.
                    if (foundLayerAlias.Count == 1)
                    {
                        var alias = foundLayerAlias.First();
                        if (alias.IsDifferentSite)
                        {
                            var key = "Entity_LayerAlias_AliasInDifferentSite_Confirm";
                            message = Localization.Current.ContainsKey(key) ? Localization.L._(key, alias.LayerName, alias.SiteName) : $"This alias is already assigned to layer '{alias.LayerName}' in site '{alias.SiteName}'. Are you sure you want to reassign it to the current layer?";
                        }
                        else
                        {
                            var key = "Entity_LayerAlias_AliasInDifferentLayer_Confirm";
                            message = Localization.Current.ContainsKey(key) ? Localization.L._(key, alias.LayerName) : $"This alias is already assigned to layer '{alias.LayerName}'. Are you sure you want to reassign it to the current layer?";
                        }
                    }
                    else
                    {
                        var layerCount = foundLayerAlias.Count;
                        // Counts distinct sites among the matches; for example, three matches in
                        // sites A, A and B give layerCount 3 and siteCount 2, which selects the
                        // multiple-sites message.
                        var siteCount = foundLayerAlias.Select(c => c.SiteId).Distinct().Count();

                        if (siteCount > 1)
                        {
                            var key = "Entity_LayerAlias_AliasInMultipleSites_Confirm";
                            message = Localization.Current.ContainsKey(key) ? Localization.L._(key, layerCount, siteCount) : $"This alias is already assigned to {layerCount} layers across {siteCount} different sites. Are you sure you want to reassign it to the current layer?";
                        }
                        else
                        {
                            var key = "Entity_LayerAlias_AliasInMultipleLayers_Confirm";
                            message = Localization.Current.ContainsKey(key) ? Localization.L._(key, layerCount) : $"This alias is already assigned to {layerCount} layers in the current site. Are you sure you want to reassign it to the current layer?";
                        }
                    }

                    // Replaces the shared success object; the early return below means the later
                    // loop never touches this one.
                    actionResultDto = new ActionResultDto
                    {
                        Key = layerAliasInputDto.Name,
                        ErrorMessage = message,
                        SuccessStatus = false,
                        ErrorCode = "duplicateAlias"
                    };
                    actionResultList.Add(actionResultDto);
                    return new LayerAliasInputActionResultDto
                    {
                        ActionResultDtoList = actionResultList,
                        LayerAliasDtoList = new List<LayerAliasDto>()
                    };
                }

                // Accumulate aliases to remove to avoid multiple database updates
                var layerAliasesToRemove = new List<LayerAlias>();
                foreach (var c in foundLayerAlias)
                {
                    // Loads each other layer from its own site, which can differ from the current
                    // one.
                    var otherLayer = await ApiSpatialItem.GetLayerAsync(c.SiteId, c.LayerId);

                    if (otherLayer != null)
                    {
                        LayerAlias layerAliasToRemove = null;
                        // Compares case-insensitively and checks slot 1 before slot 2, so at most
                        // one slot is cleared per layer even if both hold the name.
                        if (otherLayer.Alias1?.Alias?.Equals(layerAliasInputDto.Name, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            layerAliasToRemove = otherLayer.Alias1;
                            otherLayer.Alias1 = null;
                        }
                        else if (otherLayer.Alias2?.Alias?.Equals(layerAliasInputDto.Name, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            layerAliasToRemove = otherLayer.Alias2;
                            otherLayer.Alias2 = null;
                        }

                        if (layerAliasToRemove != null)
                        {
                            layerAliasesToRemove.Add(layerAliasToRemove);

                            var title = Localization.Current.ContainsKey("Log_LayerAlias_Reassignment_Title") ? Localization.L._("Log_LayerAlias_Reassignment_Title") : "Layer Alias Reassignment Successful";
                            var message = Localization.Current.ContainsKey("Log_LayerAlias_Reassignment_Message") ? Localization.L._("Log_LayerAlias_Reassignment_Message", layerAliasInputDto.Name, otherLayer.Name, layerName) : $"Layer alias '{layerAliasInputDto.Name}' was successfully reassigned from layer '{otherLayer.Name}' to layer '{layerName}'.";
                            MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayerAlias, currentServerSite.CatalogItem, aux.user.CatalogItem);
                        }

                        // Saves the other layer whether or not a slot was cleared, so its cleared
                        // reference is stored before the alias records are removed below.
                        await ApiSpatialItem.UpdateLayerAsync(otherLayer);
                    }
                }

                // Remove all accumulated aliases in one operation
                if (layerAliasesToRemove.Any())
                {
                    // Runs after every other layer has been saved, so no saved layer still points
                    // at a removed alias.
                    await ApiLayerAlias.RemoveLayerAliasesAsync(layerAliasesToRemove);
                }
            }
        }

        var layerId = rcd.layerAliasesInputDto.LayerId;
        var siteId = currentServerSite.CatalogItem.Id;
        // Loads the layer again, after any reassignment above, so the slot edits below start from
        // its current stored state.
        layer = await ApiSpatialItem.GetLayerAsync(siteId, layerId);
        var catalogSite = await ApiSite.GetSiteAsync(siteId);

        // Set previous Alias relations to null.
        var isAlias1 = rcd.layerAliasesInputDto.LayerAlias1?.LayerAliasInputDto != null;
        var isAlias2 = rcd.layerAliasesInputDto.LayerAlias2?.LayerAliasInputDto != null;
        // The ids are captured before clearing; the delete branch uses them to allow only the
        // removal of aliases that were attached to this layer.
        var currentAlias1Id = layer.Alias1?.Id;
        var currentAlias2Id = layer.Alias2?.Id;
        if (isAlias1)
            layer.Alias1 = null;
        if (isAlias2)
            layer.Alias2 = null;
        // Stored before the per-alias work, so the layer no longer references its old aliases
        // while they are updated or removed.
        await ApiSpatialItem.UpdateLayerAsync(layer);

        foreach (var layerAliasInputDto in layerAliasInputDtos)
        {
            // Each pass overwrites the shared result's Key, so after two inputs it holds the slot
            // 2 name.
            actionResultDto.Key = layerAliasInputDto.Name;
            LayerAlias layerAlias = null;

            try
            {
                // Deleted inputs and empty names skip the lookup, so they always fall through to
                // the branches below.
                layerAlias = !string.IsNullOrEmpty(layerAliasInputDto.Name) && !layerAliasInputDto.IsDeleted
                    ? await ApiLayerAlias.GetLayerAliasByNameAsync(siteId, layerAliasInputDto.Name)
                    : null;
                // An existing alias of that name in the site is reused: only IsGlobalAlias and
                // IsDeleted are copied from the input, and the alias is then attached below.
                if (layerAlias != null)
                {
                    layerAlias.IsGlobalAlias = layerAliasInputDto.IsGlobalAlias;
                    layerAlias.IsDeleted = layerAliasInputDto.IsDeleted;
                    await ApiLayerAlias.UpdateLayerAliasesAsync(new List<LayerAlias> { layerAlias });
                    var title = Localization.Current.ContainsKey("Log_LayerAlias_Update_Title") ? Localization.L._("Log_LayerAlias_Update_Title") : "Layer Alias Update Successful";
                    var message = Localization.Current.ContainsKey("Log_LayerAlias_Update_Message") ? Localization.L._("Log_LayerAlias_Update_Message", layerAliasInputDto.Name, layerName) : $"Layer alias '{layerAliasInputDto.Name}' was successfully updated for layer '{layerName}'.";
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.EditLayerAlias, currentServerSite.CatalogItem, aux.user.CatalogItem);
                }
                else if (layerAliasInputDto.IsDeleted && layerAliasInputDto.Id is not null)
                {
                    var foundLayerAlias = await ApiLayerAlias.GetLayerAliasByIdAsync(layerAliasInputDto.Id.Value);
                    // An id that does not match either alias the layer held at the start is
                    // ignored, so this request cannot delete aliases of other layers.
                    if (foundLayerAlias != null && (foundLayerAlias.Id == currentAlias1Id || foundLayerAlias.Id == currentAlias2Id))
                    {
                        var aliasName = foundLayerAlias.Alias;
                        // The flags are set before removal, so the removed record carries
                        // IsGlobalAlias false and IsDeleted true.
                        foundLayerAlias.IsGlobalAlias = false;
                        foundLayerAlias.IsDeleted = true;
                        await ApiLayerAlias.RemoveLayerAliasesAsync(new List<LayerAlias> { foundLayerAlias });
                        var title = Localization.Current.ContainsKey("Log_LayerAlias_Deletion_Title") ? Localization.L._("Log_LayerAlias_Deletion_Title") : "Layer Alias Deletion Successful";
                        var message = Localization.Current.ContainsKey("Log_LayerAlias_Deletion_Message") ? Localization.L._("Log_LayerAlias_Deletion_Message", aliasName, layerName) : $"Layer alias '{aliasName}' was successfully deleted from layer '{layerName}'.";
                        MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteLayerAlias, currentServerSite.CatalogItem, aux.user.CatalogItem);
                    }
                }
                else if (!string.IsNullOrEmpty(layerAliasInputDto.Name) && !layerAliasInputDto.IsDeleted)
                {
                    layerAlias = new LayerAlias
                    {
                        Site = catalogSite,
                        Alias = layerAliasInputDto.Name,
                        IsGlobalAlias = layerAliasInputDto.IsGlobalAlias,
                        Seq = layerAliasInputDto.Seq,
                        IsDeleted = false
                    };
                    await ApiLayerAlias.InsertAliasesAsync(new List<LayerAlias> { layerAlias });
                    var title = Localization.Current.ContainsKey("Log_LayerAlias_Creation_Title") ? Localization.L._("Log_LayerAlias_Creation_Title") : "Layer Alias Creation Successful";
                    var message = Localization.Current.ContainsKey("Log_LayerAlias_Creation_Message") ? Localization.L._("Log_LayerAlias_Creation_Message", layerAliasInputDto.Name, layerName) : $"Layer alias '{layerAliasInputDto.Name}' was successfully created for layer '{layerName}'.";
                    MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.AddLayerAlias, currentServerSite.CatalogItem, aux.user.CatalogItem);
                }

                // Both the reused and the newly created alias are attached; after a deletion
                // layerAlias is null, so the slot stays empty.
                if (layerAlias != null)
                {
                    AttachAliasOneOrTwoToLayer(layerAliasInputDto, layerAlias, layer);
                }
            }
            catch (Exception ex)
            {
                // Picks the operation for the failure message: a deleted input counts as a
                // deletion, a non-null layerAlias as an edit, and anything else as a creation.
                OperationEnum operation = layerAliasInputDto.IsDeleted ? OperationEnum.DeleteLayerAlias : layerAlias != null ? OperationEnum.EditLayerAlias : OperationEnum.AddLayerAlias;
                var title = operation == OperationEnum.DeleteLayerAlias ? Localization.Current.ContainsKey("Log_LayerAlias_Deletion_Failed_Title") ? Localization.L._("Log_LayerAlias_Deletion_Failed_Title") : "Layer Alias Deletion Failed" :
                operation == OperationEnum.EditLayerAlias ? Localization.Current.ContainsKey("Log_LayerAlias_Update_Failed_Title") ? Localization.L._("Log_LayerAlias_Update_Failed_Title") : "Layer Alias Update Failed" :
                Localization.Current.ContainsKey("Log_LayerAlias_Creation_Failed_Title") ? Localization.L._("Log_LayerAlias_Creation_Failed_Title") : "Layer Alias Creation Failed";
                var localizationKey = operation == OperationEnum.DeleteLayerAlias ? "Log_LayerAlias_Deletion_Failed_Message" : operation == OperationEnum.EditLayerAlias ? "Log_LayerAlias_Update_Failed_Message" : "Log_LayerAlias_Creation_Failed_Message";
                // Both the localized and the fallback text end before the reason, and the
                // exception message is appended as that reason.
                var message = Localization.Current.ContainsKey(localizationKey) ? Localization.L._(localizationKey, layerAliasInputDto.Name, layerName) : $"An error occurred while trying to {operation.ToString().ToLower()} the layer alias '{layerAliasInputDto.Name}' for layer '{layerName}'. Reason: ";
                message += ex.Message;
                MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, operation, currentServerSite.CatalogItem, aux.user.CatalogItem);
                actionResultDto.SuccessStatus = false;
                actionResultDto.ErrorMessage = message;
                // A failure for one alias is logged and reported in the result, and the loop goes
                // on, so the other alias can still succeed and the layer is still saved below.
                _logger.LogError("Exception occurred while processing layer alias {AliasName} for layer {LayerId}. Exception Message: {Message}, Exception Source: {Source}", layerAliasInputDto.Name, layerId, ex.Message, ex.Source);
            }
        }

        // Second save of the layer; it stores whatever aliases the loop attached, including when
        // an earlier input failed.
        await ApiSpatialItem.UpdateLayerAsync(layer);
        // Only one result is added; it carries the name of the last processed input, and a
        // failure of any alias inside the loop.
        actionResultList.Add(actionResultDto);

        return new LayerAliasInputActionResultDto
        {
            ActionResultDtoList = actionResultList,
            LayerAliasDtoList = layerAliasDtoList
        };
    }

    /// <summary>
    /// Adds one failed entry keyed by the given input's name; the message is the localized text, or
    /// the key itself when no translation exists, and the alias list is returned empty.
    /// </summary>
    private static LayerAliasInputActionResultDto ReturnError(List<ActionResultDto> actionResultList, LayerAliasInputDto aliasDto, string translationKey)
    {
        actionResultList.Add(new ActionResultDto
        {
            Key = aliasDto.Name,
            ErrorMessage = Localization.Current.ContainsKey(translationKey) ? Localization.L._(translationKey) : translationKey,
            SuccessStatus = false
        });
        return new LayerAliasInputActionResultDto
        {
            ActionResultDtoList = actionResultList,
            LayerAliasDtoList = new List<LayerAliasDto>()
        };
    }

    /// <summary>
    /// Puts the alias into the slot recorded by BuildLayerAliasInputDtoList; any other
    /// AliasOneOrTwo value leaves the layer unchanged.
    /// </summary>
    private static void AttachAliasOneOrTwoToLayer(LayerAliasInputDto layerAliasInputDto, LayerAlias layerAlias, SpatialItem layerToAttach)
    {
        if (layerAliasInputDto.AliasOneOrTwo == 1)
            layerToAttach.Alias1 = layerAlias;
        else if (layerAliasInputDto.AliasOneOrTwo == 2)
            layerToAttach.Alias2 = layerAlias;
    }

    /// <summary>
    /// Collects the slot 1 input, then the slot 2 input, skipping missing ones, so the list has
    /// zero to two entries in slot order.
    /// </summary>
    private static List<LayerAliasInputDto> BuildLayerAliasInputDtoList(RecordLayerAliasInput rcd)
    {
        List<LayerAliasInputDto> layerAliasInputDtos = new List<LayerAliasInputDto>();
        if (rcd.layerAliasesInputDto.LayerAlias1?.LayerAliasInputDto != null)
        {
            // Writes the slot number into the caller's input object itself; the attach step later
            // reads it from the same object.
            rcd.layerAliasesInputDto.LayerAlias1.LayerAliasInputDto.AliasOneOrTwo = 1;
            layerAliasInputDtos.Add(rcd.layerAliasesInputDto.LayerAlias1.LayerAliasInputDto);
        }

        if (rcd.layerAliasesInputDto.LayerAlias2?.LayerAliasInputDto != null)
        {
            rcd.layerAliasesInputDto.LayerAlias2.LayerAliasInputDto.AliasOneOrTwo = 2;
            layerAliasInputDtos.Add(rcd.layerAliasesInputDto.LayerAlias2.LayerAliasInputDto);
        }

        return layerAliasInputDtos;
    }
}

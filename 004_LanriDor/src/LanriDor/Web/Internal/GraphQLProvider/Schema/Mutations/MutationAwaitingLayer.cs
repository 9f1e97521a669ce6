/*
 * Applies a user's keep-or-discard choices for layers found by a data source scan to the catalog,
 * then returns the data source's layers as they stand afterwards. AwaitingLayersSelection first
 * calls InitAwaitingLayers, which pairs each scanned item stored for the scan id with a matching
 * catalog layer and tags it with a status, then adds each catalog layer missing from the scan as
 * Deleted. The selection sorts those records into layers to update and layers to import, removes
 * catalog layers the user discarded, reworks accesses, writes the changes, logs a summary and maps
 * the reloaded layers to DTOs. Errors raised inside its try block come back as a failed result DTO
 * instead of being thrown.
 */
using Catalog.Model;
using Catalog.Importer;
using LanriDor.Security;
using Microsoft.Extensions.Logging;
using LanriDor.Settings;
using IxvaTo.Common;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HotChocolate;
using HotChocolate.Types;
using SfsDirTool;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations;

/// <summary>
/// This class implements GraphQL mutations regarding spatial layers awaiting approval
/// </summary>
public class MutationAwaitingLayer : ObjectType
{

    /// <summary>
    /// Typed for MutationLayer; written to only when the selection fails.
    /// </summary>
    private readonly ILogger<MutationLayer> _logger;
    /// <summary>
    /// Turns each reloaded catalog layer into the LayerDto returned to the client.
    /// </summary>
    private readonly MapperServices _mapperServices;

    public MutationAwaitingLayer(ILogger<MutationLayer> logger, MapperServices mapperServices)
    {
        _logger = logger;
        _mapperServices = mapperServices;
    }
    /// <summary>
    /// Applies the selection made for the layers awaiting approval after a data source scan
    /// </summary>
    internal async Task<LayerInputActionResultDto> AwaitingLayersSelection(RecordAwaitingLayersToApprove rcd)
    {
        // The site lookup and the authorization check run before the try block, so anything they
        // throw reaches the caller instead of becoming a failed result DTO.
        var serverSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
        // Validate and authorize the user
        var checkAuth = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher, true);
        var scanId = rcd.scanId;
        try
        {
            var tempLayerEntity = rcd.awaitingSpatialItemInputDtoList.FirstOrDefault();
            // A missing or zero owner id makes the authorized user (checkAuth.Item2) the default
            // owner for imported layers.
            var defaultOwnerId = rcd.defaultOwnerId ?? 0;

            var ds =rcd.dataSourceName;
            // The data source is looked up by name within the current site; only its Id goes to
            // InitAwaitingLayers, which loads it again by id.
            var dataSource =CatalogAPI.Instance.GetDataSource(ds, serverSite.CatalogItem);
            // Get current user
            var defaultOwner = CatalogAPI.Instance.GetUser(defaultOwnerId == 0 ? checkAuth.Item2.CatalogItem.Id : defaultOwnerId);

            // Initialize awaiting layers and temp layers
            var layerNamesByStatus = InitAwaitingLayers(dataSource.Id, defaultOwner, scanId);

            // Initialize lists for different operations
            var layersToAdd = new List<SpatialItem>();
            var layerList = new List<SpatialItem>();
            var layersUpdate = new List<SpatialItem>();
            var layerToKeep = new List<SpatialItem>();
            var changeAccess = new List<LayerAccess>();
            var removeAccess = new List<LayerAccess>();
            var deletedLayers = CatalogAPI.Instance.GetDeletedLayers(dataSource);
            // Remove layers that are not kept
            var layerNamesToRemove = rcd.awaitingSpatialItemInputDtoList.Where(x => !x.KeepItem).Select(x => x.FileName).ToList();
            // Items the user did not keep are matched by FileName against catalog layer names of
            // this data source and removed. This runs after the status records were built, so
            // those records still describe the catalog as it was before the removal.
            if (layerNamesToRemove.Any())
            {
                var allLayers = CatalogAPI.Instance.GetLayers(serverSite.CatalogItem, dataSource, null, null, 0, 0, null, null, null);
                var layersToRemove = allLayers.Where(layer => layerNamesToRemove.Contains(layer.Name)).ToList();
                if (layersToRemove.Any())
                {
                    CatalogAPI.Instance.RemoveLayers(layersToRemove, false, null);
                }
            }
            var awaitingSpatialItemsSessionsList = CatalogAPI.Instance.GetAwaitingSpatialItemsBySessionId(rcd.scanId);
            // Categorize layers by status
            foreach (var i in layerNamesByStatus)
            {
                // Input is matched by FileName equal to the record's Name. Without a match, New
                // and changed records are skipped below, while Deleted records need no input at
                // all.
                AwaitingSpatialItemInputDto? inputData = rcd.awaitingSpatialItemInputDtoList.FirstOrDefault(x => x.FileName == i.Value.Name);
                
                // Deleted records are only collected into layersToAdd; its count is what the log
                // reports as deleted layers.
                if (i.Value.Status == ItemStatus.Deleted)
                {
                    layersToAdd.Add(i.Value.NewItem);
                }
                else
                {
                    if (i.Value != null && i.Value.NewItem!=null && inputData!=null)
                    {
                        SpatialItem newSpatial = i.Value.NewItem;
                        if (i.Value.Status == ItemStatus.New)
                        {
                            // A New item is queued for import only when the user kept it.
                            if (inputData.KeepItem)
                            {
                                layerToKeep.Add(newSpatial);
                            }
                            // Previously deleted layers that share the new item's RelativePath are
                            // gathered into layerList whether or not the item was kept.
                            var layerListFound = deletedLayers.FindAll(x => x.RelativePath == i.Value.NewItem.RelativePath);
                            if(layerListFound.Any())
                            {
                                layerList.AddRange(layerListFound);
                            }
                                
                        }
                        else
                        {
                            // For any other status, a kept item overwrites the existing catalog
                            // layer's data from the scanned item, with TGWrapper.GetMptInfo passed
                            // as the path-to-string function. The layer then gets a fresh UTC
                            // modification time and a new GuidId before it is queued for
                            // UpdateLayers.
                            if (inputData.KeepItem)
                            {
                                i.Value.ExistingItem.UpdateData(i.Value.NewItem, new Catalog.Func<string, string>(fullPath => TGWrapper.GetMptInfo(fullPath)));
                                i.Value.ExistingItem.LayerModifiedAt = DateTime.UtcNow;
                                i.Value.ExistingItem.GuidId = Guid.NewGuid();
                                layersUpdate.Add(i.Value.ExistingItem);
                            }
                            
                        }
   
                    }
                }

            }

 
            // Apply the data source publish levels to the updated layers
            foreach (SpatialItem sp in layersUpdate)
            {
                // A missing last read or write level falls back to PublishLevelType.All, the same
                // default InitAwaitingLayers gives scanned items.
                sp.PublishLevelRead.SetType(dataSource.LastReadLevel?.GetPublishLevelType() ?? PublishLevelType.All);
                sp.PublishLevelWrite.SetType(dataSource.LastWriteLevel?.GetPublishLevelType() ?? PublishLevelType.All);
            }

            var dataSourceDefaultOwner = CatalogAPI.Instance.GetDataSourceDefaultOwner(dataSource);
            // The default owner counts as private only when one exists and its permission type is
            // Viewer; the flag is passed to HandleAccesses.
            var checkIfOwnerIsPrivate = dataSourceDefaultOwner != null && dataSourceDefaultOwner.Owner.Permission.GetPermissionType() == UserPermissionType.Viewer;

            // Handle accesses
            var accessToMove = CatalogAPI.Instance.HandleAccesses(layersUpdate.Union(layerToKeep).ToList(), checkIfOwnerIsPrivate, dataSource.LastReadSelectedEntities, dataSource.LastWriteSelectedEntities, changeAccess, removeAccess);
            // HandleAccesses receives the updated and kept layers together. changeAccess and
            // removeAccess are handed in empty and only read afterwards, so whatever it places
            // there is what gets removed and added. Its returned accesses are grouped by layer id
            // so each reloaded layer can receive its own list.
            var groupedLayers= accessToMove.GroupBy(x => x.Layer.Id); 
            var groupedLayersDict = groupedLayers.ToDictionary(y => y.Key, y => y.ToList());

            // Access removals run before the layer updates, and access additions run only after
            // ImportLayers.
            await CatalogAPI.Instance.RemoveLayersAccessesAsync(removeAccess);

            // Update existing layers
            if (layersUpdate.Any())
            {
                CatalogAPI.Instance.UpdateLayers(layersUpdate, true);
            }

            // Log update event
            if (layersUpdate.Count > 0 || layerToKeep.Count > 0 || layersToAdd.Count > 0)
            {
                // The summary is written only when at least one count is nonzero. It is attributed
                // to the data source's default owner, or to defaultOwner when none exists.
                var logOwner = CatalogAPI.Instance.GetDataSourceDefaultOwner(dataSource)?.Owner ?? defaultOwner;
                // With 2 updated, 1 kept and 0 deleted records the text ends "2 layers updated, 1
                // layers added, 0 layers deleted."; a missing dataSourceId prints as 0.
                var message = $"Auto-scan for data source {rcd.dataSourceName}({rcd.dataSourceId ?? 0}) succeeded: {layersUpdate.Count} layers updated, {layerToKeep.Count} layers added, {layersToAdd.Count} layers deleted.";
                Logger.InfoWithOperator(
                    message,
                    logOwner?.Id,
                    logOwner?._Group?.Id,
                    logOwner?.Site?.Id,
                    serverSite.CatalogItem.Name,
                    message,
                    OperationTypeEnum.System,
                    OperationEnum.ScanDataSource
                );
            }

            // Import new layers
            var layersImported = CatalogAPI.Instance.ImportLayers(layerToKeep, dataSource, defaultOwner, null, new Func<string, string>(fullPath => TGWrapper.GetMptInfo(fullPath)));
            // Add new layer accesses
            await CatalogAPI.Instance.AddLayersAccessesAsync(changeAccess);
            // Fetch detailed information about updated layers
            var tmpLayers = CatalogAPI.Instance.GetLayers(serverSite.CatalogItem, dataSource, null, null, 0, 0, null, null, null);
            
            var resultList = new List<LayerDto>();
            // Layers are reloaded after the import so the result includes newly imported ones.
            // Each gets the grouped accesses for its id, or an empty list when HandleAccesses
            // returned none for it.
            foreach (var tmpLayer in tmpLayers)
            {
                //fill the access list in the layer object
                tmpLayer.LayerAccessesContext = groupedLayersDict.ContainsKey(tmpLayer.Id)
                 ? groupedLayersDict[tmpLayer.Id] : new List<LayerAccess>();
                LayerDto layerDto = _mapperServices.MapSpatialItemToLayerDto(tmpLayer);

                resultList.Add(layerDto);
            }

            // Success holds a single entry keyed by the data source name.
            return new LayerInputActionResultDto
            {
                ActionResultDtoList = new List<ActionResultDto>
        {
          new (){ErrorMessage=string.Empty, Key = dataSource.Name, SuccessStatus = true}
        },
                LayerDtoList = resultList
            };
        }
        catch (Exception e)
        {
            // The failure goes to both the injected logger and the site-scoped Logger.
            _logger.LogError(e, $"Error in AwaitingLayersSelection method");
            Logger.Error("Error in AwaitingLayersSelection method", e, serverSite.CatalogItem.Name);

            // The failure result carries the exception message, an empty key and no layers.
            return new LayerInputActionResultDto
            {
                ActionResultDtoList = new List<ActionResultDto>
        {
          new (){ErrorMessage= "An error occurred: " + e.Message, Key = string.Empty, SuccessStatus = false}
        },
                LayerDtoList = new List<LayerDto>()
            };
        }
    }

    /// <summary>
    /// Initializes awaiting layers from various sources.
    /// </summary>
    private Dictionary<string, SpatialItemRecord> InitAwaitingLayers(long dataSourceId, CatalogUser defaultOwner, string scanID)
    {
        // Reloaded by id so publish levels, selected entities and the default category come from
        // the stored data source.
        var dataSourceObject = CatalogAPI.Instance.GetDataSource(dataSourceId);
        // Read and write publish levels default to All when the data source has none; these two
        // levels are applied to every scanned item below.
        var params1 = new ImportDefaultParams();
        //set the types of PublishLevel
        if(dataSourceObject.LastReadLevel != null)
        {
            params1.PublishLevelRead = dataSourceObject.LastReadLevel.GetPublishLevelType();
        }
        else
        {
            params1.PublishLevelRead = PublishLevelType.All;
        }
        if (dataSourceObject.LastWriteLevel != null)
        {
            params1.PublishLevelWrite = dataSourceObject.LastWriteLevel.GetPublishLevelType();
        }
        else
        {
            params1.PublishLevelWrite = PublishLevelType.All;
        }

        params1.ReadSelectedEntities = dataSourceObject.LastReadSelectedEntities;
        params1.WriteSelectedEntities = dataSourceObject.LastWriteSelectedEntities;
        params1.OwnerID = defaultOwner.Id;
        params1.CategoryItem = dataSourceObject.DefaultCategory;
        // Current catalog layers, searched for a counterpart to each scanned item.
        var layers = CatalogAPI.Instance.GetLayers(dataSourceObject.Site, dataSourceObject, null, null);
        // Scanned items stored for this scan id.
        var awaitingLayersFromTempTable = CatalogAPI.Instance.GetTempLayers(scanID);

        var result = new Dictionary<string, SpatialItemRecord>();
        foreach (var layer in awaitingLayersFromTempTable)
        {
            // Key format: LayerName "roads" with RelativePath "data/city.gpkg" gives "roads in
            // data/city.gpkg"; without a LayerName the key is just the path.
            var data = string.IsNullOrEmpty(layer.SpatialItemObject.LayerName) ? "" : layer.SpatialItemObject.LayerName + " in ";
            var lnRelPath = data + layer.SpatialItemObject.RelativePath;
            layer.SpatialItemObject.PublishLevelRead.SetType(params1.PublishLevelRead);
            layer.SpatialItemObject.PublishLevelWrite.SetType(params1.PublishLevelWrite);
            // Items whose key is empty or whitespace are left out of the result.
            if (lnRelPath.Trim() != "")
            {
                // A counterpart must match on trimmed RelativePath and trimmed Name; layerModel is
                // null when none matches, and GetItemStatus decides the status from the pair.
                var layerModel = layers.Find(x => x.RelativePath.Trim() == layer.SpatialItemObject.RelativePath.Trim() && x.Name.Trim() == layer.SpatialItemObject.Name.Trim());
                var itemStatus = CatalogAPI.GetItemStatus(layer.SpatialItemObject, layerModel);
                var spatialItemRecord = new SpatialItemRecord(itemStatus, layer.SpatialItemObject, layerModel);
                // Dictionary.Add throws on a duplicate key, so two scanned items with the same key
                // abort the selection through the caller's catch.
                result.Add(lnRelPath, spatialItemRecord);
            }
        }
        
        // The catalog layers are read again for the second pass.
        var layersFinal = CatalogAPI.Instance.GetLayers(dataSourceObject.Site, dataSourceObject, null, null);
        // Mark catalog layers missing from the scan as removed
        foreach (SpatialItem item in layersFinal)
        {
            var data = string.IsNullOrEmpty(item.LayerName) ? "" : item.LayerName + " in ";
            var lnRelPath = data + item.RelativePath;
            var mergeStr2 = lnRelPath.Trim();
            // A catalog layer whose key the scan did not produce becomes a Deleted record built
            // from the layer itself, with null as the third argument.
            if (!result.ContainsKey(mergeStr2))
            {
                var spatialItemRecord =
                    new SpatialItemRecord(ItemStatus.Deleted, item, null);
                result.Add(mergeStr2, spatialItemRecord);
            }
          
        }
        
        return result;
    }
}

/*
 * Creates, updates and deletes catalog data sources for a site, and reports each outcome as DTOs
 * and as admin log messages. Create and update both pass through SaveDataSourceAsync. It checks
 * name, owner and category, optionally scans the source for layers, sets publish levels and access
 * lists, and then inserts or updates. Each failed check logs a warning and returns early through
 * BuildInvalidActionResult, before the insert or update call. Deletion works through a list of ids
 * one at a time, so one failure does not stop the rest. The only state shared between calls is the
 * injected services.
 */
using Catalog.API;
using Catalog.API.Utilities;
using Catalog.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NHibernate.Util;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using MessagesAPI = Catalog.MessagesAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CatalogDataSourceType = Catalog.CatalogDataSourceType;
using CatSettings = Catalog.Model.Settings;
using CoreUserDto = LanriDor.Web.Internal.GraphQLProvider.Dtos.UserDto;
using UserDto = LanriDor.Web.Internal.GraphQLProvider.Dtos.UserDto;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
	public class MutationDataSource
	{
		private readonly ILogger<MutationDataSource> _logger;
		private readonly MapperServices _mapperServices;
		private readonly LanriDor.Web.Internal.GraphQLProvider.Schema.Queries.QueryDataSource _queryDataSource;
		private readonly LanriDor.Web.Internal.GraphQLProvider.Schema.Queries.QueryUser _queryUser;
		private readonly LanriDor.Web.Internal.GraphQLProvider.Schema.Queries.QueryLayer _queryLayer;

		public MutationDataSource(ILogger<MutationDataSource> logger, MapperServices mapperServices,
			LanriDor.Web.Internal.GraphQLProvider.Schema.Queries.QueryDataSource queryDataSource, LanriDor.Web.Internal.GraphQLProvider.Schema.Queries.QueryUser queryUser,
			LanriDor.Web.Internal.GraphQLProvider.Schema.Queries.QueryLayer queryLayer)
		{
			_logger = logger;
			_mapperServices = mapperServices;
			_queryDataSource = queryDataSource;
			_queryUser = queryUser;
			_queryLayer = queryLayer;
		}

		/// <summary>
		/// Requires the SiteAdmin permission and passes the caller's permission type on, so
		/// SetAccesses can decide whether site-level entities are kept.
		/// </summary>
		internal async Task<DataSourceActionResultDto> CreateDataSourceAsync(RecordDataSourceInputDto rcd)
		{
			var (_, _, userPermissionType, _) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin, true);
			var result = await SaveDataSourceAsync(rcd, userPermissionType, CreateUpdateAction.Create);

			return result;
		}

		/// <summary>
		/// Same as CreateDataSourceAsync except for the action flag, which changes the name-clash
		/// rule, the persistence call and the log texts in SaveDataSourceAsync.
		/// </summary>
		internal async Task<DataSourceActionResultDto> UpdateDataSourceAsync(RecordDataSourceInputDto rcd)
		{
			var (_, _, userPermissionType, _) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin, true);
			var result = await SaveDataSourceAsync(rcd, userPermissionType, CreateUpdateAction.Update);

			return result;
		}

		/// <summary>
		/// The order matters. The name, owner and category checks and the optional scan all run
		/// before the insert or update, so a rejected request returns a single failed result
		/// without reaching either persistence call. Exceptions thrown by the catalog calls are not
		/// caught here.
		/// </summary>
		private async Task<DataSourceActionResultDto> SaveDataSourceAsync(RecordDataSourceInputDto rcd, UserPermissionType userPermissionType, CreateUpdateAction action)
		{
			var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
			var inputDto = rcd.dataSourceInputDto;
			// The authorized user is the actor recorded on the log messages below.
			var (_, user, _, _) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin, true);
			// Each text uses the localized string when its key exists and otherwise falls back to
			// the English literal.
			var title = (action == CreateUpdateAction.Create
				? Localization.Current.ContainsKey("Log_DataSource_Creation_Failed_Title")
					? Localization.L._("Log_DataSource_Creation_Failed_Title")
					: "Data Source Creation Failed"
				: Localization.Current.ContainsKey("Log_DataSource_Update_Failed_Title")
					? Localization.L._("Log_DataSource_Update_Failed_Title")
					: "Data Source Update Failed");

			// This is the failure prefix; in the English fallback it ends with "Reason: ". Each
			// rejection branch appends its own reason text to it before logging.
			string message = (action == CreateUpdateAction.Create
				? Localization.Current.ContainsKey("Log_DataSource_Creation_Failed_Message")
					? Localization.L._("Log_DataSource_Creation_Failed_Message", inputDto.Name)
					: $"An error occurred while trying to {(action == CreateUpdateAction.Create ? "create" : "update")} the data source '{inputDto.Name}'. Reason: "
				: Localization.Current.ContainsKey("Log_DataSource_Update_Failed_Message")
					? Localization.L._("Log_DataSource_Update_Failed_Message", inputDto.Name)
					: $"An error occurred while trying to {(action == CreateUpdateAction.Create ? "create" : "update")} the data source '{inputDto.Name}'. Reason: ");
			// Returned only on the success path, keyed by the data source name; failures build
			// their own result instead.
			var actionResultDto = new ActionResultDto
			{
				ErrorMessage = string.Empty,
				SuccessStatus = true,
				Key = inputDto.Name
			};

			// A null Id becomes 0 for this lookup. Whatever is returned is handed to the mapper
			// below as the object to fill.
			var dataSourceToBeProcessed = await ApiDataSource.GetDataSourceAsync(inputDto.Id.GetValueOrDefault(), currentSite.CatalogItem);
			var dataSourceWithSameName = await ApiDataSource.GetDataSourceAsync(inputDto.Name, currentSite.CatalogItem);
			// On create, any existing source with this name rejects the request. On update, only a
			// different source rejects it. Example: updating Id 7 named "Roads" passes when source
			// 7 already holds that name, but fails when source 9 does.
			if (dataSourceWithSameName != null && (
				action == CreateUpdateAction.Create
				|| (action == CreateUpdateAction.Update && dataSourceWithSameName.Id != inputDto.Id)
				))
			{
				var newMessageEnd = Localization.L._("Entity_DataSource_Name_AlreadyExists");
				message += newMessageEnd;
				MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Warning,
					title,
					message,
					OperationTypeEnum.Admin,
					action == CreateUpdateAction.Create ? OperationEnum.AddDataSource : OperationEnum.EditDataSource,
					currentSite.CatalogItem,
					user.CatalogItem);

				return BuildInvalidActionResult("Entity_DataSource_Name_AlreadyExists", inputDto.Name ?? string.Empty);
			}

			// The mapper's return value replaces the fetched object, so all later changes apply to
			// the mapped instance.
			dataSourceToBeProcessed = _mapperServices.MapDataSourceInputDtoToCatalogDataSource(inputDto, dataSourceToBeProcessed);

			// On update, a blank password for a type that needs one is refilled from the stored
			// source. This must run before the connection DTO is built on the next lines, or the
			// empty password would be copied into the connection parameters.
			if (action == CreateUpdateAction.Update && inputDto.Id != null && inputDto.ConnectionString != null && DataSourceTypeUtils.RequiresPassword(inputDto.DataSourceType) && string.IsNullOrEmpty(inputDto.ConnectionString.Password))
			{
				var originalDataSource = await ApiDataSource.GetDataSourceAsync(inputDto.Id.Value, currentSite.CatalogItem);
				if (originalDataSource != null && !string.IsNullOrEmpty(originalDataSource.ConnPassword))
				{
					inputDto.ConnectionString.Password = originalDataSource.ConnPassword;
				}
			}

			var dataSourceConnectionDto = _mapperServices.MapDataSourceInputDtoToDataSourceConnectionDto(inputDto);

			// Copies the connection values from the connection DTO onto the data source being
			// saved.
			_queryDataSource.SaveConnectionParametersValues(dataSourceToBeProcessed, dataSourceConnectionDto);

			CatalogUser owner = null;

			// The owner is looked up only when an id is given. An unknown id rejects the request.
			// A found owner is later applied to the layers on update, stored as the default owner
			// and copied onto the awaiting items.
			if (inputDto.DefaultOwnerId != null)
			{
				var ownerId = (long)inputDto.DefaultOwnerId;
				owner = await ApiUser.GetUserAsync(currentSite.CatalogItem, ownerId);
				if (owner == null)
				{
					var ownerMessageEnd = Localization.L._("Entity_User_NotExists");
					message += ownerMessageEnd;
					MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Warning,
						title,
						message,
						OperationTypeEnum.Admin,
						action == CreateUpdateAction.Create ? OperationEnum.AddDataSource : OperationEnum.EditDataSource,
						currentSite.CatalogItem,
						user.CatalogItem);

					return BuildInvalidActionResult("Entity_User_NotExists", inputDto.DefaultOwnerId.Value.ToString());
				}
			}

			// A null DefaultCategoryId leaves category null. When layer categories are enabled,
			// that null is later written as the default category, clearing any earlier one.
			Category category;
			if (inputDto.DefaultCategoryId != null)
			{
				category = await ApiCategory.GetCategoryAsync(currentSite.CatalogItem.Id, (long)inputDto.DefaultCategoryId);
			}
			else
			{
				category = null;
			}
			if (inputDto.DefaultCategoryId != null && category == null)
			{
				var categoryMessageEnd = Localization.L._("Entity_Category_NotExists");
				message += categoryMessageEnd;
				MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Warning,
					title,
					message,
					OperationTypeEnum.Admin,
					action == CreateUpdateAction.Create ? OperationEnum.AddDataSource : OperationEnum.EditDataSource,
					currentSite.CatalogItem,
					user.CatalogItem);

				return BuildInvalidActionResult("Entity_Category_NotExists", inputDto.DefaultCategoryId.Value.ToString());
			}

			// Returned to the client as the list of items awaiting processing. It stays empty when
			// no scan runs.
			var awaitingList = new List<AwaitingSpatialItemDto>();
			// SG_Upload sources are never scanned here, even when DoScan is set; for other types
			// an empty scan result rejects the whole save, so nothing is inserted or updated.
			if (inputDto.DoScan == true && dataSourceToBeProcessed.DataSourceType != CatalogDataSourceType.SG_Upload)
			{
				// One new id ties together this scan's results, its temporary layers and its
				// stored error messages.
				var guid = Guid.NewGuid();
				var scanid = guid.ToString();
				var scanningSpatialItemsOutMessageManager = new OutputMessageManager();
				// Scans only this data source. LastScanAt is stamped in UTC before the result is
				// checked, but an empty result returns before anything is saved.
				var layersDictionary = CatalogAPI.Instance.ScanLayers(scanid, [dataSourceToBeProcessed], null, null, null, true, null, null, true, scanningSpatialItemsOutMessageManager);
				dataSourceToBeProcessed.LastScanAt = DateTime.UtcNow;

				if (!layersDictionary.Any())
				{
					var newMessageEnd = Localization.L._("Entity_DataSource_NoScannedLayers");
					message += newMessageEnd;
					MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Warning,
						title,
						message,
						OperationTypeEnum.Admin,
						action == CreateUpdateAction.Create ? OperationEnum.AddDataSource : OperationEnum.EditDataSource,
						currentSite.CatalogItem,
						user.CatalogItem);

					return BuildInvalidActionResult("Entity_DataSource_NoScannedLayers", string.Empty);
				}

				// The temporary layers from this scan and the source's existing layers are both
				// handed to the mapper for every scanned item.
				var tempScannedLayer = CatalogAPI.Instance.GetTempLayers(scanid);
				var allLayers = CatalogAPI.Instance.GetLayers(currentSite.CatalogItem, dataSourceToBeProcessed);

				// Flattens the items under every dictionary key into one DTO list, keeping each
				// item's Type.
				foreach (var item in layersDictionary.SelectMany(x => x.Value))
				{
					var dto = _mapperServices.MapAwaitingSpatialItemsToDto(item, dataSourceToBeProcessed, scanid, inputDto, currentSite.CatalogItem, tempScannedLayer, allLayers);
					dto.Type = item.Type;
					awaitingList.Add(dto);
				}

				// Gives a scanned DTO the Id of an existing layer with the same name. Only the
				// first DTO with that file name receives it.
				foreach (var item in allLayers)
				{
					var element = awaitingList.FirstOrDefault(x => x.FileName == item.Name);
					if (element != null)
					{
						element.Id = item.Id;
					}
				}

				// Existing layers whose source path was not found by the scan are appended as New
				// entries, using the path as the file name and keeping the layer's read and write
				// levels. Example: a layer at path X that the scan missed appears once with Status
				// New.
				foreach (var item in allLayers)
				{
					if (!awaitingList.Any(x => x.DiskPath == item.SourcePath))
					{
						awaitingList.Add(new AwaitingSpatialItemDto
						{
							DataSourceName = dataSourceToBeProcessed.Name,
							DefaultOwner = null,
							ScanId = scanid,
							DiskPath = item.SourcePath,
							FileName = item.SourcePath,
							DataSourceTypeName = inputDto.DataSourceType?.ToString(),
							Status = ItemStatus.New,
							EditAccess = item.PublishLevelWrite.Level,
							ViewAccess = item.PublishLevelRead.Level
						});
					}
				}


				// Only Error messages are kept, grouped by scan description and stored under this
				// scan id when there are any.
				var errorMsgs = ParseErrors(scanningSpatialItemsOutMessageManager);
				if (errorMsgs.Any())
				{
					CatalogAPI.Instance.AddScanningOutputMessages(errorMsgs, scanid);
				}
			}

			// Publish levels are set first. The SetAccesses results assigned below then set both
			// selected-entity strings whatever the level.
			SetPublishLevel(inputDto, dataSourceToBeProcessed);
			dataSourceToBeProcessed.AutoScan = inputDto.IsAutoScan;
			// The period is taken from the input only when auto-scan is on; otherwise the stored
			// period is kept.
			dataSourceToBeProcessed.AutoScanPeriod = dataSourceToBeProcessed.AutoScan ? inputDto.AutoScanPeriod : dataSourceToBeProcessed.AutoScanPeriod;
			// Site settings are merged with the global settings. Here they only decide whether the
			// default category is applied.
			var settings = new SiteSettings();
			List<CatSettings> list = await ApiSettings.GetSiteSettingsWithGlobalsAsync(currentSite.CatalogItem);
			settings.SettingsToSiteSettings(list, settings);

			if (settings.EnableLayerCategories)
			{
				dataSourceToBeProcessed.DefaultCategory = category;
			}

			(string item1, string item2) = SetAccesses(userPermissionType, rcd.dataSourceInputDto);
			dataSourceToBeProcessed.LastReadSelectedEntities = item1;
			dataSourceToBeProcessed.LastWriteSelectedEntities = item2;

			// A missing type is rejected only on create, and this check comes after the scan. The
			// warning is logged with no user.
			if (action == CreateUpdateAction.Create)
			{
				if (inputDto.DataSourceType == null)
				{
					var newMessageEnd = Localization.L._("Entity_DataSource_NoDataSourceType");
					message += newMessageEnd;
					MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Warning,
						title,
						message,
						OperationTypeEnum.Admin,
						OperationEnum.AddDataSource,
						currentSite.CatalogItem,
						null);

					return BuildInvalidActionResult("Entity_DataSource_NoDataSourceType", inputDto.Name ?? string.Empty);
				}

				dataSourceToBeProcessed.DataSourceType = (CatalogDataSourceType)inputDto.DataSourceType;
				dataSourceToBeProcessed.Site = currentSite.CatalogItem;

				// The insert call takes a collection, so the single source is wrapped in one.
				await ApiDataSource.InsertDataSourcesAsync([dataSourceToBeProcessed]);

				title = Localization.Current.ContainsKey("Log_DataSource_Creation_Title")
							? Localization.L._("Log_DataSource_Creation_Title")
							: "Data Source Creation Successful";
				message = Localization.Current.ContainsKey("Log_DataSource_Creation_Message")
							? Localization.L._("Log_DataSource_Creation_Message", dataSourceToBeProcessed.Name, currentSite.Name)
							: "A new data source has been created successfully. Data Source Name: " + dataSourceToBeProcessed.Name + ", Site Name: " + currentSite.Name;
				MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info,
					title,
					message,
					OperationTypeEnum.Admin,
					OperationEnum.AddDataSource,
					currentSite.CatalogItem,
					user.CatalogItem);
			}
			else
			{
				// After updating the source, the category and owner are pushed onto all of its
				// layers.
				await ApiDataSource.UpdateDataSourceAsync([dataSourceToBeProcessed]);
				await UpdateLayersCategoryAndOwnerAsync(rcd.httpContext, dataSourceToBeProcessed, inputDto.DefaultCategoryId, owner);

				title = Localization.Current.ContainsKey("Log_DataSource_Update_Title")
							? Localization.L._("Log_DataSource_Update_Title")
							: "Data Source Update Successful";
				message = Localization.Current.ContainsKey("Log_DataSource_Update_Message")
							? Localization.L._("Log_DataSource_Update_Message", dataSourceToBeProcessed.Name)
							: "The data source '" + dataSourceToBeProcessed.Name + "' was successfully updated.";
				MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info,
					title,
					message,
					OperationTypeEnum.Admin,
					OperationEnum.EditDataSource,
					currentSite.CatalogItem,
					user.CatalogItem);
			}

			var siteDto = _mapperServices.MapServerSiteToSiteDto(currentSite);

			// The layer metadata is returned with the result, in the same result object as the
			// awaiting items.
			var metaData = Queries.QueryLayer.GetMetaData();
			var dataSourceDto = _mapperServices.MapCatalogDataSourceToDataSourceDto(dataSourceToBeProcessed, siteDto, null);

			// The default owner is stored after the insert or update through a separate catalog
			// call. The owner's DTO is set on the returned source and on every awaiting item.
			if (owner != null)
			{
				dataSourceToBeProcessed.DataSourceDefaultOwner = new DataSourceDefaultOwner
				{
					Owner = owner,
					_DataSource = dataSourceToBeProcessed
				};

				CatalogAPI.Instance.UpdateDataSourceDefaultOwner(dataSourceToBeProcessed, owner);

				var userDto = _mapperServices.MapCatalogUserToUserDto(owner);

				if (inputDto.DefaultOwnerId != null)
				{
					foreach (var item in awaitingList)
					{
						item.DefaultOwner = userDto;
					}
				}

				dataSourceDto.DefaultOwner = userDto;
			}

			// Both lists hold exactly one entry: the success result and the saved source.
			var dataSourceActionResult = new DataSourceActionResultDto()
			{
				ActionResultDtoList = [actionResultDto],
				DataSourceDtoList = [dataSourceDto],
				AwaitingSpatialItemDtoList = awaitingList,
				Metadata = metaData
			};

			return dataSourceActionResult;
		}

		/// <summary>
		/// Refetches the category by id. A layer is changed only when a category or an owner is
		/// present, and the update call is skipped when nothing changed. Example: category 3 with a
		/// null owner puts every layer into category 3 and leaves all owners unchanged.
		/// </summary>
		private async Task UpdateLayersCategoryAndOwnerAsync(HttpContext httpContext, CatalogDataSource dataSource, long? categoryId, CatalogUser owner)
		{
			var site = SFSSettings.Instance.GetCurrentServerSite(httpContext);
			var layers = CatalogAPI.Instance.GetLayers(site.CatalogItem, dataSource);

			var updatedLayers = new List<SpatialItem>();

			Category category = null;
			if (categoryId.HasValue)
			{
				category = await ApiCategory.GetCategoryAsync(site.CatalogItem.Id, categoryId.Value);
			}

			foreach (var layer in layers)
			{
				var layerUpdated = false;

				if (category != null)
				{
					layer.CategoryItem = category;
					layerUpdated = true;
				}

				if (owner != null)
				{
					layer.ItemUser = owner;
					layerUpdated = true;
				}

				if (layerUpdated)
				{
					updatedLayers.Add(layer);
				}
			}

			if (updatedLayers.Any())
			{
				await ApiSpatialItem.UpdateLayersAsync(updatedLayers);
			}
		}

		/// <summary>
		/// Site entities are kept only for a SuperAdmin, while group and user entities are kept for
		/// any caller. Each list is filled in the order site, group, user. A null ReadAccess or
		/// WriteAccess yields an empty list for that side.
		/// </summary>
		private (string, string) SetAccesses(UserPermissionType userPermissionType, DataSourceInputDto inputDto)
		{
			// Null or empty id lists add nothing.
			void AddEntities(IEnumerable<long> ids, List<EntityDetails> targetList, EntityType entityType, bool requireSuperAdmin)
			{
				if (ids != null && ids.Any())
				{
					if (!requireSuperAdmin || userPermissionType == UserPermissionType.SuperAdmin)
					{
						targetList.AddRange(ids.Select(id => new EntityDetails { EntityId = id, TypeOfEntity = entityType }));
					}
				}
			}

			var readEntities = new List<EntityDetails>();
			var writeEntities = new List<EntityDetails>();

			AddEntities(inputDto.ReadAccess?.SiteReadEntities, readEntities, EntityType.Site, true);
			AddEntities(inputDto.WriteAccess?.SiteWriteEntities, writeEntities, EntityType.Site, true);

			AddEntities(inputDto.ReadAccess?.GroupReadEntities, readEntities, EntityType.Group, false);
			AddEntities(inputDto.WriteAccess?.GroupWriteEntities, writeEntities, EntityType.Group, false);

			AddEntities(inputDto.ReadAccess?.UserReadEntities, readEntities, EntityType.User, false);
			AddEntities(inputDto.WriteAccess?.UserWriteEntities, writeEntities, EntityType.User, false);

			// The serialized entity lists are trimmed before being stored on the source.
			string readStr = CatalogAPI.Instance.StringifyEntities(readEntities).Trim();
			string writeStr = CatalogAPI.Instance.StringifyEntities(writeEntities).Trim();

			return (readStr, writeStr);
		}

		/// <summary>
		/// Authorization and the site come from the first record's context, so an empty list throws
		/// at that index before any work. Each id then gets its own result entry.
		/// </summary>
		internal async Task<DataSourceActionResultDto> DeleteDataSourcesAsync(List<RecordDataSourceId> rcdList)
		{
			var (_, user, _, _) = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin, true);

			var actionResultDtoList = new List<ActionResultDto>();
			var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);
			foreach (var rcd in rcdList)
			{
				// Each entry starts as a failure keyed by the id. It becomes a success only after
				// RemoveDataSource returns.
				var actionResultDto = new ActionResultDto
				{
					ErrorMessage = string.Empty,
					SuccessStatus = false,
					Key = rcd.dataSourceId.ToString()
				};

				var title = Localization.Current.ContainsKey("Log_DataSource_Deletion_Failed_Title")
					? Localization.L._("Log_DataSource_Deletion_Failed_Title")
					: "Data Source Deletion Failed";
				var message = Localization.Current.ContainsKey("Log_DataSource_Deletion_Failed_Message") 
					? Localization.L._("Log_DataSource_Deletion_Failed_Message", rcd.dataSourceId)
					: $"An error occurred while trying to delete the data source '{rcd.dataSourceId}'. Reason: ";
				try
				{
					// Added before any checks so the entries that skip ahead with continue are
					// still reported.
					actionResultDtoList.Add(actionResultDto);

					var dataSource = await ApiDataSource.GetDataSourceAsync(rcd.dataSourceId, currentSite.CatalogItem);

					if (dataSource == null)
					{
						var missingDataSourceNameMsg = Localization.L._("Entity_DataSource_NotExists");
						actionResultDto.ErrorMessage = missingDataSourceNameMsg;
						message += missingDataSourceNameMsg;
						MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Warning,
							title,
							message,
							OperationTypeEnum.Admin,
							OperationEnum.DeleteDataSource,
							currentSite.CatalogItem,
							user.CatalogItem);

						// Moves on to the next id; the remaining deletions still run.
						continue;
					}

					var linkedGroups = CatalogAPI.Instance.GetGroupsByDataSourceId(rcd.dataSourceId);

					// A data source linked to any group is never removed.
					if (linkedGroups.Count() > 0)
					{
						var notEmptyMsg = Localization.L._("Entity_DataSource_Groups_linked");
						actionResultDto.ErrorMessage = notEmptyMsg;
						message += notEmptyMsg;
						MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Warning,
							title,
							message,
							OperationTypeEnum.Admin,
							OperationEnum.DeleteDataSource,
							currentSite.CatalogItem,
							user.CatalogItem);

						continue;
					}

					CatalogAPI.Instance.RemoveDataSource(rcd.dataSourceId);

					actionResultDto.SuccessStatus = true;

					title = Localization.Current.ContainsKey("Log_DataSource_Deletion_Title")
						? Localization.L._("Log_DataSource_Deletion_Title")
						: "Data Source Deletion Successful";
					message = Localization.Current.ContainsKey("Log_DataSource_Deletion_Message") 
						? Localization.L._("Log_DataSource_Deletion_Message", dataSource.Name)
						: "The data source '" + dataSource.Name + "' was successfully deleted.";
					MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Info,
						title,
						message,
						OperationTypeEnum.Admin,
						OperationEnum.DeleteDataSource,
						currentSite.CatalogItem,
						user.CatalogItem);
				}
				catch (Exception ex)
				{
					// Any exception marks this id as failed, records its message and logs a
					// warning. The loop then goes on to the next id.
					actionResultDto.SuccessStatus = false;
					actionResultDto.ErrorMessage = ex.Message;
					actionResultDtoList.Add(actionResultDto);
					_logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message, ex.Source);
					message += actionResultDto.ErrorMessage;
					MessagesAPI.MessagesAPI.Instance.AddMessage(MessageLevel.Warning,
						title,
						message,
						OperationTypeEnum.Admin,
						OperationEnum.DeleteDataSource,
						currentSite.CatalogItem,
						user.CatalogItem);
				}
			}

			// No data source DTOs are returned for deletions, only the per-id results.
			return new DataSourceActionResultDto()
			{
				ActionResultDtoList = actionResultDtoList,
				DataSourceDtoList = []
			};
		}

		/// <summary>
		/// A missing read or write level defaults to Private. A SelectedList level clears the stored
		/// selected entities, leaving SetAccesses to supply them.
		/// </summary>
		private static void SetPublishLevel(DataSourceInputDto inputDto, CatalogDataSource catalogDataSource)
		{
			if (inputDto.PublishLevelReadType != null)
			{
				catalogDataSource.LastReadLevel = new PublishLevel().SetType((PublishLevelType)inputDto.PublishLevelReadType);
			}
			else
			{
				catalogDataSource.LastReadLevel = new PublishLevel().SetType(PublishLevelType.Private);
			}

			if (inputDto.PublishLevelWriteType != null)
			{
				catalogDataSource.LastWriteLevel = new PublishLevel().SetType((PublishLevelType)inputDto.PublishLevelWriteType);
			}
			else
			{
				catalogDataSource.LastWriteLevel = new PublishLevel().SetType(PublishLevelType.Private);
			}

			if (catalogDataSource.LastReadLevel.LevelEnum == PublishLevelType.SelectedList)
			{
				catalogDataSource.LastReadSelectedEntities = string.Empty;
			}
			if (catalogDataSource.LastWriteLevel.LevelEnum == PublishLevelType.SelectedList)
			{
				catalogDataSource.LastWriteSelectedEntities = string.Empty;
			}
		}

		/// <summary>
		/// Groups the scan's Error messages by scan description; other message types are ignored.
		/// BBox (bounding box not found) is replaced by localized text, all other messages are kept as given.
		/// </summary>
		private Dictionary<string, List<string>> ParseErrors(OutputMessageManager outputMessageManager)
		{
			var result = new Dictionary<string, List<string>>();
			foreach (var om in outputMessageManager.GetAllOutputMessages())
			{
				if (om.OutputMessageType == OutputMessageTypeEnum.Error)
				{
					var key = om.DescriptionForScanning;
					// The first error for a description creates its list, and later errors are
					// appended. Example: two errors for "roads.shp" give one key with two entries.
					if (!result.ContainsKey(key))
						result.Add(key, new List<string>());
					var list = result[key];
					switch (om.MessageType)
					{
						case MessageTypeEnum.BBox:
							list.Add(Localization.L._("DataSourceEdit_BboxNotFound"));
							break;
						default:
							list.Add(om.Message);
							break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// The key identifies the failing input: the name, owner id or category id, or an empty
		/// string for a scan with no layers.
		/// </summary>
		private DataSourceActionResultDto BuildInvalidActionResult(string translationKey, string key)
		{
			var returnValue = new List<ActionResultDto>();
			// A translation key with no localized text is returned as the error message itself.
			var errorMessage = Localization.Current.ContainsKey(translationKey) ? Localization.L._(translationKey) : translationKey;
			returnValue.Add(new ActionResultDto { SuccessStatus = false, ErrorMessage = errorMessage, Key = key });

			return new DataSourceActionResultDto()
			{
				ActionResultDtoList = returnValue,
				DataSourceDtoList = []
			};
		}
	}
}

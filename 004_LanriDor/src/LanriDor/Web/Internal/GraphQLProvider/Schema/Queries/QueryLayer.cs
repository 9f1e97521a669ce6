/*
 * Answers layer queries from HTTP requests and reports most failures as localized error strings
 * inside the returned DTO rather than as exceptions. The entry methods first check the caller's
 * permission through AuthServices, and most of them also resolve the current server site from the
 * HTTP context. GetLayersAsync pages layers from ApiSpatialItem, attaches their access entries and
 * maps them through the injected MapperServices. For super admins it adds site settings read
 * through the injected QuerySettings. A one-layer result is enriched by AddDataToLayerDto with
 * paths, URLs, EPSG and I3S versions. The other methods return access lists, file times, TBP info
 * and TerraExplorer project contents for given layer ids.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Catalog;
using Catalog.Model;
using Catalog.API;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.SLMCProvider;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    /// <summary>
    /// Keeps only the two services given to the constructor, so each query works from its record
    /// argument and the shared singletons it calls.
    /// </summary>
    public class QueryLayer
    {
        private readonly MapperServices _mapperServices;
        private readonly QuerySettings _querySettings;

        public QueryLayer(MapperServices mapperServices, QuerySettings querySettings)
        {
            _mapperServices = mapperServices;
            _querySettings = querySettings;
        }
        /// <summary>
        /// Returns one page of layers with totals and metadata. A failed check does not return at
        /// once: it clears validCredentials, so a missing permission and a missing site are both
        /// reported. In that case the lists are empty, the totals are 0 and the metadata is an
        /// empty instance.
        /// </summary>
        internal async Task<LayerSummaryDto> GetLayersAsync(RecordSearch rcd, bool showLayersByCurrentUser=false,  List<string> layerTypes=null )
        {
            var (cookieDetails, user, userPermission, hasAccess) =
                AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher, true);
            // Only the exact string "true" in the cookie's user data counts. That flag decides
            // whether the caller's catalog item is passed as requestingUser further down.
            var isManagerServer = cookieDetails.UserData?["IsManagerUIAuthorized"]?.ToString() == "true";
            var layerDtos        = new List<LayerDto>();
            var validationErrors = new List<string>();
            var totalLayers      = 0L;
            var totalDeleted     = 0L;
            var metadata         = new Metadata();

            var validCredentials = true;
            if (!hasAccess)
            {
                var errMsg = "Validation_User_Unauthorized";
                // The same pattern is used throughout: if the key has a translation, the
                // translated text is reported; otherwise the key itself becomes the message.
                validationErrors.Add(
                    Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg);
                validCredentials = false;
            }

            var serverSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            if (serverSite == null)
            {
                var errMsg = "Common_ServerSite_NotExists";
                validationErrors.Add(
                    Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg);
                validCredentials = false;
            }

            // isAdmin holds only for exactly SuperAdmin, while isSuperAdmin also holds for any
            // permission whose numeric value is higher. The two flags gate different steps below.
            var isAdmin        = (userPermission == UserPermissionType.SuperAdmin);
            var isSuperAdmin   = (int) userPermission >= (int) UserPermissionType.SuperAdmin;
            var userId         = 0L;
            // userId stays 0 unless the caller asks for its own layers. In either case it is
            // passed straight into the paging query.
            if (showLayersByCurrentUser)
            {
                userId = user.CatalogItem.Id;
            }

            if (validCredentials)
            {
                // Metadata is built only when the query will run, so a rejected request returns an
                // empty Metadata object.
                metadata = GetMetaData();
                (List<SpatialItem> layers, long totalCount, long deleteCount, string error, string) pagOptions = await ApiSpatialItem.GetLayersAsync<SpatialItem>(serverSite.CatalogItem,
                    metadata, rcd.showDeleted, rcd.searchString, rcd.maxRecords, rcd.skipRecords,
                    rcd.sortByColumn, rcd.isOrderByDesc, null, 0, userId, layerIdList: rcd.ids,
                    layerTypes: layerTypes, requestingUser: isManagerServer ? user.CatalogItem : null);

                if (!string.IsNullOrEmpty(pagOptions.error))
                {
                    // The returned error is first translated as a key and then used as a format
                    // string, with the tuple's fifth item filling its placeholder. For example, a
                    // text "{0} not found" becomes "x not found" when Item5 is "x".
                    var errMsg = string.Format(Localization.Current.ContainsKey(pagOptions.error) ? Localization.L._(pagOptions.error) : pagOptions.error, pagOptions.Item5);
                    validationErrors.Add(errMsg);
                    // On a query error the built metadata is still returned, but totals are 0 and
                    // no layers are listed.
                    return new LayerSummaryDto()
                    {
                        TotalLayers = 0, TotalCountDeleted = 0, LayerDtoList = new List<LayerDto>(),
                        Metadata = metadata, ErrorMessages = validationErrors
                    };
                }

                // Both totals come from the query, not from the number of layers on this page.
                totalLayers  = pagOptions.totalCount;
                totalDeleted = pagOptions.deleteCount;
                // The layers' access entries give their read and write access lists.
                var accesses = (await CatalogAPI.Instance.GetLayerAccessesAsync(pagOptions.layers.Select(x => x.Id).ToList(), includeSites: isAdmin)).ToLookup(x => x.Layer.Id);
                // ToLookup returns an empty sequence for a missing key, so a layer with no access
                // entries gets an empty list rather than null.
                foreach (var l in pagOptions.layers)
                {
                    l.LayerAccessesContext = accesses[l.Id].ToList();
                    var dto = _mapperServices.MapSpatialItemToLayerDto(l);
                    // None of the settings inputs involve the current layer, yet they are read
                    // again for each layer and copied into every DTO of the page.
                    if (isSuperAdmin)
                    {
                        var settingsToRetrive = new List<string>()
                        {
                            "EnableLayerCategories",
                            "EnableLayerCategoriesForGuests"
                        };
                        var recordPaginated = new RecordPaginated(rcd.httpContext);
                        var settingsKeyValues =
                            _querySettings.GetSettingsKeyValue(recordPaginated, settingsToRetrive, isAdmin);

                        foreach (SettingsKeyValueDto settingsKeyValue in settingsKeyValues)
                        {
                            switch (settingsKeyValue.Key)
                            {
                                case "EnableLayerCategories":
                                    // The comparison is case-insensitive, and a null value gives
                                    // false. A key that is not returned leaves the DTO field at
                                    // its mapped value.
                                    dto.EnableLayerCategories = settingsKeyValue.Value?.ToLower() == "true";
                                    break;
                                case "EnableLayerCategoriesForGuests":
                                    dto.EnableLayerCategoriesForGuests = settingsKeyValue.Value?.ToLower() == "true";
                                    break;
                                default:
                                    // Inside the foreach, continue moves on to the next setting,
                                    // so keys other than the two requested ones are ignored.
                                    continue;
                            }
                        }

                        // Public projects are flagged as allowed only when both the global setting
                        // and the site's own flag are on. A null site would also give false here.
                        dto.IsPublicProjectAllowedForSite = SFSSettings.Instance.IsPublicProjectAllowed
                                                            && serverSite?.IsPublicProjectAllowed == true;
                    }
                    // Only a one-layer page gets the full detail from AddDataToLayerDto, such as
                    // cache path, URLs, EPSG and I3S versions. Larger pages get just the source
                    // path.
                    if (pagOptions.layers.Count == 1)
                    {
                        AddDataToLayerDto(dto, l, isAdmin, rcd.httpContext);
                    }
                    else
                    {
                        var type = l.dataSource.DataSourceType;
                        // For scanner, upload and OSM sources with a connection path, an exact
                        // SuperAdmin sees the full resolved path. Everyone else, and every other
                        // source type, gets the stored relative path.
                        if (isAdmin
                            && (type == CatalogDataSourceType.SG_Scanner
                                || type == CatalogDataSourceType.SG_Upload
                                || type == CatalogDataSourceType.OSM)
                            && l.dataSource.ConnPath != null)
                        {
                            dto.SourcePath = l.GetFullPath();
                        }
                        else
                        {
                            dto.SourcePath = l.SourcePath;
                        }
                    }

                    layerDtos.Add(dto);
                }
            }

            return new LayerSummaryDto()
                {TotalLayers = totalLayers, TotalCountDeleted = totalDeleted, LayerDtoList = layerDtos,
                    Metadata = metadata, ErrorMessages = validationErrors};
        }

        /// <summary>
        /// Static, so it can be called without a QueryLayer. It merges the metadata of three enums
        /// with the catalog's block widths under "BlockWidthValues". It then adds, under
        /// "BlockWidthMaxValues", one map of request limits for each width, keyed by that width as
        /// a string.
        /// </summary>
        public static Metadata GetMetaData()
        {
            var metaData = SharedFunctions.BuildEnumsMetaData<SpatialItemType>();
            SharedFunctions.AddAdditionalToEnumMetadata<UserPermissionType>(metaData);
            SharedFunctions.AddAdditionalToEnumMetadata<PublishLevelType>(metaData);

            // read the Block Width from the catalog and build the dictionary
            var blockWidths = CatalogAPI.BLOCK_WIDTH_VALUES.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
            SharedFunctions.AddDictionaryToMetadata(metaData, blockWidths, "BlockWidthValues");

            // Build a second nested dictionary of the possible values for each resolution width... 
            var spatialItemForWidth = new SpatialItem();
            var blockWidthValues    = new Dictionary<string, Dictionary<string, string>>();
            foreach (var curKeyValue in blockWidths)
            {
                var widthMap = spatialItemForWidth.GetMaxRequestByBlockWidth(curKeyValue.Value, Localization.L._("LayersEdit_RequestSizeUnlimited"));
                blockWidthValues[curKeyValue.Value.ToString()] = widthMap;
            }

            SharedFunctions.AddNestedDictionaryToMetadata(metaData, blockWidthValues, "BlockWidthMaxValues");
            return metaData;
        }


        /// <summary>
        /// Requires SuperAdmin and a current site. Any error skips the catalog query, so the result
        /// then has an empty list alongside the errors.
        /// </summary>
        internal async Task<AccessEntitiesSummaryDto> GetLayersAccessAsync(RecordlayerIds rcd)
        {
            var (_, _, permission, includePermissions) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin, true);
            var validationErrors = new List<string>();

            if (!includePermissions)
            {
                var errMsg = "Validation_User_Unauthorized";
                validationErrors.Add(
                    Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg);
            }

            var serverSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            if (serverSite == null)
            {
                var errMsg = "Common_ServerSite_NotExists";
                validationErrors.Add(
                    Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg);
            }

            var accessTypeObjectsDtoList = new List<AccessEntitiesDto>();
            if (!validationErrors.Any())
            {
                // Only an exact SuperAdmin uses the call without includeSites. Any other
                // permission that passed the check asks for entries without sites.
                var allLayerAccessList = permission == UserPermissionType.SuperAdmin
                                             ? await CatalogAPI.Instance.GetLayerAccessesAsync(rcd.layerIds)
                                             : await CatalogAPI.Instance.GetLayerAccessesAsync(rcd.layerIds, includeSites: false);
                // Entries are grouped per layer id, so a layer with no entries gets no
                // AccessEntitiesDto at all.
                var entityGroups = allLayerAccessList.GroupBy(x => x.Layer.Id).ToDictionary(y => y.Key, y=>y.ToList());

                foreach (var entityGroup in entityGroups)
                {
                    var entityAccessDto = new AccessEntitiesDto {EntityId = entityGroup.Key};
                    
                    // Each entry is sorted by its access type and by which of Site, Group or User
                    // is set. For example, entries (View, site A) and (Edit, user u) for layer 5
                    // give SitesRead [A] and UsersWrite [u], with the other four lists empty.
                    // Access types other than View and Edit appear in no list.
                    entityAccessDto.SitesRead = entityGroup.Value
                                                .Where(x => x.Access.GetAccess() == AccessTypeEnum.View && x.Site != null)
                                                .Select(y=>new NameIdItemDto{Id=y.Site!.Id,Name = y.Site!.Name}).ToList();
                    entityAccessDto.SitesWrite = entityGroup.Value
                                                 .Where(x => x.Access.GetAccess() == AccessTypeEnum.Edit && x.Site != null)
                                                 .Select(y=>new NameIdItemDto{Id=y.Site!.Id,Name = y.Site!.Name}).ToList();
                    entityAccessDto.GroupsRead = entityGroup.Value
                                                 .Where(x => x.Access.GetAccess() == AccessTypeEnum.View && x.Group != null)
                                                 .Select(y=>new NameIdItemDto{Id=y.Group!.Id,Name = y.Group!.Name}).ToList();
                    entityAccessDto.GroupsWrite = entityGroup.Value
                                                  .Where(x => x.Access.GetAccess() == AccessTypeEnum.Edit && x.Group != null)
                                                  .Select(y=>new NameIdItemDto{Id=y.Group!.Id,Name = y.Group!.Name}).ToList();
                    entityAccessDto.UsersRead = entityGroup.Value
                                                 .Where(x => x.Access.GetAccess() == AccessTypeEnum.View && x.User != null)
                                                 .Select(y=>new NameIdItemDto{Id=y.User!.Id,Name = y.User!.Username}).ToList();
                    entityAccessDto.UsersWrite = entityGroup.Value
                                                  .Where(x => x.Access.GetAccess() == AccessTypeEnum.Edit && x.User != null)
                                                  .Select(y=>new NameIdItemDto{Id=y.User!.Id,Name = y.User!.Username}).ToList();

                    accessTypeObjectsDtoList.Add(entityAccessDto);
                }
            }

            return new AccessEntitiesSummaryDto(){AccessEntitiesList = accessTypeObjectsDtoList, Metadata = new Metadata(), ErrorMessages = validationErrors};
        }

        /// <summary>
        /// The check's result is discarded, and the layers come from GetLayersAsync with default
        /// arguments, which validates again and reports its own errors. Whether deleted layers are
        /// included depends on rcd.showDeleted as set by the caller.
        /// </summary>
        internal async Task<LayerSummaryDto> GetDeletedLayersAsync(RecordSearch rcd)
        {
            var (_, _, _, _) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher, true);

            var layerSummaryDto = await this.GetLayersAsync(rcd);

            return layerSummaryDto;
        }

        /// <summary>
        /// Fills the detail fields of one layer's DTO. It must run after mapping, because the URL
        /// step reads Owner from the mapped DTO. Its isSuperAdmin argument receives
        /// GetLayersAsync's isAdmin, which means exactly SuperAdmin.
        /// </summary>
        private void AddDataToLayerDto(LayerDto layerDto, SpatialItem catalogItem, bool isSuperAdmin, HttpContext context)
        {
            var aikeId = catalogItem.Id.ToString();
            // The settings entry is looked up by the layer id as a string. The cache path is set
            // only when that entry exists.
            var settingsItem = SFSSettings.Instance.Layers[aikeId];

            if (settingsItem != null)
            {
                layerDto.CachePath = settingsItem.CacheFullPath;
            }

            if (catalogItem.ResourcesFolderId != null)
            {
                // Only the first repository record of the resources folder is used, and its size
                // counts as 0 when there is no such record.
                var file       = CatalogAPI.Instance.GetFileRepositoryByCatalog(catalogItem.ResourcesFolderId.Id).FirstOrDefault();
                var size       = file?.FileSize ?? 0;
                layerDto.ResourcesFolderSize = size;
            }

            var type = catalogItem.dataSource.DataSourceType;
            if (isSuperAdmin && (type == CatalogDataSourceType.SG_Scanner
                                 || type == CatalogDataSourceType.SG_Upload
                                 || type == CatalogDataSourceType.OSM)
                             && catalogItem.dataSource.ConnPath != null)
            {
                // As in the list path, a null ConnPath falls back to the relative path.
                layerDto.SourcePath = System.IO.Path.Combine(catalogItem.dataSource.ConnPath, catalogItem.SourcePath);
            }
            else
            { 
                layerDto.SourcePath = catalogItem.SourcePath;
            }

            layerDto.I3SVersion = GetI3SVersion(catalogItem);

            // The site comes from the request's "site" header. Trailing slashes and backslashes
            // are trimmed so that the paths appended below start with exactly one "/".
            var siteUrl = SFSSettings.Instance.GetPublicSiteAccessUrl(context.Request.Headers["site"],null).TrimEnd('/', '\\');
            
            // Both project types open the web viewer page, with the escaped catalog description as
            // catalogid. Any other type gets /projects/ followed by the escaped description.
            switch (catalogItem.Type)
            {
                case SpatialItemType.Project:
                case SpatialItemType.TerraExplorerProjectWeb:
                    layerDto.PublicUrl = $"{siteUrl}/terraexplorerweb/terraexplorer.html?catalogid={Uri.EscapeDataString(catalogItem.CatalogIDDescription)}";
                    break;
                default:
                    layerDto.PublicUrl = $"{siteUrl}/projects/{Uri.EscapeDataString(catalogItem.CatalogIDDescription)}";
                    break;
            }
            if (catalogItem.Type == SpatialItemType.LocalModel3DPackage || catalogItem.Type == SpatialItemType.Map3DPackage || catalogItem.Type == SpatialItemType.LocalMap3DPackage || catalogItem.Type == SpatialItemType.CesiumTileset || catalogItem.Type == SpatialItemType.EsriService)
            {
                // These URLs are relative and begin with the owner's site name. For site "main"
                // and description "abc" this gives "/main/b3dm/abc/tileset.json". With no owner
                // site the path begins with "//".
                var siteName = layerDto.Owner?.Site?.Name ?? "";
                layerDto.CesiumMeshUrl = $"/{siteName}/b3dm/{catalogItem.CatalogIDDescription}/tileset.json";
                layerDto.EsriUrl = $"/{siteName}/arcgis/rest/services/{catalogItem.CatalogIDDescription}/SceneServer";
            }

            if (catalogItem.Type == SpatialItemType.PointCloud)
            {
                var siteName = layerDto.Owner?.Site?.Name ?? "";
                layerDto.CesiumPointCloudUrl = $"/{siteName}/pnts/{catalogItem.CatalogIDDescription}/tileset.json";
            }

            // Both nested objects are created when missing, so that the EPSG assignment below
            // cannot hit a null.
            if (layerDto.SourceGeoInformation==null)
            {
                layerDto.SourceGeoInformation = new ();
            }
            if (layerDto.SourceGeoInformation.ProjectionSource==null)
            {
                layerDto.SourceGeoInformation.ProjectionSource = new ();
            }

            // A layer without geo information or projection leaves the EPSG unset.
            if (catalogItem.SourceGeoInformation?.Projection != null)
                layerDto.SourceGeoInformation.ProjectionSource.Epsg =
                    CatalogAPI.GetEpsgFromWkt(catalogItem.SourceGeoInformation.Projection.WellKnownText);
            	
            // An empty string, not null, is sent when the layer has no resources folder.
            layerDto.ResourcesFolderPath = catalogItem.ResourcesFolderId?.GetFullPath() ?? "";
        }

        /// <summary>
        /// Returns creation and last-write times of the layer's file as milliseconds since the Unix
        /// epoch, written as strings; for example, one second after the epoch gives "1000". An
        /// unauthorized caller gets empty strings, and CacheCreated is always empty.
        /// </summary>
        internal async Task<LayerFileTimeDto> GetLayerFileTime(RecordlayerId rcd)
        {
            var (_, _, _, hasAccess) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin, true);

            if (!hasAccess)
            {
                return new LayerFileTimeDto()
                {
                    FileCreated = "",
                    FileModified = "",
                    CacheCreated = ""
                };
            }

            SpatialItem catalogItem = await ApiSpatialItem.GetLayerByIdAsync(rcd.layerId);
            var layerPath = catalogItem.GetFullPath();
             return new LayerFileTimeDto()
             {
                 FileCreated = System.IO.File.GetCreationTimeUtc(layerPath).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds.ToString(),
                FileModified = System.IO.File.GetLastWriteTimeUtc(layerPath).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds.ToString(),
                 CacheCreated = ""
             };

        }
        /// <summary>
        /// Returns the I3S versions offered for a Map3DPackage as a comma-separated list, for
        /// example options ["1.6","1.7"] give "1.6, 1.7". Other types return null. Any failure
        /// while reading, parsing or validating the capabilities is logged and also returns null.
        /// </summary>
        private string GetI3SVersion(SpatialItem CatalogItem)
        {
            try
            {
                // Validate that this is an i3s package
                if (CatalogItem.Type != SpatialItemType.Map3DPackage)
                {
                    return null;
                }

                // Get the capabilities result and parse it as JSON
                string getCapabilitiesJsonResponse = SLMC.GetCapabilities(CatalogItem.GetFullPath(), 0);
                var jObject = JObject.Parse(getCapabilitiesJsonResponse);

                // Validate the captured data
                if (!ValidateGetCapabilitiesResponse(jObject))
                {
                    // Throwing here sends a malformed response to the catch below, so it is logged
                    // and null is returned just like a parse error.
                    throw new Exception();
                }

                // Extract available versions from JSON
                var formatsArray = jObject["formats"].ToArray();
                // This picks the first format holding "i3s", the same one the validator checked,
                // so the indexers below are known to be non-null.
                var i3s = formatsArray.First(x => x["i3s"] != null)["i3s"];

                var versions = string.Join(", ", i3s["version"]["options"].ToArray().Select(x => $"{x}"));

                return versions;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("I3SVersionsException", CatalogItem.CatalogIDDescription), e);
                return null;
            }
        }

        /// <summary>
        /// Walks the same chain GetI3SVersion later indexes, formats, the first format with "i3s",
        /// then version and options, and returns false at the first missing link.
        /// </summary>
        private bool ValidateGetCapabilitiesResponse(JObject jObject)
        {
            if (jObject == null)
            {
                return false;
            }

            if (jObject["formats"] == null)
            {
                return false;
            }

            var formatsArray = jObject["formats"].ToArray();

            if (!formatsArray.Any(x => x["i3s"] != null))
            {
                return false;
            }

            var i3s = formatsArray.First(x => x["i3s"] != null)["i3s"];

            if (i3s["version"] == null || i3s["version"]["options"] == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The checks run in a fixed order: permission, a positive id, then the layer's existence.
        /// Each failure returns at once with one localized message, and LayerId is set only on
        /// success.
        /// </summary>
        internal async Task<LayerTbpInfoDto> GetLayerTbpInfo(RecordlayerId rcd)
        {
            var (_, _, permission, hasAccess) =
                AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin);

            LayerTbpInfoDto result = new LayerTbpInfoDto();

            if (!hasAccess)
            {
                var errMsg = "Validation_User_Unauthorized";
                result.ErrorMessage = (Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg);
                return result;
            }

            if (rcd.layerId <= 0)
            {
                var errMsg = "Entity_Layer_NotExists";
                result.ErrorMessage = (Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg);
                return result;
            }

            SpatialItem catalogItem = await ApiSpatialItem.GetLayerByIdAsync(rcd.layerId);

            if (catalogItem == null)
            {
                var errMsg = "Entity_Layer_NotExists";
                result.ErrorMessage = (Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg);
                return result;
            }

            result.LayerId = catalogItem.Id;
            // The TBP info is read from the layer's resolved full path, not from its relative
            // source path.
            result.TbpInfo = CatalogAPI.GetTbpInfo(catalogItem.GetFullPath());

            return result;
        }

        /// <summary>
        /// Gets, for each of the given TerraExplorer project layers, the layer itself and the layers it contains
        /// </summary>
        internal async Task<AssociatedLayersResultDto> GetAssociatedLayersAsync(RecordlayerIds rcd)
        {
            try
            {
                var (_, _, permission, hasAccess) = 
                    AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin);

                if (!hasAccess)
                {
                    var errMsg = "Validation_User_Unauthorized";
                    var errorMessage = Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg;
                    return new AssociatedLayersResultDto { ErrorMessage = errorMessage };
                }

                // A copy of the ids is taken, and a null list becomes empty, which then fails the
                // count check below.
                var layerIdsToProcess = rcd.layerIds?.Select(id => id).ToList() ?? new List<long>();

                if (layerIdsToProcess.Count == 0)
                {
                    var errMsg = "Entity_Layer_NotExists";
                    var errorMessage = Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg;
                    return new AssociatedLayersResultDto { ErrorMessage = errorMessage };
                }

                var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

                if (currentSite == null)
                {
                    var errMsg = "Common_ServerSite_NotExists";
                    var errorMessage = Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg;
                    return new AssociatedLayersResultDto { ErrorMessage = errorMessage };
                }

                // Get the requested layers of the current site
                (List<SpatialItem> layers, long, long, string error, string) layerDetailsResult = await ApiSpatialItem.GetLayersAsync<SpatialItem>(
                    site: currentSite.CatalogItem,
                    metadata: null,
                    showDeleted: false,
                    searchString: null,
                    maxRecords: null,
                    skipRecords: null,
                    sortByColumn: "",
                    isOrderByDesc: false,
                    layerIdList: layerIdsToProcess);

                if (!string.IsNullOrEmpty(layerDetailsResult.error))
                {
                    var errorMessage = Localization.Current.ContainsKey(layerDetailsResult.error) ?
                        Localization.L._(layerDetailsResult.error) : layerDetailsResult.error;
                    return new AssociatedLayersResultDto { ErrorMessage = errorMessage };
                }

                if (layerDetailsResult.layers == null || layerDetailsResult.layers.Count == 0)
                {
                    var errMsg = "Layers_Failed_To_Retrieve_Layers";
                    var errorMessage = Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg;
                    return new AssociatedLayersResultDto { ErrorMessage = errorMessage };
                }

                // Reject non-TerraExplorer layers
                var layersWithForbiddenTypes = layerDetailsResult.layers.Where(l => l.Type != SpatialItemType.TerraExplorerProject).ToList();
                if (layersWithForbiddenTypes.Any())
                {
                    var errMsg = "Layers_Invalid_TerraExplorer_Project";
                    var errorMessage = Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg;
                    return new AssociatedLayersResultDto { ErrorMessage = errorMessage };
                }
                var layerAssociationMap = new Dictionary<long, List<LayerAccessDto>>();
                // Process each layer to get its associated layers
                foreach (var layer in layerDetailsResult.layers)
                {
                    var layerId = layer.Id;
                    // Each project's own id comes first. For example, a layer 7 whose
                    // FlyContainedLayersArray is "[12,15]" is queried as [7, 12, 15].
                    var assosiatedLayerIds = new List<long>{layerId};

                    // Add child layers
                    if(!string.IsNullOrEmpty(layer.FlyContainedLayersArray))
                    {
                        // The field must be a JSON array of integers; any other content throws and
                        // ends in the generic error of the outer catch.
                        List<long> childLayersIds = JsonConvert.DeserializeObject<List<long>>(layer.FlyContainedLayersArray);
                        assosiatedLayerIds.AddRange(childLayersIds);
                    }

                    // Get the layer and its child layers
                    (List<SpatialItem> layers, long, long, string error, string) associatedLayersResult = await ApiSpatialItem.GetLayersAsync<SpatialItem>(
                        site: currentSite.CatalogItem,
                        metadata: null,
                        showDeleted: false,
                        searchString: null,
                        maxRecords: null,
                        skipRecords: null,
                        sortByColumn: "",
                        isOrderByDesc: false,
                        layerIdList: assosiatedLayerIds);

                    // A failure here is reported with the generic retrieval message, not with the
                    // query's own error text.
                    if (!string.IsNullOrEmpty(associatedLayersResult.error))
                    {
                        var errMsg = "Layers_Failed_To_Retrieve_Layers";
                        var errorMessage = Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg;
                        return new AssociatedLayersResultDto { ErrorMessage = errorMessage };
                    }

                    // Convert to DTOs
                    layerAssociationMap[layer.Id] = associatedLayersResult.layers.Select(l => new LayerAccessDto
                    {
                        LayerId = l.Id,
                        LayerName = l.Name,
                        ViewAccess = (PublishLevelType) l.PublishLevelRead.Id,
                    }).ToList();

                }

                // Convert dictionary to list
                var layersWithAssociations = layerAssociationMap.Select(kvp => new LayerAssociation
                {
                    LayerId = kvp.Key,
                    AssociatedLayers = kvp.Value ?? new List<LayerAccessDto>(),
                }).ToList();

                return new AssociatedLayersResultDto
                {
                    LayersWithAssociations = layersWithAssociations,
                };
            }
            catch(Exception ex) 
            {
                var errMsg = "Layers_Failed_To_Retrieve_Layers";
                var errorMessage = Localization.Current.ContainsKey(errMsg) ? Localization.L._(errMsg) : errMsg;
                Console.WriteLine("Error in GetAssociatedLayersAsync: " + ex.Message);
                return new AssociatedLayersResultDto { ErrorMessage = errorMessage };
            }
        }
    }
}

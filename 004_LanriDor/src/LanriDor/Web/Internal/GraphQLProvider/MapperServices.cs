/*
 * Converts between catalog model objects (sites, users, groups, data sources, layers, settings,
 * project versions) and the GraphQL DTOs in both directions. Most methods hand the work to the
 * injected AutoMapper IMapper, whose configured maps decide which fields are copied. Overloads
 * that take an existing entity map the input onto that same instance and return it, so the
 * caller's object is changed in place; overloads without one build a new instance. The
 * hand-written parts attach related DTOs after mapping, build access lists, apply layer edits
 * field by field, parse typed setting values and summarize scanned items.
 */
using AutoMapper;
using Catalog.Model;
using Catalog.Importer;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using System.Reflection;
using IxvaTo.Common;
using System.Globalization;
using Catalog;
using Newtonsoft.Json;
using LanriDor.Security;

namespace LanriDor.Web.Internal.GraphQLProvider
{
    public class MapperServices
    {
        /// <summary>
        /// The only state the class holds; set once by the constructor and used by every
        /// AutoMapper-based method.
        /// </summary>
        public readonly IMapper _mapper;
        public MapperServices(IMapper mapper)
        {
            _mapper = mapper;
        }
        public SiteDto MapCatalogSiteToSiteDto(CatalogSite catalogSite)
        {
            SiteDto siteDto = _mapper.Map<SiteDto>(catalogSite);
            return siteDto;
        }

        public CategoryDto MapCategoryToDto(Category category)
        {
            CategoryDto categoryDto = _mapper.Map<CategoryDto>(category);
            return categoryDto;
        }
        /// <summary>
        /// Built by hand rather than through the mapper, so the three arguments are stored exactly
        /// as passed.
        /// </summary>
        public CurrentUserDto MapCurrentUserToDto(SiteDto siteDto, UserDto userDto, DateTime loginTime)
        {
            CurrentUserDto currentUserDto = new CurrentUserDto()
            {
                CurrentSite = siteDto,
                LoginTime = loginTime,
                User = userDto
            };

            return currentUserDto;
        }
        public SiteDto MapServerSiteToSiteDto(LanriDor.Settings.ServerSite serverSite)
        {
            SiteDto siteDto = _mapper.Map<SiteDto>(serverSite);
            return siteDto;
        }
        public LayerAliasDto MapLayerAliasToAliasDto(LayerAlias layerAlias)
        {
            LayerAliasDto layerAliasDto = _mapper.Map<LayerAliasDto>(layerAlias);
            return layerAliasDto;
        }

        /// <summary>
        /// AutoMapper's Map(source, destination) writes the input's mapped fields onto the given
        /// layerAlias and returns that instance, so the caller's object is changed.
        /// </summary>
        public LayerAlias MapLayerAliasDtoToLayerAlias(LayerAlias layerAlias, LayerAliasInputDto layerAliasInputDto)
        {
            return _mapper.Map(layerAliasInputDto, layerAlias);
        }

        /// <summary>
        /// Maps the user first, then each optional argument that is not null overrides what the
        /// mapper put in Site or Group; a null argument leaves the mapped value.
        /// </summary>
        public UserDto MapCatalogUserToUserDto(CatalogUser catalogUser, SiteDto? siteDto=null,  GroupDto? groupDto=null, CookieDetails? cookieDetails=null)
        {
            UserDto userDto = _mapper.Map<UserDto>(catalogUser);
            if (siteDto != null)
            {
                userDto.Site = siteDto;
            }
            if (groupDto != null)
            {
                userDto.Group = groupDto;
            }
            if (cookieDetails != null)
            {
                // True only when the cookie's IsPermanentToken entry lowercases to "true", so
                // "True" or "TRUE" count; a null entry or null UserData falls back to "false".
                // Without cookieDetails the mapped value stays.
                userDto.IsPermanentToken = ((cookieDetails?.UserData?["IsPermanentToken"]?.ToString().ToLower() ?? "false") == "true");
            }
            // Recomputed from the catalog user's Permission on every call, whatever optional
            // arguments were given.
            userDto.UserPermissionType = catalogUser.Permission.GetPermissionType();
            return userDto;
        }
        public DataSourceDto MapCatalogDataSourceToDataSourceDto(CatalogDataSource catalogDataSource, SiteDto siteDto, UserDto dsOwner)
        {
            DataSourceDto dataSourceDto = _mapper.Map<DataSourceDto>(catalogDataSource);
            dataSourceDto.Site = siteDto;
            dataSourceDto.DefaultOwner = dsOwner;
            // Six calls cover every pair of Group, Site and User with write (true) and read
            // (false), each filling its own list. This relies on the mapper producing non-null
            // WriteAccess and ReadAccess objects.
            dataSourceDto.WriteAccess.GroupWriteEntities = SharedFunctions.BuildEntityAccess(catalogDataSource, EntityType.Group, true);
            dataSourceDto.ReadAccess.GroupReadEntities  = SharedFunctions.BuildEntityAccess(catalogDataSource, EntityType.Group, false); 

            dataSourceDto.WriteAccess.SiteWriteEntities = SharedFunctions.BuildEntityAccess(catalogDataSource, EntityType.Site, true);
            dataSourceDto.ReadAccess.SiteReadEntities = SharedFunctions.BuildEntityAccess(catalogDataSource, EntityType.Site, false);

            dataSourceDto.WriteAccess.UserWriteEntities = SharedFunctions.BuildEntityAccess(catalogDataSource, EntityType.User, true);
            dataSourceDto.ReadAccess.UserReadEntities = SharedFunctions.BuildEntityAccess(catalogDataSource, EntityType.User, false);

            // The owner DTO passed in by the caller gets its Site set to the same siteDto, so the
            // caller's UserDto is changed too.
            if (dataSourceDto?.DefaultOwner != null)
            {
                dataSourceDto.DefaultOwner.Site = siteDto;
            }
            return dataSourceDto;
        }

        /// <summary>
        /// dataSourceDto may be null, in which case UploadDataSource is left null.
        /// </summary>
        public GroupDto MapCatalogGroupToGroupDto(CatalogGroup group, SiteDto siteDto, DataSourceDto? dataSourceDto)
        {
            var groupDto = _mapper.Map<GroupDto>(group);
            groupDto.Site = siteDto;
            groupDto.UploadDataSource = dataSourceDto;
            return groupDto;
        }
        public LayerDto MapSpatialItemToLayerDto(SpatialItem calalogItem)
        {
            LayerDto layerDto = _mapper.Map<LayerDto>(calalogItem);

            return layerDto;
        }

        /// <summary>
        /// Maps the input onto the existing catalogDataSource and returns that same instance rather
        /// than a copy.
        /// </summary>
        public CatalogDataSource MapDataSourceInputDtoToCatalogDataSource(DataSourceInputDto dataSourceInputDto, CatalogDataSource catalogDataSource)
        {
            return _mapper.Map(dataSourceInputDto, catalogDataSource);
        }

        public CatalogDataSource MapDataSourceConnectionInputDtoToCatalogDataSource(DataSourceConnctionInputDto dataSourceConnctionInputDto)
        {
            return _mapper.Map<CatalogDataSource>(dataSourceConnctionInputDto);
        }

        public DataSourceConnctionInputDto MapDataSourceInputDtoToDataSourceConnectionDto(DataSourceInputDto dataSourceInputDto)
        {
            return _mapper.Map<DataSourceConnctionInputDto>(dataSourceInputDto);
        }

        /// <summary>
        /// Applies a layer edit to catalogItem in place, field by field, without the mapper.
        /// Timestamp, publish levels, tags, description and block sizes are always overwritten,
        /// while nullable flags, category, project version and geography change only under the
        /// conditions below.
        /// </summary>
        public SpatialItem MapLayerInputDtoToSpatialItem(LayerInputDto layerInputDto, SpatialItem catalogItem, LanriDor.Settings.User user, bool isAdminUser)
        {
            catalogItem.LayerModifiedAt = DateTime.UtcNow;
            // The input's publish level types are cast to long and resolved through the catalog
            // API, replacing both levels on every call.
            catalogItem.PublishLevelRead = CatalogAPI.Instance.GetPublishLevel((long)layerInputDto.PublishLevelReadType);
            catalogItem.PublishLevelWrite = CatalogAPI.Instance.GetPublishLevel((long)layerInputDto.PublishLevelWriteType);
            long categoryId;
            // Category changes are considered only when the item owner's site allows categories;
            // the second argument is whether no user was supplied.
            if (LanriDor.Settings.SFSSettings.Instance.IsCategoriesOptionAllowed(catalogItem.ItemUser.Site, user == null))
            {
                // The id is turned into text and parsed with the invariant culture; if parsing
                // fails the category is left as it is.
                if (long.TryParse(layerInputDto.CategoryId.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out categoryId))
                {
                    // Example with current category 5: input 7 looks up category 7 and assigns it
                    // only if it exists and belongs to the item's server site; input 5 changes
                    // nothing; input 0 clears the category; a negative id changes nothing.
                    if (categoryId > 0  && categoryId != catalogItem.CategoryItem?.Id)
                    {
                        Category category = CatalogAPI.Instance.GetCategory(categoryId);
                        
                        if (category != null  && LanriDor.Settings.SFSSettings.Instance.IsCategoryBelongToSite(category.Id, LanriDor.Settings.SFSSettings.Instance.GetServerSite(catalogItem.ItemUser.Site.Name)))
                        {
                            catalogItem.CategoryItem = category;
                        }
                    } 
                    else if (categoryId == 0)
                    {
                        catalogItem.CategoryItem = null;
                    }
                }
            }
            // Tags and description are taken from the input on every call, replacing whatever the
            // item had.
            catalogItem.LayerTags = layerInputDto.Tags;
            catalogItem.Description = layerInputDto.Description;
            //Project setting
            if (layerInputDto.ProjectVersionId > 0 && catalogItem.ProjectVersionId != layerInputDto.ProjectVersionId)
            {
                // Runs only for a positive project version id that differs from the current one.
                // The version's file repository path, size and contained-layer list are then
                // copied onto the item, which assumes the lookup returns a version with a
                // FileRepository.
                catalogItem.ProjectVersionId = layerInputDto.ProjectVersionId;
                ProjectVersionings projectVersionings = CatalogAPI.Instance.GetProjectVersion(layerInputDto.ProjectVersionId);
                CatalogAPI.Instance.UpdateLayerWithFileRepositoryDetails(catalogItem, projectVersionings.FileRepository.RelativePath, projectVersionings.FileRepository.FileSize, projectVersionings.FlyContainedLayersArray);
            }
            // Both sizes are overwritten; the two nullable flags below keep their current values
            // when the input leaves them null.
            catalogItem.SuggestedBlockSize = layerInputDto.SuggestedBlockSize;
            catalogItem.MaximumRequestSize = layerInputDto.MaximumRequestSize;
            if (layerInputDto.IsAutoBlockWidth != null)
            {
                catalogItem.IsAutoBlockWidth = (bool)layerInputDto.IsAutoBlockWidth;
            }
            catalogItem.NoCache = layerInputDto.NoCache ?? catalogItem.NoCache;
            // Projection and bounding box edits apply only to layers that are not projects,
            // Imagery or PointCloud.
            if (layerInputDto.SourceGeoInformation != null && !catalogItem.IsTypeOf(SpatialItemType.TerraExplorerProject | SpatialItemType.Imagery | SpatialItemType.PointCloud))
            {
                // Uses the input WKT when given, otherwise the item's current projection text; an
                // empty result becomes "-1" before the EPSG lookup, and if that lookup returns
                // null the text itself is stored.
                string wkt = layerInputDto.SourceGeoInformation?.ProjectionSource?.Wkt ?? catalogItem.SourceGeoInformation.Projection.WellKnownText;
                if (wkt == "") wkt = "-1";
                catalogItem.SourceGeoInformation.ProjectionSource.WellKnownText = CatalogAPI.GetWktFromEPSG(wkt) ?? wkt;
                // The projection description is replaced only when the input carries a projection
                // source.
                if (layerInputDto.SourceGeoInformation.ProjectionSource != null)
                    catalogItem.SourceGeoInformation.ProjectionSource.Description = layerInputDto.SourceGeoInformation.ProjectionSource.Description;
                // The source bounding box is copied straight from the input, so once
                // SourceGeoInformation is supplied its BoundingBox must be present.
                catalogItem.SourceGeoInformation.BoundingBox.TopLeftX = layerInputDto.SourceGeoInformation.BoundingBox.TopLeftX;
                catalogItem.SourceGeoInformation.BoundingBox.TopLeftY = layerInputDto.SourceGeoInformation.BoundingBox.TopLeftY;
                catalogItem.SourceGeoInformation.BoundingBox.BottomRightX = layerInputDto.SourceGeoInformation.BoundingBox.BottomRightX;
                catalogItem.SourceGeoInformation.BoundingBox.BottomRightY = layerInputDto.SourceGeoInformation.BoundingBox.BottomRightY;
                // The full WKT is rebuilt from the projection text just stored, and
                // SetSupportedSRS runs only after all projection fields are written.
                catalogItem.SourceGeoInformation.ProjectionWKTFull = SpatialReference.BuildSpatialReference(catalogItem.SourceGeoInformation.ProjectionSource.WellKnownText, false, true);
                catalogItem.SetSupportedSRS();
                if (layerInputDto.LatLonGeoInformation != null)
                {
                    // A supplied lat/lon block replaces the old object whole; any missing
                    // bounding-box coordinate becomes 0.
                    catalogItem.LatLonGeoInformation = new GeographicalInformation()
                    {
                        BoundingBox = new Region()
                        {
                            BottomRightX = layerInputDto.LatLonGeoInformation.BoundingBox?.BottomRightX ?? 0,
                            BottomRightY = layerInputDto.LatLonGeoInformation.BoundingBox?.BottomRightY ?? 0,
                            TopLeftX = layerInputDto.LatLonGeoInformation.BoundingBox?.TopLeftX ?? 0,
                            TopLeftY = layerInputDto.LatLonGeoInformation.BoundingBox?.TopLeftY ?? 0,
                        },
                        ProjectionSource = SpatialReference.BuildSpatialReference(layerInputDto.LatLonGeoInformation.ProjectionSource?.Wkt, true, false, layerInputDto.LatLonGeoInformation.ProjectionSource?.Description),
                    };
                }

                // The source box is reprojected to lat/lon; when that yields a region it
                // overwrites the lat/lon box, including one supplied in the input, and when it
                // returns null the existing or supplied box stays. Writing it requires
                // LatLonGeoInformation and its BoundingBox to be non-null.
                Region reprojectionBB = new Region(catalogItem.SourceGeoInformation.BoundingBox.TopLeftX, catalogItem.SourceGeoInformation.BoundingBox.TopLeftY,
                    catalogItem.SourceGeoInformation.BoundingBox.BottomRightX, catalogItem.SourceGeoInformation.BoundingBox.BottomRightY);
                Region latLonBB = SpatialReference.ReprojectToLatLon(catalogItem.SourceGeoInformation.Projection.WellKnownText, reprojectionBB);
                if (latLonBB != null)
                {
                    catalogItem.LatLonGeoInformation.BoundingBox.TopLeftX = latLonBB.TopLeftX;
                    catalogItem.LatLonGeoInformation.BoundingBox.TopLeftY = latLonBB.TopLeftY;
                    catalogItem.LatLonGeoInformation.BoundingBox.BottomRightX = latLonBB.BottomRightX;
                    catalogItem.LatLonGeoInformation.BoundingBox.BottomRightY = latLonBB.BottomRightY;
                }
            }

            return catalogItem;
        }
        /// <summary>
        /// Creates a new user from the input; DateCreated uses local time, and ExpireDate becomes
        /// DateTime.MinValue when no expiration date is given.
        /// </summary>
        public CatalogUser MapUserInputDtoToCatalogUser(UserInputDto userInputDto)
        {
            CatalogUser catalogUser = _mapper.Map<CatalogUser>(userInputDto);
            catalogUser.DateCreated = DateTime.Now;
            catalogUser.ExpireDate = userInputDto.ExpirationDate ?? DateTime.MinValue;
            return catalogUser;
        }
        /// <summary>
        /// Maps onto the existing user and returns that same instance.
        /// </summary>
        public CatalogUser MapInputDtoToCatalogUser(UserInputDto userInputDto, CatalogUser catalogUser)
        {
            catalogUser = _mapper.Map(userInputDto, catalogUser);
            return catalogUser;
        }

        /// <summary>
        /// With an existing site the input is mapped onto it; the overload below creates a new site
        /// instead.
        /// </summary>
        public CatalogSite MapSiteInputDtoToCatalogSite(SiteInputDto siteInputDto, CatalogSite catalogSite)
        {
            catalogSite = _mapper.Map<SiteInputDto, CatalogSite>(siteInputDto, catalogSite);
            return catalogSite;
        }

        public CatalogSite MapSiteInputDtoToCatalogSite(SiteInputDto siteInputDto )
        {
            var catalogSite = _mapper.Map<CatalogSite>(siteInputDto);
            return catalogSite;
        }


        /// <summary>
        /// Same pair of overloads as for SiteInputDto, but driven by the SiteDto map.
        /// </summary>
        public CatalogSite MapSiteDtoToCatalogSite(SiteDto siteDto, CatalogSite catalogSite)
        {
            catalogSite = _mapper.Map<SiteDto, CatalogSite>(siteDto, catalogSite);
            return catalogSite;
        }

        public CatalogSite MapSiteDtoToCatalogSite(SiteDto siteDto)
        {
            var catalogSite = _mapper.Map<CatalogSite>(siteDto);
            return catalogSite;
        }

        /// <summary>
        /// Maps onto the existing group, and the returned object is that same instance.
        /// </summary>
        public CatalogGroup MapGroupInputDtoToCatalogGroup(GroupInputDto groupInputDto, CatalogGroup catalogGroup)
        {
            var newCatalogGroup = _mapper.Map(groupInputDto, catalogGroup);
            return newCatalogGroup;
        }

        public CatalogGroup MapGroupInputDtoToCatalogGroup(GroupInputDto groupInputDto )
        {
            var catalogGroup = _mapper.Map<CatalogGroup>(groupInputDto);
            return catalogGroup;
        }

        /// <summary>
        /// Builds a new non-global setting stamped with the current UTC time, then parses Value
        /// according to ValueType.
        /// </summary>
        public Catalog.Model.Settings MapSettingDataInputDtoToSettings(SettingsKeyValueInputDto settingsDataInputDto)
        {
            Catalog.Model.Settings settings = new Catalog.Model.Settings();
           
            settings.Key=settingsDataInputDto.Key;
            settings.IsGlobalSetting=false;
            settings.RowModifiedAt=DateTime.UtcNow;
            // A null ValueType, or a type not listed in the switch, leaves Value unset.
            if (settingsDataInputDto.ValueType != null)
            {
                switch (settingsDataInputDto.ValueType)
                {
                    case ValueTypes.Boolean:
                        // bool.Parse accepts "true" or "false" in any letter case and throws on
                        // other text; double.Parse below uses the current culture.
                        settings.Value = bool.Parse(settingsDataInputDto.Value);
                        break;
                    case ValueTypes.Double:
                        settings.Value = double.Parse(settingsDataInputDto.Value);
                        break;
                    case ValueTypes.String:
                        settings.Value = settingsDataInputDto.Value.ToString();
                        break;
                    case ValueTypes.DictionaryStringBool:
                        // The value must be a JSON object of string to bool, e.g.
                        // {"a":true,"b":false} gives a dictionary with two entries.
                        Dictionary<string,bool> pairs = JsonConvert.DeserializeObject<Dictionary<string, bool>>(settingsDataInputDto.Value);
                        settings.Value = pairs;
                        break;
                }
               
            }
            return settings;
        }
        public SettingsKeyValueDto MapSettingsToSettingDataDto(Catalog.Model.Settings settings)
        {
            return _mapper.Map<SettingsKeyValueDto>(settings);
        }
        /// <summary>
        /// Same value parsing as above, but onto an existing setting; Key, IsGlobalSetting and
        /// RowModifiedAt are not touched here.
        /// </summary>
        public Catalog.Model.Settings MapSettingsDataDtoToSettings(Catalog.Model.Settings settings, SettingsKeyValueInputDto settingsDataInputDto)
        {
            if (settingsDataInputDto.ValueType != null)
            {
                switch (settingsDataInputDto.ValueType)
                {
                    case ValueTypes.Boolean:
                        settings.Value = bool.Parse(settingsDataInputDto.Value);
                        break;
                    case ValueTypes.Double:
                        settings.Value = double.Parse(settingsDataInputDto.Value);
                        break;
                    case ValueTypes.String:
                        settings.Value = settingsDataInputDto.Value.ToString();
                        break;
                    case ValueTypes.DictionaryStringBool:
                        Dictionary<string, bool> pairs = JsonConvert.DeserializeObject<Dictionary<string, bool>>(settingsDataInputDto.Value);
                        settings.Value = pairs;
                        break;
                }

            }
            return settings;
        }
        /// <summary>
        /// Straight mapper call; the fields copied depend on the configured map from
        /// UserPermission.
        /// </summary>
        public PermissionDto MapUserPermissionToPermissionDto(UserPermission userPermission)
        {
            PermissionDto permissionDto = _mapper.Map<PermissionDto>(userPermission);
            return permissionDto;
        }

        

        /// <summary>
        /// Summarizes one scanned item for display, and also sets default publish levels on every
        /// entry in awaitingList as a side effect.
        /// </summary>
        public AwaitingSpatialItemDto MapAwaitingSpatialItemsToDto(object awaitingSpatialItemObj, CatalogDataSource ds, string scanId, DataSourceInputDto inputDto, CatalogSite site, List<AwaitingSpatialItems> awaitingList, List<SpatialItem> spatialExistingList)
        {
            // The scanned object is untyped, so its properties are read by reflection; a missing
            // property or null value gives an empty string.
            PropertyInfo propertyInfo = awaitingSpatialItemObj.GetType().GetProperty("Name");
            string newLayerName = propertyInfo?.GetValue(awaitingSpatialItemObj)?.ToString() ?? string.Empty;
            PropertyInfo propertyInfo1 = awaitingSpatialItemObj.GetType().GetProperty("RelativePath");
            string relativePath = propertyInfo1?.GetValue(awaitingSpatialItemObj)?.ToString() ?? string.Empty;
            PropertyInfo propertyInfo2 = awaitingSpatialItemObj.GetType().GetProperty("LastReadLevel");
            string lastReadLevel = propertyInfo2?.GetValue(awaitingSpatialItemObj)?.ToString() ?? string.Empty;
            long fileSize = 0;
            PropertyInfo propertyInfo3 = awaitingSpatialItemObj.GetType().GetProperty("FileSize");
            var fsizemp = propertyInfo3?.GetValue(awaitingSpatialItemObj);
            // FileSize is parsed from its text form; a missing or unparseable value leaves 0.
            if (fsizemp != null) long.TryParse(fsizemp.ToString(), out fileSize);

            ImportDefaultParams importDefaultParams = new ImportDefaultParams();

            List<SpatialItemRecordDto> spatialItemRecord = new List<SpatialItemRecordDto>();
            foreach (var i in awaitingList)
            {
                string addLIR = string.IsNullOrEmpty(i.SpatialItemObject.LayerName) ? "" : i.SpatialItemObject.LayerName + " in ";
                string fullIdentifier = addLIR + i.SpatialItemObject.RelativePath;
                // A fresh ImportDefaultParams provides the publish level types applied to each
                // awaiting item.
                i.SpatialItemObject.PublishLevelRead.SetType(importDefaultParams.PublishLevelRead);
                i.SpatialItemObject.PublishLevelWrite.SetType(importDefaultParams.PublishLevelWrite);
                // The check uses the scanned object's relativePath, not the item's, so an empty
                // path skips record building for the whole list.
                if (!string.IsNullOrEmpty(relativePath.Trim()))
                {
                    // An existing layer matches when both relative path and name are equal after
                    // trimming; with no match existingLayer is null and GetItemStatus is given
                    // null.
                    SpatialItem? existingLayer = spatialExistingList.Find(x => x.RelativePath.Trim() == i.SpatialItemObject.RelativePath.Trim() && x.Name.Trim() == i.SpatialItemObject.Name.Trim());
                    ItemStatus itemStatus = CatalogAPI.GetItemStatus(i.SpatialItemObject, existingLayer);
                    spatialItemRecord.Add(new SpatialItemRecordDto(itemStatus, i.SpatialItemObject, existingLayer));
                }
            }

            // Id is always 0. Status comes from the first record whose Name equals the scanned
            // file name, or null when none matches or no records were built.
            AwaitingSpatialItemDto awaitingSpatialItemDto = new AwaitingSpatialItemDto()
            {
                Id = 0,
                ScanId = scanId,
                FileSize = fileSize,
                FileName = newLayerName,
                DiskPath = relativePath,
                DataSourceTypeName = inputDto.DataSourceType?.ToString(),
                ViewAccess = ds.LastReadLevel?.Level,
                EditAccess = ds.LastWriteLevel?.Level,
                DefaultOwnerId = inputDto.DefaultOwnerId,
                Status = spatialItemRecord.FirstOrDefault(n => n.Name == newLayerName)?.Status,
                DataSourceName = ds.Name,
            };
            return awaitingSpatialItemDto;
        }

        /// <summary>
        /// FlyContainedLayersArray holds a JSON array of ids, e.g. "[3,8]" gives a list of 3 and 8;
        /// a null or empty string gives an empty list. Reading CatalogItem.Id requires the version
        /// to have its catalog item loaded.
        /// </summary>
        internal ProjectVersioningsDto MapProductVersioningsToDto(ProjectVersionings projectVersioning)
        {
            return new ProjectVersioningsDto()
            {
                Id = projectVersioning.Id,
                CreatedAt = projectVersioning.CreatedAt,
                SpatialItemId = projectVersioning.CatalogItem.Id,
                FlyContainedLayers = !string.IsNullOrEmpty(projectVersioning.FlyContainedLayersArray) ? (List<long>)JsonConvert.DeserializeObject(projectVersioning.FlyContainedLayersArray, typeof(List<long>)) : new List<long>(),
                CreatedAtOffset = HelperMethods.GetLocalDateString(projectVersioning.CreatedAt, "0")

            };
        }
    }
}

/*
 * Handles GraphQL queries about catalog data sources. It tests connection settings, reads one or
 * many data sources together with their owners, categories, allowed types and settings, and lists
 * which groups, users and sites can read or write a data source. Every internal query method first
 * calls AuthServices.ValidateAndAuthorize with Publisher permission. Some of them turn a failed
 * check or a missing server site into localized error messages, while others go straight on to the
 * catalog calls. Connection testing fills a fresh CatalogDataSource through
 * SaveConnectionParametersValues, checks it with CatalogAPI, and then runs a file write probe for
 * folder-based types.
 */
using Catalog;
using Catalog.API;
using Catalog.API.Utilities;
using Catalog.Model;
using HotChocolate;
using HotChocolate.Resolvers;
using HotChocolate.Types;
using Microsoft.AspNetCore.Http;
using NHibernate.Hql.Ast.ANTLR.Util;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.Types;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;

public class QueryDataSource
{
    /// <summary>
    /// Maps catalog entities to DTOs. Used for site, data source and user conversions in every read
    /// path.
    /// </summary>
    private readonly MapperServices _mapperServices;
    /// <summary>
    /// Supplies the layer categories that GetDataSourcesAsync adds to its summary.
    /// </summary>
    private readonly QueryCategory _queryCategory;
    /// <summary>
    /// Supplies the effective settings that GetDataSourcesAsync adds to its summary.
    /// </summary>
    private readonly QuerySettings _querySettings;
    /// <summary>
    /// Fallback for AutoScanPeriod. In GetDataSourcesAsync a mapped value of 0 becomes 5, and any
    /// other value, such as 12, is kept.
    /// </summary>
    private const int _default_scan_period = 5;

    public QueryDataSource(MapperServices mapperServices, QueryCategory queryCategory, QuerySettings querySettings)
    {
        _mapperServices = mapperServices;
        _queryCategory = queryCategory;
        _querySettings = querySettings;
    }

    /// <summary>
    /// Always returns exactly one ActionResultDto, with empty data-source and spatial-item lists.
    /// SuccessStatus starts true and is set false on a failed connection, a failed write probe or
    /// an exception during the probe.
    /// </summary>
    internal DataSourceActionResultDto VerifyConnection(RecordDataSourceConnctionInputDto rcd)
    {
        AuthServices.ValidateAndAuthorize(rcd.httpContext,UserPermissionType.Publisher, true);

        var actionResultDto = new ActionResultDto()
        {
            ErrorMessage = string.Empty,
            SuccessStatus = true
        };

        // Copy properties for convinience
        var dataSourceConnctionInputDto = rcd.dataSourceVerifyConnctionInputDto;
        // Holds the client's connection string. A stored password may be written onto it before
        // the test runs.
        var connStringDto = dataSourceConnctionInputDto.ConnectionString;

        // Test if the connection failed due to a missing password
        if (dataSourceConnctionInputDto.Id.HasValue && DataSourceTypeUtils.RequiresPassword(dataSourceConnctionInputDto.DataSourceType) &&
            string.IsNullOrEmpty(connStringDto.Password))
        {
            // In this case, the DS was already created in Catalog with password, therefore check if password needs to be read, only when new one wasn't
            // provided in POST
            var catalogDataSource = ApiDataSource.GetDataSourceAsync(dataSourceConnctionInputDto.Id.Value).Result;
            // The stored password is only reused for the connection target it was saved for
            if (catalogDataSource != null && !string.IsNullOrEmpty(catalogDataSource.ConnPassword) &&
                catalogDataSource.DataSourceType == dataSourceConnctionInputDto.DataSourceType &&
                object.Equals(catalogDataSource.ConnServer, connStringDto.Server) &&
                object.Equals(catalogDataSource.ConnPort, connStringDto.Port) &&
                object.Equals(catalogDataSource.ConnDatabase, connStringDto.Database) &&
                object.Equals(catalogDataSource.ConnServiceName, connStringDto.ServiceName) &&
                object.Equals(catalogDataSource.ConnUsername, connStringDto.Username))
            {
                // Copy back the password to retry the 'test' with proper validation
                connStringDto.Password = catalogDataSource.ConnPassword;
            }
        }

        // The connection test below does not use this mapped value. It uses the separate
        // CatalogDataSource filled by SaveConnectionParametersValues.
        var catalogDataSourceInput = _mapperServices.MapDataSourceConnectionInputDtoToCatalogDataSource(rcd.dataSourceVerifyConnctionInputDto);
        var catalogDataSourceOutput = new CatalogDataSource();

        // Save the connection parameters with wich to test the connection
        SaveConnectionParametersValues(catalogDataSourceOutput, rcd.dataSourceVerifyConnctionInputDto);
        // Write permissions are probed only after the catalog reports a working connection. A
        // failed connection gives the plain "Failed" message.
        if (CatalogAPI.Instance.CheckConnection(catalogDataSourceOutput))
        {
            try
            {
                // Check and test write permission (only for data sources of type SG_SCANNER)
                if (!TestDataSourceWritePermissions(catalogDataSourceOutput))
                {
                    // This does not block an existing DS. It blocks creating a new one and it also lets the user know if a new (already working with bad perms DS) wasn't entered correctly.
                    var username = WindowsIdentity.GetCurrent().Name;

                    // SG_Scanner gets a warning-style text that starts with "OK", and other types
                    // get a failure text. Both cases still set SuccessStatus to false below.
                    actionResultDto.ErrorMessage = string.Format(CultureInfo.CurrentCulture,
                        catalogDataSourceOutput.DataSourceType == CatalogDataSourceType.SG_Scanner ?
                        "OK. Warning: Missing edit permissions for user \"{0}\". Some features (e.g. transactions) will fail." :
                        "Failed. Missing write permissions for user \"{0}", username);

                    actionResultDto.SuccessStatus = false;
                }
            }
            catch (Exception)
            {
                // Any exception raised while probing or building the message is reported with this
                // generic text instead of being passed on.
                actionResultDto.ErrorMessage = "Unexpected error while testing connection";
                actionResultDto.SuccessStatus = false;
            }
        }
        else
        {
            actionResultDto.ErrorMessage = "Failed";
            actionResultDto.SuccessStatus = false;
        }
        DataSourceActionResultDto outputDto = new DataSourceActionResultDto()
        {
            ActionResultDtoList = new List<ActionResultDto>() { actionResultDto },
            DataSourceDtoList = new List<DataSourceDto>(),
            AwaitingSpatialItemDtoList = new List<AwaitingSpatialItemDto>(),
        };

        return outputDto;
    }

    /// <summary>
    /// Collects its errors instead of stopping at the first one, so an unauthorized user on a
    /// missing site gets both messages. The catalog is queried only when the error list is empty.
    /// The result list then holds a single entry, and it stays empty when there are errors.
    /// </summary>
    internal async Task<AccessEntitiesSummaryDto> GetDataSourceAccessAsync(RecordDataSourceId rcd)
    {
        var (_, _, _, isAuthorized) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
        var errors = new List<string>();

        if (!isAuthorized)
        {
            string err = "Validation_User_Unauthorized";
            // Falls back to the raw key when no translation exists, so the client always gets a
            // non-empty message.
            errors.Add(Localization.Current.ContainsKey(err) ? Localization.L._(err) : err);
        }

        // Get the current ServerSite
        var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
        if (currentSite == null)
        {
            string err = "Common_ServerSite_NotExists";
            errors.Add(Localization.Current.ContainsKey(err) ? Localization.L._(err) : err);
        }

        var accessTypeObjectsDtoList = new List<AccessEntitiesDto>();
        if (!errors.Any())
        {
            // Get datasource
            var dataSourceItem = await ApiDataSource.GetDataSourceAsync(rcd.dataSourceId);

            var accessTyeObject = new AccessEntitiesDto() { EntityId = dataSourceItem.Id! };

            // process group info
            var groupsReadList = new List<NameIdItemDto>();
            var groupsWriteList = new List<NameIdItemDto>();

            // Each list holds the IDs of one entity kind (group, user or site) for one access
            // level. In the BuildEntityAccess calls below, true selects write access and false
            // selects read access.
            List<long> groupWriteIds, groupReadIds, userReadIds, userWriteIds, siteReadIds, siteWriteIds;

            groupWriteIds = SharedFunctions.BuildEntityAccess(dataSourceItem, EntityType.Group, true);
            groupReadIds = SharedFunctions.BuildEntityAccess(dataSourceItem, EntityType.Group, false);
            userReadIds = SharedFunctions.BuildEntityAccess(dataSourceItem, EntityType.User, false);
            userWriteIds = SharedFunctions.BuildEntityAccess(dataSourceItem, EntityType.User, true);
            siteReadIds = SharedFunctions.BuildEntityAccess(dataSourceItem, EntityType.Site, false);
            siteWriteIds = SharedFunctions.BuildEntityAccess(dataSourceItem, EntityType.Site, true);

            // Turns the ID list into names using the current site's catalog item. The write-group
            // lookup below repeats this with groupWriteIds.
            var (groups, _, _, _, _) = await ApiGroup.GetGroupsAsync<CatalogGroup>(currentSite.CatalogItem, searchString: null, fieldsTranslate: null, skipRecords: 0, maxRecords: 0, sortByColumn: "", isOrderByDesc: false, ids: groupReadIds);
            foreach (var item in groups)
            {
                var nameIdItemDto = new NameIdItemDto
                {
                    Id = item.Id!,
                    Name = item.Name
                };

                groupsReadList.Add(nameIdItemDto);
            }

            accessTyeObject.GroupsRead = groupsReadList;

            var (groupresults, _, _, _, _) = await ApiGroup.GetGroupsAsync<CatalogGroup>(currentSite.CatalogItem, searchString: null, fieldsTranslate: null, skipRecords: 0, maxRecords: 0, sortByColumn: "", isOrderByDesc: false, ids: groupWriteIds);
            foreach (var item in groupresults)
            {
                var nameIdItemDto = new NameIdItemDto
                {
                    Id = item.Id!,
                    Name = item.Name
                };

                groupsWriteList.Add(nameIdItemDto);
            }

            accessTyeObject.GroupsWrite = groupsWriteList;

            // process users access
            var usersReadList = new List<NameIdItemDto>();
            var usersWriteList = new List<NameIdItemDto>();

            // Users are looked up with null paging arguments, unlike the 0 values used for groups
            // and sites.
            var (users, _, _, _, _) = await ApiUser.GetUsersAsync<CatalogUser>(currentSite.CatalogItem, searchString: null, fieldsTranslate: null, skipRecords: null, maxRecords: null, userIds: userReadIds);
            foreach (var item in users)
            {
                // For users the display name comes from Username, because CatalogUser is mapped by
                // its login name here.
                var nameIdItemDto = new NameIdItemDto
                {
                    Id = item.Id!,
                    Name = item.Username
                };

                usersReadList.Add(nameIdItemDto);
            }

            accessTyeObject.UsersRead = usersReadList;

            var (userWriteItems, _, _, _, _) = await ApiUser.GetUsersAsync<CatalogUser>(currentSite.CatalogItem, searchString: null, fieldsTranslate: null, skipRecords: null, maxRecords: null, userIds: userWriteIds);
            foreach (var item in userWriteItems)
            {
                var nameIdItemDto = new NameIdItemDto
                {
                    Id = item.Id!,
                    Name = item.Username
                };

                usersWriteList.Add(nameIdItemDto);
            }

            accessTyeObject.UsersWrite = usersWriteList;

            // process site info
            var siteReadList = new List<NameIdItemDto>();
            var siteWriteList = new List<NameIdItemDto>();

            // Sites are looked up without the current site's catalog item, unlike groups and
            // users.
            var (sites, _, _, _, _) = await ApiSite.GetSitesAsync<CatalogSite>(searchString: null, skipRecords: 0, maxRecords: 0, sortByColumn: "", isOrderByDesc: false, ids: siteReadIds);
            foreach (var item in sites)
            {
                var nameIdItemDto = new NameIdItemDto
                {
                    Id = item.Id!,
                    Name = item.Name
                };

                siteReadList.Add(nameIdItemDto);
            }

            accessTyeObject.SitesRead = siteReadList;

            var (siteResults, _, _, _, _) = await ApiSite.GetSitesAsync<CatalogSite>(searchString: null, skipRecords: 0, maxRecords: 0, sortByColumn: "", isOrderByDesc: false, ids: siteWriteIds);
            foreach (var item in siteResults)
            {
                var nameIdItemDto = new NameIdItemDto
                {
                    Id = item.Id!,
                    Name = item.Name
                };

                siteWriteList.Add(nameIdItemDto);
            }

            accessTyeObject.SitesWrite = siteWriteList;

            accessTypeObjectsDtoList.Add(accessTyeObject);
        }

        var outputDto = new AccessEntitiesSummaryDto()
        {
            AccessEntitiesList = accessTypeObjectsDtoList,
            Metadata = new Metadata(),
            ErrorMessages = errors
        };

        return outputDto;
    }

    /// <summary>
    /// Copies connection fields from the input DTO onto a catalog data source. The path is set only
    /// for file-based types, and the password is left unchanged when the client sent the marker
    /// string.
    /// </summary>
    public void SaveConnectionParametersValues(CatalogDataSource dataSource, DataSourceConnctionInputDto dtoInput)
    {
        var dtoConn = dtoInput.ConnectionString;

        CatalogDataSourceType catalogDataSourceType = dtoInput.DataSourceType;
        dataSource.DataSourceType = catalogDataSourceType;

        // Depends on enum order. Types whose values are below OracleSpatialDatabase are treated as
        // file based and get ConnPath. Other types keep whatever ConnPath the target already had.
        if (catalogDataSourceType < CatalogDataSourceType.OracleSpatialDatabase)
        {   // File based data sources
            // Normalize path to UNC. This handle cases of paths cross-machine
            string pathToUNC = Catalog.TBImports.UNCHelper.ConvertPathToUNC(dtoInput.DiskPath);
            dataSource.ConnPath = pathToUNC;
        }
        dataSource.ConnServer = dtoConn.Server;
        dataSource.ConnPort = dtoConn.Port;
        dataSource.ConnDatabase = dtoConn.Database;
        dataSource.ConnServiceName = dtoConn.ServiceName;
        dataSource.ConnUsername = dtoConn.Username;

        // When this marker arrives, the client did not resend the password, so the target's
        // existing ConnPassword is kept. Any other value, including empty, overwrites it.
        if (dtoConn.Password != "***NOT***AVAILABLE***")
        {   // only modify if the client sent a new password
            dataSource.ConnPassword = dtoConn.Password;
        }
    }

    /// <summary>
    /// Returns one data source mapped with the current site and no owner. Unlike
    /// GetDataSourcesAsync, it does not collect errors into the result.
    /// </summary>
    internal async Task<DataSourceDto> GetDataSourceAsync(RecordDataSourceId rcd)
    {
        // AuthServices will throw an exception if its not authorized
        AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);

        var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

        // Get datasource
        var dataSourceItem = await ApiDataSource.GetDataSourceAsync(rcd.dataSourceId);

        // The site DTO must exist and not be empty. ThrowIfNullOrEmpty stops the mapping before it
        // receives a null site.
        var siteDto = _mapperServices.MapServerSiteToSiteDto(currentSite).ThrowIfNullOrEmpty();

        // Get Datasource Dto
        var dataSourceDto = _mapperServices.MapCatalogDataSourceToDataSourceDto(dataSourceItem, siteDto, null);

        return dataSourceDto;
    }

    /// <summary>
    /// Builds the full data-source page. The data-source list, total count and enum metadata are
    /// filled only when the user is authorized and a server site exists. Owners, categories,
    /// allowed types and settings are fetched in both cases, so an error response still carries
    /// them.
    /// </summary>
    internal async Task<DataSourceSummaryDto> GetDataSourcesAsync(RecordSearch rcd)
    {
        // AuthServices will throw an exception if its not authorized
        var (_, _, userPermission, isAuthorized) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
        var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

        var dataSourceDtoList = new List<DataSourceDto>();
        var errorMessages = new List<string>();
        long totalCount = 0;
        Metadata metadata = new Metadata();

        var executeQuery = true;

        // Handle errors
        if (!isAuthorized)
        {
            string err = "Validation_User_Unauthorized";
            errorMessages.Add(Localization.Current.ContainsKey(err) ? Localization.L._(err) : err);
            executeQuery = false;
        }

        if (currentSite == null)
        {
            string err = "Common_ServerSite_NotExists";
            errorMessages.Add(Localization.Current.ContainsKey(err) ? Localization.L._(err) : err);
            executeQuery = false;
        }

        if (executeQuery)
        {
            // The metadata covers three enums. It is passed into the catalog query and also
            // returned to the client.
            metadata = SharedFunctions.BuildEnumsMetaData<CatalogDataSourceType>();
            SharedFunctions.AddAdditionalToEnumMetadata<PublishLevelType>(metadata);
            SharedFunctions.AddAdditionalToEnumMetadata<SpatialItemType>(metadata);

            var siteDto = _mapperServices.MapServerSiteToSiteDto(currentSite);

            var results = await ApiDataSource.GetDataSourcesAsync<CatalogDataSource>(currentSite.CatalogItem,
                                                                                        metadata,
                                                                                        searchString: rcd.searchString,
                                                                                        maxRecords: rcd.maxRecords,
                                                                                        skipRecords: rcd.skipRecords,
                                                                                        sortByColumn: rcd.sortByColumn,
                                                                                        isOrderByDesc: rcd.isOrderByDesc
                                                                                    );
            // Reports the count after the search filter, not the number of records on this page,
            // so the client can page through the results.
            totalCount = results.filteredCount;

            // Get data source default owners
            var dataSourceDefaultOwners = await ApiDataSource.GetDataSourceDefaultOwners();

            foreach (var ds in results.dataSources ?? new List<CatalogDataSource>())
            {
                // Find the first owner for the data source
                var dataSourceOwner = dataSourceDefaultOwners.FirstOrDefault(x => x?._DataSource?.Id == ds?.Id)?.Owner;

                UserDto? ownerDto = null;
                if (dataSourceOwner != null)
                {
                    ownerDto = _mapperServices.MapCatalogUserToUserDto(dataSourceOwner);
                }
                var dataSourceDto = _mapperServices.MapCatalogDataSourceToDataSourceDto(ds, siteDto, ownerDto);
                // This runs after the DTO is built, so the 5 fallback is written onto the catalog
                // entity ds and not onto dataSourceDto.
                ds.AutoScanPeriod = dataSourceDto.AutoScanPeriod == 0 ? _default_scan_period : dataSourceDto.AutoScanPeriod;
                dataSourceDtoList.Add(dataSourceDto);
            }
        }
        var recordContext = new RecordContext(rcd.httpContext);
        // Goes through GetDataSourceOwnersAsync, which runs its own authorization check on the
        // same context.
        var dataSourceOwnersDto = await GetDataSourceOwnersAsync(recordContext);

        var categoriesDto = await _queryCategory.GetCategoriesAsync(new RecordPaginated(rcd.httpContext));

        // The permission returned by the earlier authorization call decides which types are
        // offered.
        var dataSourceTypes = GetSourceTypes(userPermission);

        // Get settings and overriden settings
        var recordSettings = new RecordSettings(rcd.httpContext);
        var settingsDto = _querySettings.GetSettings(recordSettings);

        var dataSourceSummaryDto = new DataSourceSummaryDto()
        {
            DataSourceDtoList = dataSourceDtoList,
            DataSourceOwnersDto = dataSourceOwnersDto,
            LayerCategoriesDto = categoriesDto,
            DataSourceTypes = dataSourceTypes,
            TotalDataSources = totalCount,
            ErrorMessages = errorMessages,
            Metadata = metadata,
            Settings = settingsDto
        };
        return dataSourceSummaryDto;
    }

    /// <summary>
    /// Lists the editor users of the current site as UserDtos, in the order the catalog returns
    /// them. These users are the candidate data-source owners.
    /// </summary>
    internal async Task<List<UserDto>> GetDataSourceOwnersAsync(RecordContext rcd)
    {
        AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
        var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

        List<CatalogUser> catalogUserList = await ApiUser.GetEditorUsersAsync(currentSite.CatalogItem);

        List<UserDto> usersDtoList = new List<UserDto>();

        foreach (CatalogUser item in catalogUserList)
        {
            UserDto? userDto = _mapperServices.MapCatalogUserToUserDto(item);
            usersDtoList.Add(userDto);
        }

        return usersDtoList;
    }

    /// <summary>
    /// Probes the folder of SG_Scanner, SG_Upload and OSM sources by creating and deleting a small
    /// file. It returns false only when the probe raises UnauthorizedAccessException. Other types,
    /// and any other exception, give true.
    /// </summary>
    private bool TestDataSourceWritePermissions(CatalogDataSource DataSourceItem)
    {
        if (DataSourceItem.DataSourceType == CatalogDataSourceType.SG_Scanner ||
            DataSourceItem.DataSourceType == CatalogDataSourceType.SG_Upload ||
            DataSourceItem.DataSourceType == CatalogDataSourceType.OSM)
        {
            try
            {
                // Normalize path to UNC. This handle cases of paths cross-machine
                string pathToUNC = Catalog.TBImports.UNCHelper.ConvertPathToUNC(DataSourceItem.ConnPath);

                // The probe file sits directly in the data source's folder, reached through its
                // UNC form.
                string testFile = Path.Combine(pathToUNC, "WriteTest.txt");
                // Simply write a test file
                using (StreamWriter sw = File.CreateText(testFile))
                {
                    sw.WriteLine("Write test");
                }
                // Removes the probe file, so a successful test leaves the folder as it was.
                File.Delete(testFile);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Builds name and display-text pairs for every CatalogDataSourceType value, in enum order.
    /// Users who are not SuperAdmin do not get SG_Scanner, SG_Upload or OSM. For example, a
    /// Publisher sees every type except those three, while a SuperAdmin sees all of them.
    /// </summary>
    private List<KeyValuePair<string, string>> GetSourceTypes(UserPermissionType userPermission)
    {
        // Because this constant is true, the first condition is always false, and the filter
        // depends only on permission and type.
        const bool _enableScannerAndOSMTypes = true;
        var keyValuePairs = new List<KeyValuePair<string, string>>();
        var enumValues = Enum.GetValues(typeof(CatalogDataSourceType));
        for (int i = 0; i < enumValues.Length; i++)
        {
            // The cast is safe because every element comes from Enum.GetValues of this enum type.
            CatalogDataSourceType type = (CatalogDataSourceType)enumValues.GetValue(i)!;
            if (!_enableScannerAndOSMTypes ||
                userPermission == UserPermissionType.SuperAdmin ||
                (type != CatalogDataSourceType.SG_Scanner && type != CatalogDataSourceType.SG_Upload && type != CatalogDataSourceType.OSM))
            {
                keyValuePairs.Add(new KeyValuePair<string, string>(type.ToString(), GetCatalogDSTypeString(type)));
            }
        }
        return keyValuePairs;
    }

    /// <summary>
    /// Maps enum names to localized display texts for six types. A new dictionary is built and
    /// translated on every access.
    /// </summary>
    static Dictionary<string, string> CatalogDataSourceTypes
    {
        get
        {
            var dict = new Dictionary<string, string>() { {CatalogDataSourceType.SG_Scanner.ToString(), Localization.L._("CatalogDataSourceType_SG_Scanner") },
                    {CatalogDataSourceType.SG_Upload.ToString(), Localization.L._("CatalogDataSourceType_SG_Upload")},
                    {CatalogDataSourceType.OracleSpatialDatabase.ToString(),Localization.L._("CatalogDataSourceType_OracleSpatialDatabase")},
                    {CatalogDataSourceType.OSM.ToString(),Localization.L._("CatalogDataSourceType_OSM")},
                    {CatalogDataSourceType.PostgreSqlSpatialDatabase.ToString(),Localization.L._("CatalogDataSourceType_PostgreSqlSpatialDatabase")},
                    {CatalogDataSourceType.SqlServer.ToString(),Localization.L._("CatalogDataSourceType_SqlServer")}
                };
            return dict;
        }
    }

    /// <summary>
    /// Returns the localized text for known types and the raw enum name for any other type. For
    /// example, SG_Upload gives the translation of "CatalogDataSourceType_SG_Upload", and a type
    /// missing from the dictionary gives its own name. A hit builds the dictionary twice.
    /// </summary>
    static private string GetCatalogDSTypeString(CatalogDataSourceType type)
    {
        if (CatalogDataSourceTypes.ContainsKey(type.ToString()))
        {
            return CatalogDataSourceTypes[type.ToString()];
        }
        return type.ToString();
    }
}

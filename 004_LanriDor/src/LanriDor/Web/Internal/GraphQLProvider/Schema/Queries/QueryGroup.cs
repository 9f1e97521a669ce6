/*
 * Serves GraphQL group queries for the server site resolved from the current HTTP context. Each
 * method first authorizes the caller as a Viewer, then loads catalog groups and turns sites, data
 * sources and groups into DTOs through the shared MapperServices. GetGroupAsync returns one group
 * by id. GetGroupsAsync returns a paged search summary and, when the authorization flag is false,
 * reports a localized error message in that summary.
 */
using Catalog.API;
using Catalog.Model;
using Newtonsoft.Json;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CatalogGroup = Catalog.Model.CatalogGroup;
using ServerSite = global::LanriDor.Settings.ServerSite;
using SFSSettings = global::LanriDor.Settings.SFSSettings;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    public class QueryGroup
    {
        private readonly MapperServices _mapperServices;

        public QueryGroup(MapperServices mapperServices)
        {
            _mapperServices = mapperServices;
        }

        internal async Task<GroupDto?> GetGroupAsync(RecordGroupId rcd)
        {
            var username = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Viewer, true).Item2.Username;

            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            var currentSiteDto = _mapperServices.MapServerSiteToSiteDto(site).ThrowIfNullOrEmpty();

            var user = await ApiUser.GetUserAsync(site.CatalogItem, username).ThrowIfNullOrEmpty();
            // The data source mapped here belongs to the requesting user's own group, and it is
            // passed into the mapping of the requested group below.
            DataSourceDto catalogDataSourceToDataSourceDto = _mapperServices.MapCatalogDataSourceToDataSourceDto(user._Group._DataSource, currentSiteDto, null);
            // The mapper receives null as its third argument, so the site DTO is assigned here
            // afterwards.
            catalogDataSourceToDataSourceDto.Site = currentSiteDto;

            var group = CatalogAPI.Instance.GetGroup(rcd.groupId).ThrowIfNullOrEmpty();
            GroupDto catalogGroupToGroupDto = _mapperServices.MapCatalogGroupToGroupDto(group, currentSiteDto, catalogDataSourceToDataSourceDto);

            long total = await ApiFileRepository.GetTotalFileSizeByGroupIdAsync(2000);

            return catalogGroupToGroupDto;
        }

        internal async Task<GroupSummaryDto> GetGroupsAsync(RecordSearch rcd)
        {
            var authentication = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Viewer, true);
            List<GroupDto> groupDtos = new List<GroupDto>();
            List<string> errorMessages = new();
            long totalReccordCount = 0;
            long totalfileSize = 0;
            ServerSite site = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            #region Error Validation Success

            // The fourth tuple element gates the whole query; GetGroupAsync reads only the
            // username and never checks it.
            if (!authentication.Item4)
            {
                var error = "Validation_User_Unauthorized";
                // Uses the translated text when the key exists in the current localization,
                // otherwise the raw key itself.
                errorMessages.Add(Localization.Current.ContainsKey(error) ? Localization.L._(error) : error);
            }

            #endregion Error Validation Success

            // When the flag is false, nothing is loaded and the summary goes out with an empty
            // list, zero totals and the error message.
            if (authentication.Item4)
            {
                var user = await ApiUser.GetUserAsync(site.CatalogItem, authentication.Item2.Username, authentication.Item3).ThrowIfNullOrEmpty();
                var currentSiteDto = _mapperServices.MapServerSiteToSiteDto(site).ThrowIfNullOrEmpty();
                var resultSet = await ApiGroup.GetGroupsAsync<CatalogGroup>(site.CatalogItem, rcd.searchString, skipRecords: rcd.skipRecords, maxRecords: rcd.maxRecords, sortByColumn: rcd.sortByColumn, isOrderByDesc: rcd.isOrderByDesc);
                // TotalGroups takes the search's own count, while TotalFileSize below sums only
                // the page returned under skipRecords and maxRecords.
                totalReccordCount = resultSet.Item2;
                foreach (var group in resultSet.Item1)
                {
                    DataSourceDto catalogDataSourceToDataSourceDto = _mapperServices.MapCatalogDataSourceToDataSourceDto(group._DataSource, currentSiteDto, null);
                    GroupDto catalogGroupToGroupDto = _mapperServices.MapCatalogGroupToGroupDto(group, currentSiteDto, catalogDataSourceToDataSourceDto);
                    // For example, a page with groups of 100 and 250 gives a TotalFileSize of 350,
                    // whatever the other pages hold.
                    totalfileSize = totalfileSize + group.TotalFileSize;
                    groupDtos.Add(catalogGroupToGroupDto);
                }
            }

            return new GroupSummaryDto()
            {
                GroupDtoList = groupDtos,
                TotalGroups = totalReccordCount,
                TotalFileSize = totalfileSize,
                Metadata = new Metadata(),
                ErrorMessages = errorMessages
            };
        }
    }
}

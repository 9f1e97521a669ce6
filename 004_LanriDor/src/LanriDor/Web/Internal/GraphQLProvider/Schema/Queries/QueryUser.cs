/*
 * Answers user queries: the signed-in user, one named user, a page of users, and an access token.
 * Every method first authorizes at Publisher level, and the data queries then resolve the current
 * site and load CatalogUser records through ApiUser. Records become DTOs through MapperServices in
 * a fixed order (site, then data source, then group, then user), because each mapper takes the
 * previous results. Permission Ids limit visibility: a user whose Id exceeds the caller's is
 * masked in GetUserAsync and filtered out in GetUsersAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

using IxvaTo.Common;
using IxvaTo.Common.Localization;

using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

using Catalog.API;
using Catalog.Model;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using LanriDor.Web.Internal.GraphQLProvider.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    public class QueryUser
    {
        private readonly MapperServices _mapperServices;

        public QueryUser(MapperServices mapperServices)
        {
            _mapperServices = mapperServices;

        }

        /** GetCurrentUser **/
        internal async Task<CurrentUserDto> GetCurrentUserAsync(HttpContext httpContext)
        {
            /*********** AUTHORIZE *************/
            (CookieDetails cookieDetails, User user, UserPermissionType userType, bool isAuthorizationChecked) validate =  AuthServices.ValidateAndAuthorize(httpContext, UserPermissionType.Publisher);
            // The site comes from the same request, so the lookup below is scoped to the site
            // serving it.
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(httpContext);

            // Fails with the given message when the authenticated username has no record in this
            // site's catalog.
            CatalogUser catalogUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, validate.user.Username).ThrowIfNullOrEmpty("The current user is not associated with the site");
            
            // The mappers chain: the data source DTO needs the site DTO, the group needs both, and
            // the user needs the group plus the cookie details.
            SiteDto siteDto = _mapperServices.MapServerSiteToSiteDto(currentSite).ThrowIfNullOrEmpty();
            DataSourceDto dataSourceDto = _mapperServices.MapCatalogDataSourceToDataSourceDto(catalogUser._Group._DataSource, siteDto, null);
            GroupDto groupDto = _mapperServices.MapCatalogGroupToGroupDto(catalogUser._Group, siteDto, dataSourceDto);
            UserDto userDto = _mapperServices.MapCatalogUserToUserDto(catalogUser, siteDto, groupDto, validate.cookieDetails);

            // The login date is taken from the cookie, not from the catalog record.
            return  _mapperServices.MapCurrentUserToDto(siteDto, userDto, validate.cookieDetails.LoginDate);
        }

        /** GetUser **/
        internal async Task<UserDto> GetUserAsync(RecordUserName rcd)
        {
            string? userName = rcd.userName;

            /*********** AUTHORIZE *************/
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            // The caller's own record is loaded first, because its Permission.Id is the ceiling
            // for what may be returned below.
            CatalogUser currentUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, cookieDetails.Item2.Username, cookieDetails.Item3).ThrowIfNullOrEmpty();

            // Only null is rejected here. An empty string goes on to the catalog lookup.
            if (userName == null)
            {
                string error = string.Format(Localization.L.@_("GraphQL_MissingParams"),"userName");
                SharedFunctions.ThrowGraphQlExeption(error);
            }

            // Database query
            CatalogUser catalogUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, userName).ThrowIfNullOrEmpty();

            // A target with a higher permission Id than the caller gets a blank placeholder rather
            // than an error. For example, a caller with Id 2 asking for a user with Id 3 receives
            // Id null, empty names and Viewer.
            if (catalogUser.Permission.Id > currentUser.Permission.Id)
            {
                return new UserDto()
                {
                    Id = null,
                    Username = String.Empty,
                    DisplayName = String.Empty,
                    IsActive = false,
                    UserPermissionType = UserPermissionType.Viewer,
                    IsPasswordChangeRequired = false,
                    TotalFileSize = 0,
                };
            }
            SiteDto siteDto = _mapperServices.MapServerSiteToSiteDto(currentSite).ThrowIfNullOrEmpty();
            DataSourceDto dataSourceDto = _mapperServices.MapCatalogDataSourceToDataSourceDto(catalogUser._Group._DataSource, siteDto, null);
            GroupDto groupDto = _mapperServices.MapCatalogGroupToGroupDto(catalogUser._Group, siteDto, dataSourceDto);
            // The mapping chain matches GetCurrentUserAsync, except that the group and data source
            // come from the requested user's record.
            UserDto userDto = _mapperServices.MapCatalogUserToUserDto(catalogUser, siteDto, groupDto, cookieDetails.Item1);

            // Get total file size
            long totalFileSize = await ApiFileRepository.GetTotalFileSizeByUserIdsAsync(new List<long> { catalogUser.Id });

            // The mapper's value is overwritten by a separate storage query for this one user id.
            userDto.TotalFileSize = totalFileSize;

            return userDto;
        }

        /** GetUsers **/
        internal async Task<UserSummaryDto> GetUsersAsync(RecordSearch rcd)
        {
            /*********** AUTHORIZE *************/
            var contextDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);

            List<UserDto> userDtos = new();
            List<string> errorMessages = new();

            string errorCodeLabel;
            string userErrorMessage;
            long totalUsers = 0;
            long totalStorage = 0;

            // The site is resolved before the authorization check, so it happens even when the
            // query then returns only an error.
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            bool isAuthorized = true;
            if (!contextDetails.Item4)
            {
                errorCodeLabel = "Validation_User_Unauthorized";
                // Falls back to the raw label when no translation exists, as in QuerySite.
                userErrorMessage = Localization.Current.ContainsKey(errorCodeLabel) ? Localization.L.@_(errorCodeLabel) : errorCodeLabel;
                errorMessages.Add(userErrorMessage);
                isAuthorized = false;
            }

            // Metadata lists the UserPermissionType enum values. It is returned to the client and
            // also passed into the user query.
            Metadata metadata = SharedFunctions.BuildEnumsMetaData<UserPermissionType>();
            if(contextDetails.Item3 == UserPermissionType.Publisher)
            {
                // For Publisher callers, the entry at index 3 is removed by position. Reordering
                // the enum metadata changes which entry disappears.
                metadata.Enums["UserPermissionType"].RemoveAt(3);
            }

            if (isAuthorized)
            {
                // The caller's own record supplies both the permission ceiling and the data source
                // used for every group mapping below.
                CatalogUser currentUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, contextDetails.Item2.Username, contextDetails.Item3).ThrowIfNullOrEmpty();
                SiteDto siteDto = _mapperServices.MapServerSiteToSiteDto(currentSite).ThrowIfNullOrEmpty();
                DataSourceDto dataSourceDto = _mapperServices.MapCatalogDataSourceToDataSourceDto(currentUser._Group._DataSource, siteDto, null);

                /** Get Users from db **/
                (List<CatalogUser> userCatalogs, long totalRecords, long totalCount, string columnName, string searchTerm) = await ApiUser.GetUsersAsync<CatalogUser>(currentSite.CatalogItem, rcd.searchString, null, rcd.sortByColumn, rcd.isOrderByDesc, rcd.skipRecords, rcd.maxRecords, null, metadata);

                // Filtering runs after the API has paged, so a page can come back shorter than
                // maxRecords. TotalUsers below still uses the API's unfiltered count.
                List<CatalogUser> filteredUserCatalogs = userCatalogs.Where(x => x.Permission.Id <= currentUser.Permission.Id).ToList();

                foreach (CatalogUser user in filteredUserCatalogs)
                {
                    GroupDto groupDto = _mapperServices.MapCatalogGroupToGroupDto(user._Group, siteDto, dataSourceDto);
                    UserDto userDto = _mapperServices.MapCatalogUserToUserDto(user, siteDto, groupDto, contextDetails.Item1);
                    // Storage is summed only over users that survived the filter on this page.
                    totalStorage += userDto.TotalFileSize;
                    userDtos.Add(userDto);
                }

                totalUsers = totalRecords;
            }

            return new UserSummaryDto
            {
                UserDtoList = userDtos,
                TotalUsers = totalUsers,
                TotalFileSize = totalStorage,
                Metadata = metadata,
                ErrorMessages = errorMessages
            };
        }

        /** Generate access token **/
        public string GenerateAccessToken(HttpContext httpContext)
        {
            // Only Publisher authorization guards token generation. The token itself comes from
            // the catalog API.
            var cookieDetails = AuthServices.ValidateAndAuthorize(httpContext, UserPermissionType.Publisher);
            string token = CatalogAPI.Instance.GenerateAccessToken();
            return token;
        }
    }
}

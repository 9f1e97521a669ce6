/*
 * Returns a page of catalog sites, with totals, for super administrators. Authorization is called
 * with an extra false argument, and its fourth tuple item decides between two outcomes. When
 * authorized, sites are fetched with search, paging and sorting and mapped to DTOs. When not, a
 * localized error message is returned in the result with an empty list and zero totals, instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

using IxvaTo.Common;
using IxvaTo.Common.Localization;

using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

using Catalog.API;
using Catalog.Model;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    public class QuerySite
    {
        private readonly MapperServices _mapperServices;

        public QuerySite(MapperServices mapperServices)
        {
            _mapperServices = mapperServices;

        }

        /** GetSites **/
        internal async Task<SiteSummaryDto> GetSitesAsync(RecordSearch rcd)
        {
            /*********** AUTHORIZE *************/
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin, false);

            List<SiteDto> siteDtos = new List<SiteDto>();
            List<string> errorMessages = new List<string>();

            string errorCodeLabel;
            string userErrorMessage;
            long totalSites = 0;
            long totalStorageUsed = 0;
            bool isAuthorized = true;

            // Item4 of the authorization tuple is the authorization-checked flag. When it is
            // false, the query stops before touching the catalog.
            if (!cookieDetails.Item4)
            {
                errorCodeLabel = "Validation_User_Unauthorized";
                // If the localization table lacks the label, the raw label
                // "Validation_User_Unauthorized" is returned as the message.
                userErrorMessage = Localization.Current.ContainsKey(errorCodeLabel) ? Localization.L.@_(errorCodeLabel) : errorCodeLabel;                
                errorMessages.Add(userErrorMessage);
                isAuthorized = false;
            }

            // The API returns the page plus counts, and only totalRecords is used. Sorting, search
            // and paging are delegated entirely to ApiSite.GetSitesAsync.
            if (isAuthorized)
            {
                (List<CatalogSite> siteCatalogs, long totalRecords, long totalCount, string columnName, string searchString) = await ApiSite.GetSitesAsync<CatalogSite>(rcd.searchString, rcd.skipRecords, rcd.maxRecords, rcd.sortByColumn, rcd.isOrderByDesc);

                // TotalSites reports the API's record count, not the number of sites on this page.
                totalSites = totalRecords;

                foreach (CatalogSite site in siteCatalogs)
                {
                    SiteDto siteDto = _mapperServices.MapCatalogSiteToSiteDto(site);
                    // Storage is summed only over the sites on this page. With two sites of 100
                    // and 250 bytes, TotalFileSize is 350 even if other pages hold more sites.
                    totalStorageUsed += siteDto.TotalFileSize;
                    siteDtos.Add(siteDto);
                }
            }
            
            // Metadata is always empty here. ErrorMessages is empty on success and holds one entry
            // when unauthorized.
            return new SiteSummaryDto
            {
                SiteDtoList = siteDtos,
                TotalSites = totalSites,
                TotalFileSize = totalStorageUsed,
                Metadata = new(),
                ErrorMessages = errorMessages
            };            
        }

    }
}

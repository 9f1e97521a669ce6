/*
 * Builds the server-metrics overview for the administration UI as two parts. The cluster-wide part
 * is filled only for super admins. The per-site part is filled when the caller belongs to the
 * current site or is a super admin. Authorization runs first, and callers whose Item4 flag is
 * false get empty overviews with a localized error. Exceptions raised inside the try block,
 * including during authorization, become a result with empty overviews and a generic localized
 * error message.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Catalog.Model;
using Catalog.StatisticsAPI;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
 
namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    public class QueryOverview
    {

        private readonly MapperServices _mapperServices;

        public QueryOverview(MapperServices mapperServices)
        {
            _mapperServices = mapperServices;
        }


        /// <summary>
        /// Return the Server Metrics for Administration UI
        /// </summary>
        /// <returns>Server Metrics</returns>
        public async Task<OverviewResultDto> GetOverviewAsync(
            RecordSearch rcd)
        {
            try
            {

                #region AUTHORIZE

                // Item2 holds the caller's catalog user and may be null, hence the ?. uses below;
                // per the existing comment, Item4 tells whether the user is local.
                var authRes = AuthServices.ValidateAndAuthorize(rcd.httpContext, Catalog.Model.UserPermissionType.Viewer, true);

                // This is null when Item2 is null, so every super-admin and viewer check below
                // fails for such a caller.
                var userPermissionType = authRes.Item2?.CatalogItem.Permission.GetPermissionType();

                //-- only local user (and not external user) can watch overview page
                if (!authRes.Item4)
                {
                     // If the localization table lacks the key, the raw key string is returned as
                     // the message instead.
                     var validationError = Localization.Current.ContainsKey("Validation_User_Unauthorized")
                        ? Localization.L._("Validation_User_Unauthorized")
                        : "Validation_User_Unauthorized";
                    return new OverviewResultDto { GlobalOverviewDto = new OverviewDto(), SiteOverviewDto = new OverviewDto(), ErrorMessage = validationError };
                }

                #endregion AUTHORIZE

                Metadata metadata = GetOverviewMetadata();

                var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
                
                OverviewResultDto res = new OverviewResultDto();
                res.ErrorMessage = null;
                // Global figures are assigned only for super admins; for anyone else
                // GlobalOverviewDto is not assigned by this method.
                if (userPermissionType == Catalog.Model.UserPermissionType.SuperAdmin)
                {
                    res.GlobalOverviewDto = new OverviewDto();
                    res.GlobalOverviewDto.Uptime = SGServerInit.START_TIME;
                    res.GlobalOverviewDto.NumOfServers = SFSSettings.Instance.GetActiveClusterServersCount();
                    res.GlobalOverviewDto.CurrentSessions= (int)SFSSettings.Instance.GetCurrentClusterSessionsForDisplay(rcd.httpContext);
                    res.GlobalOverviewDto.MaxSessions = (int)SFSSettings.Instance.MaxClusterActiveUsers;
                    res.GlobalOverviewDto.OverviewItemsDto = StatisticsAPI.Instance.Overview.GetOverviewGlobal().Select(x => new OverviewItemDto() { Date = x.Date, NumOfSessionIds = x.NumOfSessionIds, DataStreamed = x.DataStreamed, DataUploaded = x.DataUploaded }).ToList();
                }
                
                // The site section is filled when the current site's id equals the user's site id,
                // or when the user is a super admin. With a null Item2, the left side compares
                // against null and is false, and the right side is guarded by the null check.
                if ((currentSite.CatalogItem.Id == authRes.Item2?.CatalogItem.Site.Id)
                    || (authRes.Item2 != null && authRes.Item2.CatalogItem.Permission.GetPermissionType() == Catalog.Model.UserPermissionType.SuperAdmin))
                {

                    res.SiteOverviewDto = new OverviewDto();
                    // Uptime and server count are reported only to super admins and viewers; other
                    // permission types see DateTime.MinValue and 0.
                    res.SiteOverviewDto.Uptime = (userPermissionType == Catalog.Model.UserPermissionType.SuperAdmin || userPermissionType == Catalog.Model.UserPermissionType.Viewer) ? SGServerInit.START_TIME : DateTime.MinValue;
                    res.SiteOverviewDto.NumOfServers = (userPermissionType == Catalog.Model.UserPermissionType.SuperAdmin || userPermissionType == Catalog.Model.UserPermissionType.Viewer) ? SFSSettings.Instance.GetActiveClusterServersCount() : 0;
                    res.SiteOverviewDto.CurrentSessions = (int)SFSSettings.Instance.GetCurrentSiteSessionsForDisplay(rcd.httpContext);                    
                    // A site with LimitSessionsFlag set reports its own cap. For example, a
                    // flagged site with LimitSessionsValue 50 shows 50 even if
                    // MaxClusterActiveUsers is 500. An unflagged site shows the cluster maximum.
                    res.SiteOverviewDto.MaxSessions = (currentSite.CatalogItem.LimitSessionsFlag) ? (int)currentSite.CatalogItem.LimitSessionsValue : (int)SFSSettings.Instance.MaxClusterActiveUsers;                

                    var sessionsPerSitePerDayData =
                        StatisticsAPI.Instance.Overview.GetOverviewBySiteId(currentSite.CatalogItem.Id);
                    // With no per-site statistics, one item per date from the database date range
                    // is built with only Date set. The counters stay at their defaults, so the
                    // site still lists every date in the range.
                    if (sessionsPerSitePerDayData != null)
                    {
                        res.SiteOverviewDto.OverviewItemsDto = sessionsPerSitePerDayData.Select(x => new OverviewItemDto() { Date = x.Date, NumOfSessionIds = x.NumOfSessionIds, DataStreamed = x.DataStreamed, DataUploaded = x.DataUploaded }).ToList();
                    }
                    else
                    {
                        var dates = DBManager.GetOverviewDatesRange();
                        res.SiteOverviewDto.OverviewItemsDto = dates.Select(x => new OverviewItemDto(){Date = x}).ToList();
                    }
                }

                // The work above runs synchronously; Task.FromResult wraps the finished result to
                // fit the async signature.
                return await Task.FromResult(res);

            }
            catch (Exception CEx)
            {
                var errorMessage = Localization.Current.ContainsKey("Reports_Get_Generic_Error")
                    ? Localization.L._("Reports_Get_Generic_Error")
                    : "Reports_Get_Generic_Error";
                // The exception details are not included in the result; both overviews are
                // replaced by empty objects and Metadata is set to null.
                return new OverviewResultDto { GlobalOverviewDto = new OverviewDto(), SiteOverviewDto = new OverviewDto(), ErrorMessage= errorMessage ,Metadata = null };
            }
        }


        /// <summary>
        /// Returns a new, empty Metadata object on each call.
        /// </summary>
        public static Metadata GetOverviewMetadata()
        {
            Metadata OverviewMetadata = new Metadata();

            return OverviewMetadata;
        }
       

    }
}

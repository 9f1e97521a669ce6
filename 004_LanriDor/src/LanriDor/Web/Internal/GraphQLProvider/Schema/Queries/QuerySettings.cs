/*
 * Serves the settings-related GraphQL queries: key/value settings for the current site, a full
 * settings object whose TEF configuration list can be re-sorted, general server information, and a
 * server restart. GetSettingsKeyValue, GetSettings and RestartServer each start with
 * AuthServices.ValidateAndAuthorize at a minimum permission (Publisher, Viewer or SuperAdmin);
 * GetServerInfo makes no such call. Site-scoped work resolves the current ServerSite from the
 * request's HttpContext through SFSSettings.Instance. The injected configuration and logger are
 * handed to the settings DTO constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using HotChocolate;
using HotChocolate.Types;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

using IxvaTo.Common;
using IxvaTo.Common.Localization;

using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

using Catalog.API;
using Catalog.Model;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    public class QuerySettings
    {
        /// <summary>
        /// Maps catalog settings entities to the DTOs returned by GetSettingsKeyValue.
        /// </summary>
        private readonly MapperServices _mapperServices;
        private readonly IConfiguration _configuration;
        private readonly IWebHostEnvironment _webHostEnvironment;
        private readonly ILogger<QuerySettings> _logger;

        /// <summary>
        /// All dependencies are supplied by the container and are only stored here.
        /// </summary>
        public QuerySettings(MapperServices mapperServices, IConfiguration configuration, IWebHostEnvironment webHostEnvironment, ILogger<QuerySettings> logger)
        {
            _mapperServices = mapperServices;
            _configuration = configuration;
            _webHostEnvironment = webHostEnvironment;
            _logger = logger;
        }

        /** GetSettingsKeyValue **/
        public List<SettingsKeyValueDto> GetSettingsKeyValue(RecordPaginated rcd, List<string>? keyList = null, bool isSuperAdmin = false)
        {
            /*********** AUTHORIZE *************/
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
            // The site is resolved from the same HttpContext that was just authorized, so settings
            // are always read for the site serving this request.
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            // Paging happens in the catalog call through skipRecords and maxRecords, before any of
            // the filtering below.
            var settingsCatalogList = CatalogAPI.Instance.GetSettings(currentSite.CatalogItem, rcd.skipRecords, rcd.maxRecords).ThrowIfNullOrEmpty();
            List<SettingsKeyValueDto> settingsKeyValueDtoList = new List<SettingsKeyValueDto>();

            foreach (var setting in settingsCatalogList)
            {
                // A null or empty keyList disables key filtering. Otherwise List.Contains uses
                // case-sensitive string equality, so keyList ["Theme"] keeps a setting keyed
                // "Theme" but not "theme".
                if (keyList == null || keyList.Count == 0 || keyList.Contains(setting.Key))
                {
                    // This reduces to isSuperAdmin || !IsGlobalSetting: global settings are
                    // returned only when the caller passes isSuperAdmin = true. The flag comes
                    // from the parameter, not from the permission found during authorization.
                    if (isSuperAdmin || (!isSuperAdmin && !setting.IsGlobalSetting))
                    {
                        settingsKeyValueDtoList.Add(_mapperServices.MapSettingsToSettingDataDto(setting));
                    }
                }
            }
            // Filtering runs after paging, so the list can hold fewer than maxRecords items even
            // when more matching settings exist beyond this page.
            return settingsKeyValueDtoList;
        }


        /** GetSettings **/
        public SettingsDto GetSettings(RecordSettings rcd)
        {
            /*********** AUTHORIZE *************/
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Viewer);

            // Item3 of the authorization result is the caller's UserPermissionType. The DTO builds
            // its own TEF list from configuration and the request.
            SettingsDto sdt = new SettingsDto(_configuration, rcd.httpContext, cookieDetails.Item3, _logger);

            // With no sort column, the TEF list keeps the order the SettingsDto constructor
            // produced.
            if (!String.IsNullOrEmpty(rcd.sortByColumn))
            {
                // Column names are matched case-insensitively against the
                // TefDataColumns.FromClient constants. An unknown name leaves the list unsorted
                // rather than failing.
                if (rcd.sortByColumn.Equals(TefDataColumns.FromClient.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // ToList replaces the list with a sorted copy. Ordinal case-insensitive
                    // comparison puts "Alpha" before "beta" in ascending order, even though
                    // ordinal case-sensitive order would put "beta" after any uppercase name.
                    sdt.SettingsSite.TEFConfigurations.TefDataList = (rcd.isOrderByDesc ? sdt.SettingsSite.TEFConfigurations.TefDataList.OrderByDescending(t => t.Name, StringComparer.OrdinalIgnoreCase) : sdt.SettingsSite.TEFConfigurations.TefDataList.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)).ToList();
                }
                else if (rcd.sortByColumn.Equals(TefDataColumns.FromClient.IsDefault, StringComparison.OrdinalIgnoreCase))
                {
                    // IsDefault is ordered with its type's default comparer, without a string
                    // comparer.
                    sdt.SettingsSite.TEFConfigurations.TefDataList = (rcd.isOrderByDesc ? sdt.SettingsSite.TEFConfigurations.TefDataList.OrderByDescending(t => t.IsDefault) : sdt.SettingsSite.TEFConfigurations.TefDataList.OrderBy(t => t.IsDefault)).ToList();
                }
                else if (rcd.sortByColumn.Equals(TefDataColumns.FromClient.Language, StringComparison.OrdinalIgnoreCase))
                {
                    // Same pattern as the Name sort: ordinal, case-insensitive, descending when
                    // isOrderByDesc is set.
                    sdt.SettingsSite.TEFConfigurations.TefDataList = (rcd.isOrderByDesc ? sdt.SettingsSite.TEFConfigurations.TefDataList.OrderByDescending(t => t.Language, StringComparer.OrdinalIgnoreCase) : sdt.SettingsSite.TEFConfigurations.TefDataList.OrderBy(t => t.Language, StringComparer.OrdinalIgnoreCase)).ToList();
                }
                else if (rcd.sortByColumn.Equals(TefDataColumns.FromClient.LoginMode, StringComparison.OrdinalIgnoreCase))
                {
                    // Same ordinal, case-insensitive ordering applied to LoginMode.
                    sdt.SettingsSite.TEFConfigurations.TefDataList = (rcd.isOrderByDesc ? sdt.SettingsSite.TEFConfigurations.TefDataList.OrderByDescending(t => t.LoginMode, StringComparer.OrdinalIgnoreCase) : sdt.SettingsSite.TEFConfigurations.TefDataList.OrderBy(t => t.LoginMode, StringComparer.OrdinalIgnoreCase)).ToList();
                }
            }

            return sdt;
        }

        /** GetServerInfo **/
        public SettingsServerInfoDto GetServerInfo(HttpContext httpContext)
        {
            // No authorization call precedes this, so the information is produced for any request
            // that reaches the resolver.
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(httpContext);
            // Built from the site's name only to read ServerVersion below.
            SettingsSiteDto settings = new SettingsSiteDto(_configuration, currentSite.Name, _logger);

            // Null language and version values become empty strings. DefaultSite comes from the
            // catalog rather than the current site, and the license and custom-auth flags are read
            // from global state.
            SettingsServerInfoDto info = new SettingsServerInfoDto
            {
                SelectedLanguage = Localization.Current.GetPrimaryName() ?? string.Empty,
                ServerVersion = settings.ServerVersion ?? string.Empty,
                DefaultSite = CatalogAPI.Instance.GetDefaultSite().Name,
                isTEFPlusLicenseAllowed = SFSSettings.Instance.IsTefPlusAllowed,
                isPublicProjectLicenseAllowed = SFSSettings.Instance.IsPublicProjectAllowed,
                isCustomAuth = SGCustomMiddlewares.SGServerInit.USE_CUSTOM_AUTH
            };

            return info;
        }

        /** RestartServer **/
        internal bool RestartServer(RecordContext rcd)
        {
            /*********** AUTHORIZE *************/
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin);

            // Requires SuperAdmin. True is returned once this call returns; there is no other
            // outcome path here.
            SFSSettings.Instance.RestartServer();

            return true;
        }
    }
}

/*
 * Serves the reporting queries for the GraphQL layer: listing report types, paging through usage
 * statistics and system-operation messages, reading one message, and starting file exports of
 * either report kind. Each public method first checks the HTTP context through AuthServices for
 * SiteAdmin permission, and it returns an empty result that carries a localized error message if
 * that check fails. Data calls go to the StatisticsAPI or MessagesAPI singletons, scoped by the
 * current server site and the validated user. Their rows are then copied into DTOs. A
 * ReportsAPIException message is passed back to the client as is. Other exceptions are mostly
 * turned into a localized generic error.
 */
using AutoMapper.Execution;
using Catalog.MessagesAPI;
using Catalog.Model;
using Catalog.StatisticsAPI;
using HotChocolate;
using HotChocolate.Authorization;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.SGCustomMiddlewares;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization.Json;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Xml.Serialization;
using HotChocolate.Language;
using Microsoft.AspNetCore.Http;
namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    /// <summary>
    /// Resolver class whose methods each return a result DTO with an ErrorMessage field, so
    /// failures mostly reach the client as data rather than as GraphQL errors.
    /// </summary>
    public class QueryReport
    {

        private readonly MapperServices _mapperServices;

        public QueryReport(MapperServices mapperServices)
        {
            _mapperServices = mapperServices;


        }

        /// <summary>
        /// Builds the fixed list of report kinds the client can pick from. If the authorization
        /// call throws, it returns an empty list with the localized unauthorized message.
        /// </summary>
        internal ReportTypesDto GetReportTypes(RecordContext rcd)
        {
            var isAuthorized = true;
            var errorMessage = "";
            try
            {
                (CookieDetails Cookie, User olUser, UserPermissionType olResult, bool ValidationResult) validationRes = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);
                if (!validationRes.ValidationResult)
                {
                    var localizedValueValidationCheckCookie = "Validation_User_Unauthorized";
                    // Every localized text in this class uses the same fallback: if the key is
                    // missing from the current localization table, the raw key itself becomes the
                    // message.
                    errorMessage = Localization.Current.ContainsKey(localizedValueValidationCheckCookie) ? Localization.L._(localizedValueValidationCheckCookie) : localizedValueValidationCheckCookie;
                }
            }
            catch (Exception)
            {
                var localizedValueValidationCheckCookie = "Validation_User_Unauthorized";
                errorMessage = Localization.Current.ContainsKey(localizedValueValidationCheckCookie) ? Localization.L._(localizedValueValidationCheckCookie) : localizedValueValidationCheckCookie;
                // An exception during validation returns at once with an empty list, so no report
                // types are offered.
                return new ReportTypesDto
                {
                    ReportTypesDtoList = new List<ReportTypeDto>(),
                    ErrorMessage = errorMessage
                };
            }

            var finalReportTypesDtoList = new List<ReportTypeDto>();
            if (isAuthorized)
            {
                // The ids "data" and "system_operations" are constants the client sends back. The
                // display names are localized with the key as the fallback.
                finalReportTypesDtoList = new List<ReportTypeDto>
                {
                    new ReportTypeDto { Id = "data",  Name = Localization.Current.ContainsKey("Reports_Type_Data") ? Localization.L._("Reports_Type_Data") : "Reports_Type_Data"},
                    new ReportTypeDto { Id = "system_operations",  Name = Localization.Current.ContainsKey("Reports_Type_System_Operations") ? Localization.L._("Reports_Type_System_Operations") : "Reports_Type_System_Operations"}
                };
            }

            return new ReportTypesDto
            {
                ReportTypesDtoList = finalReportTypesDtoList,
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// Returns one page of statistics rows plus an optional summary. Paging, sorting, search
        /// text and the site-only scope are all taken from the RecordSearch argument and passed
        /// straight through to StatisticsAPI.
        /// </summary>
        public async Task<ReportsResultDto> GetReportsAsync(RecordSearch rcd)
        {
            try
            {
                (CookieDetails Cookie, User olUser, UserPermissionType olResult, bool ValidationResult) validationRes = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);
                if (!validationRes.ValidationResult)
                {
                    var localizedValueValidationCheckCookie = "Validation_User_Unauthorized";
                    var errorMessage = Localization.Current.ContainsKey(localizedValueValidationCheckCookie) ? Localization.L._(localizedValueValidationCheckCookie) : localizedValueValidationCheckCookie;
                    return new ReportsResultDto
                    {
                        ReportsDataDtoList = new List<ReportsDataDto>(),
                        SummaryDto = new ReportsSummaryDto(),
                        ErrorMessage = errorMessage
                    };
                }

                // A fresh Metadata object is built for each call. The same instance is handed to
                // the API and then returned to the client in the result.
                var metadata = GetReportsMetadata();
                // The server site is resolved from the request, and its catalog item scopes the
                // query.
                ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
                StatisticsResult reportsRes = new StatisticsResult();

                try
                {
                    // The null-conditional operator passes null as the user item when validation
                    // produced no user object, instead of throwing here.
                    reportsRes = await StatisticsAPI.Instance.GetReportsAsync(
                        rcd.searchString,
                        rcd.maxRecords,
                        rcd.skipRecords,
                        rcd.sortByColumn,
                        rcd.isOrderByDesc,
                        rcd.includeSummary,
                        rcd.currentSiteDataOnly,
                        metadata,
                        currentSite.CatalogItem,
                        validationRes.olUser?.CatalogItem);
                }
                catch (ReportsAPIException err)
                {
                    // Errors the reports API raises on purpose are shown to the client with their
                    // own message, and Metadata is left unset.
                    return new ReportsResultDto
                    {
                        ReportsDataDtoList = new List<ReportsDataDto>(),
                        SummaryDto = new ReportsSummaryDto(),
                        ErrorMessage = err.Message
                    };
                }
                catch (Exception)
                {
                    // Any other exception is rethrown, so the outer catch below logs it and
                    // replaces it with the generic localized message.
                    throw;
                }

                // With includeSummary false the summary is null. The unauthorized and error paths
                // instead return an empty ReportsSummaryDto, so clients must handle both shapes.
                var summaryDto = !rcd.includeSummary ? null : new ReportsSummaryDto
                {
                    NumOfRecords = reportsRes.Summary.NumOfRecords,
                    DataStreamed = reportsRes.Summary.DataStreamed,
                    DataUploaded = reportsRes.Summary.DataUploaded,
                    NumOfLayers = (int)reportsRes.Summary.NumOfLayers,
                    NumOfIPs = (int)reportsRes.Summary.NumOfIPs,
                    NumOfSessions = (int)reportsRes.Summary.NumOfSessionIds,
                    NumOfUsers = (int)reportsRes.Summary.NumOfUsers
                };

                // Each statistics row maps one to one onto a ReportsDataDto, so the output list
                // has as many entries as reportsRes.DataRows. Username and RequestIP are renamed
                // to UserName and UserIP.
                return new ReportsResultDto
                {
                    ReportsDataDtoList = reportsRes.DataRows.Select(x =>
                    {
                        return new ReportsDataDto
                        {
                            LayerId = x.LayerId,
                            LayerName = x.LayerName,
                            LayerType = x.LayerType,
                            Date = x.ExecutionDt,
                            ServiceType = x.ServiceType,
                            Size = x.Size,
                            ServerName = x.ServerName,
                            ServerIP = x.ServerIP,
                            DataSiteId = x.DataSiteId,
                            DataSiteName = x.DataSiteName,
                            UserSiteId = x.UserSiteId,
                            UserSiteName = x.UserSiteName,
                            GroupId = x.GroupId,
                            GroupName = x.GroupName,
                            UserId = x.UserId,
                            UserName = x.Username,
                            UserIP = x.RequestIP,
                            SessionId = x.SessionId,
                            IsPublicProject = x.IsPublicProject,
                            PublicProjectId = x.PublicProjectId,
                            PublicProjectName = x.PublicProjectName
                        };
                    }).ToList(),
                    SummaryDto = summaryDto,
                    Metadata = metadata,
                    ErrorMessage = null
                };

            }
            catch (Exception err)
            {
                // Catches everything from validation onward that was not handled above. It writes
                // the exception text to the console, and the client only sees the localized
                // generic error.
                var localizedValueError = "Reports_Get_Generic_Error";
                var errorMessage = Localization.Current.ContainsKey(localizedValueError) ? Localization.L._(localizedValueError) : localizedValueError;
                Console.WriteLine($"Error in GetReportsAsync: {err.Message}");
                return new ReportsResultDto
                {
                    ReportsDataDtoList = new List<ReportsDataDto>(),
                    SummaryDto = new ReportsSummaryDto(),
                    ErrorMessage = errorMessage,
                    Metadata = null
                };
            }
        }

        /// <summary>
        /// Same flow as GetReportsAsync, but it reads system-operation messages from MessagesAPI
        /// with the operations metadata. The summary here carries only a record count.
        /// </summary>
        public async Task<ReportsSystemOperationsResultDto> GetSystemOperationsReportsAsync(RecordSearch rcd)
        {
            try
            {
                (CookieDetails Cookie, User olUser, UserPermissionType olResult, bool ValidationResult) validationRes = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);
                if (!validationRes.ValidationResult)
                {
                    var localizedValueValidationCheckCookie = "Validation_User_Unauthorized";
                    var errorMessage = Localization.Current.ContainsKey(localizedValueValidationCheckCookie) ? Localization.L._(localizedValueValidationCheckCookie) : localizedValueValidationCheckCookie;
                    return new ReportsSystemOperationsResultDto
                    {
                        ReportsSystemOperationsDtoList = new List<ReportsSystemOperationsDto>(),
                        SummaryDto = new ReportsSummaryDto(),
                        ErrorMessage = errorMessage
                    };
                }

                // This metadata lists the enums that describe messages (level, operation type,
                // operation and permission type) rather than the statistics enums.
                var metadata = GetSystemOperationsMetadata();

                ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
                MessagesResult operationsRes = new MessagesResult();
                try
                {
                    // Takes the same paging, sorting, summary and scope arguments as the
                    // statistics query, in the same order.
                    operationsRes = await MessagesAPI.Instance.GetMessagesAsync(
                        rcd.searchString,
                        rcd.maxRecords,
                        rcd.skipRecords,
                        rcd.sortByColumn,
                        rcd.isOrderByDesc,
                        rcd.includeSummary,
                        rcd.currentSiteDataOnly,
                        metadata,
                        currentSite.CatalogItem,
                        validationRes.olUser?.CatalogItem);

                }
                catch (ReportsAPIException err)
                {
                    return new ReportsSystemOperationsResultDto
                    {
                        ReportsSystemOperationsDtoList = new List<ReportsSystemOperationsDto>(),
                        SummaryDto = new ReportsSummaryDto(),
                        ErrorMessage = err.Message
                    };
                }
                catch (Exception)
                {
                    throw;
                }

                // Only NumOfRecords is filled. The other summary fields keep their defaults.
                var summaryDto = !rcd.includeSummary ? null : new ReportsSummaryDto
                {
                    NumOfRecords = operationsRes.Summary.NumOfRecords
                };

                return new ReportsSystemOperationsResultDto
                {
                    ReportsSystemOperationsDtoList = operationsRes.DataRows.Select(x =>
                    {
                        // SeenByUser is true when the user's last seen message id is at least this
                        // row's id. For example, with LastSeenMessageId 120, row 118 is seen and
                        // row 125 is not.
                        return new ReportsSystemOperationsDto
                        {
                            Id = x.Id,
                            Date = x.Date,
                            TargetSiteName = x.TargetSiteName,
                            OperatorGroupName = x.OperatorGroupName,
                            OperatorUserName = x.OperatorUsername,
                            OperatorUserRole = x.OperatorUserRole,
                            Severity = x.Severity,
                            OperationType = x.OperationType,
                            Operation = x.Operation,
                            ServerName = x.ServerName,
                            ServerIP = x.ServerIP,
                            Title = x.MessageTitle,
                            SeenByUser = x.LastSeenMessageId >= x.Id,
                        };
                    }).ToList(),
                    SummaryDto = summaryDto,
                    Metadata = metadata,
                    ErrorMessage = null
                };

            }
            catch (Exception err)
            {
                // Same handling as the statistics query: log to the console, return an empty list
                // and an empty summary, and leave Metadata unset.
                var localizedValueError = "Reports_Get_Generic_Error";
                var errorMessage = Localization.Current.ContainsKey(localizedValueError) ? Localization.L._(localizedValueError) : localizedValueError;
                Console.WriteLine($"Error in GetReportsAsync: {err.Message}");
                return new ReportsSystemOperationsResultDto
                {
                    ReportsSystemOperationsDtoList = new List<ReportsSystemOperationsDto>(),
                    SummaryDto = new ReportsSummaryDto(),
                    ErrorMessage = errorMessage
                };
            }
        }

        /// <summary>
        /// Fetches one message's title and body by id for the current site and user. Unlike the
        /// other methods it has no outer try, so validation or site lookup failures propagate to
        /// the caller.
        /// </summary>
        public async Task<MessageReportDto> GetMessageReportsByIdAsync(RecordEntityId rcd)
        {
            (CookieDetails Cookie, User olUser, UserPermissionType olResult, bool ValidationResult) validationRes = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);
            if (!validationRes.ValidationResult)
            {
                var localizedValueValidationCheckCookie = "Validation_User_Unauthorized";
                var errorMessage = Localization.Current.ContainsKey(localizedValueValidationCheckCookie) ? Localization.L._(localizedValueValidationCheckCookie) : localizedValueValidationCheckCookie;
                // On failed validation, Title and Message are empty strings rather than null.
                return new MessageReportDto
                {
                    Title = "",
                    Message = "",
                    ErrorMessage = errorMessage
                };
            }

            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            var messageResult = new SingleMessageResult();

            try
            {
                // The argument order here is site, user, id, which differs from the search calls.
                messageResult = await MessagesAPI.Instance.GetSingleMessageAsync(
                    currentSite.CatalogItem,
                    validationRes.olUser?.CatalogItem,
                    rcd.id);
            }
            catch (ReportsAPIException err)
            {
                return new MessageReportDto
                {
                    Title = "",
                    Message = "",
                    ErrorMessage = err.Message
                };
            }
            catch (Exception)
            {
                // Rethrown exceptions leave this method unhandled and reach the GraphQL execution
                // pipeline.
                throw;
            }

            // On success, ErrorMessage is an empty string, where the search and export methods use
            // null.
            return new MessageReportDto
            {
                Title = messageResult.MessageTitle,
                Message = messageResult.Message,
                ErrorMessage = ""
            };
        }

        /// <summary>
        /// Starts a statistics export into a per-site folder and returns an export id plus a
        /// relative URL for polling its status. No rows are returned here.
        /// </summary>
        public async Task<ExportReportsResultDto> ExportReportsAsync(RecordSearch rcd)
        {
            try
            {
                (CookieDetails Cookie, User olUser, UserPermissionType olResult, bool ValidationResult) validationRes = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);

                if (!validationRes.ValidationResult)
                {
                    var localizedValueValidationCheckCookie = "Validation_User_Unauthorized";
                    var errorMessage = Localization.Current.ContainsKey(localizedValueValidationCheckCookie) ? Localization.L._(localizedValueValidationCheckCookie) : localizedValueValidationCheckCookie;

                    return new ExportReportsResultDto
                    {
                        ExportId = null,
                        ExportStatusUrl = null,
                        ErrorMessage = errorMessage
                    };
                }

                var metadata = GetReportsMetadata();
                ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
                StatisticsExportResult exportResult = new StatisticsExportResult();

                var siteNameLower = currentSite.Name.ToLower();
                // The folder name is the lowercased site name, an underscore and the site catalog
                // id. For example, site "Main" with id 7 gives "main_7" under the reports exports
                // folder.
                var exportsPath = Path.Combine(SGServerInit.ExportsReportsFolder, $"{siteNameLower}_{currentSite.CatalogItem.Id}");
                // Directory.CreateDirectory does nothing if the folder already exists, so repeated
                // exports share the same per-site folder.
                Directory.CreateDirectory(exportsPath);

                try
                {
                    // Only the search text and the site-only flag are passed. Paging, sorting and
                    // summary options from the request are not sent to the export.
                    exportResult = await StatisticsAPI.Instance.ExportReports(
                        exportsPath,
                        rcd.searchString,
                        rcd.currentSiteDataOnly,
                        metadata,
                        currentSite.CatalogItem,
                        validationRes.olUser?.CatalogItem);
                }
                catch (ReportsAPIException err)
                {
                    return new ExportReportsResultDto
                    {
                        ExportId = null,
                        ExportStatusUrl = null,
                        ErrorMessage = err.Message
                    };
                }
                catch (Exception)
                {
                    throw;
                }

                // The status URL keeps the site name's original case, unlike the folder name. For
                // example: "/Main/api/v1/export/reports/status/" followed by the export id.
                var exportsUrlPath = "/" + currentSite.Name + "/api/v1/export/reports/status/" + exportResult.ExportId;
                return new ExportReportsResultDto
                {
                    ExportId = exportResult.ExportId,
                    ExportStatusUrl = exportsUrlPath,
                    ErrorMessage = null
                };
            }
            catch (Exception err)
            {
                // Any unexpected failure, including folder creation, yields null ids and the
                // localized generic error.
                var localizedValueError = "Reports_Get_Generic_Error";
                var errorMessage = Localization.Current.ContainsKey(localizedValueError) ? Localization.L._(localizedValueError) : localizedValueError;
                Console.WriteLine($"Error in ExportReports: {err.Message}");
                return new ExportReportsResultDto
                {
                    ExportId = null,
                    ExportStatusUrl = null,
                    ErrorMessage = errorMessage
                };
            }


        }

        /// <summary>
        /// Mirrors ExportReportsAsync for system-operation messages, using MessagesAPI, the
        /// operations metadata and a separate exports folder and status route.
        /// </summary>
        public async Task<ExportSystemOperationsResultDto> ExportSystemOperationsAsync(RecordSearch rcd)
        {

            try
            {
                (CookieDetails Cookie, User olUser, UserPermissionType olResult, bool ValidationResult) validationRes = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);

                if (!validationRes.ValidationResult)
                {
                    var localizedValueValidationCheckCookie = "Validation_User_Unauthorized";
                    var errorMessage = Localization.Current.ContainsKey(localizedValueValidationCheckCookie) ? Localization.L._(localizedValueValidationCheckCookie) : localizedValueValidationCheckCookie;

                    return new ExportSystemOperationsResultDto
                    {
                        ExportId = null,
                        ExportStatusUrl = null,
                        ErrorMessage = errorMessage
                    };
                }

                var metadata = GetSystemOperationsMetadata();
                ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
                MessagesExportResult exportResult = new MessagesExportResult();

                var siteNameLower = currentSite.Name.ToLower();
                // The folder name follows the same lowercased "site_id" pattern, but under the
                // system-operations exports root.
                var exportsPath = Path.Combine(SGServerInit.ExportsSystemOperationsFolder, $"{siteNameLower}_{currentSite.CatalogItem.Id}");
                Directory.CreateDirectory(exportsPath);

                try
                {
                    exportResult = await MessagesAPI.Instance.ExportMessages(
                        exportsPath,
                        rcd.searchString,
                        rcd.currentSiteDataOnly,
                        metadata,
                        currentSite.CatalogItem,
                        validationRes.olUser?.CatalogItem);
                }
                catch (ReportsAPIException err)
                {
                    return new ExportSystemOperationsResultDto
                    {
                        ExportId = null,
                        ExportStatusUrl = null,
                        ErrorMessage = err.Message
                    };
                }
                catch (Exception)
                {
                    throw;
                }

                // Same URL shape as the statistics export, with the "systemoperations" segment in
                // place of "reports".
                var exportsUrlPath = "/" + currentSite.Name + "/api/v1/export/systemoperations/status/" + exportResult.ExportId;
                return new ExportSystemOperationsResultDto
                {
                    ExportId = exportResult.ExportId,
                    ExportStatusUrl = exportsUrlPath,
                    ErrorMessage = null
                };
            }
            catch (Exception err)
            {
                var localizedValueError = "Reports_Get_Generic_Error";
                var errorMessage = Localization.Current.ContainsKey(localizedValueError) ? Localization.L._(localizedValueError) : localizedValueError;
                Console.WriteLine($"Error in ExportReports: {err.Message}");
                return new ExportSystemOperationsResultDto
                {
                    ExportId = null,
                    ExportStatusUrl = null,
                    ErrorMessage = errorMessage
                };
            }
        }

        /// <summary>
        /// Builds a new Metadata for statistics queries and exports, filled by the shared helper
        /// for the spatial item type and service type enums. It is static, so the export and search
        /// paths can share it without an instance.
        /// </summary>
        public static Metadata GetReportsMetadata()
        {
            var metadata = new Metadata();

            SharedFunctions.AddAdditionalToEnumMetadata<SpatialItemType>(metadata);
            SharedFunctions.AddAdditionalToEnumMetadata<SGServiceType>(metadata);

            return metadata;
        }


        /// <summary>
        /// Builds a new Metadata for message queries and exports from four enums. Both the search
        /// and export paths for system operations call it, so they describe the same value sets.
        /// </summary>
        public static Metadata GetSystemOperationsMetadata()
        {
            var metadata = new Metadata();

            SharedFunctions.AddAdditionalToEnumMetadata<MessageLevel>(metadata);
            SharedFunctions.AddAdditionalToEnumMetadata<OperationTypeEnum>(metadata);
            SharedFunctions.AddAdditionalToEnumMetadata<OperationEnum>(metadata);
            SharedFunctions.AddAdditionalToEnumMetadata<UserPermissionType>(metadata);

            return metadata;
        }

    }
}

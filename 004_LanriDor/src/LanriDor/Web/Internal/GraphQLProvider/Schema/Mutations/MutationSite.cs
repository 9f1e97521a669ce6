/*
 * Creates, updates and deletes catalog sites for the GraphQL layer, and each operation returns a
 * SiteActionResultDto that pairs per-site ActionResultDto outcomes with any resulting SiteDto
 * records. Each method first authorizes the caller through AuthServices.ValidateAndAuthorize with
 * SiteAdmin permission and resolves the current server site from the HTTP context. The batch
 * methods take both from the first record only. Outcomes are written to MessagesAPI as audit
 * messages that name the current site and the calling user. Their titles and messages are
 * localized, with English text or the raw key used when a localization key is missing.
 */
using Catalog.MessagesAPI;
using Catalog.Model;
using LanriDor.Settings;
using HotChocolate.Types;
using Microsoft.Extensions.Logging;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Catalog.API;
using LanriDor.Security;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
    /// <summary>
    /// Holds the site mutation logic on a HotChocolate ObjectType. The methods are internal, so
    /// other code in the assembly calls them with request records that carry the HTTP context.
    /// </summary>
    public class MutationSite : ObjectType
    {
        /// <summary>
        /// The constructor stores these injected collaborators. In the code shown, only the logger
        /// and the mapper are used.
        /// </summary>
        private readonly ILogger<MutationSite> _logger;
        private readonly MapperServices _mapperServices;
        private readonly QueryDataSource _queryDataSource;
        private readonly MutationUser _mutationUser;
        private readonly MutationGroup _mutationGroup;

        public MutationSite(ILogger<MutationSite> logger, MapperServices mapperServices, QueryDataSource queryDataSource, MutationUser mutationUser, MutationGroup mutationGroup)
        {
            _logger = logger;
            _mapperServices = mapperServices;
            _queryDataSource = queryDataSource;
            _mutationUser = mutationUser;
            _mutationGroup = mutationGroup;
        }

        /// <summary>
        /// Handles a single site. The name is checked for validity, then against reserved words,
        /// then against existing sites. If the new site is to be the default, the current default
        /// is cleared first; then the site is added and settings are reloaded. The result has
        /// exactly one ActionResultDto and at most one SiteDto.
        /// </summary>
        internal async Task<SiteActionResultDto> CreateSiteAsync(RecordSiteInputDto rcd)
        {
            List<ActionResultDto> actionResults = new List<ActionResultDto>();
            List<SiteDto> createdSiteList = new List<SiteDto>();

            // Authorization comes before any validation, so an unauthorized caller never reaches
            // the site checks. The returned user's CatalogItem is attached to every audit message
            // below.
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin, true);
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            // The title and message start as failure text. Each failure path appends its reason to
            // the message, and the success path replaces both strings.
            string title = Localization.Current.ContainsKey("Log_Site_Creation_Failed_Title") ? Localization.L._("Log_Site_Creation_Failed_Title") : "Site Creation Failed";
            // The English fallback ends in "Reason: " so that appending an error reads as one
            // sentence. For example, for a site named north with an invalid name and no keys
            // present, the message becomes "...create the site 'north'. Reason:
            // Entity_Site_Name_Invalid".
            string message = Localization.Current.ContainsKey("Log_Site_Creation_Failed_Message") ? Localization.L._("Log_Site_Creation_Failed_Message", rcd.siteInputDto.Name) : "An error occurred while trying to create the site '" + rcd.siteInputDto.Name + "'. Reason: ";

            // The result starts as a success keyed by the requested name, and each failing branch
            // flips it. The early-return branches add it themselves; every other path adds it once
            // at the end.
            var actionResult = new ActionResultDto { ErrorMessage = string.Empty, SuccessStatus = true, Key = rcd.siteInputDto.Name };
            // The name and reserved-word checks run outside the try block, so an exception thrown
            // there is not turned into an ActionResultDto.
            if (!SharedFunctions.ValidateNames<CatalogSite>(rcd.siteInputDto.Name))
            {
                actionResult.SuccessStatus = false;
                string key = "Entity_Site_Name_Invalid";
                actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                actionResults.Add(actionResult);
                message += actionResult.ErrorMessage;
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                return new SiteActionResultDto
                {
                    ActionResultDtoList = actionResults,
                    SiteDtoList = createdSiteList
                };
            }
            if (Lists.ReservedWords.Contains(rcd.siteInputDto.Name))
            {
                actionResult.SuccessStatus = false;
                string key = "Entity_Site_Name_Restricted";
                actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                actionResults.Add(actionResult);
                message += actionResult.ErrorMessage;
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                return new SiteActionResultDto
                {
                    ActionResultDtoList = actionResults,
                    SiteDtoList = createdSiteList
                };
            }

            var inputDto = rcd.siteInputDto;

            try
            {
                // The duplicate lookup sits inside the try, so a failed lookup is reported through
                // the catch block rather than thrown to the caller.
                var s = await ApiSite.GetSiteAsync(rcd.siteInputDto.Name);
                if (s != null)
                {
                    actionResult.SuccessStatus = false;
                    string key = "Entity_Site_Name_AlreadyExists";
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    actionResults.Add(actionResult);
                    message += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    return new SiteActionResultDto
                    {
                        ActionResultDtoList = actionResults,
                        SiteDtoList = createdSiteList
                    };
                }

                // The existing default is cleared only when IsDefault is explicitly true, which
                // keeps at most one default site. This update is saved before AddSiteAsync, so if
                // the add later throws, the previous default stays cleared.
                if (inputDto.IsDefault.HasValue)
                {
                    if (inputDto.IsDefault.Value)
                    {
                        CatalogSite defaultSite = await ApiSite.GetDefaultSiteAsync();
                        if (defaultSite != null)
                        {
                            defaultSite.IsDefault = false;
                            await ApiSite.UpdateSiteAsync(defaultSite);
                        }
                    }
                }
                // A missing expiration date is stored as DateTime.MinValue before mapping, so the
                // mapper always receives a value.
                if (inputDto.ExpirationDate == null)
                {
                    inputDto.ExpirationDate = DateTime.MinValue;
                }
                var catalogSite = _mapperServices.MapSiteInputDtoToCatalogSite(inputDto);
                await ApiSite.AddSiteAsync(catalogSite);
                // The settings singleton is told about the new site and then fully reloaded, so it
                // includes the new site before the response is built.
                SFSSettings.Instance.InitNewSite(catalogSite);
                SFSSettings.Instance.LoadAllSettings();
                var siteDto = _mapperServices.MapCatalogSiteToSiteDto(catalogSite);

                // If mapping yields no DTO, the add is still reported as a failure with
                // Site_NotFound. The SiteDto list stays empty, and the result is added after the
                // try block.
                if (siteDto == null)
                {
                    actionResult.SuccessStatus = false;
                    string key = "Site_NotFound";
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    message += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }
                else
                {
                    createdSiteList.Add(siteDto);
                    title = Localization.Current.ContainsKey("Log_Site_Creation_Title") ? Localization.L._("Log_Site_Creation_Title") : "Site Creation Successful";
                    // The localized success message is built with string.Format, so the resource
                    // text is expected to hold a {0} placeholder for the site name.
                    message = Localization.Current.ContainsKey("Log_Site_Creation_Message") ? string.Format(Localization.L._("Log_Site_Creation_Message"), siteDto.Name) : "A new site has been created successfully. Site Name: " + siteDto.Name;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.AddSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }
            }
            catch (Exception ex)
            {
                actionResult.SuccessStatus = false;
                // The raw exception message goes back to the client and into the audit message,
                // and its source is written only to the log.
                actionResult.ErrorMessage = ex.Message;
                _logger.LogError("CreateSite. Exception Message: {0}, Exception Source: {1}", ex.Message, ex.Source);
                message += actionResult.ErrorMessage;
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
            }
            actionResults.Add(actionResult);
            return new SiteActionResultDto
            {
                ActionResultDtoList = actionResults,
                SiteDtoList = createdSiteList
            };
        }

        /// <summary>
        /// Processes each record on its own: a failed record sets its own ActionResultDto and the
        /// loop continues. The list must hold at least one record, because rcdList[0] supplies the
        /// HTTP context for authorization.
        /// </summary>
        internal async Task<SiteActionResultDto> UpdateSitesAsync(List<RecordSiteInputDto> rcdList)
        {
            List<ActionResultDto> actionResults = new List<ActionResultDto>();
            List<SiteDto> siteDtoList = new List<SiteDto>();

            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin, true);
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);

            foreach (RecordSiteInputDto rcd in rcdList)
            {
                bool isValid = true;
                var actionResult = new ActionResultDto { ErrorMessage = string.Empty, SuccessStatus = true, Key = rcd.siteInputDto.Name };
                string title = Localization.Current.ContainsKey("Log_Site_Update_Failed_Title") ? Localization.L._("Log_Site_Update_Failed_Title") : "Site Update Failed";
                string message = Localization.Current.ContainsKey("Log_Site_Update_Failed_Message") ? string.Format(Localization.L._("Log_Site_Update_Failed_Message"), rcd.siteInputDto.Name) : "An error occurred while trying to update the site '" + rcd.siteInputDto.Name + "'. Reason: ";

                // These limits are also passed into the localized error text through
                // string.Format. For example, a 60-character description yields the
                // description-too-long message formatted with 50.
                int descMaxLength = 50;
                int nameMaxLength = 20;
                // The site is found by the name in the input, so the name identifies which site is
                // updated. The checks below form an else-if chain, so only the first failing rule
                // is reported.
                var catalogSite = await ApiSite.GetSiteAsync(rcd.siteInputDto.Name, false);
                if (catalogSite == null)
                {
                    string key = "Entity_Site_NotExists";
                    string errMsg = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = errMsg;
                    isValid = false;
                    message += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }
                else if (rcd.siteInputDto.Description.Length > descMaxLength)
                {
                    string key = "Entity_Site_Description_TooLong";
                    string msg = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    actionResult.ErrorMessage = string.Format(msg, descMaxLength);
                    actionResult.SuccessStatus = false;
                    isValid = false;
                    message += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }
                else if (rcd.siteInputDto.Name.Length > nameMaxLength)
                {
                    string key = "Entity_Site_Name_TooLong";
                    string msg = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    actionResult.ErrorMessage = string.Format(msg, nameMaxLength);
                    actionResult.SuccessStatus = false;
                    isValid = false;
                    message += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }        
                else if (catalogSite.IsDefault)
                {
                    if (rcd.siteInputDto.IsDefault == false)
                    {
                        string key = "Entity_Site_CannotUpdateDefaultSiteToNonDefault";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                        actionResult.SuccessStatus = false;
                        isValid = false;
                        message += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                }

                if (isValid)
                {
                    try
                    {
                        // The mapper writes the input values onto the fetched entity in place.
                        // That same instance is then saved and mapped back to the returned DTO.
                        _mapperServices.MapSiteInputDtoToCatalogSite(rcd.siteInputDto, catalogSite);
                        await ApiSite.UpdateSiteAsync(catalogSite);
                        var siteDto = _mapperServices.MapCatalogSiteToSiteDto(catalogSite);
                        siteDtoList.Add(siteDto);
                        title = Localization.Current.ContainsKey("Log_Site_Update_Title") ? Localization.L._("Log_Site_Update_Title") : "Site Update Successful";
                        message = Localization.Current.ContainsKey("Log_Site_Update_Message") ? string.Format(Localization.L._("Log_Site_Update_Message"), siteDto.Name) : "The site '" + siteDto.Name + "' was successfully updated.";
                        MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message, ex.Source);
                        actionResult.SuccessStatus = false;
                        // The client gets a fixed text here, and the exception details go only to
                        // the log.
                        actionResult.ErrorMessage = $"Error updating site.";
                        message += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                }
                // Each record adds exactly one result, so ActionResultDtoList follows the input
                // order one-to-one.
                actionResults.Add(actionResult);
            }
            return new SiteActionResultDto
            {
                ActionResultDtoList = actionResults,
                SiteDtoList = siteDtoList
            };
        }

        /// <summary>
        /// Deletes each named site independently and reports per-site outcomes. SiteDtoList is
        /// always empty in the result. As with updates, the first record supplies the HTTP context,
        /// so the list must not be empty.
        /// </summary>
        internal async Task<SiteActionResultDto> DeleteSitesAsync(List<RecordSiteName> rcdList)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin, true);
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);


            List<ActionResultDto> actionResults = new List<ActionResultDto>();

            foreach (RecordSiteName rcd in rcdList)
            {
                bool isValid = true;
                var actionResult = new ActionResultDto { ErrorMessage = string.Empty, SuccessStatus = true, Key = rcd.siteName};

                string title = Localization.Current.ContainsKey("Log_Site_Deletion_Failed_Title") ? Localization.L._("Log_Site_Deletion_Failed_Title") : "Site Deletion Failed";
                string message = Localization.Current.ContainsKey("Log_Site_Deletion_Failed_Message") ? string.Format(Localization.L._("Log_Site_Deletion_Failed_Message"), rcd.siteName) : "An error occurred while trying to delete the site '" + rcd.siteName + "'. Reason: ";
                var catalogSite = await ApiSite.GetSiteAsync(rcd.siteName, false);
                // The key is shared across branches; in the failure branch below it holds the
                // message returned by the delete call.
                string key;
                if (catalogSite == null)
                {
                    actionResult.SuccessStatus = false;
                    key = "Entity_Site_NotExists";
                    string errMsg = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                    actionResult.ErrorMessage = errMsg;
                    isValid = false;
                    message += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                }

                if (isValid)
                {
                    try
                    {
                        // The site the request is managing cannot be deleted. This branch adds its
                        // result itself and continues, because the continue skips the shared add
                        // at the end of the loop; no audit message is written for this case.
                        if (currentSite.CatalogItem.Id == catalogSite?.Id)
                        {
                            actionResult.SuccessStatus = false;
                            key = "Entity_Site_CannotDeleteManagedSite";
                            actionResult.ErrorMessage = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                            actionResults.Add(actionResult);
                            continue;
                        }
                        // The acting admin is looked up within the current site by the cookie's
                        // username and permission type, and is passed along to the delete call.
                        var adminUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, cookieDetails.user.Username, cookieDetails.userPermissionType);
                        // The delete returns a message and a success flag rather than throwing for
                        // expected failures.
                        var (Message, Success) = await ApiSite.DeleteSiteAsync(catalogSite, adminUser);
                        if (!Success)
                        {
                            actionResult.SuccessStatus = false;
                            // The returned message is treated as a localization key. If no
                            // translation exists, it is shown as returned.
                            key = Message;
                            string errMsg = Localization.Current.ContainsKey(key) ? Localization.L._(key) : key;
                            actionResult.ErrorMessage = errMsg;
                            message += actionResult.ErrorMessage;
                            MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                        }
                        else
                        {
                            title = Localization.Current.ContainsKey("Log_Site_Deletion_Title") ? Localization.L._("Log_Site_Deletion_Title") : "Site Deletion Successful";
                            message = Localization.Current.ContainsKey("Log_Site_Deletion_Message") ? string.Format(Localization.L._("Log_Site_Deletion_Message"), rcd.siteName) : "The site '" + rcd.siteName + "' was successfully deleted.";
                            MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        actionResult.SuccessStatus = false;
                        actionResult.ErrorMessage = ex.Message;
                        // Source can be null, so the null-conditional operator keeps the logging
                        // call from throwing inside the catch block.
                        _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message.ToString(), ex.Source?.ToString());
                        message += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteSite, currentSite.CatalogItem, cookieDetails.user.CatalogItem);
                    }
                }
                // This adds the one result for every record that did not take the managed-site
                // continue branch.
                actionResults.Add(actionResult);
            }
            return new SiteActionResultDto
            {
                ActionResultDtoList = actionResults,
                SiteDtoList = new List<SiteDto>()
            };
        }
    }
}

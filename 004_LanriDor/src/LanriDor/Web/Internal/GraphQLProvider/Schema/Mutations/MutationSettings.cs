/*
 * Handles the admin mutations that change site settings and per-site TEF configuration records.
 * UpdateSettings, DeleteTefData, DeleteSettings and UpdateSettingsTefData each authorize the
 * caller against a minimum role and resolve the current ServerSite from the request's HttpContext.
 * They then validate the input, change data through CatalogAPI or the settings DTOs, and return an
 * ActionResultDto carrying SuccessStatus and ErrorMessage. Most outcomes are also written to
 * MessagesAPI, tagged with the site and user catalog items. Localized texts are looked up by key,
 * with a built-in fallback when the key is missing. UpdateSettingsTefData hands creation to
 * InsertTef and edits to UpdateTef, and both build the stored JSON with TefDataToJsonObject.
 */
using Catalog.Model;
using Catalog.MessagesAPI;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using HotChocolate.Types;

using static Catalog.Model.CatalogAPI;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
    /// <summary>
    /// Exposed as a HotChocolate ObjectType. The mutation logic lives in internal methods that take
    /// a record holding the HttpContext plus the input DTO.
    /// </summary>
    public class MutationSettings : ObjectType
    {
        /// <summary>
        /// Used only inside catch blocks, to log the exception message and its source.
        /// </summary>
        private readonly ILogger<MutationSettings> _logger;
        private readonly MapperServices _mapperServices;
        private readonly QueryLogic _queryLogic;
        /// <summary>
        /// Static, so one lock object is shared by every instance in the process. Only
        /// UpdateSettings takes it, so two settings updates never run their validate, apply and
        /// save sequence at the same time.
        /// </summary>
        private static readonly object _serversAllowedLock = new object();

        /// <summary>
        /// Stores the injected services. Nothing here calls into them, so construction has no side
        /// effects.
        /// </summary>
        public MutationSettings(
            ILogger<MutationSettings> logger,
            MapperServices mapperServices,
            QueryLogic queryLogic
        )
        {
            _logger = logger;
            _mapperServices = mapperServices;
            _queryLogic = queryLogic;
        }

        /// <summary>
        /// Requires at least SiteAdmin. When global input is present it is validated against the
        /// file system first. Site settings are then applied, global settings are applied only for
        /// SuperAdmin, and everything is persisted. Only the save and its success message are
        /// inside the try, so exceptions from ApplySettings or from authorization reach the caller
        /// instead of becoming an ActionResultDto.
        /// </summary>
        internal ActionResultDto UpdateSettings(RecordSettingsInputDto rcd)
        {
            // The lock also covers authorization and validation. A slow file-system check
            // therefore holds up other settings updates.
            lock (_serversAllowedLock)
            {
                (CookieDetails cookieDetails, User userDetails, UserPermissionType currentUserRole, bool validPassword) =
                    AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin, true);

                // The site's CatalogItem tags every message written below, and its Name and Id
                // select which site's settings are applied and saved.
                ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

                // One title serves both the validation failures and the save exception, so both
                // appear under the same heading in the message log.
                string errMessageTitle = Localization.Current.ContainsKey("Log_Settings_Update_Failed_Title")
                    ? Localization.L._("Log_Settings_Update_Failed_Title")
                    : "Settings Update Failed";
                ActionResultDto actionResult = new ActionResultDto();

                SettingsInputDto settings = rcd.settingInputDto;
                string errMessage = string.Empty;
                // The file and folder checks run only when global input was sent. A request with
                // only site settings skips them entirely.
                if (settings.SettingsGlobalInput != null)
                {
                    SettingsGlobalInputDto globalInput = settings.SettingsGlobalInput;
                    // File.Exists returns false for a null or empty path, so an unset
                    // SGServicesSource fails here before DataLocation is looked at. The checks run
                    // in order and only the first failure is reported.
                    if (!System.IO.File.Exists(globalInput.SGServicesSource))
                    {
                        errMessage = Localization.Current.ContainsKey("Settings_SGServicesSourceNotExist")
                            ? Localization.L._("Settings_SGServicesSourceNotExist")
                            : "SG Services configuration file does not exist";
                    }
                    else if (string.IsNullOrEmpty(globalInput.DataLocation))
                    {
                        errMessage = Localization.Current.ContainsKey("Settings_CacheFolderEmpty")
                            ? Localization.L._("Settings_CacheFolderEmpty")
                            : "Cache directory cannot be empty";
                    }
                    else if (!string.IsNullOrEmpty(globalInput.DataLocation) &&
                        !System.IO.Directory.Exists(globalInput.DataLocation))
                    {
                        // The empty case was handled by the previous branch, so this one only
                        // catches a non-empty path that is not an existing directory. For example,
                        // DataLocation "D:\cache" with no such folder ends up here.
                        errMessage = Localization.Current.ContainsKey("Settings_CacheFolderNotExist")
                            ? Localization.L._("Settings_CacheFolderNotExist")
                            : "Cache directory does not exist";
                    }

                    // A non-empty errMessage means exactly one check failed. The error is logged
                    // and returned before any ApplySettings call, so nothing changes on disk or in
                    // memory.
                    if (!string.IsNullOrEmpty(errMessage))
                    {
                        actionResult.ErrorMessage = errMessage;
                        actionResult.SuccessStatus = false;

                        MessagesAPI.Instance.AddMessage(
                            MessageLevel.Error,
                            errMessageTitle,
                            errMessage,
                            OperationTypeEnum.Admin,
                            OperationEnum.EditSettings,
                            currentSite.CatalogItem,
                            userDetails.CatalogItem);

                        return actionResult;
                    }
                }

                // errMessage is reused as the prefix for a save failure. The catch block appends
                // the exception text to this "Reason: " sentence.
                errMessage = Localization.Current.ContainsKey("Log_Settings_Update_Failed_Message")
                    ? Localization.L._("Log_Settings_Update_Failed_Message")
                    : "An error occurred while trying to update the settings. Reason: ";

                // Apply settings
                settings.SettingsSiteInput.ApplySettings(currentSite.CatalogItem.Name);

                // A SiteAdmin's global input has passed the file checks above but is not applied
                // here. The request still reports success if the site settings save.
                if (settings.SettingsGlobalInput != null && currentUserRole == UserPermissionType.SuperAdmin)
                {
                    settings.SettingsGlobalInput.ApplySettings();
                }

                // Only persistence and the success message are guarded. At this point the
                // in-memory settings have already been changed by the ApplySettings calls above.
                try
                {
                    // Persist settings
                    SettingsInputDto.SaveSettings(currentSite.CatalogItem.Id);

                    // An empty string, not null, marks success in ErrorMessage.
                    actionResult.ErrorMessage = "";
                    actionResult.SuccessStatus = true;

                    string successTitle = Localization.Current.ContainsKey("Log_Settings_Update_Title")
                        ? Localization.L._("Log_Settings_Update_Title")
                        : "Settings Update Successful";

                    string successMessage = Localization.Current.ContainsKey("Log_Settings_Update_Message")
                        ? Localization.L._("Log_Settings_Update_Message")
                        : "The settings were successfully updated.";

                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Info,
                        successTitle,
                        successMessage,
                        OperationTypeEnum.Admin,
                        OperationEnum.EditSettings,
                        currentSite.CatalogItem,
                        userDetails.CatalogItem);
                }
                catch (Exception ex)
                {
                    // The exception's message and source are written to the application log. The
                    // user-facing message log gets the prefixed text built below.
                    _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message.ToString(), ex.Source?.ToString());
                    actionResult.ErrorMessage = ex.Message;
                    actionResult.SuccessStatus = false;
                    // For example, the prefix "…Reason: " plus "Access denied" gives the full
                    // sentence stored in the message log. The caller only receives the bare
                    // ex.Message.
                    errMessage += ex.Message;

                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Error,
                        errMessageTitle,
                        errMessage,
                        OperationTypeEnum.Admin,
                        OperationEnum.EditSettings,
                        currentSite.CatalogItem,
                        userDetails.CatalogItem);
                }

                return actionResult;
            }
        }

        /// <summary>
        /// Requires SiteAdmin. The delete is refused when the site has fewer than two TEF configs,
        /// so the site never loses its last one through this path. It is also refused when the id
        /// is not found for the site. The count check runs first, so with a single config even an
        /// unknown id reports the "at least one required" error.
        /// </summary>
        internal ActionResultDto DeleteTefData(RecordEntityId rcd)
        {
            (CookieDetails cookieDetails, User userDetails, UserPermissionType currentUserRole, bool validPassword) =
                AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin, true);

            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            string errMessageTitle = Localization.Current.ContainsKey("Log_Tef_Deletion_Failed_Title")
                ? Localization.L._("Log_Tef_Deletion_Failed_Title")
                : "TEF Settings Deletion Failed";

            // This is the prefix for every failure message of this method. With a localized key,
            // rcd.id is put into the template through string.Format.
            string message = Localization.Current.ContainsKey("Log_Tef_Deletion_Failed_Message")
                ? string.Format(Localization.L._("Log_Tef_Deletion_Failed_Message"), rcd.id)
                : $"An error occurred while trying to delete the TEF settings '{rcd.id}'. Reason: ";

            // Loads all TEF configs of the current site. Only its Count is used here.
            List<TEFConfigFile> tefBySiteList = CatalogAPI.Instance.GetTEFsConfigBySite(currentSite.CatalogItem.Id);

            // Example: a site with one config gives Count 1 < 2 and is refused. A site with no
            // configs is refused the same way.
            if (tefBySiteList.Count < 2)
            {
                // When the key is missing, the fallback is the key text itself, so the caller sees
                // the raw key name.
                string errorMessage = Localization.Current.ContainsKey("Entity_TefSettings_AtLeastOneRequired")
                ? Localization.L._("Entity_TefSettings_AtLeastOneRequired")
                : "Entity_TefSettings_AtLeastOneRequired";

                message += errorMessage;

                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error,
                    errMessageTitle,
                    message,
                    OperationTypeEnum.Admin,
                    OperationEnum.DeleteTef,
                    currentSite.CatalogItem,
                    userDetails.CatalogItem);

                // The caller gets the short reason, while the message log gets the prefix plus the
                // reason. Key echoes the requested id as a string.
                return new ActionResultDto()
                {
                    Key = rcd.id.ToString(),
                    SuccessStatus = false,
                    ErrorMessage = errorMessage
                };
            }

            // The lookup is scoped to the current site, so an id belonging to another site comes
            // back null and is treated as not existing.
            TEFConfigFile tefSettingsById = CatalogAPI.Instance.GetTEFConfig(currentSite.CatalogItem, rcd.id);
            if (tefSettingsById == null)
            {
                string errorMessage = Localization.Current.ContainsKey("Entity_TefSettings_NotExists")
                ? Localization.L._("Entity_TefSettings_NotExists")
                : "Entity_TefSettings_NotExists";

                message += errorMessage;

                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error,
                    errMessageTitle,
                    message,
                    OperationTypeEnum.Admin,
                    OperationEnum.DeleteTef,
                    currentSite.CatalogItem,
                    userDetails.CatalogItem);

                return new ActionResultDto()
                {
                    Key = rcd.id.ToString(),
                    SuccessStatus = false,
                    ErrorMessage = errorMessage
                };
            }

            try
            {
                // Any exception from the removal or from writing the success message is turned
                // into a failed result below, not thrown.
                CatalogAPI.Instance.RemoveTEFConfigFile(tefSettingsById);

                string successTitle = Localization.Current.ContainsKey("Log_Tef_Deletion_Title")
                        ? Localization.L._("Log_Tef_Deletion_Title")
                        : "TEF Settings Deletion Successful";

                // The success text names the config by its Name, not by the id the caller sent.
                string successMessage = Localization.Current.ContainsKey("Log_Tef_Deletion_Message")
                    ? string.Format(Localization.L._("Log_Tef_Deletion_Message"), tefSettingsById.Name)
                    : $"The TEF settings '{tefSettingsById.Name}' were successfully deleted.";

                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Info,
                    successTitle,
                    successMessage,
                    OperationTypeEnum.Admin,
                    OperationEnum.DeleteTef,
                    currentSite.CatalogItem,
                    userDetails.CatalogItem);

                return new ActionResultDto()
                {
                    Key = rcd.id.ToString(),
                    SuccessStatus = true,
                    ErrorMessage = string.Empty
                };
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message, ex.Source?.ToString());
                // Appends the exception text to the "Reason: " prefix for the message log entry.
                message += ex.Message;

                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error,
                    errMessageTitle,
                    message,
                    OperationTypeEnum.Admin,
                    OperationEnum.DeleteTef,
                    currentSite.CatalogItem,
                    userDetails.CatalogItem);

                return new ActionResultDto()
                {
                    Key = rcd.id.ToString(),
                    SuccessStatus = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Requires SuperAdmin, which is stricter than the TEF methods. CatalogAPI.RemoveSettings
        /// decides success and returns its own message. That message is passed back as ErrorMessage
        /// whether the removal succeeded or not.
        /// </summary>
        internal ActionResultDto DeleteSettings(RecordSettingKey rcd)
        {
            (CookieDetails cookieDetails, User userDetails, UserPermissionType currentUserRole, bool validPassword) =
                AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin, true);

            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            string errMessageTitle = Localization.Current.ContainsKey("Log_Settings_Delete_Failed_Title")
                ? Localization.L._("Log_Settings_Delete_Failed_Title")
                : "Settings Delete Failed";
            // The localized variant passes rcd.settingsKey as an argument to Localization.L._ so
            // the template can include it. The fallback concatenates it directly.
            string errMessage = Localization.Current.ContainsKey("Log_Settings_Delete_Failed_Message")
                ? Localization.L._("Log_Settings_Delete_Failed_Message", rcd.settingsKey)
                : "An error occurred while trying to delete the settings '" + rcd.settingsKey + "'. Reason: ";
            ActionResultDto actionResult = new ActionResultDto();

            try
            {
                (string resultMessage, bool resultStatus) = CatalogAPI.Instance.RemoveSettings(currentSite.CatalogItem, rcd.settingsKey);

                // resultMessage is stored even when resultStatus is true, so on success the caller
                // may still get a non-empty ErrorMessage.
                actionResult.ErrorMessage = resultMessage;
                actionResult.SuccessStatus = resultStatus;

                if (resultStatus)
                {
                    string successTitle = Localization.Current.ContainsKey("Log_Settings_Delete_Title")
                        ? Localization.L._("Log_Settings_Delete_Title")
                        : "Settings Delete Successful";

                    string successMessage = Localization.Current.ContainsKey("Log_Settings_Delete_Message")
                        ? Localization.L._("Log_Settings_Delete_Message", rcd.settingsKey)
                        : "The settings '" + rcd.settingsKey + "' were successfully deleted.";

                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Info,
                        successTitle,
                        successMessage,
                        OperationTypeEnum.Admin,
                        OperationEnum.DeleteSettings,
                        currentSite.CatalogItem,
                        userDetails.CatalogItem);
                }
                else
                {
                    // A failure reported by RemoveSettings is logged as an Error, with its message
                    // appended to the "Reason: " prefix.
                    errMessage += resultMessage;

                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Error,
                        errMessageTitle,
                        errMessage,
                        OperationTypeEnum.Admin,
                        OperationEnum.DeleteSettings,
                        currentSite.CatalogItem,
                        userDetails.CatalogItem);
                }
            }
            catch (Exception ex)
            {
                // A thrown exception yields the same result shape as a reported failure, but with
                // the exception message in place of resultMessage.
                actionResult.ErrorMessage = ex.Message;
                actionResult.SuccessStatus = false;

                _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message.ToString(), ex.Source?.ToString());
                errMessage += ex.Message;

                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error,
                    errMessageTitle,
                    errMessage,
                    OperationTypeEnum.Admin,
                    OperationEnum.DeleteSettings,
                    currentSite.CatalogItem,
                    userDetails.CatalogItem);
            }

            return actionResult;
        }

        /// <summary>
        /// Requires SiteAdmin. In token login mode it checks that the token is present and belongs
        /// to a user, then dispatches on Key. A null or 0 Key creates a config and any other value
        /// updates one. The token failures return early without writing to MessagesAPI.
        /// </summary>
        internal ActionResultDto UpdateSettingsTefData(RecordSettingsTefDataInputDto rcd)
        {
            (CookieDetails cookieDetails, User userDetails, UserPermissionType currentUserRole, bool validPassword) =
                AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin, true);

            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            SettingsTefDataInputDto inputDto = rcd.settingsTefDataInputDto;

            // ToLower makes the mode check case-insensitive, and ?. makes a null LoginMode skip
            // both token checks. Example: LoginMode "Token" with LoginToken "  " fails here
            // because whitespace-only counts as empty.
            if (inputDto.LoginMode?.ToLower() == "token" && string.IsNullOrWhiteSpace(inputDto.LoginToken))
            {
                string encErrMessage = "TEFSettings_Token_Empty";
                string errMessage = Localization.Current.ContainsKey(encErrMessage)
                    ? Localization.L._(encErrMessage)
                    : encErrMessage;

                return new ActionResultDto()
                {
                    Key = inputDto.Name,
                    SuccessStatus = false,
                    ErrorMessage = errMessage
                };
            }

            // A non-empty token must match an existing catalog user. A null lookup result rejects
            // the request with the localized "token does not exist" text.
            if (inputDto.LoginMode?.ToLower() == "token" && !string.IsNullOrWhiteSpace(inputDto.LoginToken))
            {
                CatalogUser userByToken = CatalogAPI.Instance.GetUserByToken(inputDto.LoginToken);
                if (userByToken == null)
                {
                    string encErrMessage = "TEFSettings_Token_LoginByToken_TokenIsNotExists";
                    string errMessage = Localization.Current.ContainsKey(encErrMessage)
                        ? Localization.L._(encErrMessage)
                        : encErrMessage;

                    return new ActionResultDto()
                    {
                        Key = inputDto.Name,
                        SuccessStatus = false,
                        ErrorMessage = errMessage
                    };
                }
            }

            string errMessageTitle = inputDto.Key is not null && inputDto.Key != 0
            ? (Localization.Current.ContainsKey("Log_Tef_Update_Failed_Title")
                        ? Localization.L._("Log_Tef_Update_Failed_Title")
                        : "TEF Settings Update Failed")
            : (Localization.Current.ContainsKey("Log_Tef_Creation_Failed_Title")
                        ? Localization.L._("Log_Tef_Creation_Failed_Title")
                        : "TEF Settings Creation Failed");

            string message = inputDto.Key is not null && inputDto.Key != 0
            ? (Localization.Current.ContainsKey("Log_Tef_Update_Failed_Message")
                        ? Localization.L._("Log_Tef_Update_Failed_Message", inputDto.Name)
                        : $"An error occurred while trying to update the TEF settings '{inputDto.Name}'. Reason: ")
            : (Localization.Current.ContainsKey("Log_Tef_Creation_Failed_Message")
                        ? Localization.L._("Log_Tef_Creation_Failed_Message", inputDto.Name)
                        : $"An error occurred while trying to create the TEF settings '{inputDto.Name}'. Reason: ");

            // Both the current default config and the full site list are fetched once here and
            // passed on. The helpers use them to check name uniqueness and to move the default
            // flag.
            TEFConfigFile currentDefaultTefCoinfig = CatalogAPI.Instance.GetDefaultTEFConfig(currentSite.CatalogItem);

            List<TEFConfigFile> tefBySiteList = CatalogAPI.Instance.GetTEFsConfigBySite(currentSite.CatalogItem.Id);

            // Key null and Key 0 are both treated as "new". Any other value must be the id of a
            // config in this site's list for UpdateTef to find it.
            if (inputDto.Key is null || inputDto.Key == 0)
            {
                return InsertTef(rcd.httpContext, inputDto, currentSite.CatalogItem, currentDefaultTefCoinfig, tefBySiteList, userDetails.CatalogItem);
            }

            return UpdateTef(rcd.httpContext, inputDto, currentDefaultTefCoinfig, tefBySiteList, userDetails.CatalogItem);
        }

        /// <summary>
        /// The new name must not match any existing config name of the site. The == comparison is
        /// ordinal and case-sensitive, so "Main" and "main" can coexist. If the new config is to be
        /// the default, the previous default is cleared first. No exception is caught here, so a
        /// failed add propagates to the caller.
        /// </summary>
        private ActionResultDto InsertTef(
            HttpContext httpContext,
            SettingsTefDataInputDto inputDto,
            CatalogSite catalogItem,
            TEFConfigFile currentDefaultTefCoinfig,
            List<TEFConfigFile> tefBySiteList,
            CatalogUser userDetails
        )
        {
            // Compared against every config of the site, including the current default.
            bool discrepancies = tefBySiteList.Any(x => x.Name == inputDto.Name);
            if (discrepancies)
            {
                string encErrMessage = "Common_Name_AlreadyExists";
                string errMessage = Localization.Current.ContainsKey(encErrMessage)
                    ? Localization.L._(encErrMessage)
                    : encErrMessage;

                // The failure title and message are built only in this branch, where the duplicate
                // name is logged together with the attempted name.
                string errMessageTitle = Localization.Current.ContainsKey("Log_Tef_Creation_Failed_Title")
                        ? Localization.L._("Log_Tef_Creation_Failed_Title")
                        : "TEF Settings Creation Failed";

                string message = Localization.Current.ContainsKey("Log_Tef_Creation_Failed_Message")
                ? Localization.L._("Log_Tef_Creation_Failed_Message", inputDto.Name)
                : $"An error occurred while trying to create the TEF settings '{inputDto.Name}'. Reason: ";
                message += errMessage;

                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error,
                    errMessageTitle,
                    message,
                    OperationTypeEnum.Admin,
                    OperationEnum.AddTef,
                    catalogItem,
                    userDetails);

                return new ActionResultDto()
                {
                    Key = inputDto.Name,
                    SuccessStatus = false,
                    ErrorMessage = errMessage
                };
            }

            // if no available tef settings, the new one become the current
            if (tefBySiteList == null || tefBySiteList.Count == 0)
            {
                // This overrides whatever IsDefault the caller sent, and that value then drives
                // both the clearing step below and IsBaseConfig on the new record.
                inputDto.IsDefault = true;
            }

            // remove the IsBaseConfig flag from the default tef config
            if (inputDto.IsDefault && currentDefaultTefCoinfig != null)
            {
                // The old default is saved before AddTEFConfigFile runs. If adding the new config
                // then throws, the old default stays cleared.
                currentDefaultTefCoinfig.IsBaseConfig = false;
                CatalogAPI.Instance.UpdateTEFConfigFile(currentDefaultTefCoinfig);
            }

            // create the new TEF Config
            TEFConfigFile tefSettings = new TEFConfigFile()
            {
                Name = inputDto.Name,
                IsBaseConfig = inputDto.IsDefault,
                ModifiedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow,
                JsonValue = TefDataToJsonObject(inputDto),
                Site = catalogItem,
            };
            // CreatedAt and ModifiedAt are taken from two separate DateTime.UtcNow reads, so they
            // may differ by a few ticks.
            CatalogAPI.Instance.AddTEFConfigFile(tefSettings);

            string sucessTitle = Localization.Current.ContainsKey("Log_Tef_Creation_Title")
            ? Localization.L._("Log_Tef_Creation_Title")
            : "TEF Settings Creation Successful";

            // The localized template receives the name through string.Format, as in DeleteTefData.
            string successMessage = Localization.Current.ContainsKey("Log_Tef_Creation_Message")
            ? string.Format(Localization.L._("Log_Tef_Creation_Message"), tefSettings.Name)
            : $"A new TEF settings '{tefSettings.Name}' was successfully created.";

            MessagesAPI.Instance.AddMessage(
                MessageLevel.Info,
                sucessTitle,
                successMessage,
                OperationTypeEnum.Admin,
                OperationEnum.AddTef,
                catalogItem,
                userDetails);

            return new ActionResultDto()
            {
                Key = inputDto.Name,
                SuccessStatus = true,
                ErrorMessage = string.Empty
            };
        }

        private ActionResultDto UpdateTef(
            HttpContext httpContext,
            SettingsTefDataInputDto inputDto,
            TEFConfigFile currentDefaultTefCoinfig,
            List<TEFConfigFile> tefBySiteList,
            CatalogUser userDetails
        )
        {
            // The site is resolved again from the HttpContext, and only to tag the messages
            // written below.
            ServerSite currentSite = SFSSettings.Instance.GetCurrentServerSite(httpContext);

            // The record being edited is excluded through the Id != Key check. Example: with
            // configs 1 "A" and 2 "B", renaming 2 to "A" conflicts with 1, while saving 2 as "B"
            // does not.
            bool discrepancies = tefBySiteList.Any(x => x.Name == inputDto.Name && x.Id != inputDto.Key);
            if (discrepancies)
            {
                string encErrMessage = "Common_Name_AlreadyExists";
                string errMessage = Localization.Current.ContainsKey(encErrMessage)
                    ? Localization.L._(encErrMessage)
                    : encErrMessage;

                string errMessageTitle = Localization.Current.ContainsKey("Log_Tef_Update_Failed_Title")
                        ? Localization.L._("Log_Tef_Update_Failed_Title")
                        : "TEF Settings Update Failed";

                string message = Localization.Current.ContainsKey("Log_Tef_Update_Failed_Message")
                ? Localization.L._("Log_Tef_Update_Failed_Message", inputDto.Name)
                : $"An error occurred while trying to update the TEF settings '{inputDto.Name}'. Reason: ";
                message += errMessage;

                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error,
                    errMessageTitle,
                    message,
                    OperationTypeEnum.Admin,
                    OperationEnum.EditTef,
                    currentSite.CatalogItem,
                    userDetails);

                return new ActionResultDto()
                {
                    Key = inputDto.Name,
                    SuccessStatus = false,
                    ErrorMessage = errMessage
                };
            }

            // remove the IsBaseConfig flag from the default tef config
            if (inputDto.IsDefault && currentDefaultTefCoinfig != null && inputDto.Key != currentDefaultTefCoinfig.Id)
            {
                // When the edited record is itself the current default, nothing is cleared here.
                // Its flag is then set from IsDefault below.
                currentDefaultTefCoinfig.IsBaseConfig = false;
                CatalogAPI.Instance.UpdateTEFConfigFile(currentDefaultTefCoinfig);
            }

            // First throws InvalidOperationException when no config in this site's list has that
            // Key. That covers an id from another site or one that no longer exists.
            var tefItem = tefBySiteList.Where(x => x.Id == inputDto.Key).First();
            tefItem.Name = inputDto.Name;
            // The default flag is written from the input as sent. Clearing IsDefault on the
            // current default is saved as is.
            tefItem.IsBaseConfig = inputDto.IsDefault;
            tefItem.ModifiedAt = DateTime.UtcNow;
            tefItem.JsonValue = TefDataToJsonObject(inputDto);

            // The edited record is saved once, after the previous default (if any) has been
            // updated.
            CatalogAPI.Instance.UpdateTEFConfigFile(tefItem);

            string sucessTitle = Localization.Current.ContainsKey("Log_Tef_Update_Title")
            ? Localization.L._("Log_Tef_Update_Title")
            : "TEF Settings Update Successful";

            // Unlike InsertTef, the name here is passed as an argument to Localization.L._ rather
            // than through string.Format.
            string successMessage = Localization.Current.ContainsKey("Log_Tef_Update_Message")
            ? Localization.L._("Log_Tef_Update_Message", tefItem.Name)
            : $"The TEF settings '{tefItem.Name}' were successfully updated.";

            MessagesAPI.Instance.AddMessage(
                MessageLevel.Info,
                sucessTitle,
                successMessage,
                OperationTypeEnum.Admin,
                OperationEnum.EditTef,
                currentSite.CatalogItem,
                userDetails);

            return new ActionResultDto()
            {
                Key = inputDto.Name,
                SuccessStatus = true,
                ErrorMessage = string.Empty
            };
        }

        /// <summary>
        /// Copies the six TEF fields into a JsonObject, with each null turned into an empty string
        /// so every key is always present. Example: Language null and LoginMode "token" give lang
        /// "" and loginMode "token". The object is serialized with Newtonsoft and parsed back,
        /// which yields the JObject stored in JsonValue.
        /// </summary>
        private static JObject TefDataToJsonObject(SettingsTefDataInputDto inputDto)
        {
            JsonObject tefDataObject = new JsonObject()
            {
                customLang = inputDto.CustomLanguage ?? string.Empty,
                cssScript = inputDto.CssScript ?? string.Empty,
                lang = inputDto.Language ?? string.Empty,
                loginMode = inputDto.LoginMode?.ToString() ?? string.Empty,
                startupScript = inputDto.StartupScript ?? string.Empty,
                token = inputDto.LoginToken ?? string.Empty
            };

            string obj = JsonConvert.SerializeObject(tefDataObject);

            return JObject.Parse(obj);
        }
    }
}

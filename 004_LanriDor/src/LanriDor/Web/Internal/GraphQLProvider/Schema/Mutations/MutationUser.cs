/*
 * Implements the user-management mutations of the GraphQL schema: creating, deleting and updating
 * catalog users, either one at a time or in batches. Every handler first authorizes the caller
 * through AuthServices.ValidateAndAuthorize with SuperAdmin and resolves the current server site
 * from the request. It then runs its checks in a fixed order and stops at the first one that
 * fails. Each handled outcome becomes an ActionResultDto keyed by username and is also written to
 * MessagesAPI as a Warning or Info entry, with a localized title and message. The batch handlers
 * authorize once, using the first record's context, and move on to the next record after a
 * failure. Successful creates and updates re-read the user through QueryUser, so the returned
 * UserDto comes from that query rather than from the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Catalog.API;
using Catalog.MessagesAPI;
using Catalog.Model;
using HotChocolate.Types;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using LanriDor.Web.Internal.GraphQLProvider.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
    /// <summary>
    /// HotChocolate object type that groups the user mutation handlers. Each handler is an internal
    /// async method that takes a record bundling the request's HttpContext with the input. The
    /// handlers work through static services (AuthServices, SFSSettings, ApiUser, ApiGroup,
    /// ApiSpatialItem, MessagesAPI, Localization) and the three injected fields below, and they
    /// keep no state between calls.
    /// </summary>
    public class MutationUser : ObjectType
    {
        /// <summary>
        /// Receives only exception details from the catch blocks; validation refusals are reported
        /// through MessagesAPI and the returned ActionResultDto instead.
        /// </summary>
        private readonly ILogger<MutationUser> _logger;
        /// <summary>
        /// Turns user input DTOs into CatalogUser objects. Create builds a new CatalogUser, while
        /// update merges the input into the user already fetched from the site.
        /// </summary>
        private readonly MapperServices _mapperServices;
        /// <summary>
        /// Used after a successful create or update to re-read the user by username, so the
        /// returned UserDto is whatever QueryUser.GetUserAsync produces for the stored user.
        /// </summary>
        private readonly QueryUser _queryUser;

        /// <summary>
        /// Stores the three dependencies for use by every handler; the fields are readonly, so they
        /// stay fixed for the object's lifetime.
        /// </summary>
        public MutationUser(ILogger<MutationUser> logger, MapperServices mapperServices, QueryUser queryUser)
        {
            _logger = logger;
            _mapperServices = mapperServices;
            _queryUser = queryUser;
        }


        /// <summary>
        /// Creates one user and returns a result holding one ActionResultDto, plus the created
        /// user's UserDto on success. Authorization, the site lookup and the list setup run before
        /// the try block, so an exception from ValidateAndAuthorize reaches the caller instead of
        /// becoming a failed result. The checks run in this order: permission ceiling, duplicate
        /// username, group, password, username, then Viewer access-token format. The first check
        /// that fails logs a Warning and returns at once with an empty user list.
        /// </summary>
        internal async Task<UsersActionResultDto> CreateUser(RecordUserInputDto rcd)
        {

            // Item2 is the caller's own record. Its CatalogItem.Permission.Id is the ceiling for
            // the role being granted, and Item2.CatalogItem is passed as the acting user to every
            // MessagesAPI entry in this method.
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin, true);
            var updatedUsers = new List<UserDto>();
            var actionResults = new List<ActionResultDto>();
            // Site taken from the request. The new user is bound to it, and the group lookup and
            // the non-Viewer duplicate check are scoped to it.
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);


            // Starts as success. Each failure branch and the catch flip SuccessStatus and fill
            // ErrorMessage. The username is the Key, so a client can match the result to its
            // input.
            var actionResult = new ActionResultDto
            {
                ErrorMessage = string.Empty,
                SuccessStatus = true,
                Key = rcd.userInputDto.Username,
            };

            try
            {

                // The failure title and message are prepared up front, so each early-return branch
                // can append its own reason to the same base text. When a key is missing from the
                // current localization, the English literal is used instead.
                string logTitle = Localization.Current.ContainsKey("Log_User_Creation_Failed_Title") ?
                    Localization.L._("Log_User_Creation_Failed_Title") : "Failed to Add User";


                string logMessage = Localization.Current.ContainsKey("Log_User_Creation_Failed_Message") ?
                    Localization.L._("Log_User_Creation_Failed_Message", rcd.userInputDto.Username) :
                    $"An error occurred while trying to add the user '{rcd.userInputDto.Username}'. {rcd.userInputDto.Username}.";

                // check that the user has valid Permission
                if (rcd.userInputDto.Permission.HasValue && (int)rcd.userInputDto.Permission > cookieDetails.Item2.CatalogItem.Permission.Id)
                {
                    // Rejects a requested role whose enum value is above the caller's permission
                    // Id. For example, a caller at Id 2 asking for a role valued 3 is refused,
                    // while asking for 2 or less passes. A null Permission skips this check
                    // entirely.
                    actionResult.SuccessStatus = false;
                    // The localization key doubles as the error text when no translation exists,
                    // so a client can receive the raw key string as ErrorMessage.
                    string msg = "Entity_User_InsufficientPermissionToCreate";
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                Localization.L._(msg) : msg;
                    actionResults.Add(actionResult);

                    // The reason is concatenated straight onto the base message with no separator
                    // in between.
                    logMessage += actionResult.ErrorMessage;
                    // Records the refusal under AccessControl/AddUser, attributed to the current
                    // site and the calling user.
                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                        OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);

                    // The failed result was already added above. Returning here skips the shared
                    // add at the end of the method, so the list holds exactly one entry.
                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                }

                // Check if the user already exists
                CatalogUser existingUser;

                // Viewer usernames are looked up without a site argument, while every other role
                // is checked only within the current site. A null Permission does not equal
                // Viewer, so it takes the site-scoped branch.
                if (rcd.userInputDto.Permission == UserPermissionType.Viewer)
                {
                    // If GetUserByUsernameAsync throws MissingMethodException, the check falls
                    // back to the site-scoped lookup. In that case the Viewer duplicate check only
                    // covers the current site.
                    try
                    {
                        existingUser = await ApiUser.GetUserByUsernameAsync(
                            username: rcd.userInputDto.Username);
                    }
                    catch (MissingMethodException)
                    {
                        existingUser = await ApiUser.GetUserAsync(
                        site: currentSite.CatalogItem, username: rcd.userInputDto.Username);
                    }
                }
                else // sysAdmin:
                {
                    // For non-Viewer roles, the duplicate check only sees users of the current
                    // site.
                    existingUser = await ApiUser.GetUserAsync(
                    site: currentSite.CatalogItem,
                    username: rcd.userInputDto.Username);
                }
                // A match from either lookup blocks creation.
                if (existingUser != null)
                {

                    actionResult.SuccessStatus = false;
                    string msg = "Entity_User_AlreadyExists";
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                Localization.L._(msg) : msg;
                    actionResults.Add(actionResult);
                    logMessage += actionResult.ErrorMessage;

                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                        OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                }


                // The group is looked up by id within the current site, and a null result stops
                // creation before any password or username validation runs.
                var existingGroup = await ApiGroup.GetGroupAsync(currentSite.CatalogItem, rcd.userInputDto.GroupId);
                if (existingGroup == null)
                {
                    //error
                    actionResult.SuccessStatus = false;
                    string msg = "Entity_Group_NotExists";
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                Localization.L._(msg) : msg;
                    actionResults.Add(actionResult);
                    logMessage += actionResult.ErrorMessage;

                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                        OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };

                }


                // Validate the password and username
                var passwordValidation = SharedFunctions.ValidatePassword(rcd.userInputDto.Password);

                // ValidatePassword returns a pair: Item1 is the verdict and Item2 the message.
                // That message is used as ErrorMessage as-is, without a localization lookup.
                if (!passwordValidation.Item1)
                {
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = passwordValidation.Item2;
                    actionResults.Add(actionResult);
                    logMessage += actionResult.ErrorMessage;

                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                        OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                }

                // The username is validated after the password, so an input where both are invalid
                // reports only the password problem.
                var usernameValidation = SharedFunctions.ValidateUsername(rcd.userInputDto.Username);
                if (!usernameValidation.Item1)
                {
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = usernameValidation.Item2;
                    actionResults.Add(actionResult);
                    logMessage += actionResult.ErrorMessage;

                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                        OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                }

                // validate user access token:

                if (rcd.userInputDto.Permission == UserPermissionType.Viewer && !string.IsNullOrWhiteSpace(rcd.userInputDto.AccessTokenKey))
                {
                    // Only Viewer inputs with a non-blank token reach this point. Blank or
                    // whitespace tokens, and tokens on any other role, skip validation. The value
                    // is not trimmed here, so surrounding spaces make an otherwise valid token
                    // fail.
                    var accessTokenKey = rcd.userInputDto.AccessTokenKey;
                    // The regex admits exactly 32 characters drawn from 0-9 and a-f, so uppercase
                    // hex fails. The length test also rejects a value of 32 valid characters
                    // followed by a newline, which the regex alone would accept because $ can
                    // match before a final newline.
                    if (accessTokenKey.Length != 32 || !Regex.IsMatch(accessTokenKey, @"^[a-f0-9]{32}$"))
                    {
                        actionResult.SuccessStatus = false;
                        actionResult.ErrorMessage = Localization.Current.ContainsKey("Logs_User_AccessToken_Invalid")
                            ? Localization.L._("Logs_User_AccessToken_Invalid")
                            : "Invalid access token format. It must be exactly 32 characters of lowercase letters and digits (a-f0-9).";
                        actionResults.Add(actionResult);
                        logMessage += actionResult.ErrorMessage;

                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);

                        return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                    }
                }
                // Maps the input to a new CatalogUser and passes it through ThrowIfNullOrEmpty
                // before the site is set; anything thrown along the way lands in the catch below.
                var newUser = _mapperServices.MapUserInputDtoToCatalogUser(rcd.userInputDto).ThrowIfNullOrEmpty();

                //Set the new user site
                newUser.Site = currentSite.CatalogItem;
                // Add the new user to the database
                await ApiUser.AddUserAsync(newUser);
                // Set the new user password
                await newUser.SetNewPasswordAsync(rcd.userInputDto.Password,
                    passwordNeverExpires: true, passwordChangeRequired: rcd.userInputDto.PasswordChangeRequired);

                // Query the added user as a new UserDto
                var newUserDto = await _queryUser.GetUserAsync(new RecordUserName(rcd.httpContext, newUser.Username));

                // Reaching this point means AddUserAsync, SetNewPasswordAsync and the re-read all
                // completed. An exception from any of them goes to the catch, which reports
                // failure even if AddUserAsync has already run. The null-conditional operators
                // below allow the re-read to return null.
                updatedUsers.Add(newUserDto);

                // The success title and message are built here. The message takes the username,
                // group name and role from the re-read DTO, not from the input.
                var logTitleUpdate = Localization.Current.ContainsKey("Logs_User_Creation_Title") ?
                Localization.L._("Logs_User_Creation_Title") : "User Creation Successful";

                var logMessageUpdate = Localization.Current.ContainsKey("Logs_User_Creation_Message") ?
                    Localization.L._("Logs_User_Creation_Message", newUserDto?.Username, newUserDto?.Group?.Name, newUserDto?.UserPermissionType) :
                    $"A new user has been created successfully. Username: {newUserDto?.Username}, Group Name: {newUserDto?.Group?.Name}, User Role: {newUserDto?.UserPermissionType}.";

                // Info entry for the creation, attributed to the same site and caller as the
                // warnings.
                MessagesAPI.Instance.AddMessage(MessageLevel.Info, logTitleUpdate, logMessageUpdate,
                OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                cookieDetails.Item2.CatalogItem);
            }
            catch (Exception ex)
            {

                // Any exception inside the try, including those from the API calls and the mapper,
                // becomes a failed result carrying ex.Message instead of propagating.
                actionResult.SuccessStatus = false;
                actionResult.ErrorMessage = ex.Message;

                // Only the message and the source are passed to the logger; the exception object
                // and its stack trace are not.
                _logger.LogError("Exception Message: {0}, Exception Source: {1}",
                               ex.Message.ToString(), ex.Source?.ToString());

                // The failure texts are rebuilt here because the ones declared inside the try are
                // out of scope in the catch.
                string logTitle = Localization.Current.ContainsKey("Log_User_Creation_Failed_Title") ?
                    Localization.L._("Log_User_Creation_Failed_Title") : "Failed to Add User";


                string logMessage = Localization.Current.ContainsKey("Log_User_Creation_Failed_Message") ?
                    Localization.L._("Log_User_Creation_Failed_Message", rcd.userInputDto.Username) :
                    $"An error occurred while trying to add the user '{rcd.userInputDto.Username}'. {rcd.userInputDto.Username}.";

                logMessage += actionResult.ErrorMessage;

                MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                                                cookieDetails.Item2.CatalogItem);
            }

            // Reached on success and after a caught exception. Early-return branches have already
            // added their own entry and never get here.
            actionResults.Add(actionResult);

            // On success this holds one result and one UserDto; after an exception it holds one
            // failed result and an empty user list.
            return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
        }

        /// <summary>
        /// Batch form of CreateUser. Each record goes through the same check order, and a failure
        /// only skips that record through continue, so later records are still processed.
        /// Authorization and the site come from the first record's HttpContext and apply to every
        /// record. An empty list throws before any work, because rcdList[0] is read first.
        /// </summary>
        internal async Task<UsersActionResultDto> CreateUsers(List<RecordUserInputDto> rcdList)
        {

            // Evaluated outside the loop and outside any try, so a failed authorization aborts the
            // whole batch with an exception and no results.
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SuperAdmin, true);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);

            // These lists accumulate across iterations: one ActionResultDto per record, and a
            // UserDto only for records that were created.
            var updatedUsers = new List<UserDto>();
            var actionResults = new List<ActionResultDto>();


            foreach (var rcd in rcdList)
            {
                // A fresh result for each record, keyed by that record's username.
                var actionResult = new ActionResultDto
                {
                    ErrorMessage = string.Empty,
                    SuccessStatus = true,
                    Key = rcd.userInputDto.Username,
                };
                // The try wraps a single record, so an exception marks only that record as failed
                // and the loop continues.
                try
                {

                    // Failure texts are built per record, so a reason appended for one record
                    // never carries over to the next.
                    string logTitle = Localization.Current.ContainsKey("Log_User_Creation_Failed_Title") ?
                    Localization.L._("Log_User_Creation_Failed_Title") : "Failed to Add User";


                    string logMessage = Localization.Current.ContainsKey("Log_User_Creation_Failed_Message") ?
                        Localization.L._("Log_User_Creation_Failed_Message", rcd.userInputDto.Username) :
                        $"An error occurred while trying to add the user '{rcd.userInputDto.Username}'. {rcd.userInputDto.Username}.";

                    // check that the user has valid Permission
                    if (rcd.userInputDto.Permission.HasValue && 
                        (int)rcd.userInputDto.Permission > cookieDetails.Item2.CatalogItem.Permission.Id)
                    {
                        // Same permission ceiling as CreateUser, always measured against the
                        // caller taken from the first record.
                        actionResult.SuccessStatus = false;
                        string msg = "Entity_User_InsufficientPermissionToCreate";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                    Localization.L._(msg) : msg;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);

                        // continue skips the shared add after the try/catch, so this record ends
                        // up with exactly one entry.
                        continue;
                    }

                    // Check if the user already exists
                    CatalogUser existingUser;
                    // Unlike CreateUser, the Viewer lookup here has no MissingMethodException
                    // fallback; such an exception fails this record through the catch.
                    if (rcd.userInputDto.Permission == UserPermissionType.Viewer)
                    {
                        existingUser = await ApiUser.GetUserByUsernameAsync(username: rcd.userInputDto.Username);
                    }
                    else // sysAdmin:
                    {
                        existingUser = await ApiUser.GetUserAsync(site: currentSite.CatalogItem, username: rcd.userInputDto.Username);
                    }
                    // A match from either lookup blocks this record only.
                    if (existingUser != null)
                    {
                        actionResult.SuccessStatus = false;
                        string msg = "Entity_User_AlreadyExists";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                    Localization.L._(msg) : msg;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);

                        continue;
                    }

                    // Group lookup scoped to the site resolved from the first record.
                    var existingGroup = await ApiGroup.GetGroupAsync(currentSite.CatalogItem, rcd.userInputDto.GroupId);
                    if (existingGroup == null)
                    {
                        //error
                        actionResult.SuccessStatus = false;
                        string msg = "Entity_Group_NotExists";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                    Localization.L._(msg) : msg;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);

                        continue;
                    }


                    // Validate the password and username
                    var passwordValidation = SharedFunctions.ValidatePassword(rcd.userInputDto.Password);

                    // The validator's message becomes the ErrorMessage directly.
                    if (!passwordValidation.Item1)
                    {
                        actionResult.SuccessStatus = false;
                        actionResult.ErrorMessage = passwordValidation.Item2;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);

                        continue;
                    }

                    // Checked after the password, as in CreateUser.
                    var usernameValidation = SharedFunctions.ValidateUsername(rcd.userInputDto.Username);
                    if (!usernameValidation.Item1)
                    {
                        actionResult.SuccessStatus = false;
                        actionResult.ErrorMessage = usernameValidation.Item2;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);

                        continue;
                    }

                    // validate user access token:
                    if (rcd.userInputDto.Permission == UserPermissionType.Viewer && !string.IsNullOrWhiteSpace(rcd.userInputDto.AccessTokenKey))
                    {
                        // Here the token is trimmed before checking, so a valid token with
                        // surrounding spaces passes, whereas CreateUser and UpdateUsersAsync check
                        // the raw value.
                        var accessTokenKey = rcd.userInputDto.AccessTokenKey.Trim();
                        // Accepts exactly 32 characters of 0-9 and a-f. For example, a
                        // 32-character lowercase hex string passes, while a 31-character one or
                        // one containing 'A' fails.
                        if (accessTokenKey.Length != 32 || !Regex.IsMatch(accessTokenKey, @"^[a-f0-9]{32}$"))
                        {
                            actionResult.SuccessStatus = false;
                            actionResult.ErrorMessage = Localization.Current.ContainsKey("Logs_User_AccessToken_Invalid")
                                ? Localization.L._("Logs_User_AccessToken_Invalid")
                                : "Invalid access token format. It must be exactly 32 characters of lowercase letters and digits (a-f0-9).";
                            actionResults.Add(actionResult);

                            logMessage += actionResult.ErrorMessage;
                            MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                                cookieDetails.Item2.CatalogItem);

                            continue;
                        }
                    }
                    // Maps this record's input to a new CatalogUser; the site is assigned next,
                    // before it is stored.
                    var newUser = _mapperServices.MapUserInputDtoToCatalogUser(rcd.userInputDto).ThrowIfNullOrEmpty();

                    //Set the new user site
                    newUser.Site = currentSite.CatalogItem;
                    // Add the new user to the database
                    await ApiUser.AddUserAsync(newUser);
                    // Set the new user password
                    await newUser.SetNewPasswordAsync(rcd.userInputDto.Password,
                        passwordNeverExpires: true, passwordChangeRequired: rcd.userInputDto.PasswordChangeRequired);

                    // Query the added user as a new UserDto
                    var newUserDto = await _queryUser.GetUserAsync(new RecordUserName(rcd.httpContext, newUser.Username));
                    // Only records that got this far contribute a UserDto, so updatedUsers can be
                    // shorter than actionResults.
                    updatedUsers.Add(newUserDto);


                    // The log variables are reused for the success entry. This happens only after
                    // the user was added and re-read, so the failure texts are no longer needed
                    // for this record.
                    logTitle = Localization.Current.ContainsKey("Logs_User_Creation_Title") ?
                    Localization.L._("Logs_User_Creation_Title") : "User Creation Successful";

                    logMessage = Localization.Current.ContainsKey("Logs_User_Creation_Message") ?
                        Localization.L._("Logs_User_Creation_Message", newUserDto?.Username, newUserDto?.Group?.Name, newUserDto?.UserPermissionType) :
                        $"A new user has been created successfully. Username: {newUserDto?.Username}, Group Name: {newUserDto?.Group?.Name}, User Role: {newUserDto?.UserPermissionType}.";

                    // Info entry for this record's creation.
                    MessagesAPI.Instance.AddMessage(MessageLevel.Info, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                                                    cookieDetails.Item2.CatalogItem);
                }
                catch (Exception ex)
                {

                    // Marks only the current record as failed, with the exception's message.
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = ex.Message;

                    _logger.LogError("Exception Message: {0}, Exception Source: {1}",
                                                ex.Message.ToString(), ex.Source?.ToString());

                    // The logTitle and logMessage declared in the try are out of scope here, so
                    // the failure texts are rebuilt for this record.
                    string logTitle = Localization.Current.ContainsKey("Log_User_Creation_Failed_Title") ?
                    Localization.L._("Log_User_Creation_Failed_Title") : "Failed to Add User";


                    string logMessage = Localization.Current.ContainsKey("Log_User_Creation_Failed_Message") ?
                        Localization.L._("Log_User_Creation_Failed_Message", rcd.userInputDto.Username) :
                        $"An error occurred while trying to add the user '{rcd.userInputDto.Username}'. {rcd.userInputDto.Username}.";

                    logMessage += actionResult.ErrorMessage;

                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.AddUser, currentSite.CatalogItem,
                                                    cookieDetails.Item2.CatalogItem);
                }

                // Shared add for records that succeeded or hit a caught exception; records that
                // failed a check have already added theirs and continued.
                actionResults.Add(actionResult);

            }
            // actionResults has one entry per input record, in input order, while updatedUsers
            // holds only the successes; Key links the two.
            return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
        }

        /// <summary>
        /// Deletes one user by name within the current site and returns its ActionResultDto. The
        /// authorization call and the user lookup both run before the try block, so an exception
        /// from either one propagates to the caller. The only explicit check is the permission
        /// ceiling. A success entry is written to MessagesAPI after the try when nothing failed.
        /// </summary>
        internal async Task<ActionResultDto> DeleteUserAsync(RecordUserName rcd)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin, true);

            // Failure texts are prepared before the lookup. This method fills the localized
            // message with string.Format, while most other branches pass the name as an argument
            // to L._.
            var logTitle = Localization.Current.ContainsKey("Log_User_Deletion_Failed_Title") ? 
            Localization.L._("Log_User_Deletion_Failed_Title") : "Failed to Delete User";

            var logMessage = Localization.Current.ContainsKey("Log_User_Deletion_Failed_Message") ? 
            string.Format(Localization.L._("Log_User_Deletion_Failed_Message"), rcd.userName) : 
            $"An error occurred while trying to delete the user {rcd.userName}.";

            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            // May return null; the branches below behave differently for a null user.
            var catalogUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, rcd.userName);

            // Starts as success. Only the permission branch and the catch set it to failed.
            var ActionResultDto = new ActionResultDto
            {
                ErrorMessage = string.Empty,
                SuccessStatus = true,
                Key = rcd.userName
            };

            try
            {
                // A user whose permission Id is above the caller's cannot be deleted, while a user
                // with an equal Id can. A null user skips this test.
                if (catalogUser != null && catalogUser.Permission.Id > cookieDetails.Item2.CatalogItem.Permission.Id)
                {
                    ActionResultDto.SuccessStatus = false;
                    // This message is a fixed English literal, not a localization key.
                    ActionResultDto.ErrorMessage = "Insufficient permission to delete this user.";

                    logMessage += ActionResultDto.ErrorMessage;

                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.DeleteAccount, currentSite.CatalogItem,
                                                    cookieDetails.Item2.CatalogItem);

                    // Returning here skips the success block below.
                    return ActionResultDto;
                }

                // When no user was found, catalogUser is null here and reading Id throws. The
                // catch turns that into a failed result carrying the exception's message.
                await ApiUser.RemoveUserAsync(catalogUser.Id);
            }
            catch (Exception ex)
            {
                // Any exception from the removal becomes a failed result instead of propagating.
                ActionResultDto.SuccessStatus = false;
                ActionResultDto.ErrorMessage = ex.Message;

                _logger.LogError("Exception Message: {0}, Exception Source: {1}",
                               ex.Message.ToString(), ex.Source?.ToString());

                logMessage += ActionResultDto.ErrorMessage;

                MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                OperationTypeEnum.AccessControl, OperationEnum.DeleteAccount, currentSite.CatalogItem,
                                                cookieDetails.Item2.CatalogItem);
            }

            // Because the permission branch has already returned, this can only be false after a
            // caught exception.
            if (ActionResultDto.SuccessStatus)
            {
                // Success texts replace the failure texts prepared at the top.
                logTitle = Localization.Current.ContainsKey("Logs_User_Deletion_Title") ? 
                Localization.L._("Logs_User_Deletion_Title") : "User Successfully Deleted";

                logMessage = Localization.Current.ContainsKey("Logs_User_Deletion_Message") ? 
                string.Format(Localization.L._("Logs_User_Deletion_Message"), rcd.userName) : 
                $"The user '{rcd.userName}' was successfully deleted.";

                // ErrorMessage is still empty on this path, so this append leaves the message
                // unchanged.
                logMessage += ActionResultDto.ErrorMessage;

                MessagesAPI.Instance.AddMessage(MessageLevel.Info, logTitle, logMessage,
                                                OperationTypeEnum.AccessControl, OperationEnum.DeleteAccount, currentSite.CatalogItem,
                                                cookieDetails.Item2.CatalogItem);
            }

            // One result for the single requested user.
            return ActionResultDto;
        }

        /// <summary>
        /// Deletes several users within the current site, each one on its own. A missing user, a
        /// user above the caller's permission, or a user with linked layers each skips that record,
        /// and removal only happens once all three checks pass. Authorization and the site come
        /// from rcdList[0], so an empty list throws. The returned UserDtoList is always empty; the
        /// per-user results carry all the information.
        /// </summary>
        internal async Task<UsersActionResultDto> DeleteUsersAsync(List<RecordUserName> rcdList)
        {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SuperAdmin, true);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);
            var actionResultDtoList = new List<ActionResultDto>();

            foreach (var rcd in rcdList)
            {
                // Failure texts are built per record, so one record's appended reason does not
                // leak into the next.
                var logTitle = Localization.Current.ContainsKey("Log_User_Deletion_Failed_Title") ? 
                Localization.L._("Log_User_Deletion_Failed_Title") : "Failed to Delete User";

                var logMessage = Localization.Current.ContainsKey("Log_User_Deletion_Failed_Message") ? 
                Localization.L._("Log_User_Deletion_Failed_Message", rcd.userName) : 
                $"An error occurred while trying to delete the user {rcd.userName}.";

                // One result per record, keyed by the requested username.
                var actionResult = new ActionResultDto
                {
                    ErrorMessage = string.Empty,
                    SuccessStatus = true,
                    Key = rcd.userName
                };

                try
                {
                    // Unlike DeleteUserAsync, the lookup sits inside the try, so a lookup
                    // exception fails only this record.
                    var catalogUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, rcd.userName);

                    // A missing user is reported explicitly instead of failing on a null
                    // dereference.
                    if (catalogUser == null)
                    {
                        actionResult.SuccessStatus = false;
                        string msg = "Entity_User_NotExists";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                    Localization.L._(msg) : msg;
                        // This branch appends its reason with a " Reason: " prefix, while the
                        // other branches append without a separator.
                        logMessage += $" Reason: {actionResult.ErrorMessage}";
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.DeleteAccount, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);
                        actionResultDtoList.Add(actionResult);
                        continue;
                    }

                    // Same ceiling as DeleteUserAsync: equal permission Ids are allowed, a higher
                    // target Id is refused.
                    if (catalogUser.Permission.Id > cookieDetails.Item2.CatalogItem.Permission.Id)
                    {
                        actionResult.SuccessStatus = false;
                        actionResult.ErrorMessage = "Insufficient permission to delete this user.";

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.DeleteAccount, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);
                        actionResultDtoList.Add(actionResult);
                        continue;
                    }

                    // check if user has layers linked to
                    var layersList = await ApiSpatialItem.GetLayersByUserIdsAsync(new List<long> { catalogUser.Id });

                    // Layers are fetched for a one-element id list. Any linked layer blocks
                    // deletion, and an empty result lets it proceed.
                    if (layersList.Any())
                    {

                        actionResult.SuccessStatus = false;
                        var msg = "Entity_User_Has_Layers";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                    Localization.L._(msg) : "User has linked layers and cannot be deleted.";

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                            OperationTypeEnum.AccessControl, OperationEnum.DeleteAccount, currentSite.CatalogItem,
                            cookieDetails.Item2.CatalogItem);
                        actionResultDtoList.Add(actionResult);
                        continue;
                    }

                    // Reached only after the user exists, is within the caller's permission, and
                    // has no linked layers.
                    await ApiUser.RemoveUserAsync(catalogUser.Id);

                    // Success texts overwrite the per-record failure texts.
                    logTitle = Localization.Current.ContainsKey("Logs_User_Deletion_Title") ? 
                    Localization.L._("Logs_User_Deletion_Title") : "User Successfully Deleted";

                    // Fills the localized text with string.Format, like DeleteUserAsync.
                    logMessage = Localization.Current.ContainsKey("Logs_User_Deletion_Message") ? 
                    string.Format(Localization.L._("Logs_User_Deletion_Message"), rcd.userName) : 
                    $"The user '{rcd.userName}' was successfully deleted.";

                    MessagesAPI.Instance.AddMessage(MessageLevel.Info, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.DeleteAccount, currentSite.CatalogItem,
                                                    cookieDetails.Item2.CatalogItem);

                }
                catch (Exception ex)
                {
                    // Unlike the other handlers, ErrorMessage receives ex.ToString(), which
                    // includes the exception type and stack trace. That full text is also appended
                    // to the MessagesAPI entry.
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = ex.ToString();
                    // Uses named placeholders, so the username is logged as a structured value
                    // alongside the message and source.
                    _logger.LogError("Exception occurred while deleting user {UserName}. Exception Message: {Message}, Exception Source: {Source}", rcd.userName, ex.Message, ex.Source);
                    logMessage += actionResult.ErrorMessage;

                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.DeleteAccount, currentSite.CatalogItem,
                                                    cookieDetails.Item2.CatalogItem);
                }

                // Shared add for successful deletions and caught exceptions; records that failed a
                // check added theirs and continued.
                actionResultDtoList.Add(actionResult);
            }

            // The user list is an empty collection expression, because deleted users have no DTO
            // to return.
            return new UsersActionResultDto { ActionResultDtoList = actionResultDtoList, UserDtoList = [] };
        }


        /// <summary>
        /// Updates one existing user from the input and returns one result, plus the re-read
        /// UserDto on success. Before the try, the caller's own CatalogUser is fetched; its
        /// Permission.Id is the ceiling for both the target user's stored role and the requested
        /// role. The checks run in this order: permission, username, password, existence, group. A
        /// null or empty Password leaves the stored password untouched.
        /// </summary>
        internal async Task<UsersActionResultDto> UpdateUserAsync(RecordUserInputDto rcd)
        {
            var updatedUsers = new List<UserDto>();
            var actionResults = new List<ActionResultDto>();

            // The tuple's Item2 supplies the caller's username and catalog item, and Item3 is used
            // in the lookup below.
            var contextDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin, true);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
            // Looks up the caller within the current site, passing Item3 as the permission type.
            // Because this runs outside the try, an exception from the lookup or from
            // ThrowIfNullOrEmpty propagates to the caller.
            var currentUser = await ApiUser.GetUserAsync(site: currentSite.CatalogItem, username: contextDetails.Item2.Username, permissionType: contextDetails.Item3).ThrowIfNullOrEmpty();

            var logTitle = Localization.Current.ContainsKey("Log_User_Update_Failed_Title") ? 
            Localization.L._("Log_User_Update_Failed_Title") : "Failed to Update User";

            // The English fallback ends with "Reason: ", so each appended reason follows it
            // directly.
            var logMessage = Localization.Current.ContainsKey("Log_User_Update_Failed_Message") ? 
            Localization.L._("Log_User_Update_Failed_Message", rcd.userInputDto.Username) : 
            $"An error occurred while trying to update the user {rcd.userInputDto.Username}. Reason: ";

            // Starts as success. Failure branches and the catch flip it.
            var actionResult = new ActionResultDto
            {
                ErrorMessage = string.Empty,
                SuccessStatus = true,
                Key = rcd.userInputDto.Username
            };

            try
            {
                // The target is looked up within the current site; null is handled further down,
                // after the format checks.
                var existingUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, rcd.userInputDto.Username);

                // error, trying to update a user with higher permission.. In this case, only sysAdmin -> SysAdmin is valid and not sysAdmin -> Admin, which has a lower permission
                if ((existingUser != null && existingUser.Permission.Id > currentUser.Permission.Id) ||
                    (rcd.userInputDto.Permission.HasValue && (int)rcd.userInputDto.Permission > currentUser.Permission.Id))
                {
                    // Both the stored role and the requested one are tested. With the caller at Id
                    // 2, a target stored at 3 is refused even if the input asks for 1, and a
                    // target at 1 is refused if the input asks for 3. A null existingUser only
                    // skips the first half.
                    actionResult.SuccessStatus = false;
                    string msg = "Entity_User_InsufficientPermissionToUpdate";
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                Localization.L._(msg) : msg;
                    actionResults.Add(actionResult);

                    logMessage += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                    contextDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                }

                // validations
                var usernameValidation = SharedFunctions.ValidateUsername(rcd.userInputDto.Username);
                // The username is validated before existence, so an invalid name reports the
                // validation message rather than "not exists".
                if (!usernameValidation.Item1)
                {
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = usernameValidation.Item2;
                    actionResults.Add(actionResult);

                    logMessage += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                    contextDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                }


                // Validation runs for every input, but its verdict is only enforced when a
                // password was supplied; an empty password means "keep the current one".
                var passwordValidation = SharedFunctions.ValidatePassword(rcd.userInputDto.Password);
                if (!string.IsNullOrEmpty(rcd.userInputDto.Password) && !passwordValidation.Item1)
                {
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = passwordValidation.Item2;
                    actionResults.Add(actionResult);

                    logMessage += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                    contextDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                }

                // Existence is checked after the permission and format checks. When the user is
                // missing, the permission test above could only have failed on the requested role.
                if (existingUser == null)
                {
                    actionResult.SuccessStatus = false;
                    string msg = "Entity_User_NotExists";
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                Localization.L._(msg) : msg;
                    actionResults.Add(actionResult);

                    logMessage += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                    contextDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
                }

                // The group is looked up within the current site; a null result stops the update
                // before anything is written.
                var existingGroup = await ApiGroup.GetGroupAsync(currentSite.CatalogItem, rcd.userInputDto.GroupId);
                if (existingGroup == null)
                {
                    actionResult.SuccessStatus = false;
                    string msg = "Entity_Group_NotExists";
                    actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                Localization.L._(msg) : msg;
                    actionResults.Add(actionResult);

                    logMessage += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                    contextDetails.Item2.CatalogItem);

                    return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };

                }

                // Merges the input into the fetched user. The returned object replaces
                // existingUser and is the one that gets saved.
                existingUser = _mapperServices.MapInputDtoToCatalogUser(rcd.userInputDto, existingUser);
                await ApiUser.UpdateUserAsync(existingUser);

                // The password is set after the profile update, so a throw here reaches the catch
                // after UpdateUserAsync has already run and reports failure.
                if (!string.IsNullOrEmpty(rcd.userInputDto.Password))
                {
                    await existingUser.SetNewPasswordAsync(rcd.userInputDto.Password,
                    passwordNeverExpires: true, passwordChangeRequired: rcd.userInputDto.PasswordChangeRequired);
                }

                // Re-reads the user by its stored username after the mapping, so the DTO reflects
                // the saved state.
                var updatedUserDto = await _queryUser.GetUserAsync(new RecordUserName(rcd.httpContext, existingUser.Username));
                updatedUsers.Add(updatedUserDto);
            }
            catch (Exception ex)
            {
                // Any exception in the try becomes a failed result carrying ex.Message.
                actionResult.SuccessStatus = false;
                actionResult.ErrorMessage = ex.Message;

                _logger.LogError("Exception Message: {0}, Exception Source: {1}",
                               ex.Message.ToString(), ex.Source?.ToString());

                logMessage += actionResult.ErrorMessage;

                MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                contextDetails.Item2.CatalogItem);
            }

            // Shared add for success and caught exceptions; the early returns added their own
            // entry and never reach it.
            actionResults.Add(actionResult);

            // The success entry uses the username from the input and is skipped after a caught
            // exception.
            if (actionResult.SuccessStatus)
            {
                logTitle = Localization.Current.ContainsKey("Logs_User_Update_Title") ? 
                Localization.L._("Logs_User_Update_Title") : "User Update Successful";

                logMessage = Localization.Current.ContainsKey("Logs_User_Update_Message") ? 
                Localization.L._("Logs_User_Update_Message", rcd.userInputDto.Username) : 
                $"The user '{rcd.userInputDto.Username}' was successfully updated.";

                MessagesAPI.Instance.AddMessage(MessageLevel.Info, logTitle, logMessage,
                                                OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                contextDetails.Item2.CatalogItem);
            }

            // On success this holds one result and one UserDto; otherwise the user list is empty.
            return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
        }

        /// <summary>
        /// Batch update in which each record is isolated, and a failure continues to the next
        /// record. The caller and the site are resolved once, before the loop, from the first
        /// record's context, so an empty list throws and every record is judged against the same
        /// caller. Per record, the checks run in this order: permission ceiling, username, password
        /// (only when supplied), existence, group, then Viewer access-token format.
        /// </summary>
        internal async Task<UsersActionResultDto> UpdateUsersAsync(List<RecordUserInputDto> rcdList)
        {
            var updatedUsers = new List<UserDto>();
            var actionResults = new List<ActionResultDto>();

            // Runs outside any try, so an authorization failure aborts the whole batch.
            var contextDetails = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SuperAdmin, true);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);

            // The caller's CatalogUser is fetched once; its Permission.Id is the ceiling for every
            // record.
            var currentUser = await ApiUser.GetUserAsync(site: currentSite.CatalogItem, username: contextDetails.Item2.Username, permissionType: contextDetails.Item3).ThrowIfNullOrEmpty();


            foreach (var rcd in rcdList)
            {
                // A fresh result per record, keyed by the input username.
                var actionResult = new ActionResultDto
                {
                    ErrorMessage = string.Empty,
                    SuccessStatus = true,
                    Key = rcd.userInputDto.Username
                };

                try
                {
                    // The target is fetched before the failure texts are built; both sit inside
                    // this record's try.
                    var existingUser = await ApiUser.GetUserAsync(currentSite.CatalogItem, rcd.userInputDto.Username);

                    // Declared inside the try, so the catch below builds its own copies.
                    var logTitle = Localization.Current.ContainsKey("Log_User_Update_Failed_Title") ? 
                    Localization.L._("Log_User_Update_Failed_Title") : "Failed to Update User";

                    var logMessage = Localization.Current.ContainsKey("Log_User_Update_Failed_Message") ? 
                    Localization.L._("Log_User_Update_Failed_Message", rcd.userInputDto.Username) : 
                    $"An error occurred while trying to update the user {rcd.userInputDto.Username}. Reason: ";

                    // error, trying to update a user with higher permission
                    if ((existingUser != null && existingUser.Permission.Id > currentUser.Permission.Id) ||
                        (rcd.userInputDto.Permission.HasValue && (int)rcd.userInputDto.Permission > currentUser.Permission.Id))
                    {
                        // Same two-part ceiling as UpdateUserAsync: the stored role and the
                        // requested role must both be within the caller's permission Id.
                        actionResult.SuccessStatus = false;
                        string msg = "Entity_User_InsufficientPermissionToUpdate";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ?
                                                    Localization.L._(msg) : msg;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                        OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                        contextDetails.Item2.CatalogItem);

                        continue;
                    }

                    // validations
                    var usernameValidation = SharedFunctions.ValidateUsername(rcd.userInputDto.Username);
                    // Invalid usernames are reported before existence is checked.
                    if (!usernameValidation.Item1)
                    {
                        actionResult.SuccessStatus = false;
                        actionResult.ErrorMessage = usernameValidation.Item2;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                        OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                        contextDetails.Item2.CatalogItem);

                        continue;
                    }


                    // Validation only runs when a password was supplied, so an empty value keeps
                    // the stored password and skips the validator.
                    if (!string.IsNullOrEmpty(rcd.userInputDto.Password))
                    {
                        var passwordValidation = SharedFunctions.ValidatePassword(rcd.userInputDto.Password);
                        if (!passwordValidation.Item1)
                        {
                            actionResult.SuccessStatus = false;
                            actionResult.ErrorMessage = passwordValidation.Item2;
                            actionResults.Add(actionResult);

                            logMessage += actionResult.ErrorMessage;
                            MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                            OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                            contextDetails.Item2.CatalogItem);

                            continue;
                        }
                    }

                    // A missing user is reported after the format checks, matching
                    // UpdateUserAsync.
                    if (existingUser == null)
                    {
                        actionResult.SuccessStatus = false;
                        string msg = "Entity_User_NotExists";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ? 
                        Localization.L._(msg) : msg;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                        OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                        contextDetails.Item2.CatalogItem);

                        continue;
                    }

                    // The group must be found in the current site before anything is written.
                    var existingGroup = await ApiGroup.GetGroupAsync(currentSite.CatalogItem, rcd.userInputDto.GroupId);
                    if (existingGroup == null)
                    {
                        actionResult.SuccessStatus = false;
                        string msg = "Entity_Group_NotExists";
                        actionResult.ErrorMessage = Localization.Current.ContainsKey(msg) ? 
                        Localization.L._(msg) : msg;
                        actionResults.Add(actionResult);

                        logMessage += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                        OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                        contextDetails.Item2.CatalogItem);

                        continue;

                    }

                    // validate user access token:
                    if (rcd.userInputDto.Permission == UserPermissionType.Viewer && !string.IsNullOrWhiteSpace(rcd.userInputDto.AccessTokenKey))
                    {
                        // Not trimmed here, so surrounding spaces make the token fail, unlike in
                        // CreateUsers.
                        var accessTokenKey = rcd.userInputDto.AccessTokenKey;
                        // Accepts exactly 32 characters of 0-9 and a-f; the length test also
                        // rejects a trailing newline that $ alone would allow.
                        if (accessTokenKey.Length != 32 || !Regex.IsMatch(accessTokenKey, @"^[a-f0-9]{32}$"))
                        {
                            actionResult.SuccessStatus = false;
                            actionResult.ErrorMessage = Localization.Current.ContainsKey("Logs_User_AccessToken_Invalid")
                                ? Localization.L._("Logs_User_AccessToken_Invalid")
                                : "Invalid access token format. It must be exactly 32 characters of lowercase letters and digits (a-f0-9).";
                            actionResults.Add(actionResult);

                            logMessage += actionResult.ErrorMessage;
                            MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                contextDetails.Item2.CatalogItem);

                            continue;
                        }
                    }
                    // Merges the input into the fetched user and saves the result.
                    existingUser = _mapperServices.MapInputDtoToCatalogUser(rcd.userInputDto, existingUser);
                    await ApiUser.UpdateUserAsync(existingUser);

                    // The password changes only when a value was supplied; it is set after the
                    // profile update.
                    if (!string.IsNullOrEmpty(rcd.userInputDto.Password))
                    {
                        await existingUser.SetNewPasswordAsync(rcd.userInputDto.Password,
                        passwordNeverExpires: true, passwordChangeRequired: rcd.userInputDto.PasswordChangeRequired);
                    }

                    // Success texts overwrite the per-record failure texts.
                    logTitle = Localization.Current.ContainsKey("Logs_User_Update_Title") ? 
                    Localization.L._("Logs_User_Update_Title") : "User Update Successful";

                    logMessage = Localization.Current.ContainsKey("Logs_User_Update_Message") ? 
                    Localization.L._("Logs_User_Update_Message", rcd.userInputDto.Username) : 
                    $"The user {rcd.userInputDto.Username} was successfully updated.";

                    // The Info entry is written before the re-read. If GetUserAsync then throws,
                    // the catch adds a Warning for the same record, and the result reports failure
                    // even though the update already ran.
                    MessagesAPI.Instance.AddMessage(MessageLevel.Info, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                    contextDetails.Item2.CatalogItem);

                    // Re-reads by the stored username so the DTO matches the saved state.
                    var updatedUserDto = await _queryUser.GetUserAsync(new RecordUserName(rcd.httpContext, existingUser.Username));
                    updatedUsers.Add(updatedUserDto);
                }
                catch (Exception ex)
                {
                    // Marks only this record as failed, with the exception's message.
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = ex.Message;

                    _logger.LogError("Exception Message: {0}, Exception Source: {1}",
                                                ex.Message.ToString(), ex.Source?.ToString());

                    // The try's logTitle and logMessage are out of scope here, so the failure
                    // texts are rebuilt.
                    string logTitle = Localization.Current.ContainsKey("Log_User_Update_Failed_Title") ? 
                    Localization.L._("Log_User_Update_Failed_Title") : "Failed to Update User";

                    string logMessage = Localization.Current.ContainsKey("Log_User_Update_Failed_Message") ? 
                    Localization.L._("Log_User_Update_Failed_Message", rcd.userInputDto.Username) : 
                    $"An error occurred while trying to update the user {rcd.userInputDto.Username}. Reason: ";

                    logMessage += actionResult.ErrorMessage;

                    MessagesAPI.Instance.AddMessage(MessageLevel.Warning, logTitle, logMessage,
                                                    OperationTypeEnum.AccessControl, OperationEnum.UpdateUser, currentSite.CatalogItem,
                                                    contextDetails.Item2.CatalogItem);
                }
                // continue inside the try skips this line, so records that failed a check are not
                // added twice; successes and caught exceptions are added here.
                actionResults.Add(actionResult);
            }
            // One result per input record in input order, with a UserDto only for records that
            // were updated and re-read.
            return new UsersActionResultDto { ActionResultDtoList = actionResults, UserDtoList = updatedUsers };
        }
    }
}

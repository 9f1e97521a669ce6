/*
 * Handles GraphQL mutations that add, rename, delete and move catalog categories for the site
 * serving the current request. Every operation follows the same order. It first authorizes the
 * caller as a publisher from the request's HTTP context and resolves the current server site. It
 * then prepares a localized failure title and message, falling back to built-in English text when
 * a key is missing, and calls the catalog API inside try/catch. On success it swaps in success
 * text and records an info message; on failure it appends the reason and records an error message
 * attributed to the site and the authorized user. AddCategory also checks the parent and path
 * uniqueness first and reports those problems through BuildInvalidActionResult.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Catalog.API;
using Catalog.Model;
using Catalog.MessagesAPI;
using Microsoft.Extensions.Logging;
using LanriDor.Security;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using static Catalog.Model.CatalogAPI;

#endregion

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations;

/// <summary>
/// A HotChocolate object type whose internal methods carry out the category changes; the only state
/// it holds is the injected logger and mapper, so it keeps nothing between calls.
/// </summary>
public class MutationCategory:HotChocolate.Types.ObjectType
    {
        /// <summary>
        /// Used only in the catch blocks to record the exception message and source.
        /// </summary>
        private readonly ILogger<MutationCategory> _logger;
        /// <summary>
        /// Converts the catalog Category returned by the API into the CategoryDto handed back to
        /// GraphQL clients.
        /// </summary>
        private readonly MapperServices _mapperServices;

        /// <summary>
        /// Stores both dependencies as given; neither is checked for null here.
        /// </summary>
        public MutationCategory(ILogger<MutationCategory> logger, MapperServices mapperServices) {
            _logger = logger;
            _mapperServices = mapperServices;
        }
        
        /// <summary>
        /// Returns either a failed result with an empty CategoryDtoList, for a missing parent or
        /// duplicate path, or a success result whose two lists each hold one entry. Exceptions from
        /// the catalog call are passed to SharedFunctions.ThrowGraphQlExeption rather than turned
        /// into a result.
        /// </summary>
        internal async Task<CategoryActionResultDto> AddCategory(RecordCategoryInputDto rcd) {
            // Authorization runs before any lookup; Item2 of the returned tuple supplies the
            // user's CatalogItem that every message below is attributed to.
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            // The failure title is prepared up front because both early-return checks and the
            // catch block log with it.
            var title = Localization.Current.ContainsKey("Log_Category_Creation_Failed_Title")
                            ? Localization.L._("Log_Category_Creation_Failed_Title")
                            : "Category Creation Failed";
            // The fallback text ends in "Reason: " so each failure path can append its own reason,
            // e.g. "...create the category 'Poetry'. Reason: " followed by the duplicate-name
            // text.
            var message = Localization.Current.ContainsKey("Log_Category_Creation_Failed_Message")
                              ? string.Format(
                                  Localization.L._("Log_Category_Creation_Failed_Message"),
                                  rcd.categoryInputDto.Name)
                              : "An error occurred while trying to create the category '" +
                                rcd.categoryInputDto.Name +
                                "'. Reason: ";

            var inputDto = rcd.categoryInputDto;

            /*
             * If parentId is equal to -1, it means that it was not set, so we go to set it to NULL
             */
            if (inputDto.ParentId == -1) {
                // This writes to the input DTO itself, so the later Instance.AddCategory call also
                // receives null for a root-level category.
                inputDto.ParentId = null;
            }

            /*
             *If the category we attempt is to create is supposed to be on main 
             * level we simply name it 
             */
            var newPath = rcd.categoryInputDto.Name ?? "";
            
            // For a root category the path is just the name, or an empty string when Name is null.
            // With a parent whose Path is "Books" and a name of "Poetry", the path becomes
            // "Books\Poetry".
            if (inputDto.ParentId != null) {
                /*
                 * Build new Path
                 */
                var parentCategory = await ApiCategory.GetCategoryAsync(currentSite.CatalogItem.Id,
                                                               (long)inputDto.ParentId);
                // An unknown parent id stops the add before anything is created; the error is
                // logged and the result's Key carries the parent id.
                if (parentCategory == null) {
                    var tmsg = Localization.Current.ContainsKey("Entity_Category_NotExists")
                                   ? Localization.L._("Entity_Category_NotExists")
                                   : "Entity_Category_NotExists";
                    message += tmsg;
                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Error, title, message,
                        OperationTypeEnum.Admin, OperationEnum.AddCategory, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);
                    var errorMessage = "Entity_Category_NotExists";
                    // The same key string doubles as the translation key that
                    // BuildInvalidActionResult looks up.
                    return BuildInvalidActionResult(errorMessage, inputDto.ParentId.ToString());
                }

                /*
                 * This is the new path of the category that we try to find and pass it to the GetCategory
                 * in order to check if there is a category with such path. If something is returned, that means that a
                 * category with this path already exists, so we return an error message as well. We do not allow duplicate
                 * category paths, they need to be unique. 
                 */
                newPath = parentCategory.Path + @"\" + rcd.categoryInputDto.Name;
            }

            // Looked up by full path within the current site's catalog, so the same name under two
            // different parents does not count as a duplicate.
            Category category = await ApiCategory.GetCategoryAsync(currentSite.CatalogItem.Id, newPath);


            if (category != null) {
                var tmsg = Localization.Current.ContainsKey("Entity_Category_DuplicateNameAtSameLevel")
                               ? Localization.L._("Entity_Category_DuplicateNameAtSameLevel")
                               : "Entity_Category_DuplicateNameAtSameLevel";
                message += tmsg;
                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error, title, message,
                    OperationTypeEnum.Admin, OperationEnum.AddCategory, currentSite.CatalogItem,
                    cookieDetails.Item2.CatalogItem);

                // The result Key is the conflicting path, e.g. "Books\Poetry", so the caller can
                // tell which path already exists.
                return BuildInvalidActionResult("Entity_Category_DuplicateNameAtSameLevel", newPath);
            }

            // Initialized so the variable is definitely assigned when it is mapped after the
            // try/catch.
            var mCategory = new Category();
            try {
                // Instance comes from the static import of CatalogAPI; the before and after order
                // ids are passed through unchanged for the API to place the new category among its
                // siblings.
                mCategory = Instance.AddCategory(
                    currentSite.CatalogItem, inputDto.Name, inputDto.ParentId,
                    inputDto.BeforeOrderId, inputDto.AfterOrderId);


                // Success text replaces the failure title and message built earlier, so only one
                // of the two is ever logged.
                title = Localization.Current.ContainsKey("Log_Category_Creation_Title")
                            ? Localization.L._("Log_Category_Creation_Title")
                            : "Category Creation Successful";

                message = Localization.Current.ContainsKey("Log_Category_Creation_Message")
                              ? string.Format(Localization.L._("Log_Category_Creation_Message"), mCategory.NameDecoded)
                              : "A new category has been created successfully. Category Name: " + mCategory.NameDecoded;

                MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message,
                                                OperationTypeEnum.Admin, OperationEnum.AddCategory,
                                                currentSite.CatalogItem,
                                                cookieDetails.Item2.CatalogItem);
            }catch(Exception e) {
                // The exception's message and source are logged here, while the user-facing
                // message log below receives the message text only.
                _logger.LogError("Exception Message: {0}, Exception Source: {1}", e.Message.ToString(), e.Source?.ToString());

                // Appends the reason to the prepared failure text that ends in "Reason: ".
                message += e.Message;
                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error, title, message,
                    OperationTypeEnum.Admin, OperationEnum.AddCategory, currentSite.CatalogItem,
                    cookieDetails.Item2.CatalogItem);

                SharedFunctions.ThrowGraphQlExeption(e.Message);
            }

            // Mapping happens outside the try, so a failure in the mapper is neither logged nor
            // reported through the messages API by this method.
            var mCategoryDto = _mapperServices.MapCategoryToDto(mCategory);

            // Unlike the failure results, the success entry sets no Key.
            var actionResultDto = new ActionResultDto {
                                                          ErrorMessage  = string.Empty,
                                                          SuccessStatus = true
                                                      };

            return new CategoryActionResultDto {
                                                   ActionResultDtoList = new List<ActionResultDto> { actionResultDto },
                                                   CategoryDtoList     = new List<CategoryDto> { mCategoryDto }
                                               };
        }

       
        /// <summary>
        /// Sends only the category id and the new name to the API. Unlike AddCategory, it makes no
        /// parent or duplicate-path check here and returns just the mapped DTO rather than an
        /// action-result wrapper.
        /// </summary>
        internal CategoryDto RenameCategory(RecordRenameCategoryInputDto rcd) {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            var title = Localization.Current.ContainsKey("Log_Category_Update_Failed_Title")
                            ? Localization.L._("Log_Category_Update_Failed_Title")
                            : "Category Update Failed";
            // The failure message names the requested new name, not the category's current one.
            var message = Localization.Current.ContainsKey("Log_Category_Update_Failed_Message")
                              ? string.Format(
                                  Localization.L._("Log_Category_Update_Failed_Message"),
                                  rcd.renameCategoryInputDto.Name)
                              : "An error occurred while trying to update the category '" +
                                rcd.renameCategoryInputDto.Name +
                                "'. Reason: ";

            var mCategory = new Category();

            try {
                mCategory = Instance.RenameCategory(
                    rcd.renameCategoryInputDto.Id, rcd.renameCategoryInputDto.Name);

                title = Localization.Current.ContainsKey("Log_Category_Update_Title")
                            ? Localization.L._("Log_Category_Update_Title")
                            : "Category Update Successful";
                // Here the name is passed as an argument to Localization.L._, whereas AddCategory
                // formats with string.Format.
                message = Localization.Current.ContainsKey("Log_Category_Update_Message")
                              ? Localization.L._("Log_Category_Update_Message", mCategory.NameDecoded)
                              : "The category '" + mCategory.NameDecoded + "' was successfully updated.";

                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.EditCategory,
                    currentSite.CatalogItem, cookieDetails.Item2.CatalogItem);
            }catch(Exception e) {
                _logger.LogError("Exception Message: {0}, Exception Source: {1}", e.Message.ToString(), e.Source?.ToString());

                message += e.Message;
                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error, title, message, OperationTypeEnum.Admin,
                    OperationEnum.EditCategory, currentSite.CatalogItem,
                    cookieDetails.Item2.CatalogItem);

                SharedFunctions.ThrowGraphQlExeption(e.Message);
            }

            return _mapperServices.MapCategoryToDto(mCategory);
        }

        /// <summary>
        /// Always returns a list holding exactly one result, keyed by the category id. Exceptions
        /// are caught and turned into a failed result instead of being rethrown.
        /// </summary>
        internal List<ActionResultDto> DeleteCategory(RecordCategoryId rcd) {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            var actionResultList = new List<ActionResultDto>();
            // Starts out as a success with an empty error and is overwritten by whatever the API
            // or the catch block reports.
            var actionResultDto = new ActionResultDto { Key = rcd.categoryId.ToString(), SuccessStatus = true, ErrorMessage = string.Empty};
            var title = Localization.Current.ContainsKey("Log_Category_Deletion_Failed_Title")
                            ? Localization.L._("Log_Category_Deletion_Failed_Title")
                            : "Category Deletion Failed";
            var message = Localization.Current.ContainsKey("Log_Category_Deletion_Failed_Message")
                              ? Localization.L._("Log_Category_Deletion_Failed_Message", rcd.categoryId)
                              : $"An error occurred while trying to delete the category '{rcd.categoryId}'. Reason: ";

            try {
                // As used here, the returned tuple's Item1 is the error text and Item2 the success
                // flag.
                var isSuccess = Instance.RemoveCategory(rcd.categoryId);

                actionResultDto.ErrorMessage  = isSuccess.Item1;
                actionResultDto.SuccessStatus = isSuccess.Item2;
                if(isSuccess.Item2) {
                    title = Localization.Current.ContainsKey("Log_Category_Deletion_Title")
                                ? Localization.L._("Log_Category_Deletion_Title")
                                : "Category Deletion Successful";
                    message = Localization.Current.ContainsKey("Log_Category_Deletion_Message")
                                  ? Localization.L._("Log_Category_Deletion_Message", rcd.categoryId)
                                  : $"The category '{rcd.categoryId}' was successfully deleted.";

                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Info, title, message, OperationTypeEnum.Admin,
                        OperationEnum.DeleteCategory, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);
                } else {
                    // The API can report a failure without throwing; its error text is appended to
                    // the failure message and logged at error level.
                    message += isSuccess.Item1;
                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Error, title, message, OperationTypeEnum.Admin,
                        OperationEnum.DeleteCategory, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);
                }
            }catch(Exception e) {
                // The exception message becomes the result's error, so the client gets a normal
                // failed result rather than a GraphQL error.
                actionResultDto.ErrorMessage  = e.Message;
                actionResultDto.SuccessStatus = false;
                _logger.LogError("Exception Message: {0}, Exception Source: {1}", e.Message.ToString(), e.Source?.ToString());

                message += e.Message;
                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error, title, message, OperationTypeEnum.Admin,
                    OperationEnum.DeleteCategory, currentSite.CatalogItem,
                    cookieDetails.Item2.CatalogItem);
            }

            actionResultList.Add(actionResultDto);
            return actionResultList;
        }

        /// <summary>
        /// Returns a single ActionResultDto with no Key set. Like DeleteCategory, it reports both
        /// API-reported failures and exceptions through the result rather than by throwing.
        /// </summary>
        internal ActionResultDto MoveCategory(RecordMoveCategoryInputDto rcd) {
            var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.Publisher);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);

            var actionResultDto = new ActionResultDto();
            var moveCategoryInputDto = rcd.moveCategoryInputDto;
            var title = Localization.Current.ContainsKey("Log_Category_Move_Failed_Title")
                            ? Localization.L._("Log_Category_Move_Failed_Title")
                            : "Category Move Failed";
            var message = Localization.Current.ContainsKey("Log_Category_Move_Failed_Message")
                              ? Localization.L._("Log_Category_Move_Failed_Message", moveCategoryInputDto.Id)
                              : $"An error occurred while trying to move the category '{moveCategoryInputDto.Id}'. Reason: ";

            try {
                // Passes the site, the category id, the target parent and the neighbouring order
                // ids; the tuple returned uses Item1 for error text and Item2 for success.
                var operationResponse = Instance.MoveCategory(
                    currentSite.CatalogItem,
                    moveCategoryInputDto.Id, moveCategoryInputDto.ParentId,
                    moveCategoryInputDto.BeforeOrderId, moveCategoryInputDto.AfterOrderId);

                actionResultDto.ErrorMessage  = operationResponse.Item1;
                actionResultDto.SuccessStatus = operationResponse.Item2;
                if(operationResponse.Item2) {
                    title = Localization.Current.ContainsKey("Log_Category_Move_Title")
                                ? Localization.L._("Log_Category_Move_Title")
                                : "Category Move Successful";
                    message = Localization.Current.ContainsKey("Log_Category_Move_Message")
                                  ? Localization.L._("Log_Category_Move_Message", moveCategoryInputDto.Id)
                                  : $"The category '{moveCategoryInputDto.Id}' was successfully moved.";

                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Info, title, message, OperationTypeEnum.Admin,
                        OperationEnum.MoveCategory, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);
                } else {
                    // Appends the API's error text to the prepared failure message before logging
                    // it.
                    message += operationResponse.Item1;
                    MessagesAPI.Instance.AddMessage(
                        MessageLevel.Error, title, message,
                        OperationTypeEnum.Admin, OperationEnum.MoveCategory, currentSite.CatalogItem,
                        cookieDetails.Item2.CatalogItem);
                }
            }catch(Exception e) {
                // Any exception marks the result as failed, with the exception message as the
                // error.
                actionResultDto.ErrorMessage  = e.Message;
                actionResultDto.SuccessStatus = false;
                _logger.LogError("Exception Message: {0}, Exception Source: {1}", e.Message.ToString(), e.Source?.ToString());

                message += e.Message;
                MessagesAPI.Instance.AddMessage(
                    MessageLevel.Error, title, message, OperationTypeEnum.Admin,
                    OperationEnum.MoveCategory, currentSite.CatalogItem,
                    cookieDetails.Item2.CatalogItem);
            }

            return actionResultDto;
        }

        /// <summary>
        /// Builds the failed result that AddCategory returns from its early checks. The error text
        /// is the translation when the key exists, otherwise the key itself; for example,
        /// "Entity_Category_NotExists" with key "42" gives one failed entry with Key "42" and an
        /// empty category list.
        /// </summary>
        private CategoryActionResultDto BuildInvalidActionResult(string translationKey, string key) {
            var actionList = new List<ActionResultDto>();

            var errorMessage = Localization.Current.ContainsKey(translationKey)
                                   ? Localization.L._(translationKey)
                                   : translationKey;
            
            actionList.Add(new ActionResultDto {
                                                   SuccessStatus = false,
                                                   ErrorMessage  = errorMessage,
                                                   Key           = key
                                               });

            return new CategoryActionResultDto {
                                                   ActionResultDtoList = actionList,
                                                   CategoryDtoList     = new List<CategoryDto>()
                                               };
        }
    }

/*
 * Implements group administration for the GraphQL mutation type: creating one group, updating one
 * or many, deleting many, and bulk-generating test groups. The admin methods first call
 * AuthServices.ValidateAndAuthorize at SiteAdmin level and resolve a server site. They then check
 * the catalog through ApiGroup or ApiDataSource, map the input DTO to a CatalogGroup with
 * MapperServices, and write through ApiGroup. Successes and failures are reported to MessagesAPI
 * with a localized title and message, and the batch methods also return ActionResultDto entries
 * keyed by group name or id. Localized strings fall back to an English literal or to the key
 * itself when the current culture lacks the key.
 */
using Catalog.API;
using Catalog.Model;
using Catalog.MessagesAPI;
using HotChocolate;
using HotChocolate.Types;
using LanriDor.Settings;
using System;
using System.Collections.Generic;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Server;
using System.Linq.Expressions;
using System.Data.SqlClient;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations
{
    /// <summary>
    /// HotChocolate object type whose internal methods hold the group mutation logic; the three
    /// injected services are stored in read-only fields for the lifetime of the instance.
    /// </summary>
    public class MutationGroup : ObjectType
    {
        private readonly Microsoft.Extensions.Logging.ILogger<MutationGroup> _logger;
        private readonly MapperServices _mapperServices;
        /// <summary>
        /// Used only by UpdateGroup, to reread the stored group after saving so the returned DTO
        /// reflects what was persisted.
        /// </summary>
        private readonly QueryGroup _queryGroup;
        public MutationGroup(Microsoft.Extensions.Logging.ILogger<MutationGroup> logger,
            MapperServices mapperServices,
            QueryGroup queryGroup)
        {
            _logger = logger;
            _mapperServices = mapperServices;
            _queryGroup = queryGroup;
        }

        /// <summary>
        /// Creates one group after checking that the named site exists, that the name is free in
        /// that site and that the upload data source exists. A failed check returns before anything
        /// is saved, with one ActionResultDto per failed check and an empty group list. On success
        /// the group list holds the input DTO with its new Id, and the result list stays empty.
        /// </summary>
        internal async Task<GroupsActionResultDto> CreateGroupAsync(RecordGroupInputDto rcd)
        {
            List<ActionResultDto> actionResultList = new List<ActionResultDto>();
            List<GroupInputDto> groupInputDtoList = new List<GroupInputDto>();
            //Authorize/Authenticate
            var (userCookieDetails, userInfo, userPermission, isTokenValid) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);

            //Get Site From Site Name
            var serverSite = SFSSettings.Instance.GetServerSite(rcd.groupInputDto.SiteName);

            // title and message start as failure text, and message ends in "Reason: " so each
            // failure appends its reason directly; both are replaced with success text only after
            // the save.
            string title = Localization.Current.ContainsKey("Log_Group_Creation_Failed_Title") ? Localization.L._("Log_Group_Creation_Failed_Title") : "Group Creation Failed";
            string message = Localization.Current.ContainsKey("Log_Group_Creation_Failed_Message") ? Localization.L._("Log_Group_Creation_Failed_Message", new object[] { rcd.groupInputDto.Name }) : $"An error occurred while trying to create the group '{rcd.groupInputDto.Name}'. Reason: ";

            // Once this is false, no save happens; the later checks are either skipped or only add
            // their own reasons.
            bool isValid = true;
            try
            {
                //Check if site is identified
                if (serverSite is null)
                {
                    // A missing site skips both following checks, because the name lookup
                    // dereferences serverSite.CatalogItem.
                    isValid = false;
                    string reason = Localization.Current.ContainsKey("Entity_Site_NotExists") ? Localization.L._("Entity_Site_NotExists") : "Entity_Site_NotExists";
                    actionResultList.Add(new ActionResultDto() { Key = rcd.groupInputDto.Name, ErrorMessage = reason, SuccessStatus = false});
                    message += $"{reason}";
                    // serverSite is null on this path, so the null-conditional passes null as the
                    // site item.
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddGroup, serverSite?.CatalogItem, userInfo.CatalogItem, null);
                }

                //Check if group name already exists
                if(isValid)
                {
                    var group = await ApiGroup.GetGroupAsync(serverSite.CatalogItem.Id, rcd.groupInputDto.Name);
                    // Unlike the site check, a duplicate name does not skip the data source check,
                    // so both reasons can be reported: a taken name plus a missing data source
                    // gives two ActionResultDto entries, and message ends with the first reason
                    // immediately followed by the second.
                    if (group != null)
                    {
                        string reason = Localization.Current.ContainsKey("Entity_Group_Name_AlreadyExists") ? Localization.L._("Entity_Group_Name_AlreadyExists") : "Entity_Group_Name_AlreadyExists";
                        actionResultList.Add(new ActionResultDto() { Key = rcd.groupInputDto.Name, ErrorMessage = reason, SuccessStatus = false });
                        message += $"{reason}";
                        MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddGroup, serverSite.CatalogItem, userInfo.CatalogItem, null);
                        isValid = false;
                    }

                    //Check that the upload data source exists
                    var datasource = await ApiDataSource.GetDataSourceAsync(rcd.groupInputDto.UploadDataSourceId);
                    if (datasource == null)
                    {
                        string reason = Localization.Current.ContainsKey("Entity_DataSource_NotExists") ? Localization.L._("Entity_DataSource_NotExists") : "Entity_DataSource_NotExists";
                        actionResultList.Add(new ActionResultDto() { Key = rcd.groupInputDto.Name, ErrorMessage = reason, SuccessStatus = false });
                        message += $"{reason}";
                        MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddGroup, serverSite.CatalogItem, userInfo.CatalogItem, null);
                        isValid = false;
                    }
                }

                //Return if error
                if (!isValid)
                {
                    // The empty GroupInputDtoList tells the caller nothing was created; the
                    // reasons are in ActionResultDtoList.
                    return new GroupsActionResultDto { ActionResultDtoList = actionResultList, GroupInputDtoList = new List<GroupInputDto>() };
                }
         

                //If it is valid, set the group
                CatalogGroup catalogGroup = _mapperServices.MapGroupInputDtoToCatalogGroup(rcd.groupInputDto);
                catalogGroup.Site = serverSite.CatalogItem;

                //Save Group
                await ApiGroup.AddGroupAsync(catalogGroup);

                // The Id is read back from catalogGroup after AddGroupAsync, so the returned DTO
                // carries whatever Id the saved entity holds at that point.
                rcd.groupInputDto.Id = catalogGroup.Id;
                groupInputDtoList.Add(rcd.groupInputDto); //inputting groups

                 title = Localization.Current.ContainsKey("Log_Group_Creation_Title") ? Localization.L._("Log_Group_Creation_Title") : "Group Creation Successful"; 
                 message = Localization.Current.ContainsKey("Log_Group_Creation_Message") ? Localization.L._("Log_Group_Creation_Message", new object[] { catalogGroup.Name, serverSite.Name }) : $"A new group has been created successfully. Group Name: {catalogGroup.Name}, Site Name: { serverSite.Name}";
                MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.AddGroup, serverSite.CatalogItem, userInfo.CatalogItem, null);
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, mapping, save or success message lands here, so
                // the group may already be saved if the failure came after AddGroupAsync.
                _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message.ToString(), ex.Source?.ToString());
                string reason = Localization.Current.ContainsKey("Common_Exception_Error") ? Localization.L._("Common_Exception_Error") : "Common_Exception_Error";
                actionResultList.Add(new ActionResultDto() { Key = rcd.groupInputDto.Name, ErrorMessage = reason, SuccessStatus = false });
                message += $"{reason}";
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.AddGroup, serverSite?.CatalogItem, userInfo.CatalogItem, null);
                // Cleared so that a group added to the list before the exception is not reported
                // as created.
                groupInputDtoList = new List<GroupInputDto>(); //outputting no groups
            }

            
            return new GroupsActionResultDto { ActionResultDtoList = actionResultList, GroupInputDtoList = groupInputDtoList };
        }

        /// <summary>
        /// Updates one group by Id and returns it as reread through QueryGroup. The site lookup,
        /// current-group lookup and mapping sit outside the try and pass through
        /// ThrowIfNullOrEmpty, and Id.Value is read there too, so their failures reach the caller.
        /// A failure inside UpdateGroupAsync is logged and messaged but not rethrown, and the
        /// reread still runs.
        /// </summary>
        internal async Task<GroupDto> UpdateGroup(RecordGroupInputDto rcd)
        {

            //Authorize/Authenticate
            var (userCookieDetails, userInfo, userPermission, isTokenValid) = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SiteAdmin);

            //Get Site From Site Name
            var serverSite = SFSSettings.Instance.GetServerSite(rcd.groupInputDto.SiteName).ThrowIfNullOrEmpty(Localization.L._("Settings_KeySiteNotFound"));

            string title = Localization.Current.ContainsKey("Log_Group_Update_Failed_Title") ? Localization.L._("Log_Group_Update_Failed_Title") : "Group Update Failed";
            string message = Localization.Current.ContainsKey("Log_Group_Update_Failed_Message") ? Localization.L._("Log_Group_Update_Failed_Message", new object[] { rcd.groupInputDto.Name }) : $"An error occurred while trying to update the group '{rcd.groupInputDto.Name}'. Reason: ";


            var currentGroup = await ApiGroup.GetGroupAsync(serverSite.CatalogItem, rcd.groupInputDto.Id.Value).ThrowIfNullOrEmpty();
            // Uses the mapper overload that takes the existing entity; its result is what gets
            // saved and whose Id is reread below.
            var mappedGroup = _mapperServices.MapGroupInputDtoToCatalogGroup(rcd.groupInputDto, currentGroup).ThrowIfNullOrEmpty();

            currentGroup.Site = serverSite.CatalogItem;

            try
            {
                await ApiGroup.UpdateGroupAsync(mappedGroup);

                title = Localization.Current.ContainsKey("Log_Group_Update_Title") ? Localization.L._("Log_Group_Update_Title") : "Group Update Successful";
                message = Localization.Current.ContainsKey("Log_Group_Update_Message") ? Localization.L._("Log_Group_Update_Message", new object[] { mappedGroup.Name }) : $"The group '{mappedGroup.Name}' was successfully updated.";
                MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateGroup, serverSite.CatalogItem, userInfo.CatalogItem, null);
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message.ToString(), ex.Source?.ToString());
                // Here the raw exception text is the reason, whereas CreateGroupAsync appends a
                // localized generic reason.
                message += ex.Message;
                MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateGroup, serverSite.CatalogItem, userInfo.CatalogItem, null);
            }

            //look into the new updated data and see if it reflects the changes
            RecordGroupId rcdGroup = new RecordGroupId(rcd.httpContext, mappedGroup.Id);

            // Reread through the query path, so the caller sees the stored state whether or not
            // the update above succeeded.
            var updatedGroup = await _queryGroup.GetGroupAsync(rcdGroup).ThrowIfNullOrEmpty();

            return updatedGroup;
        }


        /// <summary>
        /// Updates several groups in one call, validating and saving each item on its own so one
        /// failed item does not stop later ones. Authorization and the site come from the first
        /// record's HttpContext, so an empty list throws ArgumentOutOfRangeException. Every item is
        /// checked against that request's current site, not against its own SiteName.
        /// </summary>
        internal async Task<GroupsActionResultDto> UpdateGroupsAsync(List<RecordGroupInputDto> rcdList)
        {
            //Authorize/Authenticate
            var (userCookieDetails, userInfo, userPermission, isTokenValid) = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin);

            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);

            var groupInputDtoList = new List<GroupInputDto>();
            var actionResults = new List<ActionResultDto>();
            foreach (var rcd in rcdList)
            {
                //all groups to update must be valid
                bool isValid = true;
                // Starts as a success keyed by group name; the checks below turn it into a failure
                // in place.
                ActionResultDto actionResult = new ActionResultDto() { ErrorMessage = string.Empty, SuccessStatus = true, Key = rcd.groupInputDto.Name };

                string title = Localization.Current.ContainsKey("Log_Group_Update_Failed_Title") ? Localization.L._("Log_Group_Update_Failed_Title") : "Group Update Failed";
                string message = Localization.Current.ContainsKey("Log_Group_Update_Failed_Message") ? Localization.L._("Log_Group_Update_Failed_Message", new object[] { rcd.groupInputDto.Name }) : $"An error occurred while trying to update the group '{rcd.groupInputDto.Name}'. Reason: ";

                try
                {
                    //Check if name already exists
                    var groupInputId = rcd.groupInputDto.Id.Value;
                    // Looks up a group by name, site id and this group's id, and any non-null
                    // result counts as a name conflict; the existence check still runs afterwards,
                    // so both failures can be recorded for one item.
                    var groupExists = await ApiGroup.GetGroupAsync(rcd.groupInputDto.Name, currentSite.CatalogItem.Id, groupInputId);
                    if (groupExists != null)
                    {
                        actionResult.SuccessStatus = false;
                        actionResult.ErrorMessage = Localization.Current.ContainsKey("Entity_Group_Name_AlreadyExists") ? Localization.L._("Entity_Group_Name_AlreadyExists") : "Entity_Group_Name_AlreadyExists";

                        actionResults.Add(actionResult);

                        message += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateGroup, currentSite.CatalogItem, userInfo.CatalogItem, null);

                        isValid = false;
                    }

                    //Check if group is not-existing
                    var currentGroup = await ApiGroup.GetGroupAsync(currentSite.CatalogItem, rcd.groupInputDto.Id.Value);
                    if (currentGroup == null)
                    {
                        actionResult.SuccessStatus = false;
                        actionResult.ErrorMessage = Localization.Current.ContainsKey("Entity_Group_NotExists") ? Localization.L._("Entity_Group_NotExists") : "Entity_Group_NotExists";

                        actionResults.Add(actionResult);

                        message += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateGroup, currentSite.CatalogItem, userInfo.CatalogItem, null);

                        isValid = false;
                    }


                    //Return if error
                    if (!isValid)
                    {
                        // continue skips the shared Add at the end of the loop, because each
                        // failing check has already added actionResult.
                        continue;
                    }

                    currentGroup.Site = currentSite.CatalogItem;
                    // Mapped from the DTO alone, without currentGroup, so the saved entity holds
                    // only what the DTO and mapper supply plus the site set next.
                    var mappedCatalogGroup = _mapperServices.MapGroupInputDtoToCatalogGroup(rcd.groupInputDto);
                    mappedCatalogGroup.Site = currentSite.CatalogItem;

                    await ApiGroup.UpdateGroupAsync(mappedCatalogGroup);
                    groupInputDtoList.Add(rcd.groupInputDto); //inputting groups

                    title = Localization.Current.ContainsKey("Log_Group_Update_Title") ? Localization.L._("Log_Group_Update_Title") : "Group Update Successful";
                    message = Localization.Current.ContainsKey("Log_Group_Update_Message") ? Localization.L._("Log_Group_Update_Message", new object[] { mappedCatalogGroup.Name }) : $"The group '{mappedCatalogGroup.Name}' was successfully updated.";
                    MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateGroup, currentSite.CatalogItem, userInfo.CatalogItem, null);
                }
                catch (SqlException ex)
                {
                    // Only SqlException is caught per item; any other exception leaves the loop
                    // and propagates from the method, and the results gathered so far are not
                    // returned.
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = ex.Message;

                    _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message.ToString(), ex.Source?.ToString());
                    message += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.UpdateGroup, currentSite.CatalogItem, userInfo.CatalogItem, null);
                }
                // Reached by items that saved and by items that threw SqlException, each adding
                // its own result here.
                actionResults.Add(actionResult);
            }
            return new GroupsActionResultDto { ActionResultDtoList = actionResults, GroupInputDtoList = groupInputDtoList };
        }

        /// <summary>
        /// Deletes groups by id and reports one result per id, keyed by the id's string form. As in
        /// UpdateGroupsAsync, authorization and the site come from the first record, so the list
        /// must not be empty. Here every exception is caught per item, and the returned
        /// GroupInputDtoList is always empty.
        /// </summary>
        internal async Task<GroupsActionResultDto> DeleteGroupsAsync(List<RecordGroupId> rcdList)
        {
            //Authorize/Authenticate
            var (userCookieDetails, userInfo, userPermission, isTokenValid) = AuthServices.ValidateAndAuthorize(rcdList[0].httpContext, UserPermissionType.SiteAdmin);
            var currentSite = SFSSettings.Instance.GetCurrentServerSite(rcdList[0].httpContext);

            var actionResults = new List<ActionResultDto>();
            foreach (var rcd in rcdList)
            {
                ActionResultDto actionResult = new ActionResultDto() { ErrorMessage = string.Empty, SuccessStatus = true, Key = rcd.groupId.ToString() };

                string title = Localization.Current.ContainsKey("Log_Group_Deletion_Failed_Title") ? Localization.L._("Log_Group_Deletion_Failed_Title") : "Group Deletion Failed";
                string message = Localization.Current.ContainsKey("Log_Group_Deletion_Failed_Message") ? Localization.L._("Log_Group_Deletion_Failed_Message", new object[] { rcd.groupId }) : $"An error occurred while trying to delete the group '{rcd.groupId}'. Reason: ";

                try
                {
                    //Check if group is not-existing
                    var groupExists = await ApiGroup.GetGroupAsync(currentSite.CatalogItem, rcd.groupId);
                    if (groupExists == null)
                    {
                        actionResult.SuccessStatus = false;
                        // This text is fetched without the ContainsKey fallback used for the other
                        // messages.
                        actionResult.ErrorMessage = Localization.L._("Entity_Group_NotExists");

                        actionResults.Add(actionResult);
                        message += actionResult.ErrorMessage;
                        MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteGroup, currentSite.CatalogItem, userInfo.CatalogItem, null);
                        // continue skips the Add below, since the result was added just above.
                        continue;
                    }
                    //Perform deletion
                    await ApiGroup.RemoveGroupAsync(rcd.groupId);

                    title = Localization.Current.ContainsKey("Log_Group_Deletion_Title") ? Localization.L._("Log_Group_Deletion_Title") : "Group Deletion Successful";
                    // Uses the name of the looked-up group, since the request carries only the id.
                    message = Localization.Current.ContainsKey("Log_Group_Deletion_Message") ? Localization.L._("Log_Group_Deletion_Message", new object[] { groupExists.Name }) : $"The group '{groupExists.Name}' was successfully deleted.";
                    MessagesAPI.Instance.AddMessage(MessageLevel.Info, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteGroup, currentSite.CatalogItem, userInfo.CatalogItem, null);
                }
                catch (Exception ex)
                {
                    actionResult.SuccessStatus = false;
                    actionResult.ErrorMessage = ex.Message;

                    _logger.LogError("Exception Message: {0}, Exception Source: {1}", ex.Message.ToString(), ex.Source?.ToString());
                    message += actionResult.ErrorMessage;
                    MessagesAPI.Instance.AddMessage(MessageLevel.Error, title, message, OperationTypeEnum.Admin, OperationEnum.DeleteGroup, currentSite.CatalogItem, userInfo.CatalogItem, null);
                }

                actionResults.Add(actionResult);
            }

            return new GroupsActionResultDto { ActionResultDtoList = actionResults, GroupInputDtoList = new List<GroupInputDto>() };
        }


        /// <summary>
        /// Produces group ids for generated data, synchronously through CatalogAPI. With newGroups
        /// false it only collects the ids of groups read from serverSite. With newGroups true it
        /// creates numberOfGroups groups, each on a random site from siteDictionary with a random
        /// upload data source, and serverSite is not used.
        /// </summary>
        internal List<long> GenerateGroups(int numberOfGroups, bool newGroups, List<DataSourceDto> datasources, ServerSite serverSite, 
            ResourceLimitsDto resLimist, Dictionary<long, string> siteDictionary)
        {
            var random = new Random();
            // Read once, so every generated group gets the same expiration date, one year from
            // this moment.
            var now = DateTime.Now;

            List<long> groupID = new List<long>();
            if (!newGroups)
            {
                // Nothing is created on this path; the ids of whatever groups this call returns
                // are collected in order.
                var Groups = CatalogAPI.Instance.GetGroups(serverSite.CatalogItem, null, null, 0, numberOfGroups);
                foreach ( var group in Groups)
                {
                    groupID.Add(group.Id);
                }

            }
            else
            {

                // The keys are copied to a list so a random index can pick a site id; the
                // dictionary maps site id to site name.
                List<long> siteIdList = new List<long>(siteDictionary.Keys);

                for (int i = 0; i < numberOfGroups; i++)
                {
                    // random.Next(n) yields 0 to n-1, so with three sites it picks index 0, 1 or
                    // 2; an empty siteDictionary or datasources gives Next(0) = 0, and indexing
                    // the empty list then throws.
                    int randomSiteID = random.Next(siteDictionary.Count);
                    long siteId = siteIdList[randomSiteID];

                    int randomDataSourceID = random.Next(datasources.Count);

                    var siteName = siteDictionary[siteId];

                    GroupInputDto groupInputDto = new GroupInputDto
                    {
                        //generate guid

                        Name = "Group_" + HelperMethods.GenerateCustomShortGuid(5),
                        SiteName = siteName,
                        Description = "Group description...",
                        IsActive = true,
                        ExpirationDate = now.AddYears(1),
                        ResourceLimits = resLimist,
                        UploadDataSourceId = datasources[randomDataSourceID].Id
                    };

                    CatalogGroup catalogGroup = _mapperServices.MapGroupInputDtoToCatalogGroup(groupInputDto, new CatalogGroup());
                    // The site is resolved again by the name taken from siteDictionary and passes
                    // through ThrowIfNullOrEmpty before this iteration's AddGroup; groups added in
                    // earlier iterations stay in the catalog.
                    var serverSiteLocal = SFSSettings.Instance.GetServerSite(siteName).ThrowIfNullOrEmpty(Localization.L._("Settings_KeySiteNotFound"));
                    catalogGroup.Site = serverSiteLocal.CatalogItem;

                    CatalogAPI.Instance.AddGroup(catalogGroup);
                    // The Id is read after AddGroup, so the list holds whatever Id the entity has
                    // once it has been added.
                    groupID.Add(catalogGroup.Id);
                }
            }
            // Ids come in the order the groups were created or retrieved.
            return groupID;
        }
    }
}

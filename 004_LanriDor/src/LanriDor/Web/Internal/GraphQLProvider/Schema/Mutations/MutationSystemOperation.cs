/*
 * Records the id in the input as the last-seen id for the signed-in user by passing it to
 * MessagesAPI, then returns the outcome as a one-entry list of action results. Authorization
 * against the super-admin permission runs before anything else, and the server site is resolved
 * from the same HTTP context. A failure while setting the id does not propagate: it is caught,
 * written onto the result as a localized error, and also stored as an error-level system message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using LanriDor.Security;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using Catalog;
using IxvaTo.Common.Localization;
using IxvaTo.Common;
using Catalog.MessagesAPI;
using AutoMapper;
using HotChocolate;
using HotChocolate.Types;
using LanriDor.Settings;
using Catalog.Model;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Mutations;

public class MutationSystemOperation : ObjectType
{
    readonly ILogger<MutationSystemOperation> _logger;
    private readonly MapperServices _mapperServices;
    private readonly QueryReport _queryReport;

    public MutationSystemOperation(
        ILogger<MutationSystemOperation> logger,
        MapperServices mapperServices,
        QueryReport queryReport)
    {
        _logger = logger;
        _mapperServices = mapperServices;
        _queryReport = queryReport;
    }

    internal async Task<SystemOperationsActionResultDto> SetLastSeenId(RecordSystemOperationInputDto rcd)
    {
        // Lets ensure we are allowed to perform this operation
        var cookieDetails = AuthServices.ValidateAndAuthorize(rcd.httpContext, UserPermissionType.SuperAdmin, true);

        // Now lets process the operation
        var serverSite = SFSSettings.Instance.GetCurrentServerSite(rcd.httpContext);
        var actionResult = new ActionResultDto();
        // The key echoes the requested id, for example 42 becomes "42", so the caller can match
        // this result to its request.
        actionResult.Key = rcd.systemOperationInputDto.Id.ToString();
        
        try
        {
            await MessagesAPI.Instance.SetLastSeenId(cookieDetails.user.CatalogItem, rcd.systemOperationInputDto.Id);

            actionResult.SuccessStatus = true;
            actionResult.ErrorMessage = null;
        }
        catch (Exception e)
        {
            var errorMessage = string.Format(Localization.L._("MutationSystemOperation_FailedToSetLastSeenId"), cookieDetails.user.Username, serverSite.Name);
            // The stack trace goes only into the stored message body, while the returned error
            // carries just the exception message.
            var messageBody = $"{errorMessage}{Environment.NewLine}{e.Message}{Environment.NewLine}{e.StackTrace}";
            
            actionResult.SuccessStatus = false;
            actionResult.ErrorMessage = errorMessage + ": " + e.Message;
            
            MessagesAPI.Instance.AddMessage(MessageLevel.Error, errorMessage, messageBody, OperationTypeEnum.System, OperationEnum.General, serverSite.CatalogItem, cookieDetails.user.CatalogItem);
        }

        return new SystemOperationsActionResultDto()
        {
            ActionResultDtoList = new List<ActionResultDto>() { actionResult }
        };

    }
}

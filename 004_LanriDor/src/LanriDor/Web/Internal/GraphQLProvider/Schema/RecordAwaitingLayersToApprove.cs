/*
 * Bundles the request's HttpContext with data source, owner, scan and spatial-item inputs in one
 * positional record.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Only the name and the item list are marked Required; both ids may be null.
    /// </summary>
    public record RecordAwaitingLayersToApprove(
        HttpContext httpContext,
        [Required]
        string dataSourceName,
        long? dataSourceId,
        long? defaultOwnerId,
        string scanId,
        [Required]
        List<AwaitingSpatialItemInputDto> awaitingSpatialItemInputDtoList);
}

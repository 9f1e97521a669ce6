using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with system operation input.
    /// </summary>
    public record RecordSystemOperationInputDto(HttpContext httpContext,
        SystemOperationInputDto systemOperationInputDto);
}

using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with group input.
    /// </summary>
    public record RecordGroupInputDto(HttpContext httpContext,
        GroupInputDto groupInputDto);
}

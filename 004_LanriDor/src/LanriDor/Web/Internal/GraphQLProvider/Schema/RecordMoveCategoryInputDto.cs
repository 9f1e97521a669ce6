using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with category move input.
    /// </summary>
    public record RecordMoveCategoryInputDto(HttpContext httpContext,
        MoveCategoryInputDto moveCategoryInputDto);
}

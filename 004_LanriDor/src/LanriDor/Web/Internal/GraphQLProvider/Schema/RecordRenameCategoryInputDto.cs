using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with category rename input.
    /// </summary>
    public record RecordRenameCategoryInputDto(HttpContext httpContext,
        RenameCategoryInputDto renameCategoryInputDto);
}

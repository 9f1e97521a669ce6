using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with user input.
    /// </summary>
    public record RecordUserInputDto(HttpContext httpContext,
        UserInputDto userInputDto);
}

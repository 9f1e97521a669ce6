using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with settings input.
    /// </summary>
    public record RecordSettingsInputDto(HttpContext httpContext,
        SettingsInputDto settingInputDto);
}

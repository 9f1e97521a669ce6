using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with viewer configuration input.
    /// </summary>
    public record RecordSettingsTefDataInputDto(HttpContext httpContext,
        SettingsTefDataInputDto settingsTefDataInputDto);
}

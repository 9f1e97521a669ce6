using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with a settings key.
    /// </summary>
    public record RecordSettingKey(HttpContext httpContext,
        string settingsKey);
}

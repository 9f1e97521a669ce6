using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with a layer alias name.
    /// </summary>
    public record RecordLayerAliasName(HttpContext httpContext,
        string layerAliasName);
}

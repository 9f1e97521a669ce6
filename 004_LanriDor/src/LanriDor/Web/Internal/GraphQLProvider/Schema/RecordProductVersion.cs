using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with a layer id and the client time offset.
    /// </summary>
    public record RecordProductVersion(HttpContext httpContext,
        long layerId,
        string timeOffset);
}

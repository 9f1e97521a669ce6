using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with a site name.
    /// </summary>
    public record RecordSiteName(HttpContext httpContext,
        string siteName);
}

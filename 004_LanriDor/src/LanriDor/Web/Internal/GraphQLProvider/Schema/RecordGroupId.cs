using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with a group id.
    /// </summary>
    public record RecordGroupId(HttpContext httpContext,
        long groupId);
}

using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with the id of one entity.
    /// </summary>
    public record RecordEntityId(HttpContext httpContext,
        long id);
}

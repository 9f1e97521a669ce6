using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with a user name.
    /// </summary>
    public record RecordUserName(HttpContext httpContext,
        string userName);
}

using System;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with a session id.
    /// </summary>
    public record RecordSessionId(HttpContext httpContext,
        Guid sussionId);
}

/*
 * Wraps only the request's HttpContext in a record, with no other arguments.
 */
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    public record RecordContext(HttpContext httpContext);
}

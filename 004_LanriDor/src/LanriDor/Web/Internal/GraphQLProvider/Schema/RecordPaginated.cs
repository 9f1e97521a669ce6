using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Paging arguments; null leaves the service defaults.
    /// </summary>
    public record RecordPaginated(HttpContext httpContext,
        int? skipRecords = null,
        int? maxRecords = null);
}

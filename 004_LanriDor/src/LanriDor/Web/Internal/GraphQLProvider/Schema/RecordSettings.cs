using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Sorting arguments of the settings listing.
    /// </summary>
    public record RecordSettings(HttpContext httpContext,
        string sortByColumn = null,
        bool isOrderByDesc = false);
}

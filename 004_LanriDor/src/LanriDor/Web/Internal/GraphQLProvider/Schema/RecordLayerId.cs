using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// One layer id of a delete or cache operation; isSelectAll applies the operation to all layers.
    /// </summary>
    public record RecordLayerId(HttpContext httpContext,
        long layerId,
        bool isSelectAll);
}

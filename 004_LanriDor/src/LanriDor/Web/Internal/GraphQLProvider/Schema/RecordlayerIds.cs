using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with a layer id. (Kept in this file: its name differs from
    /// RecordLayerId's only in case.)
    /// </summary>
    public record RecordlayerId(HttpContext httpContext,
        long layerId);

    /// <summary>
    /// Pairs the request context with a list of layer ids.
    /// </summary>
    public record RecordlayerIds(HttpContext httpContext,
        List<long> layerIds);
}

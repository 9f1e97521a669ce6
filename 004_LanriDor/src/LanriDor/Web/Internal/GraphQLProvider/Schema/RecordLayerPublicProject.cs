using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with public project input.
    /// </summary>
    public record RecordLayerPublicProject(HttpContext httpContext,
        LayerPublicProjectInputDto layerPublicProjectInputDto);
}

using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with layer input.
    /// </summary>
    public record RecordLayerInputDto(HttpContext httpContext,
        LayerInputDto layerInputDto);
}

using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with the aliases of a layer.
    /// </summary>
    public record RecordLayerAliasInput(HttpContext httpContext,
        LayerAliasesInputDto layerAliasesInputDto);
}

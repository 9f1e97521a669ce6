using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with site input.
    /// </summary>
    public record RecordSiteInputDto(HttpContext httpContext,
        SiteInputDto siteInputDto);
}

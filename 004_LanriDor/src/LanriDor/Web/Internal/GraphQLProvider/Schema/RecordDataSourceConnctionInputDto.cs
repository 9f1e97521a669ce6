using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    /// <summary>
    /// Pairs the request context with the connection to verify.
    /// </summary>
    public record RecordDataSourceConnctionInputDto(HttpContext httpContext,
        DataSourceConnctionInputDto dataSourceVerifyConnctionInputDto);
}

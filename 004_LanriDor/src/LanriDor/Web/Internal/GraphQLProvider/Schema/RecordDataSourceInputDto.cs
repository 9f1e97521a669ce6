/*
 * Pairs the request's HttpContext with a data source input object marked Required through
 * DataAnnotations, in one record.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    public record RecordDataSourceInputDto(HttpContext httpContext,
        [Required]
        DataSourceInputDto dataSourceInputDto);
}

/*
 * Pairs the request's HttpContext with a data source id marked Required, as a record.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    public record RecordDataSourceId(HttpContext httpContext,
        [Required]
        long dataSourceId);
}

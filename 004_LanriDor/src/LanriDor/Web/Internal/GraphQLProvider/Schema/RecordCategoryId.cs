/*
 * Pairs the request's HttpContext with a category id marked Required, as a record.
 */
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    public record RecordCategoryId(
        HttpContext httpContext,
        [Required]
        long categoryId);
}

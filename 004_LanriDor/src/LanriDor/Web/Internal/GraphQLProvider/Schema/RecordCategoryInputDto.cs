/*
 * Pairs the request's HttpContext with a category input object marked Required through
 * DataAnnotations.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    public record RecordCategoryInputDto(
        HttpContext httpContext,
        [Required]
        CategoryInputDto categoryInputDto);
}

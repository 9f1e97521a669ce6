/*
 * Pairs the request's HttpContext with a new password string marked Required, as a record.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema
{
    public record RecordChangePassword(HttpContext httpContext,
        [Required]
            string newPassword);
}

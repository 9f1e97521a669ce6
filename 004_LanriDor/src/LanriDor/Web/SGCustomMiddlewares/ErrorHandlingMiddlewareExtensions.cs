/*
 * Lets startup code add ErrorHandlingMiddleware to the request pipeline with a single
 * UseErrorHandlingMiddleware call.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using IxvaTo.Common;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public static class ErrorHandlingMiddlewareExtensions
    {
        public static IApplicationBuilder UseErrorHandlingMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ErrorHandlingMiddleware>();
        }
    }
}

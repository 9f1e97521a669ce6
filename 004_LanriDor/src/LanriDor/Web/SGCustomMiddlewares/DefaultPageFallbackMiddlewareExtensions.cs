/*
 * Extension method that adds DefaultRouteMiddleware to the ASP.NET Core pipeline at the point
 * where it is called.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public static class DefaultPageFallbackMiddlewareExtensions
    {
        public static IApplicationBuilder UseDefaultPageFallbackMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<DefaultRouteMiddleware>();
        }
    }
}

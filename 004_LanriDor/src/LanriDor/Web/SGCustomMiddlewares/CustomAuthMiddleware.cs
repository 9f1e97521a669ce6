/*
 * ASP.NET Core middleware that, while SGServerInit.USE_CUSTOM_AUTH is set, may answer a request
 * with a 302 redirect instead of passing it down the pipeline. UseCustomAuthMiddleware registers
 * it. Invoke takes the rule ConnectSG gives for the request, or the login-manager rule for a
 * site-root request whose Items hold isOldVirtualPathFound = true, and copies any sgsredirect
 * query value onto the target URL.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using LanriDor.Web.Internal.AuthProvider;
using System.Threading.Tasks;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public static class CustomAuthMiddlewareExtensions
    {
        public static IApplicationBuilder UseCustomAuthMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<CustomAuthMiddleware>();
        }
    }

    public class CustomAuthMiddleware
    {
        private readonly RequestDelegate _next;

        public CustomAuthMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            if (SGServerInit.USE_CUSTOM_AUTH)
            {
                // Check and handle page redirect rule
                if (HandlePageRedirectRule(httpContext))
                {
                    // Returning without calling _next ends the pipeline, so the 302 and Location
                    // set by HandlePageRedirectRule are what the client receives.
                    return;
                }
            }
            await _next(httpContext);
        }

        private bool HandlePageRedirectRule(HttpContext context)
        {
            // A query of admin=1 skips every redirect rule and lets the request through unchanged.
            bool isRedirectRuleDisabled = context.Request.Query.TryGetValue("admin", out var value) && value == "1";
            if (!isRedirectRuleDisabled)
            {
                var rule = ConnectSG.GetRedirectRule(context);
                if (rule == RedirectRule.None)
                {
                    var isOldVirtualPathFoundObj = context.Items["isOldVirtualPathFound"];
                    if (isOldVirtualPathFoundObj is bool isOldVirtualPathFound && isOldVirtualPathFound)
                    {
                        // Only the site root qualifies: "/" and "" both trim to empty, while a
                        // null Path.Value yields null and does not match.
                        if (context.Request.Path.Value?.Trim('/') == "")
                        {
                            rule = RedirectRule.LoginManager;
                        }
                    }
                }
                var newPath = ConnectSG.GetRuleRedirectUrl(rule);
                if (!string.IsNullOrEmpty(newPath))
                {
                    // Check if sgsredirect query parameter exists
                    var existingQueryString = context.Request.Query["sgsredirect"].ToString();
                    if (!string.IsNullOrEmpty(existingQueryString))
                    {
                        // Append sgsredirect parameter to the new path
                        char separator = newPath.Contains('?') ? '&' : '?';
                        // Example: newPath "/login?x=1" with sgsredirect "a b" becomes
                        // "/login?x=1&sgsredirect=a%20b".
                        newPath = $"{newPath}{separator}sgsredirect={System.Uri.EscapeDataString(existingQueryString)}";
                    }
                    context.Response.StatusCode = 302; // Redirect
                    context.Response.Headers.Location = newPath;
                    return true;
                }
            }
            return false;
        }
    }
}

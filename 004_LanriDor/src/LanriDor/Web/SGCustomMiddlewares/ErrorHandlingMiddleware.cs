using Microsoft.AspNetCore.Http;
using IxvaTo.Common;

namespace LanriDor.Web.SGCustomMiddlewares
{
    /// <summary>
    /// Answers an exception that the handlers after it let through with status 500 and the
    /// exception's message, and logs it.
    /// </summary>
    public class ErrorHandlingMiddleware
    {
        private readonly RequestDelegate _next;

        public ErrorHandlingMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                Logger.Error("Request failed: " + context.Request.Path, ex);
                if (context.Response.HasStarted)
                {
                    throw;
                }

                context.Response.Clear();
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(ex.Message);
            }
        }
    }
}

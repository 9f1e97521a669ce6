/*
 * Buffers the whole response body in memory so that, once later middleware has finished, the exact
 * Content-Length can be set before the bytes are copied to the real response stream.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Threading.Tasks;

namespace LanriDor.Web.SGCustomMiddlewares
{
    public class ResponseSizeMiddleware
    {
        private readonly RequestDelegate _next;
        public ResponseSizeMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var originalBodyStream = context.Response.Body;

            using (var memoryStream = new MemoryStream())
            {
                context.Response.Body = memoryStream; // Redirect response stream
                try
                {
                    await _next(context); // Process request
                    /*
                       Content-Length header short fix.
                       https://github.com/dotnet/aspnetcore/issues/45410
                       https://github.com/dotnet/aspnetcore/issues/45410#issuecomment-1495168506
                    */
                    if (context.Response.Body.Length > 0)
                    {
                        // A 5120-byte buffered body gives Content-Length: 5120. An empty body
                        // skips this block, and nothing is copied.
                        context.Response.ContentLength = memoryStream.Length;
                        // Writing left the position at the end, so without rewinding the copy
                        // would send no bytes.
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        await memoryStream.CopyToAsync(originalBodyStream);
                        context.Response.Body = originalBodyStream;
                        // Completing here ends the response, so the bytes sent match the declared
                        // length.
                        await context.Response.CompleteAsync();
                    }
                }
                finally
                {
                    // The original stream is restored even when later middleware throws, before
                    // the buffer is disposed.
                    context.Response.Body = originalBodyStream;
                }
            }
        }
    }

    public static class ResponseSizeMiddlewareExtensions
    {
        public static IApplicationBuilder UseResponseSizeMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ResponseSizeMiddleware>();
        }
    }
}

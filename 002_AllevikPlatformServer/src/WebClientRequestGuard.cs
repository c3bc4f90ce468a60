/*
 * Rejects POST requests under /api whose X-Allevik-Client header is not exactly "local-web" with a
 * 403 JSON error. A true result means the response is already written and the caller should stop
 * the pipeline.
 */
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

internal static class WebClientRequestGuard
{
    internal static async Task<bool> RejectInvalid(HttpContext context)
    {
        if (context.Request.Method == HttpMethods.Post &&
            context.Request.Path.StartsWithSegments("/api") &&
            context.Request.Headers["X-Allevik-Client"] != "local-web")
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new
            {
                error = "client_header_required",
                message = "İstek doğrulanamadı. Sayfayı yenileyip işlemi yeniden deneyin."
            });
            return true;
        }
        return false;
    }
}

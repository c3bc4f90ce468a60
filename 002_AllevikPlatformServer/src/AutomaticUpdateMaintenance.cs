/*
 * Middleware that returns 503 while maintenance.json exists and otherwise counts requests in
 * flight. Drain reports that count to a caller whose header matches the marker's runId. Health and
 * update-status assets bypass both the marker check and the counter. Release returns the parsed
 * release.json, or null when that file is absent.
 */
namespace Allevik.Platform.Server;
using System.Text.Json;
sealed class AutomaticUpdateMaintenance(IWebHostEnvironment environment)
{readonly object sync=new();int active;internal string Marker=>Path.Combine(environment.ContentRootPath,"App_Data","Updates","maintenance.json");
 internal async Task Invoke(HttpContext context,RequestDelegate next)
 {if(context.Request.Path.StartsWithSegments("/health")||context.Request.Path=="/update-status.html"||context.Request.Path=="/update-status.css"||context.Request.Path=="/update-status.js"||context.Request.Path=="/allevik-operation-progress.js"||context.Request.Path=="/allevik-operation-progress.css"){await next(context);return;}
  // The marker check and the increment share a lock with Drain's read. Once the marker exists, the
  // count can only go down.
  lock(sync){if(File.Exists(Marker))context.Response.StatusCode=StatusCodes.Status503ServiceUnavailable;else active++;}
  // GET requests that accept HTML are redirected to the status page, and other requests get a JSON
  // body. Both carry Retry-After 60.
  if(context.Response.StatusCode==StatusCodes.Status503ServiceUnavailable){context.Response.Headers.RetryAfter="60";if(HttpMethods.IsGet(context.Request.Method)&&context.Request.Headers.Accept.ToString().Contains("text/html",StringComparison.OrdinalIgnoreCase)){context.Response.Redirect("/update-status.html");return;}await context.Response.WriteAsJsonAsync(new{service="Web App",state="update_in_progress",message="Sistem güncelleniyor. Güncelleme durum ekranını takip ediniz.",status="/update-status.html"});return;}
  // The finally block keeps the count balanced even when the rest of the pipeline throws.
  try{await next(context);}finally{lock(sync)active--;}}
 /// <summary>
 /// The count is reported only when the X-Allevik-Update header matches the marker's runId;
 /// otherwise 403.
 /// </summary>
 internal IResult Drain(HttpContext context){if(!File.Exists(Marker))return Results.NotFound();using var document=JsonDocument.Parse(File.ReadAllText(Marker));if(!Guid.TryParse(context.Request.Headers["X-Allevik-Update"],out var runId)||document.RootElement.GetProperty("runId").GetGuid()!=runId)return Results.StatusCode(403);lock(sync)return Results.Ok(new{service="Web App",activeRequests=active,runId});}
 internal object? Release(){var path=Path.Combine(environment.ContentRootPath,"App_Data","Updates","release.json");return File.Exists(path)?JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path)):null;}
}

/*
 * Spots SQL Server schema errors 207 (invalid column) and 208 (invalid object) in two ways. As a
 * diagnostic observer it watches SqlClient command errors and flags the current request's Items;
 * as middleware it catches such exceptions from /api handlers. Start must be called before any
 * observing happens, and Dispose ends every subscription. Flagged /api error responses get a
 * header asking for a database update.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class WebDatabaseErrors(IHttpContextAccessor accessor)
    : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>, IDisposable
{
    private const string Item = "Web App:MissingSchema";
    internal const string Message = "Veritabanı güncelleme çalıştırınız.";
    private readonly List<IDisposable> subscriptions = [];
    private IDisposable? listeners;

    internal void Start() => listeners = DiagnosticListener.AllListeners.Subscribe(this);

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "SqlClientDiagnosticListener")
        {
            lock (subscriptions)
            {
                // Only the command-error event is forwarded, and each subscription is kept so
                // Dispose can release it. The lock guards against listeners arriving on several
                // threads.
                subscriptions.Add(listener.Subscribe(this, name => name == "Microsoft.Data.SqlClient.WriteCommandError"));
            }
        }
    }

    public void OnNext(KeyValuePair<string, object?> value)
    {
        // The event payload type is not fixed here, so its Exception property is read by
        // reflection.
        if (value.Value?.GetType().GetProperty("Exception")?.GetValue(value.Value) is SqlException sql && MissingSchema(sql))
        {
            var context = accessor.HttpContext;
            if (context != null)
            {
                context.Items[Item] = true;
            }
        }
    }

    internal static bool MissingSchema(SqlException sql) => sql.Errors.Cast<SqlError>().Any(x => x.Number is 207 or 208);

    internal static async Task Invoke(HttpContext context, RequestDelegate next)
    {
        var request = context.Request.Path;
        if (!request.StartsWithSegments("/api"))
        {
            await next(context);
            return;
        }
        // Runs just before headers are sent; 401, 403 and 429 responses never get the header, even
        // when the request is flagged.
        context.Response.OnStarting(() =>
        {
            if (context.Items.ContainsKey(Item) && context.Response.StatusCode
                is >= 400 and not (StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden or StatusCodes.Status429TooManyRequests))
            {
                context.Response.Headers["X-Allevik-Database-Update"] = "required";
            }
            return Task.CompletedTask;
        });
        try
        {
            await next(context);
        }
        catch (SqlException sql) when (MissingSchema(sql) && !context.Response.HasStarted)
        {
            context.Items[Item] = true;
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsJsonAsync(new
            {
                error = "database_update_required",
                serverMessage = Message,
                message = Message
            });
        }
    }

    public void OnCompleted() { }
    public void OnError(Exception error) { }
    public void Dispose()
    {
        listeners?.Dispose();
        lock (subscriptions)
        {
            foreach (var subscription in subscriptions) subscription.Dispose();
            subscriptions.Clear();
        }
    }
}

/*
 * Collects per-request diagnostics on the current Activity and writes one JSON line per request to
 * a daily log file. While a request runs, the warning recorders and WebAppRequestFailure attach
 * lists and an exception to Activity.Current as custom properties. Write later reads them back
 * from that same Activity, so anything recorded without an Activity is lost. Write merges them
 * with user, company and network details from context.Items and appends the row under
 * App_Data/Logs, where WebAppLogReader reads the same property names back.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class WebAppAudit(IWebHostEnvironment environment)
{
    /// <summary>
    /// Written into every row's source field; the log reader skips lines whose source differs.
    /// </summary>
    internal const string Source = "Web App";
    private const string DocumentWarningsKey = "Allevik.WebApp.DocumentWarnings";
    private const string DispatchNumberWarningsKey = "Allevik.WebApp.DispatchNumberWarnings";
    private readonly IWebHostEnvironment environment = environment;
    /// <summary>
    /// Serializes appends within this instance so concurrent requests do not interleave lines in
    /// the shared daily file.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    internal static void RecordDocumentWarning(string form, string message)
    {
        var activity = Activity.Current;
        // Without an Activity there is nowhere to hold the warning, so it is dropped.
        if (activity == null)
        {
            return;
        }

        // The list is created on first use and reused for later warnings of the same request;
        // Write serializes it as documentWarnings.
        if (activity.GetCustomProperty(DocumentWarningsKey) is not List<object> warnings)
        {
            warnings = [];
            activity.SetCustomProperty(DocumentWarningsKey, warnings);
        }

        warnings.Add(new { form, message });
    }

    internal static void RecordFailure(Exception? error) => WebAppRequestFailure.Record(error);

    internal static void RecordDispatchNumberWarning(string company, int userId, int recordId, string? number, string message)
    {
        var activity = Activity.Current;
        if (activity == null)
        {
            return;
        }

        if (activity.GetCustomProperty(DispatchNumberWarningsKey) is not List<DispatchNumberWarning> warnings)
        {
            warnings = [];
            activity.SetCustomProperty(DispatchNumberWarningsKey, warnings);
        }

        warnings.Add(new DispatchNumberWarning(company, userId, recordId, number, message));
    }

    private sealed record DispatchNumberWarning(string Company, int UserId, int RecordId, string? Number, string Message);

    /// <summary>
    /// Appends the suffix once: a blank name gives just the source, "X" gives "X · Web App", and a
    /// name already ending in the suffix is returned unchanged.
    /// </summary>
    internal static string UserLabel(string? name) => string.IsNullOrWhiteSpace(name)
        ? Source
        : name.EndsWith(" · Web App", StringComparison.Ordinal) ? name : name + " · Web App";

    internal async Task Write(HttpContext context, int status, TimeSpan elapsed, string? userId,
        string? userName, string? company, Exception? error = null)
    {
        var folder = Path.Combine(environment.ContentRootPath, "App_Data", "Logs");
        // An error passed in wins; otherwise the one stored earlier through RecordFailure is used.
        error ??= WebAppRequestFailure.Current;
        var dispatchWarnings = Activity.Current?.GetCustomProperty(DispatchNumberWarningsKey) as List<DispatchNumberWarning>;
        var documentWarnings = Activity.Current?.GetCustomProperty(DocumentWarningsKey) as List<object>;
        userId ??= Convert.ToString(context.Items["WebLoginUser"]);
        // For installation requests, values found in context.Items replace the passed-in user,
        // name and company rather than only filling gaps.
        if (context.Request.Path.StartsWithSegments("/api/installation"))
        {
            if (context.Items.TryGetValue("WebLoginUser", out var installationUserId))
            {
                userId = Convert.ToString(installationUserId);
            }
            if (context.Items.TryGetValue("WebLoginUserName", out var installationUserName))
            {
                userName = Convert.ToString(installationUserName);
            }
            if (context.Items.TryGetValue("WebLoginCompany", out var installationCompany))
            {
                company = Convert.ToString(installationCompany);
            }
        }
        userName ??= Convert.ToString(context.Items["WebLoginUserName"]);
        company ??= Convert.ToString(context.Items["WebLoginCompany"]);
        var network = context.Items["WebLoginNetwork"] as WebLoginNetworkInfo;
        var failure = ReportRuntimeFailure.From(error);
        // Prefers the client address resolved by the login network step and falls back to the
        // socket's remote address.
        var ip = network?.ClientIp ?? context.Connection.RemoteIpAddress?.ToString();
        var publicIp = network?.ClientPublicIp;
        var serverPublicIp = network?.ServerPublicIp;
        var inside = network?.Inside;
        var row = new
        {
            clientIp = ip,
            clientPublicIp = publicIp,
            serverPublicIp,
            inside,
            timestamp = DateTimeOffset.UtcNow,
            source = Source,
            userId,
            userName,
            companyId = company,
            method = context.Request.Method,
            path = context.Request.Path.Value,
            status,
            elapsedMs = Math.Round(elapsed.TotalMilliseconds),
            traceId = context.TraceIdentifier,
            errorType = error?.GetType().FullName,
            errorStack = error?.StackTrace,
            sqlNumber = (error as SqlException)?.Number,
            dispatchNumberWarnings = dispatchWarnings,
            documentWarnings
        };
        await gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(folder);
            // A mutable JSON node lets the report failure be added as an extra property only when
            // ReportRuntimeFailure.From yields one.
            var node = JsonSerializer.SerializeToNode(row)!;
            if (failure != null)
            {
                node["reportFailure"] = JsonSerializer.SerializeToNode(failure);
            }
            // The file name uses the UTC date, so each file holds one UTC day; the reader picks
            // files by the same pattern.
            await File.AppendAllTextAsync(
                Path.Combine(folder, $"web-app-{DateTime.UtcNow:yyyy-MM-dd}.jsonl"),
                node.ToJsonString() + Environment.NewLine);
        }
        finally { gate.Release(); }
    }
}

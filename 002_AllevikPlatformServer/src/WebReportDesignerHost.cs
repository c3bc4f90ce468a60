using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Opens designer sessions as directories under the designer runtime root (App_Data/ReportDesigner
/// unless Erp:ReportDesignerRoot is set) and forwards the browser's designer requests to the
/// designer site (Erp:ReportDesignerUrl, or the local IIS binding). The site finds the session by
/// the X-Allevik-Designer-Session header and trusts only requests that carry the gateway secret.
/// </summary>
internal sealed class WebReportDesignerHost(IConfiguration configuration, IWebHostEnvironment environment, IHttpClientFactory clients)
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(240);
    private readonly ConcurrentDictionary<Guid, WebReportDesignSession> sessions = new();
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> locks = new();
    private string? secret;

    private string Runtime => Path.GetFullPath(configuration["Erp:ReportDesignerRoot"] ?? WebReportDesignerIisHosting.Root(environment.ContentRootPath));

    internal async Task<WebReportDesignSession> Create(int userId, int companyId, string company, string kind, string version, byte[] layout,
        Dictionary<string, object?>? snapshot, CancellationToken ct, int layoutId = 0, ReportDataSnapshot? data = null, object? filter = null,
        string? reportScope = null, object? pending = null, bool erp = false)
    {
        var id = Guid.NewGuid();
        var directory = Path.Combine(Runtime, "sessions", id.ToString("N"));
        Directory.CreateDirectory(directory);
        var session = new WebReportDesignSession(id, userId, companyId, company, kind, version, directory, layoutId, reportScope,
            DateTimeOffset.UtcNow.Add(Lifetime));
        await File.WriteAllBytesAsync(Path.Combine(directory, "layout.repx"), layout, ct);
        await File.WriteAllTextAsync(Path.Combine(directory, "scope.json"), JsonSerializer.Serialize(new { kind, sessionId = id, userId, companyId, company, reportScope, layoutId, erp }), ct);
        // The print filter and an unsaved layout's create details travel with the session for its save.
        if (filter is not null) await File.WriteAllTextAsync(Path.Combine(directory, "filter.json"), JsonSerializer.Serialize(filter), ct);
        if (pending is not null) await File.WriteAllTextAsync(Path.Combine(directory, "pending.json"), JsonSerializer.Serialize(pending), ct);
        if (snapshot is not null) await File.WriteAllTextAsync(Path.Combine(directory, "snapshot.json"), JsonSerializer.Serialize(snapshot), ct);
        if (data is not null) await File.WriteAllTextAsync(Path.Combine(directory, "report-data.json"), JsonSerializer.Serialize(data, ErpDecimalJson.Report), ct);
        sessions[id] = session;
        return session;
    }

    /// <summary>An unknown or expired session answers 404; an expired one is closed.</summary>
    internal WebReportDesignSession Session(Guid id)
    {
        if (sessions.TryGetValue(id, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow) return session;
        Close(id);
        throw new CardRuleException("Tasarım oturumu bulunamadı veya süresi doldu.", 404);
    }

    internal void UpdateVersion(Guid id, string version) => sessions.AddOrUpdate(id, _ => throw new CardRuleException("Tasarım oturumu bulunamadı veya süresi doldu.", 404), (_, session) => session with { Version = version });

    internal void Close(Guid id)
    {
        if (sessions.TryRemove(id, out var session) && Directory.Exists(session.Directory)) Directory.Delete(session.Directory, true);
        locks.TryRemove(id, out _);
    }

    /// <summary>Saves of one session run one at a time; the answer goes back to the route as an object.</summary>
    internal async Task<object> WithLayoutSaveLock<T>(Guid id, Func<Task<T>> action, CancellationToken ct)
    {
        var gate = locks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { return (await action())!; }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Sends the request on to the designer site's resource and copies the answer back. basePath is
    /// the route prefix the browser sees, so the site can build its links under it.
    /// </summary>
    internal async Task Proxy(WebReportDesignSession session, string? resource, HttpContext context, CancellationToken ct, string? basePath = null)
    {
        var site = configuration["Erp:ReportDesignerUrl"] ?? (WebReportDesignerIisHosting.Read(environment.ContentRootPath) is { } binding ? $"http://127.0.0.1:{binding.Port}/" : null)
            ?? throw new CardRuleException("Rapor tasarımcısı kurulu değil.", 503);
        if (resource is null || resource.Contains("..", StringComparison.Ordinal)) throw new ArgumentException("Tasarımcı kaynağı geçersiz.");
        using var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), site.TrimEnd('/') + "/" + resource + context.Request.QueryString);
        if (HttpMethods.IsPost(context.Request.Method))
        {
            request.Content = new StreamContent(context.Request.Body);
            if (context.Request.ContentType is { } type) request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
        }
        foreach (var header in new[] { "Cookie", "Accept", "Accept-Language" })
            if (context.Request.Headers.TryGetValue(header, out var value)) request.Headers.TryAddWithoutValidation(header, (IEnumerable<string>)value!);
        request.Headers.Add("X-Allevik-Designer-Session", session.Id.ToString("N"));
        request.Headers.Add("X-Allevik-Designer-Gateway", Secret());
        request.Headers.Add("X-Allevik-Designer-Base", basePath ?? "/api/report-designer/" + session.Id + "/");
        using var answer = await clients.CreateClient(nameof(WebReportDesignerHost)).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        context.Response.StatusCode = (int)answer.StatusCode;
        foreach (var header in answer.Content.Headers.Concat(answer.Headers.Where(h => h.Key is "Set-Cookie" or "Cache-Control" or "Location")))
            context.Response.Headers[header.Key] = header.Value.ToArray();
        context.Response.Headers.Remove("Content-Length");
        await answer.Content.CopyToAsync(context.Response.Body, ct);
    }

    /// <summary>
    /// The gateway secret is made once per runtime root: on Windows it is kept in gateway.bin for the
    /// IIS site, elsewhere in gateway.key readable only by this user.
    /// </summary>
    private string Secret()
    {
        if (secret is not null) return secret;
        var value = configuration["Erp:ReportDesignerGatewaySecret"] ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        if (OperatingSystem.IsWindows())
        {
            // WriteGateway keeps an existing gateway.bin, so its secret is the one the site knows.
            WebReportDesignerIisHosting.WriteGateway(Runtime, value);
            value = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Runtime, "gateway.bin")),
                Encoding.UTF8.GetBytes("Allevik.WebApp.ReportDesigner.v1|" + Path.GetFileName(Runtime)), DataProtectionScope.LocalMachine));
        }
        else
        {
            Directory.CreateDirectory(Path.Combine(Runtime, "sessions"));
            var file = Path.Combine(Runtime, "gateway.key");
            if (File.Exists(file)) value = File.ReadAllText(file).Trim();
            else { File.WriteAllText(file, value); File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        }
        return secret = value;
    }
}

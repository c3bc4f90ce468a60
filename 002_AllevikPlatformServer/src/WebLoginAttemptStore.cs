using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Failed sign-in counters per user name (or address), kept in memory, and the sign-in audit
/// written as JSON lines to App_Data/Security/login-yyyyMMdd.log. Five failures in a row lock
/// the key for one minute, each further lockout for twice as long, at most a day.
/// </summary>
internal sealed class WebLoginAttemptStore(IWebHostEnvironment environment)
{
    internal sealed record State(int Failures, int Lockouts, DateTimeOffset? Until);

    const int Allowed = 5;
    readonly ConcurrentDictionary<string, State> States = new();
    readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    static readonly SemaphoreSlim FileGate = new(1, 1);

    /// <summary>
    /// The counter key: the scope and a hash of the lower-cased name, so names are not kept.
    /// </summary>
    internal static string Key(string scope, string name) =>
        scope + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name.Trim().ToLowerInvariant())));

    internal static State Failure(State state, DateTimeOffset now)
    {
        int failures = state.Failures + 1;
        if (failures < Allowed) return state with { Failures = failures, Until = null };
        int lockouts = state.Lockouts + 1;
        return new(0, lockouts, now.AddMinutes(Math.Min(1440, Math.Pow(2, lockouts - 1))));
    }

    /// <summary>
    /// Holds the key until disposed, so one attempt's read, call and save are not interleaved with
    /// another's.
    /// </summary>
    internal async Task<IAsyncDisposable> Acquire(string key, CancellationToken ct)
    {
        var gate = Gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        return new Lease(gate);
    }

    internal State Read(string key) => States.GetValueOrDefault(key) ?? new State(0, 0, null);

    internal Task Save(string key, State state)
    {
        if (state.Failures == 0 && state.Until is null) States.TryRemove(key, out _); else States[key] = state;
        return Task.CompletedTask;
    }

    string Folder => Path.Combine(environment.ContentRootPath, "App_Data", "Security");

    internal async Task Audit(HttpContext context, string? userName, string outcome, State state)
    {
        var line = JsonSerializer.Serialize(new
        {
            timestamp = DateTimeOffset.UtcNow, userName, userId = context.User.FindFirst("erpUserId")?.Value, outcome, path = context.Request.Path.Value,
            clientIp = context.Connection.RemoteIpAddress?.ToString(), company = context.Session.IsAvailable ? context.Session.GetString("CompanyId") : null,
            failures = state.Failures, lockedUntil = state.Until
        });
        Directory.CreateDirectory(Folder);
        await FileGate.WaitAsync();
        try { await File.AppendAllTextAsync(Path.Combine(Folder, $"login-{DateTime.UtcNow:yyyyMMdd}.log"), line + Environment.NewLine); }
        finally { FileGate.Release(); }
    }

    /// <summary>
    /// The audit entries from one Turkey time to another (to exclusive), of the given company or
    /// of none (before sign-in), of one verified user id when userId is above 0.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Logs(DateTime from, DateTime to, int userId, string company, CancellationToken ct)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
        var rows = new List<Dictionary<string, object?>>();
        // The files are named by UTC day, so the day on either side of the range is read too.
        for (var day = from.Date.AddDays(-1); day <= to.Date.AddDays(1); day = day.AddDays(1))
        {
            var file = Path.Combine(Folder, $"login-{day:yyyyMMdd}.log");
            if (!File.Exists(file)) continue;
            foreach (var line in await File.ReadAllLinesAsync(file, ct))
            {
                using var entry = JsonDocument.Parse(line);
                var e = entry.RootElement;
                string? Text(string name) => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;
                var time = TimeZoneInfo.ConvertTime(e.GetProperty("timestamp").GetDateTimeOffset(), zone).DateTime;
                var entryCompany = Text("company");
                if (time < from || time >= to || (entryCompany is not null && entryCompany != company) || (userId > 0 && Text("userId") != userId.ToString(System.Globalization.CultureInfo.InvariantCulture))) continue;
                rows.Add(new() { ["Tarih"] = time, ["KullaniciId"] = Text("userId"), ["KullaniciAdi"] = Text("userName"), ["Sonuc"] = Text("outcome"), ["Yol"] = Text("path"),
                    ["IstemciIp"] = Text("clientIp"), ["SirketId"] = entryCompany, ["HataliDeneme"] = Text("failures"), ["KilitBitis"] = Text("lockedUntil") });
            }
        }
        return rows.OrderByDescending(r => (DateTime)r["Tarih"]!).ToList();
    }

    sealed class Lease(SemaphoreSlim gate) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() { gate.Release(); return ValueTask.CompletedTask; }
    }
}

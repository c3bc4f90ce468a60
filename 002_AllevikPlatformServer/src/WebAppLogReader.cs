/*
 * Reads the daily web-app JSON-lines logs back for a date range and shapes them into viewer rows,
 * while Options describes that viewer's columns and defaults. Dates are taken in a fixed Turkish
 * time zone and turned into a UTC window. Daily UTC files are then scanned newest first, each line
 * filtered by source, time, company and error state and mapped to a dictionary keyed like the
 * declared columns. At most Limit rows come back, newest first.
 */
using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed class WebAppLogReader(string contentRoot)
{
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
    internal const int Limit = 1000;

    /// <summary>
    /// A missing property and JSON null both read as an empty string; numbers come back as their
    /// literal text.
    /// </summary>
    private static string Value(string key, ref JsonElement root)
    {
        return root.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null
            ? v.ToString()
            : "";
    }

    internal static object Options(string scope)
    {
        var date = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone).ToString("yyyy-MM-dd");
        var defs = new[]
        {
            ("Tarih", "Zaman", "date"), ("method", "Metot", "text"), ("path", "İstek Yolu", "text"),
            ("status", "HTTP Durumu", "text"), ("sqlNumber", "SQL Hata Kodu", "text"),
            ("userId", "Kullanıcı ID", "text"), ("userName", "Kullanıcı", "text"),
            ("companyId", "Şirket ID", "text"), ("elapsedMs", "Süre (ms)", "number"),
            ("errorType", "Hata Türü", "text"), ("traceId", "İzleme Kodu", "text")
        };
        return new
        {
            view = new
            {
                title = "Web App Sunucu Logları",
                name = "WebAppServerLogs",
                columns = defs.Select((d, i) => new { key = d.Item1, label = d.Item2, type = d.Item3, visible = true, order = i })
            },
            scope, profile = date, from = date, to = date,
            products = Array.Empty<object>(), companies = Array.Empty<object>(), modules = Array.Empty<string>(),
            canShowSql = false, safeMode = false,
            disclosure = "Aktif şirketin ve şirket seçilmeden oluşan Web App istekleri · En yeni 1.000 kayıt · Yalnız ERP yöneticileri · Kopyalanan bilgiler bağlantı veya istek gövdesi içermez."
        };
    }

    internal async Task<object> Read(DateTime from, DateTime to, string? company, bool errorsOnly, CancellationToken ct)
    {
        // A gap of at most 30 days means 31 calendar days counting both ends; year 9999 is refused
        // so adding a day to the end stays in range.
        if (from.Year < 2000 || to.Year < 2000 || to.Date < from.Date ||
            (to.Date - from.Date).TotalDays > 30 || to.Year >= 9999)
        {
            throw new ArgumentException("En fazla 31 günlük geçerli bir tarih aralığı seçin.");
        }
        // Local midnights become a half-open UTC window [start, end). At an offset of +03:00,
        // local midnight is 21:00 UTC of the previous day, so that previous UTC day's file is also
        // opened.
        var start = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(from.Date, DateTimeKind.Unspecified), Zone));
        var end = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(to.Date.AddDays(1), DateTimeKind.Unspecified), Zone));
        var rows = new List<Dictionary<string, object?>>();
        var unavailable = new List<string>();
        var truncated = false;
        var malformed = 0;
        for (var day = end.UtcDateTime.Date; day >= start.UtcDateTime.Date; day = day.AddDays(-1))
        {
            var name = "web-app-" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl";
            var path = Path.Combine(contentRoot, "App_Data", "Logs", name);
            var daily = new Queue<Dictionary<string, object?>>();
            long bytes = 0;
            try
            {
                // Write and delete sharing let a file still being appended to by WebAppAudit be
                // read.
                await using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
                using var reader = new StreamReader(stream);
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    ct.ThrowIfCancellationRequested();
                    // Approximates memory as two bytes per UTF-16 char and skips the rest of a
                    // file past 64 MiB. The running count also makes each row id unique within its
                    // file.
                    bytes += line.Length * 2L;
                    if (bytes > 64L * 1024 * 1024) { truncated = true; break; }
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        var r = doc.RootElement;
                        if (r.ValueKind != JsonValueKind.Object) { malformed++; continue; }
                        if (Value("source", ref r) != WebAppAudit.Source ||
                            !DateTimeOffset.TryParse(Value("timestamp", ref r), CultureInfo.InvariantCulture,
                                DateTimeStyles.None, out var at) || at < start || at >= end)
                            continue;
                        var name2 = Value("companyId", ref r);
                        // Rows without a company show for any company; rows with one only when it
                        // matches, so a null company sees only companyless rows.
                        if (name2.Length > 0 && name2 != company) continue;
                        if (!int.TryParse(Value("status", ref r), out var status)) continue;
                        // Under errorsOnly a row stays if its status is 400 or more or it carries
                        // an error type or SQL number.
                        if (errorsOnly && status < 400 && Value("errorType", ref r).Length == 0 && Value("sqlNumber", ref r).Length == 0) continue;
                        var rowsDict = new Dictionary<string, object?>
                        {
                            ["id"] = name + ":" + bytes,
                            ["Tarih"] = TimeZoneInfo.ConvertTime(at, Zone).ToString("yyyy-MM-ddTHH:mm:sszzz"),
                            ["source"] = WebAppAudit.Source,
                            ["status"] = status
                        };
                        foreach (var key in new[] { "method", "path", "sqlNumber", "userId", "userName", "companyId", "errorType", "traceId", "errorStack" })
                        {
                            var v = Value(key, ref r);
                            // Drops the query string from the path; every copied value is cut to
                            // 16000 chars.
                            if (key == "path") v = v.Split('?')[0];
                            rowsDict[key] = v.Length > 16000 ? v[..16000] : v;
                        }
                        rowsDict["elapsedMs"] = decimal.TryParse(Value("elapsedMs", ref r), NumberStyles.Number,
                            CultureInfo.InvariantCulture, out var ms) ? ms : 0m;
                        daily.Enqueue(rowsDict);
                        // Keeps only the last Limit accepted lines of each file, the most recently
                        // appended.
                        if (daily.Count > Limit) { daily.Dequeue(); truncated = true; }
                    }
                    catch (JsonException) { malformed++; }
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (IOException) { unavailable.Add(name); }
            catch (UnauthorizedAccessException) { unavailable.Add(name); }
            rows.AddRange(daily);
            // Once more than Limit rows are gathered, older days are not read.
            if (rows.Count > Limit) { truncated = true; break; }
        }
        // Sorting the formatted local timestamp as text is chronological while the offset text
        // stays the same.
        var latest = rows.OrderByDescending(r => Convert.ToString(r["Tarih"], CultureInfo.InvariantCulture),
            StringComparer.Ordinal).Take(Limit);
        return new { rows = latest, unavailableFiles = unavailable, truncated = false, shownTruncated = truncated, malformedLines = malformed };
    }
}

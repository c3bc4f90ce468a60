/*
 * Builds branded HTML and plain-text e-mail bodies, and turns dynamic sales or purchase report
 * results into grouped data sets and chat answers. On the report path, Query first has Filter
 * check the JSON tool arguments and build a DynamicSalesFilter. It then serializes the service's
 * report to a JSON node, and Prepare sums that node's rows per group into totals and a prepared
 * data set. Answer reads the dataSet and query fields of a JSON form of Prepare's result and
 * writes a Turkish text reply. Mail rendering stands apart: Render wraps encoded text or extracted
 * report HTML in a fixed table layout, and Plain gives the matching text alternative.
 */
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Carries a save request: a scope, options, switches and the per-record changes.
/// </summary>
internal sealed record QuickPriceSave(string Scope, QuickPriceOptions Options, QuickPriceSwitches Switches, QuickPriceChange[] Changes);

/// <summary>
/// One record's change: its id, a version string and field-to-value pairs.
/// </summary>
internal sealed record QuickPriceChange(int Id, string Version, Dictionary<string, string> Values);

internal static class AllevikMailTemplate
{
    /// <summary>
    /// The domain block is left out when the domain is blank, and the attachment block is left out
    /// when the attachment is null. applicationDomain only picks which label is shown above the
    /// domain.
    /// </summary>
    internal static string Render(string subject, string body, string domain, bool applicationDomain, string attachment = null, bool reportHtml = false)
    {
        // CRLF is turned into LF before LF becomes <br>, so "a\r\nb" gives one break and no stray
        // carriage return. Report HTML skips encoding and goes through ReportBody instead.
        var content = reportHtml ? ReportBody(body) : "<p style=\"margin:0;color:#334155;font-size:15px;line-height:1.8;word-wrap:break-word\">" + Encode(body).Replace("\r\n", "\n").Replace("\n", "<br>") + "</p>";
        var domainLabel = applicationDomain ? "Gönderim yapılan alan adı" : "Gönderen e-posta alan adı";
        var domainBlock = string.IsNullOrWhiteSpace(domain) ? "" : "<div style=\"margin-top:10px;font-size:11px;color:#64748b;line-height:1.7\">" + domainLabel + "<br><strong style=\"color:#334155;font-weight:600\">" + Encode(domain) + "</strong></div>";
        // The badge shows the uppercased extension, so "rapor.pdf" shows "PDF". A name with no
        // extension gives an empty badge.
        var attachmentBlock = attachment == null ? "" : "<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin-top:28px;border:1px solid #dce8ec;background:#f5fafb;border-radius:8px\"><tr><td width=\"56\" style=\"padding:16px;color:#087f91;font-size:11px;font-weight:bold\">" + Encode(Path.GetExtension(attachment).TrimStart('.').ToUpperInvariant()) + "</td><td style=\"padding:16px 16px 16px 0;font-size:13px;color:#24364b\"><strong>" + Encode(attachment) + "</strong><br><span style=\"color:#64748b;font-size:12px\">Belgeniz bu e-postanın ekinde yer almaktadır.</span></td></tr></table>";
        // The mso conditional comments give Outlook a fixed 640-wide table, while other clients
        // use max-width:640px. The subject is encoded for both the title and the heading.
        return $@"<!doctype html><html lang=""tr""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>{Encode(subject)}</title></head>
<body style=""margin:0;padding:0;background:#f1f5f9;font-family:Arial,Helvetica,sans-serif;color:#24364b"">
<table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f1f5f9""><tr><td align=""center"" style=""padding:32px 12px"">
<!--[if mso]><table role=""presentation"" width=""640"" align=""center""><tr><td><![endif]-->
<table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""max-width:640px;background:#ffffff;border:1px solid #dfe7ef;border-radius:12px"">
<tr><td style=""height:4px;background:#08a4b6;font-size:1px;line-height:4px"">&nbsp;</td></tr>
<tr><td style=""padding:30px 32px 26px;background:#102b46;color:#ffffff""><div style=""font-size:25px;font-weight:bold;letter-spacing:3px"">ALLEVIK</div><div style=""margin-top:6px;color:#9edce4;font-size:11px;letter-spacing:2px"">ERP BULUT SİSTEMLERİ</div></td></tr>
<tr><td style=""padding:32px""><div style=""color:#078596;font-size:10px;font-weight:bold;letter-spacing:1.5px;margin-bottom:12px"">RAPOR VE BELGE PAYLAŞIMI</div><h1 style=""margin:0 0 24px;font-size:22px;line-height:1.4;font-weight:600;color:#17324f;word-wrap:break-word"">{Encode(subject)}</h1>{content}{attachmentBlock}</td></tr>
<tr><td style=""padding:24px 32px 12px;border-top:1px solid #e5edf2;background:#f8fafc""><div style=""font-size:13px;font-weight:bold;color:#17324f"">Allevik Erp Bulut Sistemleri</div>{domainBlock}<div aria-hidden=""true"" style=""padding-top:22px;text-align:right;color:#e4ecf2;font-size:30px;line-height:1.2;font-weight:bold;letter-spacing:3px"">Allevik Erp</div></td></tr>
</table><!--[if mso]></td></tr></table><![endif]-->
</td></tr></table></body></html>";
    }

    /// <summary>
    /// In report mode the body text is replaced by a note pointing to the HTML view, because report
    /// HTML is not converted to text.
    /// </summary>
    internal static string Plain(string subject, string body, string domain, bool applicationDomain, bool reportHtml = false) => subject + "\n\n" + (reportHtml ? "Rapor içeriği için bu e-postanın HTML görünümünü açın." : body) + "\n\nAllevik Erp Bulut Sistemleri" + (string.IsNullOrWhiteSpace(domain) ? "" : "\n" + (applicationDomain ? "Gönderim yapılan alan adı: " : "Gönderen e-posta alan adı: ") + domain);

    private static string ReportBody(string html)
    {
        const System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.NonBacktracking;
        // Singleline lets the greedy group span lines up to the last </body>. NonBacktracking with
        // a two-second timeout bounds the time spent matching large input.
        var body = System.Text.RegularExpressions.Regex.Match(html, @"<body\b[^>]*>(.*)</body\s*>", options, TimeSpan.FromSeconds(2));
        // Style blocks are collected from the whole document and placed before the body content,
        // so the report's CSS still applies inside the mail.
        var styles = string.Concat(System.Text.RegularExpressions.Regex.Matches(html, @"<style\b[^>]*>.*?</style\s*>", options, TimeSpan.FromSeconds(2)).Select(m => m.Value));
        // When no body tag is found, the whole input is inserted. The wrapper lets wide tables
        // scroll sideways.
        return "<div style=\"max-width:100%;overflow-x:auto\">" + styles + (body.Success ? body.Groups[1].Value : html) + "</div>";
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so callers may pass missing values.
    /// </summary>
    internal static string Encode(string value) => WebUtility.HtmlEncode(value ?? "");
}

internal static class AllevikAiTradeReport
{
    /// <summary>
    /// Keys are the only accepted groupBy values and are also the row field names read in Prepare.
    /// Values are the column titles.
    /// </summary>
    internal static readonly Dictionary<string, string> Groups = new()
    {
        ["Kategori"] = "Kategori",
        ["CariAdi"] = "Cari Adı",
        ["MalzemeAdi"] = "Malzeme Adı",
        ["BelgePlasiyer"] = "Satış Tems(Plasiyer)",
        ["Ay"] = "Ay",
        ["Tarih"] = "Tarih"
    };
    /// <summary>
    /// Prepare walks this dictionary for per-group arrays, totals, columns and summaries alike, so
    /// index 0 is Net, which is the sort key.
    /// </summary>
    internal static readonly Dictionary<string, string> Measures = new()
    {
        ["Net"] = "Net Tutar",
        ["Brut"] = "Brüt Tutar",
        ["KdvTutar"] = "KDV Tutarı",
        ["GenelTutar"] = "Genel Tutar"
    };

    /// <summary>
    /// A missing or malformed date makes TryParseExact fail and throws ArgumentException. A missing
    /// list becomes empty, but a null element inside a list throws. groupBy is checked here but not
    /// stored in the filter.
    /// </summary>
    internal static DynamicSalesFilter Filter(JsonObject args, string scope)
    {
        DateTime Date(string key) => DateTime.TryParseExact(args[key]?.GetValue<string>(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var value) ? value : throw new ArgumentException("Dinamik rapor tarihleri yyyy-MM-dd biçiminde olmalıdır.");
        string[] Values(string key) => ((args[key] as JsonArray) ?? []).Select(n => n?.GetValue<string>() ?? throw new ArgumentException("Rapor seçimi geçersiz.")).ToArray();
        var mode = args["mode"]?.GetValue<string>();
        if (mode is not ("sales" or "purchases")) throw new ArgumentException("Satış veya alım raporu seçin.");
        var group = args["groupBy"]?.GetValue<string>() ?? "";
        if (!Groups.ContainsKey(group)) throw new ArgumentException("Bu dinamik rapor kırılımı henüz AI'de desteklenmiyor.");
        var filter = new DynamicSalesFilter(true, Date("from"), Date("to"), args["search"]?.GetValue<string>(), Values("customers"), Values("categories"), null, null, false, "TRY", scope);
        DynamicSalesStore.Validate(filter);
        return filter;
    }

    /// <summary>
    /// Each source row is added into the array for its group label, and also into the overall
    /// totals. For example, rows A/Net 10, A/Net 5 and B/Net 20 give A=15 and B=20, with B listed
    /// first and a Net total of 35.
    /// </summary>
    internal static object Prepare(JsonNode result, bool purchases, string group, DynamicSalesFilter filter, string scope)
    {
        if (!Groups.ContainsKey(group) || result["rows"] is not JsonArray rows) throw new ArgumentException("Dinamik rapor sonucu geçersiz.");
        var groups = new Dictionary<string, decimal[]>(StringComparer.Ordinal);
        var total = new decimal[Measures.Count];
        foreach (var row in rows)
        {
            // A row lacking any of the four measure fields is reported as access denied, not as a
            // format error.
            if (row is null || !Measures.Keys.All(k => row.AsObject().ContainsKey(k))) throw new ErpAccessDeniedException();
            if (!row.AsObject().ContainsKey(group)) throw new ArgumentException("İstenen kırılım dinamik raporda bulunmuyor.");
            // A null group value is grouped under the empty label.
            var label = row[group]?.ToString() ?? "";
            if (!groups.TryGetValue(label, out var values)) groups[label] = values = new decimal[Measures.Count];
            var i = 0;
            foreach (var key in Measures.Keys)
            {
                var text = row[key]?.ToString();
                // A null or empty amount counts as zero. Float style accepts a decimal point and
                // exponent in invariant form, and other text throws FormatException.
                var amount = string.IsNullOrEmpty(text) ? 0m : decimal.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                values[i] += amount;
                total[i++] += amount;
            }
        }
        // The first column always holds the group label. It is formatted as a date only when
        // grouping by Tarih.
        var columns = new JsonArray { new JsonObject { ["field"] = "group", ["title"] = Groups[group], ["format"] = group == "Tarih" ? "date" : "text" } };
        foreach (var (key, title) in Measures) columns.Add(new JsonObject { ["field"] = key, ["title"] = title + " (TRY)", ["format"] = "number" });
        var preparedRows = new JsonArray();
        // Groups are ordered by Net descending, with ties broken by ordinal label order, and only
        // the first 100 are kept.
        foreach (var pair in groups.OrderByDescending(p => p.Value[0]).ThenBy(p => p.Key, StringComparer.Ordinal).Take(100))
        {
            var row = new JsonArray { JsonValue.Create(pair.Key) };
            // Amounts are stored as invariant strings, for example 1234.5m becomes "1234.5", which
            // Money later parses back.
            foreach (var value in pair.Value) row.Add(JsonValue.Create(value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            preparedRows.Add(row);
        }
        var summaries = new JsonArray();
        var i2 = 0;
        // Summaries use the running totals, so they cover every group, including ones cut by the
        // 100 limit.
        foreach (var (_, title) in Measures) summaries.Add(new JsonObject { ["label"] = "Tüm sonuç · " + title + " (TRY)", ["value"] = total[i2++].ToString(System.Globalization.CultureInfo.InvariantCulture), ["format"] = "number" });
        var reportTitle = purchases ? "Dinamik Alım Raporu" : "Dinamik Satış Raporu";
        var description = $"{filter.From:dd.MM.yyyy} – {filter.To:dd.MM.yyyy} · {rows.Count} yetkili kaynak satırı · {groups.Count} grup. Seçili şirket/yıl veritabanı. " + (groups.Count > 100 ? "Net tutara göre ilk 100 grup gösterilir; özet tüm grupları kapsar." : "Tüm gruplar gösterilir.");
        var dataSet = AllevikAiPreparedData.FromModel(new JsonObject { ["id"] = purchases ? "dynamic-purchases" : "dynamic-sales", ["title"] = reportTitle + " · " + Groups[group], ["description"] = description, ["columns"] = columns, ["rows"] = preparedRows, ["summaries"] = summaries }, scope);
        dataSet["source"] = reportTitle;
        // Zero source rows gives not_found. topLimited is true only when groups were cut. query
        // echoes the effective filter and grouping, so a later call can repeat it with a different
        // groupBy.
        return new { resultStatus = rows.Count == 0 ? "not_found" : "ok", reportDocument = purchases ? "purchases" : "sales", dataSetTitle = reportTitle, from = filter.From, to = filter.To, sourceRowCount = rows.Count, groupCount = groups.Count, displayedRowCount = preparedRows.Count, topLimited = groups.Count > preparedRows.Count, query = new { mode = purchases ? "purchases" : "sales", from = filter.From?.ToString("yyyy-MM-dd"), to = filter.To?.ToString("yyyy-MM-dd"), groupBy = group, search = filter.Search ?? "", customers = filter.Customers ?? [], categories = filter.Categories ?? [] }, dataSet };
    }

    internal static string Answer(JsonNode result)
    {
        var data = result["dataSet"];
        var query = result["query"];
        // groupBy must be a Groups key, or the lookup throws KeyNotFoundException.
        var answer = $"{data["source"]}: {query["from"]} – {query["to"]}. Önceki tarih, arama ve seçim filtreleri korundu; yalnız kırılım {Groups[query["groupBy"].GetValue<string>()]} olarak değişti.\n\n";
        var rows = data["rows"].AsArray();
        // An empty table ends the answer after the header line, with no summaries or description.
        if (rows.Count == 0) return answer + "Bu kapsamda satış/alım kaydı bulunamadı.";
        var index = 0;
        foreach (var row in rows.Take(20))
        {
            // Carriage returns and newlines become spaces, so each group stays on its own numbered
            // line.
            var label = (row["group"]?.ToString() ?? "").Replace('\r', ' ').Replace('\n', ' ');
            answer += $"{++index}. {label} — Net: {Money(row["Net"])} TRY; Brüt: {Money(row["Brut"])} TRY; KDV: {Money(row["KdvTutar"])} TRY; Genel: {Money(row["GenelTutar"])} TRY.\n";
        }
        // The note appears only when more than 20 prepared rows exist. It tells the user the full
        // table is available as a report.
        if (rows.Count > 20) answer += $"\nSohbette ilk 20 grup gösterildi; hazırlanan tabloda {rows.Count} grup var. Rapor olarak göster diyebilirsiniz.\n";
        foreach (var item in data["summaries"].AsArray()) answer += $"\n{item["label"]}: {Money(item["value"])}";
        answer += "\n\n" + data["description"]?.ToString();
        return answer;
    }
    /// <summary>
    /// Null gives an em dash. Otherwise the invariant string is reformatted in tr-TR N2, so
    /// "1234.5" becomes "1.234,50".
    /// </summary>
    internal static string Money(JsonNode value) => value is null ? "—" : decimal.Parse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
    internal static async Task<object> Query(DynamicSalesService service, JsonObject args, string scope, CancellationToken ct)
    {
        // Arguments are checked before the service is called, so bad input fails without running
        // the report.
        var filter = Filter(args, scope);
        var mode = args["mode"].GetValue<string>();
        var purchases = mode == "purchases";
        // The report object is turned into a JSON node with web serializer defaults, so Prepare
        // can read rows and fields by name.
        var model = JsonSerializer.SerializeToNode<object>(await service.For(purchases).Report(filter, ct, true), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return Prepare(model, purchases, args["groupBy"].GetValue<string>(), filter, scope);
    }
}

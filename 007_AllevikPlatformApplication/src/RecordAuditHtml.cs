/*
 * Builds a self-contained HTML page of a record from one header dictionary and a list of line
 * dictionaries. The page shows the chosen or default header fields as rows, the chosen or default
 * line columns as a table, and then two collapsible sections with every header field and every
 * line key, leaving out byte-array values. Each value goes through Value (or N2 formatting) and is
 * HTML-encoded. Characters outside ASCII are written as numeric references, so the UTF-8 bytes are
 * pure ASCII. Decode reads such bytes back, accepting UTF-16 LE with a BOM and strict UTF-8, and
 * falling back to code page 1254.
 */
using System.Globalization;
using System.Net;
using System.Text;
namespace Allevik.Platform.Application;
/// <summary>Silme/düzeltme öncesi kaydı insan tarafından okunabilir HTML biçiminde dışa aktarır.</summary>
public static class RecordAuditHtml
{
    /// <summary>
    /// The tr-TR culture gives a comma as the decimal separator. The "0.###…" format drops trailing
    /// zeros without grouping, so 12.500m is shown as "12,5".
    /// </summary>
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>Veritabanı değerini okunur HTML metnine çevirir; boş ve veri türlerini güvenli gösterir.</summary>
    public static string Value(object? value) =>
        value is null || value is DBNull ? "—" :
            value is DateTime d ? d.ToString("dd.MM.yyyy HH:mm:ss", Turkish) :
                value is bool b ? b ? "Evet" : "Hayır" :
                    value is decimal n ? n.ToString("0.############################", Turkish) :
                        Convert.ToString(value, Turkish) ?? "";

    /// <summary>Sorgu tarafından gelen tüm fiş alanlarını ve kalem alanlarını HTML kaçışlı şekilde raporlar.</summary>
    public static byte[] Create(string title, IReadOnlyDictionary<string, object> header,
        IReadOnlyList<Dictionary<string, object>> lines, string company, string actor, IReadOnlyList<string>? headerFields = null, IReadOnlyList<string>? detailFields = null, bool turkishN2 = false)
    {
        var body = new StringBuilder($"<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>Kaydın Önceki Hali</title><style>body{{font:13px Segoe UI,sans-serif;color:#203449;margin:24px}}h1{{font-size:20px}}table{{border-collapse:collapse;margin:16px 0;width:100%}}th,td{{border:1px solid #ccd3dc;padding:6px;text-align:left;vertical-align:top;white-space:pre-wrap}}th{{background:#edf2f8}}section{{overflow:auto}}footer{{margin-top:20px}}</style></head><body>");
        // When turkishN2 is set, decimals use grouping and two places, so 1234.5 becomes
        // "1.234,50". Every value is HTML-encoded here.
        string tor(object? v) => WebUtility.HtmlEncode(turkishN2 && v is decimal n ? n.ToString("N2", Turkish) : Value(v));
        body.Append($"<h1>{tor(title)} · Kaydın Önceki Hali</h1><p>Şirket: {tor(company)} · İşlemi yapan: {tor(actor)}</p>");
        body.Append("<h2>Fiş Bilgileri ve Toplamlar</h2><table><tbody>");
        // A field missing from header gives null, which is shown as the dash.
        foreach (var field in headerFields ??
                              new[] { "No", "Tarih", "Cari Hesap Kodu", "Cari Hesap Adı", "BelgeNo", "Aciklama", "Ozelkod", "Brut", "Isk", "Net", "Kdv", "GenelToplam" })
            body.Append($"<tr><th>{tor(field)}</th><td>{tor(header.GetValueOrDefault(field))}</td></tr>");
        body.Append("</tbody></table><h2>Belge Kalemleri</h2><section><table><thead><tr>");
        // The same column list drives both the header row and every line row, which keeps the
        // cells aligned.
        var columns = detailFields ??
                      new[] { "SiraNo", "Malzeme Kodu", "Malzeme Adı", "Miktar", "Brm", "BrmFiyati", "Brut", "IskTutari", "Net", "KdvOran", "Kdv", "GenelTutar" };
        foreach (var column in columns) body.Append($"<th>{tor(column)}</th>");
        body.Append("</tr></thead><tbody>");
        foreach (var row in lines)
        {
            body.Append("<tr>");
            foreach (var column in columns) body.Append($"<td>{tor(row.GetValueOrDefault(column))}</td>");
            body.Append("</tr>");
        }
        body.Append("</tbody></table></section><details><summary>Tüm başlık alanları</summary><table><tbody>");
        // Byte-array values are left out because they cannot be shown as text.
        foreach (var field in header.Where(p => p.Value is not byte[]))
            body.Append($"<tr><th>{tor(field.Key)}</th><td>{tor(field.Value)}</td></tr>");
        body.Append($"</tbody></table></details><details><summary>Tüm kalem alanları ( {lines.Count} )</summary><section><table><thead><tr>");
        // Keys are gathered from all lines, case-insensitively, in the order first seen. A key is
        // dropped if any line holds a byte array under it. A line without the key shows the dash.
        var detailKeys = lines.SelectMany(l => l.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(k => lines.All(l => l.GetValueOrDefault(k) is not byte[])).ToArray();
        foreach (var key in detailKeys) body.Append($"<th>{tor(key)}</th>");
        body.Append("</tr></thead><tbody>");
        foreach (var row in lines)
        {
            body.Append("<tr>"); foreach (var key in detailKeys) body.Append($"<td>{tor(row.GetValueOrDefault(key))}</td>"); body.Append("</tr>");
        }
        body.Append("</tbody></table></section></details><footer>Değişiklik öncesindeki kalıcı ERP kaydı · Web App</footer></body></html>");
        var serialized = new StringBuilder();
        // Every non-ASCII rune becomes a decimal character reference, so the output bytes are
        // plain ASCII whatever encoding later reads them. Example: "ğ" becomes "&#287;".
        foreach (var rune in body.ToString().EnumerateRunes())
            serialized.Append(rune.Value <= 127 ? rune.ToString() : "&#" + rune.Value.ToString(CultureInfo.InvariantCulture) + ";");
        // Since every character was already reduced to ASCII, these UTF-8 bytes match ASCII.
        return Encoding.UTF8.GetBytes(serialized.ToString());
    }
    /// <summary>UTF-16 LE BOM'lu ve UTF-8 belgeleri çözer, geçersiz UTF-8 içeren eski belgeleri CP1254 olarak okur.</summary>
    public static string Decode(byte[] bytes)
    {
        // The two BOM bytes FF FE are skipped before decoding UTF-16 LE.
        if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe)
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        // The strict decoder throws on invalid bytes instead of substituting characters, which is
        // what triggers the fallback. A leading BOM character is trimmed here.
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException)
        { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1254).GetString(bytes); }
    }
}

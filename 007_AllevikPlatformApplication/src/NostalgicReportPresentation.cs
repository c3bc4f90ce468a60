/*
 * Prepares rows of tabular reports for export. Title rewrites sales-representative column
 * headings, and Monetary picks money columns by fragments of their headings. AddTotals flags
 * subtotal rows, sums the remaining detail rows per total field, and appends one grand-total row
 * whose label column depends on the report code.
 */
namespace Allevik.Platform.Application;

public static class NostalgicReportPresentation
{
    public static string Title(string field) => field.Replace("Satış Temsilcisi", "Satış Tems(Plasiyer)").Replace("Belge Temsilci", "Belge Satış Tems(Plasiyer)").Replace("Cari Plasiyer", "Cari Satış Tems(Plasiyer)");
    /// <summary>
    /// "Net Stok" is excluded by name because it contains the "Net " fragment.
    /// </summary>
    public static bool Monetary(string field) => field != "Net Stok" && new[] { "Fiyat", "Değer", "Tutar", "Brüt", "Net ", "Ciro", "İsk", "Kdv" }.Any(s => field.Contains(s, StringComparison.OrdinalIgnoreCase));
    public static Dictionary<string, decimal> AddTotals(List<Dictionary<string, object?>> rows, IEnumerable<string> totalFields, string code)
    {
        // Rows labelled Toplamlar are flagged so that the sums below skip them.
        foreach (var r in rows.Where(r => Convert.ToString(r.GetValueOrDefault("Malzeme Açıklaması")) == "Toplamlar"))
            r["__allevikExportKind"] = "subtotal";
        var fields = totalFields.ToArray();
        var detail = rows.Where(r => !r.ContainsKey("__allevikExportKind")).ToArray();
        // A missing or null value counts as 0.
        var v = fields.ToDictionary(f => f, f => detail.Sum(r => Convert.ToDecimal(r.GetValueOrDefault(f) ?? 0)));
        // With no rows or no total fields, nothing is appended, but the sums are still returned.
        if (rows.Count == 0 || v.Count == 0) return v;
        var t = new Dictionary<string, object?> { ["__allevikExportKind"] = "grand" };
        // Movement reports show distinct counts of customer and material codes, ignoring case and
        // blanks; for example, C1, c1 and C2 count as 2.
        if (code == "SATIS_HAREKET" || code == "ALIS_HAREKET")
        { t["Cari Kodu"] = "TOPLAMLAR"; t["Cari Unvanı"] = "FARKLI CARİ SAYISI : " + detail.Select(r => Convert.ToString(r.GetValueOrDefault("Cari Kodu"))).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            t["Ticari İşlem Grubu"] = "FARKLI MALZEME SAYISI : " + detail.Select(r => Convert.ToString(r.GetValueOrDefault("Malzeme Kodu"))).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count(); }
        else { var label = code.StartsWith("CARI_") ? "Cari Unvanı" : rows[0].ContainsKey("Malzeme Adı") ? "Malzeme Adı" : rows[0].ContainsKey("Malzeme Açıklaması") ? "Malzeme Açıklaması" : rows[0].Keys.Skip(1).First(); t[label] = "TOPLAMLAR :"; }
        foreach (var (k, x) in v) t[k] = x;
        rows.Add(t); return v;
    }
}

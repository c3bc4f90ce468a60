/*
 * Turns the customer guide reports' raw rows, read as string-keyed dictionaries, into named
 * ReportDataTable results. Running is the shared core: it splits movements at the filter's From
 * date, folds the earlier ones into one Devir row and lists the rest with a cumulative balance.
 * MovementListing and Detailed both start from it and then drop the internal ID, HareketModul and
 * HareketBelgeId keys. Detailed reads the last two of those keys first, to attach invoice lines.
 * InvoiceListing stands apart and only copies invoice rows with two added columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

/// <summary>
/// Shapes the customer guide reports' rows into the printed tables: movement listings and the
/// detailed statement carry a balance brought forward ("Devir") and a running balance.
/// </summary>
public static class CustomerGuideReportProjection
{
    static readonly ReportDataColumn[] MovementColumns = [new("Tarih", "dateTime"), new("Vade", "dateTime"), new("No", "string"), new("BelgeNo", "string"), new("Tur", "string"),
        new("Aciklama", "string"), new("Borc", "decimal"), new("Alacak", "decimal"), new("Bakiye", "decimal"), new("Doviz", "string"), new("DovizTutar", "decimal"), new("Aktif", "boolean")];

    /// <summary>
    /// Null when the key is missing or holds no DateTime; a null date fails both the &gt;= and &lt;
    /// tests in Running, so such a row counts neither in the period nor in the Devir balance.
    /// </summary>
    static DateTime? Date(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) as DateTime?;

    /// <summary>
    /// Movements before From make the Devir row; those from From on follow with the running
    /// balance. With no movement in the period and IncludeUnmoved off, the listing is empty.
    /// </summary>
    static List<Dictionary<string, object?>> Running(CustomerGuideReportFilter f, IEnumerable<Dictionary<string, object?>> rows, bool active)
    {
        var start = f.From.ToDateTime(TimeOnly.MinValue); var list = rows.ToList();
        var period = list.Where(r => Date(r, "Tarih") >= start).ToList();
        // Returns before any Devir row is built, so a customer with only older movements gets no
        // rows at all unless IncludeUnmoved is set.
        if (period.Count == 0 && !f.IncludeUnmoved) return [];
        // Debit 100 and credit 30 before From give 70, shown below as Borc 70 and Alacak 0; a
        // balance of -20 shows as Alacak 20.
        var balance = list.Where(r => Date(r, "Tarih") < start).Sum(r => CustomerGuideReportRules.Number(r, "Borc") - CustomerGuideReportRules.Number(r, "Alacak"));
        var result = new List<Dictionary<string, object?>> { new() { ["Tarih"] = start, ["Vade"] = start, ["No"] = "", ["BelgeNo"] = "", ["Tur"] = "Devir", ["Aciklama"] = "Devir",
            ["Borc"] = Math.Max(balance, 0), ["Alacak"] = Math.Max(-balance, 0), ["Bakiye"] = balance, ["Doviz"] = "", ["DovizTutar"] = 0m, ["Aktif"] = active } };
        // Period rows keep their input order, so the running balance follows the order the caller
        // supplies.
        foreach (var r in period)
        {
            decimal debit = CustomerGuideReportRules.Number(r, "Borc"), credit = CustomerGuideReportRules.Number(r, "Alacak"); balance += debit - credit;
            result.Add(new() { ["ID"] = r.GetValueOrDefault("ID"), ["HareketModul"] = r.GetValueOrDefault("HareketModul"), ["HareketBelgeId"] = r.GetValueOrDefault("HareketBelgeId"),
                ["Tarih"] = Date(r, "Tarih"), ["Vade"] = Date(r, "Vade"), ["No"] = CustomerGuideReportRules.Text(r, "No"), ["BelgeNo"] = CustomerGuideReportRules.Text(r, "BelgeNo"),
                ["Tur"] = CustomerInspectionRules.MovementName((int)CustomerGuideReportRules.Number(r, "Turu")), ["Aciklama"] = CustomerGuideReportRules.Text(r, "Aciklama"),
                ["Borc"] = debit, ["Alacak"] = credit, ["Bakiye"] = balance, ["Doviz"] = CustomerGuideReportRules.Text(r, "Doviz"), ["DovizTutar"] = CustomerGuideReportRules.Number(r, "DovizTutar"), ["Aktif"] = active });
        }
        return result;
    }

    public static ReportDataTable MovementListing(CustomerGuideReportFilter f, IReadOnlyList<Dictionary<string, object?>> rows, bool active)
    {
        var result = Running(f, rows, active);
        // The Devir row never had these keys; removing them from it does nothing.
        foreach (var r in result) { r.Remove("ID"); r.Remove("HareketModul"); r.Remove("HareketBelgeId"); }
        return new("CariHareketDokumu", MovementColumns, result);
    }

    /// <summary>
    /// The statement with each invoice movement (module 3) followed by its document lines; other
    /// movements stand on one row with empty line columns.
    /// </summary>
    public static ReportDataTable Detailed(CustomerGuideReportFilter f, IReadOnlyDictionary<string, object?> card, IReadOnlyList<Dictionary<string, object?>> movements, IReadOnlyList<Dictionary<string, object?>> details)
    {
        string[] lineFields = ["MalzemeKodu", "MalzemeAdi", "Miktar", "Birim", "BirimFiyat", "Tutar"];
        var lines = details.ToLookup(d => (int)CustomerGuideReportRules.Number(d, "BelgeId"));
        var rows = new List<Dictionary<string, object?>>();
        foreach (var m in Running(f, movements, card.GetValueOrDefault("Aktif") is true))
        {
            // Only invoice movements (module 3) get document lines, matched on HareketBelgeId
            // against the details' BelgeId; an id with no lines gives an empty group.
            List<Dictionary<string, object?>> own = CustomerGuideReportRules.Number(m, "HareketModul") == 3 ? [.. lines[(int)CustomerGuideReportRules.Number(m, "HareketBelgeId")]] : [];
            // These keys are removed only after the lookup above has read HareketModul and
            // HareketBelgeId.
            m.Remove("ID"); m.Remove("HareketModul"); m.Remove("HareketBelgeId");
            m["CariKodu"] = CustomerGuideReportRules.Text(card, "Kodu"); m["CariAdi"] = CustomerGuideReportRules.Text(card, "Adi");
            // An empty placeholder line makes a movement without lines still print once, with its
            // line columns null.
            if (own.Count == 0) own.Add([]);
            foreach (var line in own)
            {
                // Each printed row is a fresh copy of the movement, so setting the line fields
                // never touches the shared dictionary.
                var row = new Dictionary<string, object?>(m);
                foreach (var k in lineFields) row[k] = line.GetValueOrDefault(k);
                rows.Add(row);
            }
        }
        return new("CariDetayliExtre", [new("CariKodu", "string"), new("CariAdi", "string"), .. MovementColumns, new("MalzemeKodu", "string"), new("MalzemeAdi", "string"),
            new("Miktar", "decimal"), new("Birim", "string"), new("BirimFiyat", "decimal"), new("Tutar", "decimal")], rows);
    }

    /// <summary>
    /// Sales and purchase invoices of the period, each named by its side.
    /// </summary>
    public static ReportDataTable InvoiceListing(ReportDataTable invoices, bool active) =>
        new("FaturaIcmalDokumu", [.. invoices.Columns, new("Tur", "string"), new("Aktif", "boolean")],
            invoices.Rows.Select(r => new Dictionary<string, object?>(r)
            {
                ["Tur"] = InvoiceDocumentTypes.Sales((int)CustomerGuideReportRules.Number(r, "Turu")) ? "Satış Faturası" : "Alış Faturası", ["Aktif"] = active
            }).ToList());
}

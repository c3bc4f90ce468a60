/*
 * Builds a standalone HTML page from stored e-dispatch XML. The bytes are parsed into a document
 * object, then a header block (number, date, ETTN, scenario, sender and receiver) and a table with
 * one row per line are appended to a single StringBuilder. Text values pass through a local
 * encoder, and numbers and the date are formatted with the invariant culture.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A stored e-dispatch (UBL DespatchAdvice) as a plain HTML page: the parties, date, ETTN and
/// lines, every value HTML-encoded. The UBL's number must be the dispatch's.
/// </summary>
internal static class DispatchElectronicViewer
{
    internal static string Render(byte[] xml, string? number)
    {
        // A null number is passed on as an empty string, so the parser never receives null.
        var document = IncomingDispatchUbl.Parse(xml, number ?? "");
        // Null is mapped to empty before encoding, so a missing field leaves an empty spot rather
        // than failing.
        string E(string? value) => WebUtility.HtmlEncode(value ?? "");
        var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>table{border-collapse:collapse}td,th{border:1px solid #999;padding:2px 6px}</style></head><body>");
        // The date is written as day.month.year, so 5 March 2025 becomes 05.03.2025 whatever the
        // server culture.
        html.Append("<h2>e-İrsaliye ").Append(E(document.Number)).Append("</h2><p>Tarih: ").Append(document.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))
            .Append("<br>ETTN: ").Append(E(document.Uuid)).Append("<br>Senaryo: ").Append(E(document.Profile)).Append(" / ").Append(E(document.TypeCode))
            .Append("</p><p>Gönderen: ").Append(E(document.SupplierName)).Append(" (").Append(E(document.SupplierTaxId)).Append(")<br>Alıcı: ")
            .Append(E(document.CustomerName)).Append(" (").Append(E(document.CustomerTaxId)).Append(")</p>");
        html.Append("<table><tr><th>Sıra</th><th>Kod</th><th>Ad</th><th>Açıklama</th><th>Miktar</th><th>Birim</th><th>Fiyat</th></tr>");
        foreach (var line in document.Lines)
            html.Append("<tr><td>").Append(E(line.Number)).Append("</td><td>").Append(E(line.Code)).Append("</td><td>").Append(E(line.Name)).Append("</td><td>")
                .Append(E(line.Description)).Append("</td><td>").Append(line.Quantity.ToString(CultureInfo.InvariantCulture)).Append("</td><td>").Append(E(line.Unit))
                .Append("</td><td>").Append(line.Price is { } price ? price.ToString(CultureInfo.InvariantCulture) + " " + E(line.Currency) : "").Append("</td></tr>");
        return html.Append("</table></body></html>").ToString();
    }
}

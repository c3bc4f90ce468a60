/*
 * Turns incoming UBL invoice XML into HTML and defines the data shapes and row filter used by the
 * return, transfer and integration export features. Render tries, in order, an XSLT template
 * embedded in the invoice, then the template file shipped with the application, then a plain HTML
 * summary with a note; each step falls back to the next on a caught failure. Every template
 * transform writes into a size-capped writer. IntegrationExportScope decides, row by row, whether
 * a caller's customer access may see an exported record.
 */
using Allevik.Platform.Application;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Allevik.Platform.Server
{
    internal static class IncomingInvoiceViewer
    {
        /// <summary>
        /// When standard is true the embedded template is skipped and only the shipped file or the
        /// summary is used.
        /// </summary>
        internal static string Render(byte[] xml, bool standard = false)
        {
            var document = IncomingInvoiceUbl.Load(xml);
            // Take(2) is enough to tell whether there is exactly one Invoice element; when that
            // single element is nested inside a wrapper it becomes the new root, so templates
            // match from the invoice itself; zero or several matches leave the document unchanged.
            var roots = document.Descendants(System.Xml.Linq.XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")).Take(2).ToArray();
            if (roots.Length == 1 && document.Root != roots[0]) document = new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement(roots[0]));
            if (!standard)
            {
                // A null result means no embedded template was found, so control falls through to
                // the shipped file; only the listed exception types fall back to the summary, and
                // others propagate.
                try { var embedded = Embedded(document); if (embedded != null) return embedded; }
                catch (Exception exception) when (exception is System.Xml.Xsl.XsltException or System.Xml.XmlException or FormatException or ArgumentException) { return Summary(xml, "Gömülü şablon görüntülenemedi; UBL alanları gösteriliyor."); }
            }
            var fallback = Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "general_Gib.xslt");
            if (File.Exists(fallback))
            {
                // XsltSettings(false, false) turns off the document() function and script blocks,
                // and the null resolver leaves imports and includes unresolved; an
                // ArgumentException from the output cap also lands in the summary.
                try { using var stream = File.OpenRead(fallback); using var xslt = IncomingInvoiceUbl.Reader(stream); var transform = new System.Xml.Xsl.XslCompiledTransform(); transform.Load(xslt, new System.Xml.Xsl.XsltSettings(false, false), null); using var output = new LimitedWriter(); using var reader = document.CreateReader(); transform.Transform(reader, null, output); return output.ToString(); }
                catch (Exception exception) when (exception is System.Xml.Xsl.XsltException or System.Xml.XmlException or ArgumentException) { return Summary(xml, "ERP standart şablonu bu UBL için görüntülenemedi; alan özeti gösteriliyor."); }
            }
            return Summary(xml, "UBL içinde görüntüleme şablonu bulunmuyor.");
        }
        internal static string? Embedded(System.Xml.Linq.XDocument document)
        {
            // Picks the first reference whose binary object has a filename ending in .xslt or a
            // mimeCode containing xslt, or whose DocumentType is exactly "XSLT".
            var resource = document.Descendants(IncomingInvoiceUbl.Cac + "AdditionalDocumentReference").FirstOrDefault(r => r.Descendants(IncomingInvoiceUbl.Cbc + "EmbeddedDocumentBinaryObject").Any(b => ((string?)b.Attribute("filename"))?.EndsWith(".xslt", StringComparison.OrdinalIgnoreCase) == true || ((string?)b.Attribute("mimeCode"))?.Contains("xslt", StringComparison.OrdinalIgnoreCase) == true) || r.Element(IncomingInvoiceUbl.Cbc + "DocumentType")?.Value == "XSLT");
            // The first binary object inside the chosen reference is the one decoded.
            var value = resource?.Descendants(IncomingInvoiceUbl.Cbc + "EmbeddedDocumentBinaryObject").FirstOrDefault()?.Value;
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Invalid base64 raises FormatException and a decoded size over 5,000,000 bytes raises
            // ArgumentException; Render turns both into the summary page.
            var bytes = Convert.FromBase64String(value); if (bytes.Length > 5000000) throw new ArgumentException("UBL şablonu çok büyük.");
            using var stream = new MemoryStream(bytes); using var xslt = IncomingInvoiceUbl.Reader(stream);
            var transform = new System.Xml.Xsl.XslCompiledTransform(); transform.Load(xslt, new System.Xml.Xsl.XsltSettings(false, false), null);
            using var output = new LimitedWriter(); using var reader = document.CreateReader(); transform.Transform(reader, null, output); return output.ToString();
        }
        private static string Summary(byte[] xml, string note)
        {
            // Parses the raw bytes again, so a wrapper that Render stripped plays no part here.
            var document = IncomingInvoiceUbl.Parse(xml);
            var builder = new System.Text.StringBuilder("<!doctype html><html lang='tr'><meta charset='utf-8'><style>body{font:14px Arial;padding:24px;color:#223}table{border-collapse:collapse;width:100%}td,th{border:1px solid #ccd;padding:8px;text-align:left}</style>");
            builder.Append("<h1>e-Fatura · ").Append(Encode(document.Number)).Append("</h1><p>").Append(Encode(document.SupplierName)).Append("</p><p>")
                .Append(Encode(document.SupplierTaxId)).Append(" · ").Append(document.Date.ToString("dd.MM.yyyy")).Append(" · ").Append(Encode(document.Profile))
                .Append("</p><p>").Append(Encode(note)).Append("</p><table><tr><th>Kod</th><th>Malzeme</th><th>Miktar</th><th>Birim</th><th>Fiyat</th><th>Net</th><th>KDV</th></tr>");
            // Text fields are HTML-encoded; numeric fields are appended as they are.
            foreach (var line in document.Lines) builder.Append("<tr><td>").Append(Encode(line.Code)).Append("</td><td>").Append(Encode(line.Name)).Append("</td><td>").Append(line.Quantity).Append("</td><td>").Append(Encode(line.Unit)).Append("</td><td>").Append(line.Price).Append("</td><td>").Append(line.Net).Append("</td><td>").Append(line.Tax).Append("</td></tr>");
            return builder.Append("</table><h2>Genel Toplam: ").Append(document.Total).Append(' ').Append(Encode(document.Currency)).Append("</h2><p>ETTN: ").Append(Encode(document.Uuid)).Append("</p></html>").ToString();
        }
        /// <summary>
        /// Null becomes an empty string, so missing fields render as blank cells.
        /// </summary>
        internal static string Encode(string? value) => System.Net.WebUtility.HtmlEncode(value ?? "");
        private sealed class LimitedWriter : StringWriter
        {
            /// <summary>
            /// Checks before each write, so the buffer never passes 10,000,000 characters; at
            /// 9,999,999 characters, writing "ab" gives 10,000,001 and throws.
            /// </summary>
            private void Check(int length) { if (GetStringBuilder().Length + length > 10000000) throw new ArgumentException("UBL görüntüleme çıktısı çok büyük."); }
            public override void Write(char value) { Check(1); base.Write(value); }
            public override void Write(char[] buffer, int index, int count) { Check(count); base.Write(buffer, index, count); }
            public override void Write(string? value) { Check(value?.Length ?? 0); base.Write(value); }
        }
    }
    internal sealed record IncomingReturnResult(int Id, string Version, int CustomerId, string CustomerCode, string CustomerName, string Number, IncomingReturnAnalysisRules.IadeAnalizSatiri[] Rows, decimal Difference, string Fingerprint, bool PreviousYearConfigured, string Note, int[] MaterialIds, IncomingReturnAnalysisRules.KategoriOzetSatiri[] Categories);
    internal sealed record IncomingTransferInput(int Id, string Version, int TargetCompanyId);
    internal sealed record IntegrationExportContext(IntegrationImportContext Actor, string UserVersion, string CompanyVersion, bool AllowHidden)
    {
        /// <summary>
        /// These members read straight through to Actor.
        /// </summary>
        internal string Company => Actor.Company; internal int CompanyId => Actor.CompanyId; internal int UserId => Actor.UserId; internal string UserName => Actor.UserName; internal CustomerAccess Access => Actor.Access;
        /// <summary>
        /// A new BankContext is built on every read.
        /// </summary>
        internal BankContext Bank => new(Company, CompanyId, UserId, UserName, Access);
    }
    internal static class IntegrationExportScope
    {
        internal static bool Visible(IReadOnlyDictionary<string, object> row, CustomerAccess access, bool allowHidden)
        {
            // Only a boxed bool true under either key hides the row; a string such as "true" does
            // not.
            if (!allowHidden && new[] { "GizliBelge", "BelgeGizli" }.Any(k => row.GetValueOrDefault(k) is bool b && b)) return false;
            if (access.Unrestricted) return true;
            // A missing key or null value yields "", which counts as no restriction below.
            static string code(IReadOnlyDictionary<string, object> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";
            // Every code and department field must be empty or present in the caller's sets. For
            // example, CariYetkiKodu "A" with "A" absent from access.Codes returns false. A
            // non-null CariTuru must not be among the hidden customer types.
            return new[] { "BelgeYetkiKodu", "CariYetkiKodu", "MalzemeYetkiKodu", "YetkiKodu" }.All(k => code(row, k) == "" || access.Codes.Contains(code(row, k))) &&
                new[] { "BelgeBolumKodu", "CariBolumKodu", "MalzemeBolumKodu", "BolumKodu" }.All(k => code(row, k) == "" || access.Departments.Contains(code(row, k))) &&
                (row.GetValueOrDefault("CariTuru") is null || !access.HiddenTypes.Contains(Convert.ToInt16(row["CariTuru"])));
        }
    }
}

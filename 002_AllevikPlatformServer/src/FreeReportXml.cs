/*
 * Turns free report and query entries into an XML package and back. Write emits each field as a
 * child element, writes byte arrays as base64 with a type="base64" marker and omits null values.
 * Read parses the package with DTDs disabled and accepts only the known field names. It turns
 * marked fields back into bytes and parses RaporTipi and SorguId as ints, leaving every other
 * field as a string. Parse failures come out as ArgumentException.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>One report or query of an XML package; SourceId is its id in the exporting company.</summary>
internal sealed record FreeReportXmlEntry(bool Query, Dictionary<string, object?> Values, ExcelFunctionParameter[] Parameters, int SourceId);

/// <summary>
/// The free report package: &lt;SerbestRaporPaketi&gt; holding &lt;Sorgu&gt; and &lt;Rapor&gt; entries, one child
/// element per field (binary fields as base64) and the query parameters as &lt;Parametre&gt;.
/// </summary>
internal static class FreeReportXml
{
    private const string Binary = "base64";

    /// <summary>
    /// A null part writes every entry, "queries" writes only queries, and any other value writes
    /// only reports.
    /// </summary>
    internal static byte[] Write(IEnumerable<FreeReportXmlEntry> entries, string? part)
    {
        var root = new XElement("SerbestRaporPaketi", entries.Where(e => part is null || e.Query == (part == "queries")).Select(e => new XElement(e.Query ? "Sorgu" : "Rapor",
            new XAttribute("Id", e.SourceId),
            e.Values.Where(p => p.Value is not null).Select(p => p.Value is byte[] bytes ? new XElement(p.Key, new XAttribute("type", Binary), Convert.ToBase64String(bytes))
                : new XElement(p.Key, Convert.ToString(p.Value, CultureInfo.InvariantCulture))),
            e.Parameters.Select(p => new XElement("Parametre", new XAttribute("Name", p.Name ?? ""), new XAttribute("Caption", p.Caption ?? ""), new XAttribute("Type", p.Type ?? ""), new XAttribute("Deger", p.Deger ?? ""))))));
        using var output = new MemoryStream();
        // The writer is disposed before ToArray, so all output has been flushed; UTF-8 is written
        // without a byte order mark.
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true })) new XDocument(root).Save(writer);
        return output.ToArray();
    }

    /// <summary>Only the report and query fields are read back; anything else in the package is refused.</summary>
    internal static FreeReportXmlEntry[] Read(string? xml)
    {
        // The limit is 50,000,000 characters of text, and it is checked before any parsing.
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > 50_000_000) throw new ArgumentException("XML paketi boş veya çok büyük.");
        try
        {
            // DTDs are prohibited and no resolver is set, so external entities and DTD expansion
            // are never processed.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var root = XDocument.Load(reader).Root;
            if (root?.Name.LocalName != "SerbestRaporPaketi") throw new ArgumentException("Serbest rapor paketi değil.");
            return root.Elements().Select(element =>
            {
                var query = element.Name.LocalName switch { "Sorgu" => true, "Rapor" => false, _ => throw new ArgumentException("Paket öğesi geçersiz: " + element.Name.LocalName) };
                // Reports may also carry SorguGuidName, the GuidName of the query they were built
                // on.
                var fields = query ? FreeReportStore.QueryFields : [.. FreeReportStore.ReportFields, "SorguGuidName"];
                var values = new Dictionary<string, object?>();
                foreach (var field in element.Elements().Where(e => e.Name.LocalName != "Parametre"))
                {
                    // Any unknown child element fails the whole package, and nothing is read
                    // partially.
                    if (!fields.Contains(field.Name.LocalName)) throw new ArgumentException("Paket alanı geçersiz: " + field.Name.LocalName);
                    // If a field appears twice, the later element wins; a non-numeric RaporTipi or
                    // SorguId raises FormatException, which the catch below turns into an
                    // ArgumentException.
                    values[field.Name.LocalName] = (string?)field.Attribute("type") == Binary ? Convert.FromBase64String(field.Value)
                        : field.Name.LocalName is "RaporTipi" or "SorguId" ? int.Parse(field.Value, CultureInfo.InvariantCulture) : field.Value;
                }
                var parameters = element.Elements("Parametre").Select(p => new ExcelFunctionParameter((string?)p.Attribute("Name"), (string?)p.Attribute("Caption"), (string?)p.Attribute("Type"), (string?)p.Attribute("Deger"))).ToArray();
                // A missing Id attribute gives 0, and a non-integer one raises FormatException.
                return new FreeReportXmlEntry(query, values, parameters, (int?)element.Attribute("Id") ?? 0);
            }).ToArray();
        }
        catch (Exception error) when (error is XmlException or FormatException) { throw new ArgumentException("XML paketi okunamadı."); }
    }
}

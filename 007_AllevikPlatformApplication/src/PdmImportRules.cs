/*
 * Turns a PDM XML export into a flat list of product rows and provides helpers that format those
 * rows. Parse checks the size and structure, reads the transaction date, and passes the first
 * document element to Import. Import walks configuration/references depth-first and appends one
 * PdmImportNode per element to a shared list. Each child links to its parent through 1-based Row
 * numbers. MaterialName, DimensionDescription and SavedOperations work on the resulting nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Application;

/// <summary>
/// ParentRow is 0 for the top node; otherwise it is the Row of the node whose references listed
/// this one. Assembly is true only when the node has child references.
/// </summary>
public sealed record PdmImportNode(int Row, int ParentRow, string Name,
    string PartName, string Material, decimal Quantity, decimal WeightKg,
    decimal Length, decimal Thickness, string Dimensions,
    PdmImportOperation[] Operations, bool Assembly);

public sealed record PdmImportDocument(DateTime Date, PdmImportNode[] Nodes);

public static class PdmImportRules
{
    /// <summary>
    /// Turkish culture is used for decimal parsing, with a comma as the decimal separator. It is
    /// also used for upper-casing, where 'i' becomes 'İ'.
    /// </summary>
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static PdmImportDocument Parse(string text, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The limit counts UTF-16 characters, and the reader setting below enforces the same
        // limit.
        if (text.Length == 0 || text.Length > 16 * 1024 * 1024)
            throw new ArgumentException("PDM XML dosyası boş veya 16 MB sınırını aşıyor.");

        XDocument document;
        try
        {
            // DTDs are prohibited and no resolver is set, so a DOCTYPE or external entity makes
            // loading fail with XmlException.
            using var reader = XmlReader.Create(new StringReader(text),
                new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 16 * 1024 * 1024
                });
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            throw new ArgumentException("PDM XML dosyası geçersiz. Dış kaynak/DTD okunmaz.");
        }

        // The root must be named exactly xml with no namespace; a null Root also fails here.
        if (document.Root?.Name != "xml")
            throw new ArgumentException("PDM XML kökü 'xml' olmalıdır.");

        // Only the first transaction and its first document element are read; any later ones are
        // ignored.
        var transaction = document.Root.Element("transactions")?.Element("transaction")
            ?? throw new ArgumentException("PDM XML transaction kaydı bulunamadı.");
        var root = transaction.Element("document")
            ?? throw new ArgumentException("PDM XML document kaydı bulunamadı.");

        var transactionDate = now;
        // A missing date attribute is read as 0, which is the Unix epoch; a non-integer value is
        // rejected.
        if (!int.TryParse(transaction.Attribute("date")?.Value ?? "0",
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int exportedUnixDate))
            throw new ArgumentException("PDM XML transaction tarihi geçersiz.");

        try
        {
            // The Unix seconds are converted to Turkey time and the offset is dropped; if the
            // conversion throws out-of-range, the caller's now stays as the date.
            transactionDate = TimeZoneInfo.ConvertTime(
                DateTimeOffset.FromUnixTimeSeconds(exportedUnixDate),
                TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"))
                .DateTime;
        }
        catch (ArgumentOutOfRangeException)
        {
            // Geçersiz tarihte mevcut ithalat tarihi kullanılır.
        }

        var nodes = new List<PdmImportNode>();
        // The top document gets parent 0 and depth 0.
        Import(root, 0, 0, nodes);
        return new PdmImportDocument(transactionDate, [.. nodes]);
    }

    public static string MaterialName(PdmImportNode node) => node.PartName.ToUpper(Turkish);

    /// <summary>
    /// N2 in Turkish culture formats 1234.5 as "1.234,50"; Dimensions is appended unchanged.
    /// </summary>
    public static string DimensionDescription(PdmImportNode node) =>
        "Kalınlık:" + node.Thickness.ToString("N2", Turkish)
        + " , Ağırlık:" + node.WeightKg.ToString("N2", Turkish)
        + ", Uzunluk:" + node.Length.ToString("N2", Turkish)
        + " ,Ebat:" + node.Dimensions;

    /// <summary>
    /// Filters the stored operations by order and non-empty name, keeping their sequence.
    /// </summary>
    public static IEnumerable<PdmImportOperation> SavedOperations(PdmImportNode node) =>
        node.Operations.Where(o => o.Order <= 8 && o.Name != string.Empty);

    static void Import(XElement document, int parent, int depth, List<PdmImportNode> rows)
    {
        // Both limits are checked before the node is added, so at most 10,000 nodes and nesting
        // down to depth 64 (65 levels counting the top) are accepted.
        if (depth > 64 || rows.Count >= 10000)
            throw new ArgumentException("PDM XML en fazla 64 alt seviye ve 10.000 ürün içerebilir.");

        var configuration = document.Element("configuration")
            ?? throw new ArgumentException("PDM ürününün configuration kaydı bulunamadı.");
        var attributes = configuration.Elements("attribute").ToArray();

        // Returns the value attribute of the first attribute element with the given name, or an
        // empty string when either is missing.
        string value(string name)
        {
            var arg = attributes.FirstOrDefault(a => (string?)a.Attribute("name") == name);
            return (string?)arg?.Attribute("value") ?? string.Empty;
        }

        decimal amount(string name, bool dotToComma = false)
        {
            string text = value(name);
            // Dot-to-comma turns "12.5" into "12,5", which Turkish culture parses as 12.5.
            // Operation durations are parsed without this step. Missing or unparseable text yields
            // 0.
            if (dotToComma) text = text.Replace('.', ',');
            return decimal.TryParse(text, NumberStyles.Number, Turkish, out var amount) ? amount : 0m;
        }

        // Each operation pairs the index with the Operasyon{i} name and the Op{i}süre duration;
        // Import builds indexes 1 to 10.
        PdmImportOperation operation(int i) => new(i, value("Operasyon" + i),
            amount("Op" + i + "süre"));

        decimal quantity;
        try
        {
            // Quantity uses XML decimal format with a dot separator, such as "2.5", unlike the
            // other amounts; a missing attribute counts as 0.
            quantity = XmlConvert.ToDecimal(configuration.Attribute("quantity")?.Value ?? "0");
        }
        catch (Exception exception) when (exception is FormatException or OverflowException)
        {
            throw new ArgumentException("PDM ürün miktarı XML ondalık biçiminde olmalıdır.");
        }

        var references = configuration.Element("references")?.Elements("document").ToArray()
            ?? Array.Empty<XElement>();
        // Row is assigned before recursion, so rows are numbered in pre-order and every parent
        // precedes its children.
        int row = rows.Count + 1;
        rows.Add(new PdmImportNode(
            Row: row,
            ParentRow: parent,
            Name: value("Ad").Replace(".SLDASM", string.Empty).Replace(".SLDPRT", string.Empty),
            PartName: value("ParçaTanımı"),
            Material: value("Malzeme"),
            Quantity: quantity,
            WeightKg: amount("Ağırlık(Kg)", true),
            Length: amount("Uzunluk", true),
            Thickness: amount("Kalınlık", true),
            Dimensions: value("Ebat"),
            Operations: Enumerable.Range(1, 10).Select(operation).ToArray(),
            Assembly: references.Length > 0));

        // Children share the same list, so the row and depth limits apply to the whole tree.
        foreach (var reference in references)
            Import(reference, row, depth + 1, rows);
    }
}

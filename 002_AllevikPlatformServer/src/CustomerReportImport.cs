/*
 * Builds a DevExpress report layout as UTF-8 XML bytes. It loads a stored template, replaces all
 * of its bands and lays out one label column per field of the snapshot's first table. Create
 * drives the work and calls Band and Label with a shared ref counter, so each generated element
 * gets its own increasing Ref value. DisplayName shapes the header captions. Records describing
 * customer and material transfers and a transfer request are also declared here.
 */
using System.Data;
using ExcelDataReader;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed record MobileReportDatabase(string Database, string Company, CustomerAccess Access);
internal static class MobileReportTemplate
{
    /// <summary>
    /// Matches only whole words, so both "Satış Temsilcisi" and "Plasiyer" become the combined
    /// caption "Satış Tems(Plasiyer)".
    /// </summary>
    internal static string DisplayName(string name) => System.Text.RegularExpressions.Regex.Replace(name, @"\b(Satış Temsilcisi|Plasiyer)\b", "Satış Tems(Plasiyer)");
    internal static byte[] Create(string title, Allevik.Platform.Application.ReportDataSnapshot snapshot)
    {
        var xml = System.Xml.Linq.XDocument.Parse(System.Text.Encoding.UTF8.GetString(CompanyCreditCardReportTemplate.Bytes()));
        var root = xml.Root!;
        root.SetAttributeValue("DisplayName", title);
        root.SetAttributeValue("PaperKind", "A4"); root.SetAttributeValue("Landscape", "true");
        root.SetAttributeValue("PageWidth", "1169"); root.SetAttributeValue("PageHeight", "827");
        root.SetAttributeValue("Margins", "35, 35, 35, 35");
        root.SetAttributeValue("DataMember", snapshot.DataMember);
        // All template bands are discarded, and numbering of new elements starts at 2 and grows
        // with each band, label and binding created below.
        var bands = root.Element("Bands")!; bands.RemoveNodes(); var reference = 2;
        bands.Add(Band("TopMargin", "TopMarginBand", 35, ref reference), Band("BottomMargin", "BottomMarginBand", 35, ref reference));
        var header = Band("ReportHeader", "ReportHeaderBand", 35, ref reference);
        header.Add(new System.Xml.Linq.XElement("Controls", Label("Title", title, 0, 0, 1099, true, null, null, ref reference)));
        bands.Add(header);
        // Only the first table's columns shape the layout; with no table or no columns the method
        // throws instead of emitting an empty detail band.
        var columns = snapshot.Tables.FirstOrDefault()?.Columns ?? Array.Empty<Allevik.Platform.Application.ReportDataColumn>();
        if (columns.Count == 0) throw new ArgumentException("Matbu dönüşümü için rapor alanları gerekli.");
        // 1099 is the landscape width 1169 minus both 35 margins, so four columns get 274.75 each,
        // placed at x 0, 274.75, 549.5 and 824.25.
        var width = 1099d / columns.Count;
        var page = Band("PageHeader", "PageHeaderBand", 30, ref reference); var detail = Band("Detail", "DetailBand", 24, ref reference);
        var headers = new System.Xml.Linq.XElement("Controls"); var values = new System.Xml.Linq.XElement("Controls");
        // Header labels show the caption text, while value labels stay empty and bind to the raw
        // column name, with the column type choosing the format.
        for (var i = 0; i < columns.Count; i++) { headers.Add(Label("Head" + i, DisplayName(columns[i].Name), i * width, 0, width, true, null, null, ref reference)); values.Add(Label("Value" + i, "", i * width, 0, width, false, columns[i].Name, columns[i].Type, ref reference)); }
        page.Add(headers); detail.Add(values); bands.Add(page, detail);
        // Children were built under descriptive element names. Each Bands, Controls and
        // ExpressionBindings container, including any left in the template, now has them renamed
        // Item1, Item2 and so on in document order, while the Name attribute keeps the descriptive
        // name.
        foreach (var element in xml.Descendants().Where(e => e.Name.LocalName is "Bands" or "Controls" or "ExpressionBindings"))
        { var i = 0; foreach (var item in element.Elements()) item.Name = "Item" + ++i; }
        return System.Text.Encoding.UTF8.GetBytes(xml.ToString());
    }
    private static System.Xml.Linq.XElement Band(string name, string type, int height, ref int reference) => new(name, new System.Xml.Linq.XAttribute("Ref", reference++), new System.Xml.Linq.XAttribute("ControlType", "DevExpress.XtraReports.UI." + type + ", DevExpress.XtraReports.v24.1"), new System.Xml.Linq.XAttribute("Name", name), new System.Xml.Linq.XAttribute("HeightF", height));
    private static System.Xml.Linq.XElement Label(string name, string text, double x, int y, double width, bool header, string? binding, string? type, ref int reference)
    {
        // Invariant culture keeps a period as the decimal separator, so a value like 274.75 never
        // turns into a comma that would clash with the comma between the two coordinates.
        var label = new System.Xml.Linq.XElement(name, new System.Xml.Linq.XAttribute("Ref", reference++), new System.Xml.Linq.XAttribute("ControlType", "DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1"), new System.Xml.Linq.XAttribute("Name", name), new System.Xml.Linq.XAttribute("Text", text), new System.Xml.Linq.XAttribute("LocationFloat", x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + y), new System.Xml.Linq.XAttribute("SizeF", width.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", 22"), new System.Xml.Linq.XAttribute("Font", header ? "Arial, 9pt, style=Bold" : "Arial, 8pt"), new System.Xml.Linq.XAttribute("CanGrow", "true"));
        if (binding is not null)
        {
            // Removing closing brackets keeps the field name from ending the bracketed expression
            // early.
            label.Add(new System.Xml.Linq.XElement("ExpressionBindings", new System.Xml.Linq.XElement("Item1", new System.Xml.Linq.XAttribute("Ref", reference++), new System.Xml.Linq.XAttribute("EventName", "BeforePrint"), new System.Xml.Linq.XAttribute("PropertyName", "Text"), new System.Xml.Linq.XAttribute("Expression", "[" + binding.Replace("]", "") + "]"))));
            if (type is "decimal" or "double" or "float") label.SetAttributeValue("TextFormatString", "{0:n2}");
            if (type is "dateTime" or "date") label.SetAttributeValue("TextFormatString", "{0:dd.MM.yyyy}");
        }
        return label;
    }
}
internal sealed record MovementTransferDefinition(string CardTable, string IdColumn, string Name, int Module, IReadOnlyList<Allevik.Platform.Application.MovementTransferRelation> Relations, Action<string, string> Validate, int? MaximumRows = null)
{
    /// <summary>
    /// Customer transfers are capped at 100000 rows, while materials leave MaximumRows null.
    /// </summary>
    internal static readonly MovementTransferDefinition Customer = new("Cariler", "CariId", "cari", 2, Allevik.Platform.Application.CustomerTransferRules.Relations, Allevik.Platform.Application.CustomerTransferRules.Validate, 100000);
    internal static readonly MovementTransferDefinition Material = new("Malzemeler", "MalzemeId", "malzeme", 1, Allevik.Platform.Application.MaterialTransferRules.Relations, Allevik.Platform.Application.MaterialTransferRules.Validate);
}
internal sealed record MovementTransferRequest(string Source, string Target, string? Version = null, string? Scope = null, bool Confirmed = false);

/*
 * Builds a report layout as XML with LINQ to XML and returns it as UTF-8 bytes. The parameterless
 * Bytes passes the seven recipe cost list columns to the general builder. The builder scales the
 * widths, works out each column's x offset and nests label items inside band items inside the
 * report root. Every element that needs a Ref takes the next number from one shared counter, so
 * the order in which elements are built fixes their Ref values.
 */
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>
/// A plain A4 landscape list layout: a title, one header label per column and one bound detail
/// label per column. The report binds to the snapshot's data member, so one builder serves every
/// list report; Bytes() is the recipe cost list.
/// </summary>
internal static class ProductionRecipeListTemplate
{
    /// <summary>
    /// The widths sum to 1029, so each is scaled by 1099 / 1029 ≈ 1.068. The field names are the
    /// keys of the type 2 rows that ProductionRecipeService builds.
    /// </summary>
    internal static byte[] Bytes() => Bytes("Reçete Maliyet Listesi",
    [
        ("Kodu", "Reçete Kodu", 110, false), ("Adi", "Reçete Adı", 230, false), ("MalzemeKodu", "Ürün Kodu", 110, false),
        ("MalzemeAdi", "Ürün Adı", 260, false), ("Miktar", "Miktar", 90, true), ("BirimMaliyet", "Birim Maliyet", 110, true), ("ToplamMaliyet", "Toplam Maliyet", 119, true)
    ]);

    /// <summary>
    /// Widths are hundredths of an inch and are scaled to the printable width (1169 - 2 × 35 =
    /// 1099); numeric columns print right aligned with two decimals.
    /// </summary>
    internal static byte[] Bytes(string title, (string Field, string Caption, int Width, bool Numeric)[] columns)
    {
        // A label's own Ref is drawn before its binding's, and labels are built before their band,
        // so children get lower numbers than their band. The report root draws last and gets the
        // highest number.
        var reference = 1;
        XAttribute Ref() => new("Ref", reference++);
        // With no columns the sum is 0 and the scale is infinite, but no column uses it. The
        // header and detail bands then carry no controls.
        var scale = 1099d / columns.Sum(c => c.Width);
        // Each label is 22 high, with x and width printed to at most two decimals. A bound label
        // gets its text at BeforePrint from the expression "[field]".
        XElement Label(string name, float x, float y, double width, string? text, string? field, bool numeric, bool bold)
        {
            var label = new XElement("Item", Ref(), new XAttribute("ControlType", "XRLabel"), new XAttribute("Name", name),
                new XAttribute("LocationFloat", $"{x:0.##}, {y}"), new XAttribute("SizeF", $"{width:0.##}, 22"),
                new XAttribute("Font", bold ? "Tahoma, 9pt, style=Bold" : "Tahoma, 8pt"), new XAttribute("Padding", "2,2,0,0,100"));
            if (text is not null) label.Add(new XAttribute("Text", text));
            if (numeric) label.Add(new XAttribute("TextAlignment", "MiddleRight"), new XAttribute("TextFormatString", "{0:N2}"));
            if (field is not null) label.Add(new XElement("ExpressionBindings", new XElement("Item1", Ref(), new XAttribute("EventName", "BeforePrint"), new XAttribute("PropertyName", "Text"), new XAttribute("Expression", "[" + field + "]"))));
            return label;
        }
        // Renames each passed element in order to Item1, Item2, … as the layout format numbers its
        // children.
        XElement Controls(IEnumerable<XElement> items) => new("Controls", items.Select((item, i) => { item.Name = "Item" + (i + 1); return item; }));
        // A null content is ignored by XElement, so a band without controls gets no Controls
        // element.
        XElement Band(string type, string name, int height, params XElement[] controls) =>
            new("Item", Ref(), new XAttribute("ControlType", type), new XAttribute("Name", name), new XAttribute("HeightF", height), controls.Length == 0 ? null : Controls(controls));
        double x = 0;
        // ToArray runs the running sum once. For example, the second recipe column starts at 110 ×
        // 1.068 ≈ 117.5.
        var offsets = columns.Select(c => { var at = x; x += c.Width * scale; return at; }).ToArray();
        var bands = new[]
        {
            Band("TopMarginBand", "TopMargin", 35),
            Band("ReportHeaderBand", "ReportHeader", 40, Label("Title", 0, 0, 1099, title, null, false, true)),
            Band("PageHeaderBand", "PageHeader", 24, columns.Select((c, i) => Label("Head" + i, (float)offsets[i], 0, c.Width * scale, c.Caption, null, c.Numeric, true)).ToArray()),
            Band("DetailBand", "Detail", 22, columns.Select((c, i) => Label("Value" + i, (float)offsets[i], 0, c.Width * scale, null, c.Field, c.Numeric, false)).ToArray()),
            Band("BottomMarginBand", "BottomMargin", 35)
        };
        // The bands are renamed Item1 to Item5 through Controls, then moved out of that wrapper
        // directly under Bands.
        var report = new XElement("XtraReportsLayoutSerializer", new XAttribute("SerializerVersion", "24.1.6.0"), Ref(),
            new XAttribute("ControlType", "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"), new XAttribute("Name", "WebListReport"),
            new XAttribute("DisplayName", title), new XAttribute("PaperKind", "A4"), new XAttribute("Landscape", "true"), new XAttribute("PageWidth", "1169"),
            new XAttribute("PageHeight", "827"), new XAttribute("Margins", "35, 35, 35, 35"), new XAttribute("Version", "24.1"), new XElement("Bands", Controls(bands).Elements()));
        // XDocument.ToString writes no XML declaration, and GetBytes adds no byte order mark.
        return System.Text.Encoding.UTF8.GetBytes(new XDocument(report).ToString());
    }
}

/*
 * Builds a DevExpress XtraReports layout in its serialized XML form for a landscape A4 bank
 * account status list and returns it as UTF-8 bytes. Local helpers share one counter that stamps a
 * Ref attribute on each element in creation order. Three parallel arrays of fields, captions and
 * widths drive the header, detail and total table strips. Each band wraps its controls and is
 * renamed to a positional Item name before the root element is assembled around them.
 */
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>
///     Banka hesap durum formunun uygulama sahipli DevExpress taslağı.</summary>
static class BankStatusReportTemplate
{
   internal static byte[] Bytes()
   {
      // Shared Ref counter starting at 1; every Ref() call takes the next number, so numbering
      // follows evaluation order and the root, built last, gets the highest.
      var id = 1;
      // Parallel arrays indexed together: column i binds fields[i], shows captions[i] and is
      // weighted widths[i]; the loop runs over fields.Length, so the other two must be at least as
      // long.
      string[] fields = ["HesapKodu", "HesapAdi", "TurAdi", "DovizliBorcToplami", "DovizliAlacakToplami", "DovizliBakiye", "DovizturuSozel", "YerelBorcToplami", "YerelAlacakToplami", "Bakiye", "HesapNo", "CanliBakiye"];
      string[] captions = ["Hesap Kodu", "Hesap Adı", "Hesap Türü", "Döviz Borç Top.", "Döviz Alacak Top.", "Dövizli Bakiye", "Döviz Türü", "Yerel Borç Top. TRY", "Yerel Alacak Top. TRY", "Yerel TRY Bakiye", "Hesap No", "Canlı Bakiye"];
      int[] widths = [63, 160, 86, 90, 90, 90, 55, 95, 95, 95, 100, 70];
      // 63+160+86+90+90+90+55+95+95+95+100+70 = 1089, which equals the page width 1169 minus the
      // 40+40 side margins.
      var width = widths.Sum();

      XAttribute Ref() => new("Ref", id++);
      XElement Expression(string expression) => new("ExpressionBindings",
         new XElement("Item1", Ref(),
            new XAttribute("EventName", "BeforePrint"), new XAttribute("PropertyName", "Text"),
            new XAttribute("Expression", expression)));
      // A non-null text gives a static Text attribute instead of a BeforePrint binding; the object
      // cast lets both branches share one type. Every label starts as Item1, so callers rename
      // later siblings.
      XElement Label(string name, string expression, string location, string size, string? text = null) =>
         new("Item1", Ref(),
            new XAttribute("ControlType", "XRLabel"), new XAttribute("Name", name),
            new XAttribute("LocationFloat", location), new XAttribute("SizeF", size),
            new XAttribute("Font", "Arial, 9pt, style=Bold"),
            text is null ? Expression(expression) : (object)new XAttribute("Text", text));
      // Marks the amount and balance columns, plus the live balance, for right alignment, n2
      // formatting and totals; indices 6 and 10 are not numeric.
      static bool Numeric(int i) => i is 3 or 4 or 5 or 7 or 8 or 9 or 11;
      // Builds a one-row table with one cell per field; "Header" and "Total" get special styling,
      // and any other kind becomes a data-bound detail row.
      XElement Strip(string kind)
      {
         var cells = new XElement("Cells");
         for (var i = 0; i < fields.Length; i++)
         {
            var cell = new XElement("Item" + (i + 1), Ref(),
               new XAttribute("ControlType", "XRTableCell"), new XAttribute("Name", kind + i),
               new XAttribute("Weight", widths[i]), new XAttribute("Padding", "3,3,2,2,100"),
               new XAttribute("TextAlignment", Numeric(i) && kind != "Header" ? "MiddleRight" : "MiddleLeft"));
            if (kind == "Header")
            {
               cell.SetAttributeValue("Text", captions[i]);
               cell.SetAttributeValue("BackColor", "#FFD8E4BC");
            }
            else if (kind == "Total")
            {
               cell.SetAttributeValue("BackColor", "#FF366092");
               cell.SetAttributeValue("ForeColor", "White");
               if (Numeric(i))
               {
                  // The Summary with Running set to Report makes the sum cover every row in the
                  // report rather than one group or page.
                  cell.Add(Expression("sumSum([" + fields[i] + "] )"), new XElement("Summary", Ref(), new XAttribute("Running", "Report")));
                  cell.SetAttributeValue("TextFormatString", "{0:n2}");
               }
               else if (i == 1)
                  cell.SetAttributeValue("Text", "Toplamlar");
            }
            else
            {
               cell.Add(Expression("[" + fields[i] + "]"));
               if (Numeric(i)) cell.SetAttributeValue("TextFormatString", "{0:n2}");
               // Highlights the foreign-currency balance (5) and local balance (9) columns in
               // blue.
               if (i is 5 or 9) cell.SetAttributeValue("ForeColor", "#FF0070C0");
            }
            cells.Add(cell);
         }
         // Height 46 for the header matches the 46-high page header band; other strips are 24,
         // matching the detail band.
         return new XElement("Item1", Ref(),
            new XAttribute("ControlType", "XRTable"), new XAttribute("Name", kind),
            new XAttribute("SizeF", width + "," + (kind == "Header" ? 46 : 24)),
            new XAttribute("Borders", "All"), new XAttribute("BorderColor", "Silver"),
            new XAttribute("Font", kind == "Detail" ? "Arial, 7.5pt" : "Arial, 7.5pt, style=Bold"),
            new XElement("Rows", new XElement("Item1", Ref(), new XAttribute("ControlType", "XRTableRow"), new XAttribute("Weight", 1), cells)));
      }
      // A null content argument is ignored by XElement, so a band without controls gets no
      // Controls element.
      XElement Band(string type, string name, int height, XElement[] controls) =>
         new("Item1", Ref(), new XAttribute("ControlType", type), new XAttribute("Name", name),
            new XAttribute("HeightF", height), controls.Length == 0 ? null : new XElement("Controls", controls));

      var company = Label("Company", "[SirketAdi]", "0,0", "450,22");
      company.SetAttributeValue("BackColor", "#FFD99694");
      company.SetAttributeValue("ForeColor", "White");
      var user = Label("User", "[KullaniciAdi]", "0,23", "450,22");
      user.SetAttributeValue("BackColor", "#FFD99694");
      user.SetAttributeValue("ForeColor", "White");
      // Controls within one band get sequential Item names: user, title and date follow company as
      // Item2 to Item4 in the report header.
      user.Name = "Item2";
      var title = Label("Title", "", "450,23", "460,26", "BANKA HESAP DURUMLARI");
      title.Name = "Item3";
      title.SetAttributeValue("BackColor", "#FF77933C");
      title.SetAttributeValue("ForeColor", "White");
      title.SetAttributeValue("TextAlignment", "MiddleCenter");
      var date = Label("Date", "Now()", "920,0", "169,22");
      date.Name = "Item4";
      date.SetAttributeValue("TextFormatString", "{0:dd.MM.yyyy}");
      var filter = Label("Filter", "[Rapor Filtresi]", "0,30", "450,24");
      // Item2 because the filter follows the total strip, which stays Item1, in the report
      // footer's controls.
      filter.Name = "Item2";
      var pageNumber = new XElement("Item1", Ref(),
         new XAttribute("ControlType", "XRPageInfo"), new XAttribute("Name", "PageNumber"),
         new XAttribute("LocationFloat", "0,0"), new XAttribute("SizeF", width + ",20"),
         new XAttribute("PageInfo", "NumberOfTotal"), new XAttribute("TextFormatString", "{0}/{1}"),
         new XAttribute("TextAlignment", "MiddleCenter"), new XAttribute("Font", "Arial, 8pt"));

      var bands = new[]
      {
         Band("TopMarginBand", "Top", 35, []),
         Band("BottomMarginBand", "Bottom", 35, [pageNumber]),
         Band("ReportHeaderBand", "ReportHeader", 75, [company, user, title, date]),
         Band("PageHeaderBand", "PageHeader", 46, [Strip("Header")]),
         Band("DetailBand", "Detail", 24, [Strip("Detail")]),
         Band("ReportFooterBand", "ReportFooter", 60, [Strip("Total"), filter])
      };
      // Band names are overwritten by position, giving Item1 to Item6 in array order.
      for (int i = 0; i < bands.Length; i++) bands[i].Name = "Item" + (i + 1);
      // ToString serializes the whole tree before UTF-8 encoding; the 35 top and bottom margins
      // match the two margin band heights.
      return Encoding.UTF8.GetBytes(new XElement("XtraReportsLayoutSerializer", Ref(),
         new XAttribute("SerializerVersion", "24.1.6.0"),
         new XAttribute("ControlType", "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"),
         new XAttribute("Name", "XtraReportBankaHesapDurumWeb"), new XAttribute("DataMember", "BankaHesaplari"),
         new XAttribute("Landscape", "true"), new XAttribute("PaperKind", "A4"),
         new XAttribute("PageWidth", 1169), new XAttribute("PageHeight", 827),
         new XAttribute("Margins", "40,40,35,35"), new XAttribute("Version", "24.1"),
         new XElement("Bands", bands)).ToString());
   }
}

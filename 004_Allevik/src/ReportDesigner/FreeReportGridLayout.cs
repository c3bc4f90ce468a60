/*
 * Writes the web grid's columns, summaries and filter into a Windows grid layout. The columns
 * follow the data table's order, and the rest of an existing layout is kept.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DevExpress.Web;

namespace Allevik.ReportDesigner {
 public static class FreeReportGridLayout {
  /// <summary>
  /// Merges the web grid into a Windows grid layout (XtraSerializer, application "View"): the
  /// Columns and ActiveFilterString properties are rewritten from the grid, in the data's column
  /// order; everything else in the given layout is kept. An empty layout starts a new one.
  /// </summary>
  public static byte[] WindowsLayout(ASPxGridView grid, DataTable table, byte[] layout) {
   XDocument document;
   // The new document has a root only; the Columns and filter properties are added below.
   if (layout.Length == 0) document = new XDocument(new XElement("XtraSerializer", new XAttribute("version", "1.0"), new XAttribute("application", "View")));
   else using (XmlReader reader = XmlReader.Create(new MemoryStream(layout), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 })) document = XDocument.Load(reader);
   XElement P(string name, object value) { return new XElement("property", new XAttribute("name", name), value); }
   // Only table columns with a matching grid data column are written, in table order. Grid columns
   // with no table column are dropped.
   var columns = table.Columns.Cast<DataColumn>().Select(c => grid.Columns.OfType<GridViewDataColumn>().FirstOrDefault(g => g.FieldName == c.ColumnName)).Where(c => c != null).ToList();
   // Visible columns are ranked by VisibleIndex, with negative indexes last and ties kept in grid
   // order. For example, A (1), hidden B and C (0) give C, A. That makes C 0 and A 1, and B gets
   // -1 from IndexOf.
   var shown = grid.Columns.OfType<GridViewDataColumn>().Select((c, i) => new { c, i }).Where(p => p.c.Visible).OrderBy(p => p.c.VisibleIndex < 0 ? int.MaxValue : p.c.VisibleIndex).ThenBy(p => p.i).Select(p => p.c).ToList();
   var items = P("Columns", columns.Select((c, i) => {
    // Only the first total summary for a field is written.
    var summary = grid.TotalSummary.FirstOrDefault(s => s.FieldName == c.FieldName);
    return new XElement("property", new XAttribute("name", "Item" + (i + 1)), new XAttribute("isnull", "true"), new XAttribute("iskey", "true"),
     P("FieldName", c.FieldName), P("Caption", c.Caption), P("VisibleIndex", shown.IndexOf(c)), P("Width", (int)c.Width.Value), P("GroupIndex", c.GroupIndex), P("SortIndex", c.SortIndex), P("SortOrder", c.SortOrder),
     summary == null ? null : new XElement("property", new XAttribute("name", "SummaryItem"), new XAttribute("isnull", "true"), P("SummaryType", summary.SummaryType)));
   }));
   // The count attribute equals the number of Item entries written.
   items.Add(new XAttribute("iskey", "true"), new XAttribute("value", columns.Count));
   // Removes matching properties at any depth, so the root ends up with exactly one of each.
   document.Descendants().Where(n => (string)n.Attribute("name") == "Columns" || (string)n.Attribute("name") == "ActiveFilterString").ToList().ForEach(n => n.Remove());
   document.Root.Add(items, P("ActiveFilterString", grid.FilterExpression ?? ""));
   // The bytes have no XML declaration and no byte order mark.
   return Encoding.UTF8.GetBytes(document.ToString());
  }
 }
}

using System.Linq;
using System.Text;
using System.Xml.Linq;
using DevExpress.Web.ASPxPivotGrid;

namespace Allevik.ReportDesigner {
 public static class PivotXmlAdapter {
  /// <summary>
  /// The web pivot's fields as a Windows pivot grid layout (XtraSerializer, application
  /// "PivotGrid"), with the filter as its prefilter, so the ERP's Windows screens and
  /// AccountingWorkspaceData.LoadPivot read it.
  /// </summary>
  public static byte[] WindowsLayout(ASPxPivotGrid pivot, string filterExpression) {
   XElement P(string name, object value) { return new XElement("property", new XAttribute("name", name), value); }
   var fields = P("Fields", pivot.Fields.Select((f, i) => new XElement("property", new XAttribute("name", "Item" + (i + 1)), new XAttribute("isnull", "true"), new XAttribute("iskey", "true"),
    P("Name", f.ID), P("FieldName", f.FieldName), P("Caption", f.Caption), P("Area", f.Area), P("AreaIndex", f.AreaIndex), P("Visible", f.Visible ? "true" : "false"))));
   fields.Add(new XAttribute("iskey", "true"), new XAttribute("value", pivot.Fields.Count));
   var document = new XDocument(new XElement("XtraSerializer", new XAttribute("version", "1.0"), new XAttribute("application", "PivotGrid"), fields,
    new XElement("property", new XAttribute("name", "Prefilter"), new XAttribute("isnull", "true"), P("CriteriaString", filterExpression ?? ""))));
   return Encoding.UTF8.GetBytes(document.ToString());
  }
 }
}

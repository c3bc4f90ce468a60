using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DevExpress.Web.ASPxPivotGrid;
using DevExpress.XtraPivotGrid;

namespace Allevik.ReportDesigner {
 public static class AccountingWorkspaceData {
  /// <summary>
  /// Reads a pivot layout in the XtraSerializer form (the Windows pivot grid's, or what
  /// PivotXmlAdapter writes) onto the web pivot: area, area index, visibility and caption of each
  /// field matched by FieldName. Fields the data lacks are skipped.
  /// </summary>
  public static void LoadPivot(ASPxPivotGrid pivot, byte[] layout) {
   XDocument document;
   using (XmlReader reader = XmlReader.Create(new MemoryStream(layout), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 })) document = XDocument.Load(reader);
   XElement fields = document.Descendants().FirstOrDefault(n => (string)n.Attribute("name") == "Fields");
   if (fields == null) throw new InvalidOperationException("ERP pivot alanları okunamadı.");
   foreach (XElement item in fields.Elements()) {
    Func<string,string> value = name => item.Elements().Where(x => (string)x.Attribute("name") == name).Select(x => x.Value).FirstOrDefault();
    PivotGridField field = pivot.Fields.FirstOrDefault(f => f.FieldName == value("FieldName")); if (field == null) continue;
    PivotArea area; int index; bool visible;
    if (Enum.TryParse(value("Area"), out area)) field.Area = area;
    if (int.TryParse(value("AreaIndex"), out index)) field.AreaIndex = index;
    if (bool.TryParse(value("Visible"), out visible)) field.Visible = visible;
    if (!string.IsNullOrEmpty(value("Caption"))) field.Caption = value("Caption");
   }
  }
 }
}

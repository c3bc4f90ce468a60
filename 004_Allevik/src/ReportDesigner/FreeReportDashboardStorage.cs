using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using DevExpress.DashboardWeb;
using Allevik.Platform.Shared;

namespace Allevik.ReportDesigner {
 /// <summary>
 /// The free report's one dashboard, "report": its staged draft (free-draft.bin) or saved layout,
 /// bound to the report table through the object source "Default Datasource".
 /// </summary>
 public sealed class FreeReportDashboardStorage : IDashboardStorage {
  readonly string directory; readonly DataTable table; readonly bool editable;
  public FreeReportDashboardStorage(string directory, DataTable table, bool editable) { this.directory = directory; this.table = table; this.editable = editable; }
  public IEnumerable<DashboardInfo> GetAvailableDashboardsInfo() { return new[] { new DashboardInfo { ID = "report", Name = table.TableName } }; }
  static void Demand(string id) { if (id != "report") throw new HttpException(403, "Dashboard scope required."); }
  /// <summary>An empty layout opens as a new dashboard with only the Default Datasource.</summary>
  public XDocument LoadDashboard(string id) {
   Demand(id);
   var draft = Path.Combine(directory, "free-draft.bin"); var bytes = File.ReadAllBytes(File.Exists(draft) ? draft : Path.Combine(directory, "layout.repx"));
   XDocument document;
   if (bytes.Length == 0) document = new XDocument(new XElement("Dashboard", new XElement("Title", new XAttribute("Text", table.TableName)), new XElement("DataSources", new XElement("ObjectDataSource", new XAttribute("ComponentName", "dashboardObjectDataSource1"), new XAttribute("Name", "Default Datasource"), new XAttribute("DataMember", table.TableName))), new XElement("Items")));
   else using (XmlReader reader = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5000000 })) document = XDocument.Load(reader);
   DashboardXmlPolicy.PrepareForWeb(document);
   return document;
  }
  public void SaveDashboard(string id, XDocument document) {
   Demand(id); if (!editable) throw new HttpException(403, "Read-only dashboard.");
   DashboardXmlPolicy.Sanitize(document);
   Atomic(Path.Combine(directory, "free-draft.bin"), Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)));
  }
  /// <summary>Writes a unique temp file and swaps it in, so a failed write leaves no partial file.</summary>
  public static void Atomic(string path, byte[] bytes) {
   var temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
   try { File.WriteAllBytes(temp, bytes); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
   finally { if (File.Exists(temp)) File.Delete(temp); }
  }
 }
}

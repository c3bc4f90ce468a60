/*
 * Serves and stores exactly one dashboard per designer session, reading everything from the
 * request's session directory. Scope values come from dashboard-scope.json and are re-read on
 * every property access, so each call sees the current file. Loading prefers an editable draft
 * over the fixed layout. Saving writes only the draft, through a temporary file, and only after
 * the scope, edit permission, customer-console policy and size checks pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.Web;
using Allevik.Platform.Shared;

namespace Allevik.ReportDesigner {
 public sealed class ScopedDashboardStorage : IDashboardStorage {
  public static string Directory { get { return GatewayModule.DirectoryForCurrentRequest(); } }
  public static Dictionary<string,object> Scope { get { return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(Directory,"dashboard-scope.json"))); } }
  public static string Id { get { return (string)HttpContext.Current.Items["AllevikDesignerSession"]; } }
  public static bool Editable { get { return Convert.ToBoolean(Scope["editable"]); } }
  public static bool CustomerConsole { get { return Scope.ContainsKey("customerConsole") && Convert.ToBoolean(Scope["customerConsole"]); } }
  /// <summary>
  /// Reads with DTD processing prohibited, no resolver and a 5,000,000 character cap, the same
  /// settings LoadDashboard uses.
  /// </summary>
  public static XDocument FixedLayout { get { using(XmlReader reader=XmlReader.Create(Path.Combine(Directory,"layout.repx"),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=5000000})) return XDocument.Load(reader); } }
  /// <summary>
  /// Outside the customer console every query passes. Inside it, a query must match the text of
  /// some Sql element in the fixed layout exactly, character for character.
  /// </summary>
  public static bool AllowedSql(string sql) { return !CustomerConsole || FixedLayout.Descendants("Sql").Any(x=>x.Value==sql); }
  public IEnumerable<DashboardInfo> GetAvailableDashboardsInfo() { return new[]{new DashboardInfo{ID=Id,Name=Convert.ToString(Scope["name"])}}; }
  /// <summary>
  /// The dashboard id must equal the session id, and both load and save call this first.
  /// </summary>
  private static void Demand(string id) { if (id != Id) throw new HttpException(403,"Dashboard scope required."); }
  /// <summary>
  /// A read-only session always gets the fixed layout, even when a draft exists, and its queries
  /// are prepared for runtime. An editable session gets the draft once one has been saved.
  /// </summary>
  public XDocument LoadDashboard(string id) { Demand(id); var draft=Path.Combine(Directory,"dashboard-draft.xml"); var path=Editable && File.Exists(draft)?draft:Path.Combine(Directory,"layout.repx"); XDocument document; using(XmlReader reader=XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=5000000})) document=XDocument.Load(reader); DashboardXmlPolicy.PrepareForWeb(document); if(!Editable) DashboardRuntimeQueries.Prepare(document); return document; }
  public void SaveDashboard(string id, XDocument document) {
   Demand(id); if(!Editable) throw new HttpException(403,"Read-only dashboard.");
   if(CustomerConsole) DashboardXmlPolicy.CustomerPresentation(document,FixedLayout);
   // The 5,000,000 limit applies to the UTF-8 bytes of the unformatted XML, checked after the
   // presentation policy and sanitizing have changed the document.
   Sanitize(document); var bytes=System.Text.Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)); if(bytes.Length>5000000) throw new HttpException(400,"Dashboard too large.");
   // The random temp name sits in the same directory so File.Replace or File.Move can swap it into
   // place. The finally block deletes it only when a failure left it behind.
   var target=Path.Combine(Directory,"dashboard-draft.xml"); var draft=Path.Combine(Directory,Guid.NewGuid().ToString("N")+".tmp");
   try{ File.WriteAllBytes(draft,bytes); if(File.Exists(target)) File.Replace(draft,target,null); else File.Move(draft,target); }
   catch(Exception ex){ GatewayModule.RecordError(ex); throw new HttpException(500,"Dashboard taslak dosyası kaydedilemedi. Ekranı yeniden açıp tekrar deneyin.");}
   finally{ if(File.Exists(draft)) File.Delete(draft); }
  }
  public static void Sanitize(XDocument document) { DashboardXmlPolicy.Sanitize(document); }
 }
}

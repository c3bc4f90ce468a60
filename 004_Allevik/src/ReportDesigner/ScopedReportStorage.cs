/*
 * Supplies the single report layout of a designer session and saves designer edits back as
 * draft.repx. The kind field of scope.json picks the mode: a receipt: prefix, dispatch, layout,
 * or, when none matches, the outgoing document path. Each mode property re-reads scope.json on
 * every access. Preview binding and layout loading build a document from snapshot.json or
 * report-data.json, and building goes through a static Current on the port's context, so those
 * steps run under one shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using DevExpress.DataAccess.ObjectBinding;
using Allevik.OutgoingUblPort;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;
using MatbuPort=Allevik.OutgoingUblPort.MatbuPort;
using ReceiptUblPort=Allevik.ReceiptUblPort;
using ReceiptMatbu=Allevik.ReceiptUblPort.MatbuPort;
using ReceiptData=Allevik.ReceiptUblPort.SnapshotData;
using ReceiptContext=Allevik.ReceiptUblPort.SnapshotContext;
using DispatchUblPort=Allevik.DispatchUblPort;
using DispatchMatbu=Allevik.DispatchUblPort.MatbuPort;
using DispatchData=Allevik.DispatchUblPort.SnapshotData;
using DispatchContext=Allevik.DispatchUblPort.SnapshotContext;
using Allevik.ReportRuntime;

namespace Allevik.ReportDesigner {
 public sealed class ScopedReportStorage : ReportStorageWebExtension {
  /// <summary>
  /// The prefix check is ordinal and case-sensitive, so kind receipt:x selects receipt mode, while
  /// Receipt:x or a missing kind key does not.
  /// </summary>
  public static bool ReceiptOnly { get { var scope=Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string,object>>(File.ReadAllText(Path.Combine(GatewayModule.DirectoryForCurrentRequest(),"scope.json"))); return scope.ContainsKey("kind") && Convert.ToString(scope["kind"]).StartsWith("receipt:",StringComparison.Ordinal); } }
  /// <summary>
  /// Assigns the static context before Build, so callers hold SnapshotGate around this call.
  /// </summary>
  static ReceiptMatbu.MatbuBelge ReceiptData() { ReceiptContext.Current=Newtonsoft.Json.JsonConvert.DeserializeObject<ReceiptData>(File.ReadAllText(Path.Combine(GatewayModule.DirectoryForCurrentRequest(),"snapshot.json"))); return new ReceiptMatbu().Build(); }
  public static bool DispatchOnly { get { var scope=Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string,object>>(File.ReadAllText(Path.Combine(GatewayModule.DirectoryForCurrentRequest(),"scope.json"))); return scope.ContainsKey("kind") && Convert.ToString(scope["kind"])=="dispatch"; } }
  static DispatchMatbu.MatbuBelge DispatchData() { DispatchContext.Current=Newtonsoft.Json.JsonConvert.DeserializeObject<DispatchData>(File.ReadAllText(Path.Combine(GatewayModule.DirectoryForCurrentRequest(),"snapshot.json"))); return new DispatchMatbu().Build(); }
  static string SessionId { get { GatewayModule.DirectoryForCurrentRequest(); return (string)HttpContext.Current.Items["AllevikDesignerSession"]; } }
  public static bool LayoutOnly { get { var scope=Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string,object>>(File.ReadAllText(Path.Combine(GatewayModule.DirectoryForCurrentRequest(),"scope.json"))); return scope.ContainsKey("kind") && Convert.ToString(scope["kind"])=="layout"; } }
  public static bool HasReportData { get { return LayoutOnly && File.Exists(Path.Combine(GatewayModule.DirectoryForCurrentRequest(),"report-data.json")); } }
  static Snapshot ReportData() { return Newtonsoft.Json.JsonConvert.DeserializeObject<Snapshot>(File.ReadAllText(Path.Combine(GatewayModule.DirectoryForCurrentRequest(),"report-data.json"))); }
  /// <summary>
  /// Both sides are parsed as GUIDs, so format and letter case do not matter:
  /// 0123456789abcdef0123456789abcdef and {01234567-89AB-CDEF-0123-456789ABCDEF} compare equal. A
  /// session id that is not a GUID rejects every url.
  /// </summary>
  public override bool IsValidUrl(string url){Guid parsed; Guid session; return Guid.TryParse(url,out parsed) && Guid.TryParse(SessionId,out session) && parsed==session;}
  public override bool CanSetData(string url){return IsValidUrl(url);} 
  /// <summary>
  /// Lists a single url, keyed by the session id.
  /// </summary>
  public override Dictionary<string,string> GetUrls(){return new Dictionary<string,string>{{SessionId,"E-Belge Matbu Tasarımı"}};} 
  public static MatbuPort.MatbuBelge CurrentData(){
   var directory=GatewayModule.DirectoryForCurrentRequest();
   // Monitor locks are re-entrant, so GetData's outer lock on the same gate does not block here.
   lock(SnapshotGate){
    var snapshot=Path.Combine(directory,"snapshot.json");
    if(File.Exists(snapshot)){OutgoingUblPort.SnapshotContext.Current=Newtonsoft.Json.JsonConvert.DeserializeObject<OutgoingUblPort.SnapshotData>(File.ReadAllText(snapshot));return new OutgoingUblPort.MatbuPort().Build();}
    // Without snapshot.json, the method returns a placeholder document dated today with one detail
    // line of quantity 1.
    return new MatbuPort.MatbuBelge{No="TASARIM ONIZLEME",Tarih=DateTime.Today,Vade=DateTime.Today,IrsaliTarih=DateTime.Today,CariAdi="Ornek Alan",BelgeDetaylari=new List<MatbuPort.BelgeDetay>{new MatbuPort.BelgeDetay{MalzemeAd="Tasarim onizleme kalemi",Miktar=1M}}};
   }
  }
  /// <summary>
  /// Keeps each assignment to a static Current together with the Build that follows it, so parallel
  /// requests cannot interleave between the two.
  /// </summary>
  static readonly object SnapshotGate=new object();
  /// <summary>
  /// Order matters: report-data.json only counts in layout mode, so it is checked before the bare
  /// layout case, which clears any data source. Every other mode binds a one-element array and sets
  /// DataMember to its BelgeDetaylari list.
  /// </summary>
  public static void BindPreview(XtraReport report){if(report==null)return;if(HasReportData){ReportSnapshotRenderer.BindDesigner(report,ReportData());return;}if(LayoutOnly){report.DataSource=null;report.DataMember="";return;}if(ReceiptOnly){lock(SnapshotGate){report.DataSource=new[]{ReceiptData()};report.DataMember="BelgeDetaylari";}return;}if(DispatchOnly){lock(SnapshotGate){report.DataSource=new[]{DispatchData()};report.DataMember="BelgeDetaylari";}return;}report.DataSource=new[]{CurrentData()};report.DataMember="BelgeDetaylari";}
  public override byte[] GetData(string url){
   if(!IsValidUrl(url))throw new HttpException(403,"Report scope required.");
   // Once the designer has saved, draft.repx is read instead of layout.repx.
   var directory=GatewayModule.DirectoryForCurrentRequest();var draft=Path.Combine(directory,File.Exists(Path.Combine(directory,"draft.repx"))?"draft.repx":"layout.repx");var layout=File.ReadAllBytes(draft);
   // After building with real data, the data source is replaced by an ObjectDataSource that names
   // only the type. The saved layout therefore carries that type-only source, not the built
   // instance.
   if(ReceiptOnly){lock(SnapshotGate){using(var report=ReceiptUblPort.MatbuRenderer.CreateReportForDesign(layout,ReceiptData()))using(var output=new MemoryStream()){report.DataSource=new ObjectDataSource{Name="Belge",DataSource=typeof(ReceiptMatbu.MatbuBelge)};report.SaveLayoutToXml(output);return output.ToArray();}}}
   if(DispatchOnly){lock(SnapshotGate){using(var report=DispatchUblPort.MatbuRenderer.CreateReportForDesign(layout,DispatchData()))using(var output=new MemoryStream()){report.DataSource=new ObjectDataSource{Name="Irsaliye",DataSource=typeof(DispatchMatbu.MatbuBelge)};report.SaveLayoutToXml(output);return output.ToArray();}}}
   // Layout mode loads the stored XML as it is and binds report data only when report-data.json
   // exists.
   if(LayoutOnly){using(var report=new XtraReport())using(var stored=new MemoryStream(layout))using(var output=new MemoryStream()){report.LoadLayoutFromXml(stored,false);if(HasReportData)ReportSnapshotRenderer.BindDesigner(report,ReportData());else{report.DataSource=null;report.DataMember="";}report.SaveLayoutToXml(output);return output.ToArray();}}
   lock(SnapshotGate){
    using(var report=OutgoingUblPort.MatbuRenderer.CreateReportForDesign(layout,CurrentData()))
    using(var output=new MemoryStream()){
     report.DataSource=new ObjectDataSource{Name="Fatura",DataSource=typeof(MatbuPort.MatbuBelge)};
     report.SaveLayoutToXml(output);
     return output.ToArray();
    }
   }
  }
  public override void SetData(XtraReport report,string url){try{
   if(!IsValidUrl(url))throw new HttpException(403,"Report scope required.");
   // Clears the data sources on the report and its pivot grids, then strips serialized object and
   // component storage and every attribute whose name starts with Scripts, in any case. Attributes
   // are removed from the highest index down, so a removal does not shift the ones still to be
   // checked. The write goes through a temp file that File.Replace or File.Move swaps in.
   var directory=GatewayModule.DirectoryForCurrentRequest();report.DataSource=null;foreach(var child in report.AllControls<XRPivotGrid>())child.DataSource=null;using(var stream=new MemoryStream()){report.SaveLayoutToXml(stream);var xml=new System.Xml.XmlDocument{XmlResolver=null};stream.Position=0;using(var reader=System.Xml.XmlReader.Create(stream,new System.Xml.XmlReaderSettings{XmlResolver=null,DtdProcessing=System.Xml.DtdProcessing.Prohibit}))xml.Load(reader);foreach(System.Xml.XmlNode node in xml.SelectNodes("//*[local-name()='ObjectStorage' or local-name()='ComponentStorage']"))node.ParentNode.RemoveChild(node);foreach(System.Xml.XmlNode node in xml.SelectNodes("//*"))for(var i=node.Attributes.Count-1;i>=0;i--)if(node.Attributes[i].Name.StartsWith("Scripts",StringComparison.OrdinalIgnoreCase))node.Attributes.RemoveAt(i);xml.DocumentElement.RemoveAttribute("DataSource");var target=Path.Combine(directory,"draft.repx");var temp=Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");xml.Save(temp);if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);}
  }catch(Exception ex){GatewayModule.RecordError(ex);throw;}
 }
  /// <summary>
  /// The suggested url is ignored, so a new report is always saved under, and returned as, the
  /// session id.
  /// </summary>
  public override string SetNewData(XtraReport report,string defaultUrl){SetData(report,SessionId);return SessionId;}
 }
}

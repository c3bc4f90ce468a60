/*
 * Logs every viewer and designer exception before returning the base message, and ties report,
 * document and export ids to the designer session that first claimed them. Ownership lives in one
 * process-wide table shared by all requests, with rows keyed by kind and id. A report is claimed
 * when it is opened or loaded, a built document inherits the report's owner, and an export
 * inherits the document's owner. Each read, release or export check then compares the row's
 * session with the current one.
 */
using System;
using DevExpress.XtraReports.Web.ReportDesigner.Services;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using System.Web;

namespace Allevik.ReportDesigner {
 public sealed class ScopedViewerErrors:WebDocumentViewerExceptionHandler { public override string GetExceptionMessage(Exception error) { GatewayModule.RecordError(error); return base.GetExceptionMessage(error); } public override string GetDocumentCreationExceptionMessage(DocumentCreationException error) { GatewayModule.RecordError(error); return base.GetDocumentCreationExceptionMessage(error); } }
 public sealed class ScopedDesignerErrors:ReportDesignerExceptionHandler { public override string GetUnknownExceptionMessage(Exception error) { GatewayModule.RecordError(error); return base.GetUnknownExceptionMessage(error); } public override string GetFaultExceptionMessage(System.ServiceModel.FaultException error){ GatewayModule.RecordError(error); return base.GetFaultExceptionMessage(error);} public override string GetExceptionMessage(Exception error){ GatewayModule.RecordError(error); return base.GetExceptionMessage(error);} }
 public sealed class ScopedPreviewAuthorization:WebDocumentViewerOperationLogger,IWebDocumentViewerAuthorizationService,IExportingAuthorizationService {
  /// <summary>
  /// Maps a kind-and-id key to its owning session, for example Key("report","abc") gives
  /// "report:abc".
  /// </summary>
  static readonly System.Collections.Concurrent.ConcurrentDictionary<string,Owner> owners=new System.Collections.Concurrent.ConcurrentDictionary<string,Owner>();
  sealed class Owner{public string Session;public DateTime Expires;}
  static string Current(){ GatewayModule.DirectoryForCurrentRequest(); return (string)HttpContext.Current.Items["AllevikDesignerSession"]; }
  static string Key(string type,string id){return type+":"+id;}
  /// <summary>
  /// GetOrAdd makes the first claimant the owner for two hours from that moment, and later claims
  /// never extend that expiry. A repeat claim succeeds only for the same session before expiry, and
  /// empty ids or sessions are refused. Once the table holds more than 10000 rows, each claim
  /// sweeps out the expired ones.
  /// </summary>
  static void Claim(string type,string id,string session){if(String.IsNullOrEmpty(id)||String.IsNullOrEmpty(session)) throw new UnauthorizedAccessException();var row=owners.GetOrAdd(Key(type,id),k=>new Owner{Session=session,Expires=DateTime.UtcNow.AddHours(2)});if(row.Session!=session||row.Expires<=DateTime.UtcNow)throw new UnauthorizedAccessException();if(owners.Count>10000)foreach(var entry in owners){if(entry.Value.Expires<=DateTime.UtcNow){owners.TryRemove(entry.Key,out row);}}}
  /// <summary>
  /// A report id that equals the session id, or a GUID whose 32-digit form equals it, is claimed on
  /// the spot. For example, session 0123456789abcdef0123456789abcdef accepts id
  /// 01234567-89ab-cdef-0123-456789abcdef. Any other id needs an unexpired row owned by the current
  /// session, otherwise false is returned. For the session's own report, Claim can still throw
  /// instead.
  /// </summary>
  static bool Allowed(string type,string id){var session=Current();Guid guid;var sessionReport=type=="report"&&(id==session||Guid.TryParse(id,out guid)&&guid.ToString("N")==session);if(sessionReport){Claim(type,id,session);return true;}return !String.IsNullOrEmpty(id)&&owners.TryGetValue(Key(type,id),out var owner)&&owner.Session==Current()&&owner.Expires>DateTime.UtcNow;}
  /// <summary>
  /// Throws when the parent row is missing or expired, so a child id cannot be claimed without a
  /// live parent.
  /// </summary>
  static string OwnerOf(string type,string id){if(!owners.TryGetValue(Key(type,id),out var owner)||owner.Expires<=DateTime.UtcNow)throw new UnauthorizedAccessException();return owner.Session;}
  /// <summary>
  /// The document id may be empty at opening, in which case only the report is claimed.
  /// </summary>
  void Opening(string reportId,string documentId){var session=Current();Claim("report",reportId,session);if(!String.IsNullOrEmpty(documentId))Claim("document",documentId,session);}
  /// <summary>
  /// Every opening and loading hook claims the report first, then swaps in the session's preview
  /// data.
  /// </summary>
  public override void ReportOpening(string id,string documentId,DevExpress.XtraReports.UI.XtraReport report){Opening(id,documentId);ScopedReportStorage.BindPreview(report);}
  public override void ReportOpening(string id,string url,string documentId,DevExpress.XtraReports.UI.XtraReport report){Opening(id,documentId);ScopedReportStorage.BindPreview(report);}
  public override void ReportOpening(string id,string url,string documentId,DevExpress.XtraReports.UI.XtraReport report,DevExpress.XtraReports.Web.CachedReportSourceWeb cached){Opening(id,documentId);ScopedReportStorage.BindPreview(report);}
  public override void ReportLoadedFromLayout(string id,DevExpress.XtraReports.UI.XtraReport report){Claim("report",id,Current());ScopedReportStorage.BindPreview(report);}
  /// <summary>
  /// The base call assigns the out parameter.
  /// </summary>
  public override void ReportLoadedFromLayout(string id,DevExpress.XtraReports.UI.XtraReport report,out DevExpress.XtraReports.Web.CachedReportSourceWeb cached){Claim("report",id,Current());ScopedReportStorage.BindPreview(report);base.ReportLoadedFromLayout(id,report,out cached);}
  public override Action BuildStarting(string id,DevExpress.XtraReports.UI.XtraReport report,ReportBuildProperties properties){if(!Allowed("report",id))throw new UnauthorizedAccessException();ScopedReportStorage.BindPreview(report);return base.BuildStarting(id,report,properties);}
  /// <summary>
  /// Claims with the report owner's session rather than Current(), so the document belongs to
  /// whoever owns the report.
  /// </summary>
  public override void BuildStarted(string reportId,string documentId,ReportBuildProperties properties){Claim("document",documentId,OwnerOf("report",reportId));}
  public override void BuildStarted(string reportId,string url,string documentId,ReportBuildProperties properties){Claim("document",documentId,OwnerOf("report",reportId));}
  /// <summary>
  /// The document must belong to this session before an export id is claimed for it.
  /// </summary>
  public override DevExpress.XtraReports.Web.ClientControls.ExportedDocument ExportDocumentStarting(string documentId,string exportId,string format,DevExpress.XtraPrinting.ExportOptions options,DevExpress.XtraPrinting.PrintingSystemBase printing,Func<DevExpress.XtraReports.Web.ClientControls.ExportedDocument> export){if(!Allowed("document",documentId))throw new UnauthorizedAccessException();if(!String.IsNullOrEmpty(exportId))Claim("export",exportId,Current());return base.ExportDocumentStarting(documentId,exportId,format,options,printing,export);}
  public override void CustomizeExportDocumentOnFinish(string documentId,string exportId,DevExpress.XtraReports.Web.ClientControls.ExportedDocument document){if(!String.IsNullOrEmpty(exportId))Claim("export",exportId,OwnerOf("document",documentId));base.CustomizeExportDocumentOnFinish(documentId,exportId,document);}
  /// <summary>
  /// Creating needs only a non-empty session id, while the read, release and export checks go
  /// through Allowed with the matching kind.
  /// </summary>
  public bool CanCreateDocument(){return !String.IsNullOrEmpty(Current());}public bool CanCreateReport(){return !String.IsNullOrEmpty(Current());}
  public bool CanReadDocument(string id){return Allowed("document",id);}public bool CanReadReport(string id){return Allowed("report",id);}
  public bool CanReleaseDocument(string id){return Allowed("document",id);}public bool CanReleaseReport(string id){return Allowed("report",id);}
  public bool CanReadExportedDocument(string id){return Allowed("export",id);}
 }
}

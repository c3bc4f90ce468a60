/*
 * Maps the layout-designer HTTP routes onto ReportLayoutService and WebReportDesignerHost, and
 * wraps every handler in Result. Result turns return values into 200 responses and known
 * exceptions into 400, 403, 409 or 503 problem responses. Designer sessions are shared by several
 * features, so designer-save, close and proxied designer requests first read the session's
 * ReportScope or Kind. They then hand the request to the service that owns that session, falling
 * back to the layout or invoice service when nothing else matches.
 */
namespace Allevik.Platform.Server;

/// Layout-designer route group.
internal sealed record ReportLayoutCreate(int Module,int Type,string Name,int Copies=1,int ErpId=0,string? Xml=null);
internal static class ReportLayoutEndpoints
{
    /// <summary>
    /// The {id:int}/{operation} route also matches erp-delete and designer, but ASP.NET Core
    /// routing ranks literal segments above parameters, so those two paths reach their own
    /// handlers.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/report-layouts",(int module,int type,ReportLayoutService s,CancellationToken ct)=>Result(()=>s.List(module,type,ct)));
        app.MapPost("/api/report-layouts",(ReportLayoutCreate input,ReportLayoutService s,CancellationToken ct)=>Result(()=>s.Create(input,ct)));
        app.MapPost("/api/report-layouts/{id:int}/{operation}",(int id,string operation,ReportLayoutChange input,ReportLayoutService s,CancellationToken ct)=>Result(()=>s.Change(id,operation,input,ct)));
        // Module and type are bound from the query string, while the change details come from the
        // JSON body.
        app.MapPost("/api/report-layouts/{id:int}/erp-delete",(int id,int module,int type,ReportLayoutChange input,ReportLayoutService s,CancellationToken ct)=>Result(()=>s.DeleteErp(id,module,type,input,ct)));
        app.MapPost("/api/report-layouts/{id:int}/designer",(int id,ReportLayoutService s,WebReportDesignerHost host,CancellationToken ct)=>Result(()=>s.Open(id,host,ct)));
        // Save dispatch is checked in order: email-query, any free-report: prefix, then
        // mobile:query; every other session is saved as an ordinary layout through
        // ReportLayoutService.Save.
        app.MapPost("/api/report-layouts/designer-save",(ReportLayoutDesignerSave input,ReportLayoutService s,IServiceProvider mobileServices,FreeReportService freeReports,WebReportDesignerHost host,CancellationToken ct)=>Result(()=>host.Session(input.SessionId).ReportScope=="email-query"?mobileServices.GetRequiredService<EmailEngineService>().SaveDesigner(input.SessionId,host,ct):(host.Session(input.SessionId).ReportScope?.StartsWith("free-report:",StringComparison.Ordinal)==true?freeReports.SaveRuntime(input.SessionId,host,ct):(host.Session(input.SessionId).ReportScope=="mobile:query"?mobileServices.GetRequiredService<MobileFieldService>().SaveMobileDesigner(input,host,ct):s.Save(input,host,ct)))));
        // Omitting erp exports the web layout; for example, module 3, type 7 and id 12 download as
        // tasarim-3-7-12.repx, and the file result passes through Result unwrapped.
        app.MapGet("/api/report-layouts/{id:int}/export",async(int id,bool? erp,int module,int type,ReportLayoutService s,CancellationToken ct)=>await Result(async()=>{var bytes=await s.Export(id,erp??false,module,type,ct);return Results.File(bytes,"application/xml",$"tasarim-{module}-{type}-{id}.repx");}));
        // Scope runs before host.Close, so if the owning service throws, the session stays open
        // and the error is mapped to a response.
        app.MapPost("/api/report-designer/{id:guid}/close",async(Guid id,ReportLayoutService layouts,OutgoingInvoiceService invoices,OutgoingDispatchService dispatches,DashboardCatalogService dashboards,CustomerConsoleService customerConsoles,ElectronicToolsService electronicTools,IServiceProvider mobileServices,FreeReportService freeReports,WebReportDesignerHost host,CancellationToken ct)=>await Result(async()=>{await Scope(id,layouts,invoices,dispatches,dashboards,customerConsoles,electronicTools,mobileServices,freeReports,host,ct);host.Close(id);return new{Closed=true};}));
        // The catch-all {**resource} keeps slashes in the forwarded path, and Results.Empty is
        // returned because Proxy writes the response itself.
        app.MapMethods("/api/report-designer/{id:guid}/{**resource}",new[]{"GET","POST"},async(Guid id,string resource,HttpContext context,ReportLayoutService layouts,OutgoingInvoiceService invoices,OutgoingDispatchService dispatches,DashboardCatalogService dashboards,CustomerConsoleService customerConsoles,ElectronicToolsService electronicTools,IServiceProvider mobileServices,FreeReportService freeReports,WebReportDesignerHost host,CancellationToken ct)=>await Result(async()=>{var designSession=await Scope(id,layouts,invoices,dispatches,dashboards,customerConsoles,electronicTools,mobileServices,freeReports,host,ct);await host.Proxy(designSession,resource,context,ct);return Results.Empty;}));
    }
    /// Resolves a designer session through the service that owns its scope or kind.
    private static Task<WebReportDesignSession> Scope(Guid id,ReportLayoutService layouts,OutgoingInvoiceService invoices,OutgoingDispatchService dispatches,DashboardCatalogService dashboards,CustomerConsoleService customerConsoles,ElectronicToolsService electronicTools,IServiceProvider mobileServices,FreeReportService freeReports,WebReportDesignerHost host,CancellationToken ct)
        =>host.Session(id).ReportScope=="email-query"?mobileServices.GetRequiredService<EmailEngineService>().DesignerScope(id,host,ct):
            (host.Session(id).ReportScope?.StartsWith("free-report:",StringComparison.Ordinal)==true?freeReports.RuntimeScope(id,host,ct):
            (host.Session(id).Kind.StartsWith("receipt:",StringComparison.Ordinal)?electronicTools.ReceiptDesignerScope(id,host,ct):
            (host.Session(id).ReportScope=="mobile:query"?mobileServices.GetRequiredService<MobileFieldService>().MobileDesignerScope(id,host,ct):
            (host.Session(id).ReportScope=="customer-console"?customerConsoles.Scope(id,host,ct):
            (host.Session(id).Kind.StartsWith("dashboard-",StringComparison.Ordinal)?dashboards.RuntimeScope(id,host,ct):
            (host.Session(id).Kind=="dispatch"?dispatches.DesignerScope(id,host,ct):(host.Session(id).Kind=="layout"?layouts.Scope(id,host,ct):invoices.DesignerScope(id,host,ct))))))));
    /// <summary>
    /// An IResult value is returned as is, and anything else is wrapped in Ok. CardRuleException
    /// keeps its own status code. SQL error 208 (invalid object name) means the layout tables are
    /// missing and gets the setup message, while other SQL errors report their number; both are
    /// sent as 503.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try{var value=await action();return value is IResult direct?direct:Results.Ok(value);}
        catch(ArgumentException a){return Results.BadRequest(new{Error=a.Message});}
        catch(Application.CardRuleException r){return Results.Problem(title:r.Message,statusCode:r.Status);}
        catch(ErpAccessDeniedException){return Results.Problem(title:"Şirket veya Dizayn Yönetimi işlem yetkiniz bulunmuyor.",statusCode:403);}
        catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
        catch(Microsoft.Data.SqlClient.SqlException s){return Results.Problem(title:s.Number==208?"Tasarım tabloları bulunamadı. Şirket veritabanına 006-WebReportLayout.sql kurulmalıdır.":$"Tasarım kaydı tamamlanamadı (SQL {s.Number}).",statusCode:503);}
    }
}

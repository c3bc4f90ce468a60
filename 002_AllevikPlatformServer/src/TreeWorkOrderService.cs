/*
 * Serves the tree work order screens: listing, editing, commands, operation entries, analysis and
 * print data. Every call goes through `ProductionDocumentService.WithProgram` under program code
 * "5-2-12" with an operation name. The operation names are "Oku", "Duzenle", "Ekle" and "Cikar",
 * and each route picks one. Inside that call a fresh `TreeWorkOrderStore` is built from the three
 * values the callback receives. `Map` wraps each route in `ProductionResults.Run`.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
internal sealed class TreeWorkOrderService(ProductionDocumentService access)
{
    internal const string Program = "5-2-12";
    /// <summary>
    /// Creates a new store for each call from the callback's values. The store is never kept
    /// between requests.
    /// </summary>
    private Task<object> With(string operation,Func<TreeWorkOrderStore,Task<object>> work,CancellationToken ct)=>access.WithProgram(Program,operation,(c,x,t)=>work(new TreeWorkOrderStore(c,x,t)),ct);
    /// <summary>
    /// Reads the list under "Oku" and attaches the caller's permission flags for the client. The
    /// `prices` flag needs three rights at once: "Duzenle" here plus "Oku" and "Ekle" on "5-2-11".
    /// Because of `&amp;&amp;`, later checks are skipped once one fails. The `cards` flag checks
    /// "5-1-7".
    /// </summary>
    private async Task<object> Definition(int state,CancellationToken ct)=>await With("Oku",async s=>new{definitions=await s.List(state,ct),permissions=new{update=await access.Permission("Duzenle",ct,Program),create=await access.Permission("Ekle",ct,Program),delete=await access.Permission("Cikar",ct,Program),cards=await access.Permission("Oku",ct,"5-1-7"),prices=await access.Permission("Duzenle",ct,Program)&&await access.Permission("Oku",ct,"5-2-11")&&await access.Permission("Ekle",ct,"5-2-11")},scope=s.ScopeValue,admin=s.IsAdmin,colors=s.ColorRows},ct);
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input,CancellationToken ct)
    {
        // Accepts only module 9 with type 11 or 12, a positive document id and customer id 0. The
        // cash, material, department and project lists must be null or empty. Visibility must be
        // exactly "all" and production kind must be null. Any other filter throws
        // `ArgumentException` before any store work starts.
        if(input.Module!=9||(input.Type is not 11 and not 12)||input.DocumentId<=0||input.CustomerId!=0||input.CashIds?.Length is>0||input.MaterialIds?.Length is>0||input.Departments?.Length is>0||input.ProjectIds?.Length is>0||input.Visibility!="all"||input.ProductionKind!=null)throw new ArgumentException("İş emri baskı filtreleri geçersiz.");
        // Type 12 is passed to the store as `true`. The store result comes back as `object` and is
        // cast to `ReportDataSnapshot`.
        return (ReportDataSnapshot)await With("Oku",async s=>await s.Print(input.DocumentId,input.Type==12,ct),ct);
    }
    internal static void Map(WebApplication app)
    {
        // If no `state` query value is given, the list uses state 2.
        app.MapGet("/api/production/tree-work-orders",(int? state,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.Definition(state??2,ct)));
        // Opening a single order requires the "Duzenle" right, not "Oku".
        app.MapGet("/api/production/tree-work-orders/{id:int}",(int id,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Duzenle",x=>x.Open(id,ct),ct)));
        app.MapPost("/api/production/tree-work-orders/save",(TreeWorkOrderEdit input,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Duzenle",x=>x.Edit(input,ct),ct)));
        // Actions whose name starts with "delete" are checked against "Cikar"; every other action
        // is checked against "Duzenle".
        app.MapPost("/api/production/tree-work-orders/command",(TreeWorkOrderCommand input,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With(input.Action.StartsWith("delete")?"Cikar":"Duzenle",x=>x.Command(input,ct),ct)));
        app.MapGet("/api/production/tree-work-orders/{id:int}/movements",(int id,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Movements(id,ct),ct)));
        app.MapGet("/api/production/tree-work-orders/{id:int}/operations",(int id,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Operations(id,ct),ct)));
        app.MapGet("/api/production/tree-work-orders/{id:int}/entries",(int id,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.OperationProductions(id,ct),ct)));
        app.MapPost("/api/production/tree-work-orders/{id:int}/entries/delete",(int id,ProductionDocumentCommand input,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Cikar",x=>x.DeleteOperationProduction(id,input,ct),ct)));
        app.MapPost("/api/production/tree-work-orders/{id:int}/operation-entries",(int id,TreeOperationWrite input,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Duzenle",x=>x.EnterOperations(id,input,ct),ct)));
        // The analysis routes only read data, apart from the POST below.
        app.MapGet("/api/production/tree-work-orders/analysis",(TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Analysis(ct),ct)));
        app.MapGet("/api/production/tree-work-orders/analysis/{detail:int}",(int detail,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Analyze(detail,ct),ct)));
        app.MapGet("/api/production/tree-work-orders/analysis/{detail:int}/images/{material:int}",(int detail,int material,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.AnalysisImage(detail,material,ct),ct)));
        // Creating work orders from an analysis detail requires the "Ekle" right.
        app.MapPost("/api/production/tree-work-orders/analysis/{detail:int}",(int detail,TreeAnalysisWrite input,TreeWorkOrderService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Ekle",x=>x.CreateFromAnalysis(detail,input,ct),ct)));
    }
}

/*
 * Exposes the free production document API under program "5-2-3". Each endpoint runs its work
 * through ProductionDocumentService.WithProgram with an operation name and passes the result
 * through ProductionResults.Run. For every call, With builds a new FreeProductionStore from the
 * three values that WithProgram supplies, so no store is shared between requests.
 */
using Microsoft.AspNetCore.Builder;
using System.Collections.Generic;
using System.Text.Json;

namespace Allevik.Platform.Server;
internal sealed class FreeProductionService(ProductionDocumentService access) {
    internal const string Program = "5-2-3";
    private Task<object> With(string op,Func<FreeProductionStore,Task<object>> work,CancellationToken ct)=>access.WithProgram(Program,op,(c,x,t)=>work(new(c,x,t)),ct);
    /// <summary>
    /// Returns the scope key, the "Ekle", "Duzenle" and "Cikar" permissions for this program, the
    /// document list and the options in one object. All of it runs under the "Oku" operation.
    /// </summary>
    internal async Task<object> Definition(CancellationToken ct)=>await With("Oku",async s=>new{Scope=s.ScopeKey,permissions=new{add=await access.Permission("Ekle",ct,Program),edit=await access.Permission("Duzenle",ct,Program),remove=await access.Permission("Cikar",ct,Program)},Result=await s.List(ct),options=await s.Options(ct)},ct);
    internal static void Map(WebApplication app) {
        app.MapGet("/api/production/free",(FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.Definition(ct)));
        // The operation follows the request: inspect=true uses "Oku", a positive id uses
        // "Duzenle", and a missing or non-positive id uses "Ekle". A missing id becomes 0 and a
        // missing kind becomes 11.
        app.MapGet("/api/production/free/open",(int? id,int? kind,bool? inspect,FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With(inspect==true?"Oku":id>0?"Duzenle":"Ekle",x=>x.Open(id??0,kind??11,inspect==true,ct),ct)));
        // Missing paging values default to page 0, order 0 and 100 rows per page. descending only
        // counts when it is exactly true.
        app.MapGet("/api/production/free/lookup/{kind}",(string kind,string? search,int? page,int? order,int? pageSize,string? sort,bool? descending,string? filters,FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Lookup(kind,search??"",page??0,order??0,ct,pageSize??100,sort,descending==true,filters),ct)));
        app.MapGet("/api/production/free/source/{kind}/{id:int}",(string kind,int id,int? order,FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Source(kind,id,order??0,ct),ct)));
        app.MapGet("/api/production/free/numbers",(int kind,string? department,FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Numbers(kind,department??"",ct),ct)));
        // Calculate calls Save with persist set to false under "Oku", so it only needs read
        // permission. The save endpoint below passes true instead.
        app.MapPost("/api/production/free/calculate",(FreeProductionWrite input,FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Save(input,false,ct),ct)));
        // A positive Id is checked as an edit with "Duzenle"; any other Id is checked as an add
        // with "Ekle".
        app.MapPost("/api/production/free/save",(FreeProductionWrite input,FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With(input.Id>0?"Duzenle":"Ekle",x=>x.Save(input,true,ct),ct)));
        app.MapPost("/api/production/free/delete",(ProductionDocumentCommand input,FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Cikar",x=>x.Delete(input,ct),ct)));
        app.MapGet("/api/production/free/{id:int}/files/{file:int}",(int id,int file,FreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.File(id,file,ct),ct)));
    }
}
/// <summary>
/// Holds one attached file as its name, description and raw content.
/// </summary>
internal sealed record FreeProductionFile(string Name,string Description,byte[] Bytes);
/// <summary>
/// Holds the request body for calculate and save. NumberMode defaults to "manual" and CostMode to
/// "company". Files and DeletedFiles may be null when there are no attachment changes.
/// </summary>
internal sealed record FreeProductionWrite(string Scope,int Id,int Kind,string Version,Dictionary<string,JsonElement> Header,ProductionDocumentLine[] Lines,string NumberMode="manual",int NumberTemplateId=0,string CostMode="company",FreeProductionFile[]? Files=null,int[]? DeletedFiles=null,string? CalculationVersion=null);

/*
 * Serves the cost product tree HTTP endpoints. Each request is checked against the active user and
 * company held by the menu. It then opens a company connection and passes a CostProductTreeStore
 * to the store operation it needs. Demo mode permits reading only and returns a fixed definition.
 * Demo mode rejects every store operation with a 409. Every write endpoint first compares the
 * client's scope string with the current session scope.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class CostProductTreeService
{
    FormMenu menu; ErpIdentityService identities; ErpDatabaseSettings settings; IConfiguration config;
    public CostProductTreeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config) {this.menu=menu;this.identities=identities;this.settings=settings;this.config=config;}
    /// <summary>
    /// Demo applies when the database settings are not configured, or when Platform:ForceDemo is
    /// true.
    /// </summary>
    bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// For example, user 7, company 3 and company number 12 give "7:3:12", so switching user or
    /// company changes the value.
    /// </summary>
    string Scope=>$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
    /// <summary>
    /// In demo, only "Oku" passes, without touching the database. Otherwise the menu is loaded
    /// first, then company access and the "5-1-9" permission for op must both succeed. The
    /// permission query is skipped when company access fails.
    /// </summary>
    async Task<bool> Allowed(string op,CancellationToken ct){if(Demo)return op=="Oku";await menu.YukleAsync(ct);return await identities.CanUseCompanyAsync(menu.AktifKullanici,menu.SirketNo,ct)&&await identities.CustomerPermission(menu.AktifKullanici,op,ct,"5-1-9");}
    async Task Demand(string op,CancellationToken ct){if(!await Allowed(op,ct))throw new ErpAccessDeniedException();}
    async Task<CostProductTreeStore> Store(SqlConnection c,CancellationToken ct)
    {
        using var sys=menu.SistemBaglantisiOlustur();await sys.OpenAsync(ct);
        // Single throws if the current user's row is missing or duplicated.
        var user=(await SqlRowReader.Read(sys,null,"SELECT * FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id))).Single();
        var customers=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"5-1-9");
       // Prices are visible to admins, and to any user whose DigerYetkiFiyatTutarsalAlanlarKapali
       // value is not boolean true, so a null or absent value allows them.
       return new(c,new ProductionRecipeContext(menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.UserName,menu.AktifKullanici.DisplayName,Scope,customers,menu.AktifKullanici.Admin,false,menu.AktifKullanici.Admin||!(user.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true),false,new Dictionary<string,object?>{["TreeDepartment"]=menu.BolumNo},false),settings.CommandTimeoutSeconds);
    }
    async Task<object> With(string op,Func<CostProductTreeStore,Task<object>> action,CancellationToken ct)
    {
        // Read permission is always demanded, then the specific op. Demo throws even for reads, so
        // Definition must handle demo before calling With.
        await Demand("Oku",ct);if(op!="Oku")await Demand(op,ct);if(Demo)throw new CardRuleException("Örnek ortamda maliyet ürün ağacı kaydı kapalıdır.",409,null);
        // The connection is disposed once the action's task completes, so the store must finish
        // its database work inside that task.
        using var conn=menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);return await action(await Store(conn,ct));
    }
    internal async Task<object> Definition(CancellationToken ct)
    {
        // Each flag runs a separate Allowed check, which reloads the menu each time.
        await Demand("Oku",ct);var permissions=new{Ekle=await Allowed("Ekle",ct),Duzenle=await Allowed("Duzenle",ct),Cikar=await Allowed("Cikar",ct)};
        if(Demo)return new{scope="demo",explicitSave=true,canPrices=true,permissions,lists=Array.Empty<object>(),fields=new{headerFields=CostProductTrees.Header,lineFields=CostProductTrees.Lines}};
        // When prices are hidden, line fields flagged as financial are dropped from the returned
        // field list.
        return await With("Oku",async s=>new{scope=Scope,explicitSave=false,canPrices=s.CanPrices,permissions,lists=await s.List(ct),fields=new{headerFields=CostProductTrees.Header,lineFields=CostProductTrees.Lines.Where(f=>s.CanPrices||!CostProductTrees.Financial(f.Field))}},ct);
    }
    /// <summary>
    /// Also used to reject demo writes before any permission lookup.
    /// </summary>
    void Check(string scope){if(Demo||scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409,null);}
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/production/cost-trees",(CostProductTreeService s,CancellationToken ct)=>ProductionResults.Run(()=>s.Definition(ct)));
        app.MapGet("/api/production/cost-trees/{id:int}",(int id,CostProductTreeService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Open(id,ct),ct)));
        app.MapGet("/api/production/cost-trees/lookup/{kind}",(string kind,string? search,int? tree,CostProductTreeService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.Lookup(kind,search??"",tree??0,ct),ct)));
        app.MapGet("/api/production/cost-trees/materials/{id:int}/price",(int id,CostProductTreeService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Oku",x=>x.MaterialPrice(id,ct),ct)));
        // Id 0 means a new tree, so it requires "Ekle"; any other Id requires "Duzenle".
        app.MapPost("/api/production/cost-trees/save",(CostTreeWrite input,CostProductTreeService s,CancellationToken ct)=>ProductionResults.Run(()=>{s.Check(input.Scope);return s.With(input.Id==0?"Ekle":"Duzenle",x=>x.Save(input,ct),ct);}));
        // Calculation only needs read permission, but still requires a matching scope.
        app.MapPost("/api/production/cost-trees/calculate",(CostTreeWrite input,CostProductTreeService s,CancellationToken ct)=>ProductionResults.Run(()=>{s.Check(input.Scope);return s.With("Oku",x=>x.Calculate(input,ct),ct);}));
        // The boolean chooses the command: false deletes and needs "Cikar", while the copy route
        // below passes true and needs "Duzenle".
        app.MapPost("/api/production/cost-trees/delete",(CostTreeCommand input,CostProductTreeService s,CancellationToken ct)=>ProductionResults.Run(()=>{s.Check(input.Scope);return s.With("Cikar",x=>x.Command(input,false,ct),ct);}));
        app.MapPost("/api/production/cost-trees/copy",(CostTreeCommand input,CostProductTreeService s,CancellationToken ct)=>ProductionResults.Run(()=>{s.Check(input.Scope);return s.With("Duzenle",x=>x.Command(input,true,ct),ct);}));
    }
}

/*
 * Serves production costing over HTTP: Map binds the GET definition and the prepare and assign
 * POST routes, each wrapped in ProductionResults.Run. Outside demo mode, every operation first
 * calls Access, which loads the menu, checks company and read rights for program "5-2-4", and
 * reads two price-visibility flags from the system database. Run and Print then open a company
 * connection and hand the resulting context to ProductionCostingStore.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
using System.Data.Common;

namespace Allevik.Platform.Server;

internal sealed class ProductionCostingService
{
    private readonly FormMenu menu; private readonly ErpIdentityService identities; private readonly ErpDatabaseSettings settings; private readonly IConfiguration config;
    internal const string Program = "5-2-4";
    public ProductionCostingService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config) { this.menu=menu; this.identities=identities; this.settings=settings; this.config=config; }
    /// <summary>
    /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is
    /// true, and it short-circuits every operation before any connection opens.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins user id, company id and company number with colons; Definition returns it as the cache
    /// scope.
    /// </summary>
    private string Scope => menu.AktifKullanici.Id + ":" + menu.AktifSirket.Id + ":" + menu.SirketNo;
    internal async Task<ProductionCostingContext> Access(CancellationToken ct)
    {
        // The menu must be loaded before the active user and company number are read; the company
        // and "Oku" checks both run before any database connection opens.
        await menu.YukleAsync(ct); if(!await identities.CanUseCompanyAsync(menu.AktifKullanici,menu.SirketNo,ct)||!await identities.CustomerPermission(menu.AktifKullanici,"Oku",ct,Program)) throw new ErpAccessDeniedException();
        using var c=menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // Single throws unless exactly one user row matches the id.
        var flags=(await SqlRowReader.Read(c,null,"SELECT UretimMaliyetGorebilir,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id))).Single();
        // CanPrices is always true for admins; otherwise UretimMaliyetGorebilir must be boolean
        // true and DigerYetkiFiyatTutarsalAlanlarKapali must not be, so true/false gives true,
        // true/true gives false, and a null flag counts as false.
        var customers=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,Program); return new ProductionCostingContext(menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,Scope,customers,menu.AktifKullanici.Admin,menu.AktifKullanici.Admin||((flags.GetValueOrDefault("UretimMaliyetGorebilir") is bool g&&g)&&!(flags.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool d&&d)));
    }
    /// <summary>
    /// Demo returns a fixed descriptor with no prices and no admin rights.
    /// </summary>
    internal async Task<object> Definition(CancellationToken ct){ if(Demo) return new { scope="demo", demo=true, admin=false, prices=false }; var p=await Access(ct); return new { scope=Scope, demo=false, admin=p.Admin, prices=p.CanPrices }; }
    /// <summary>
    /// Demo is refused with status 409; assigning additionally requires admin, and both modes
    /// require CanPrices.
    /// </summary>
    internal async Task<object> Run(ProductionCostingRequest input, bool assign, CancellationToken ct){ if(Demo) throw new CardRuleException("Örnek ortamda maliyetlendirme kaydı kapalıdır.",409,null);var access=await Access(ct); if((assign&&!access.Admin)||!access.CanPrices) throw new ErpAccessDeniedException();using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await new ProductionCostingStore(c,access,settings.CommandTimeoutSeconds).Run(input,assign,ct);}
    /// <summary>
    /// The filter shape is validated before the demo check: module 9, type 5, a costing and version
    /// given, zero document and customer ids, no id lists, and Visibility exactly "all".
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct){ if(input.Module!=9||input.Type!=5||input.ProductionCosting==null||string.IsNullOrEmpty(input.ProductionCostingVersion)||input.DocumentId!=0||input.CustomerId!=0|| ((input.CashIds!=null&&input.CashIds.Length>0)||(input.MaterialIds!=null&&input.MaterialIds.Length>0)||(input.Departments!=null&&input.Departments.Length>0)||(input.ProjectIds!=null&&input.ProjectIds.Length>0)|| input.Visibility!="all"))throw new ArgumentException("Üretim maliyet raporu filtreleri geçersiz."); if(Demo) throw new ErpAccessDeniedException(); var access=await Access(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await new ProductionCostingStore(c,access,settings.CommandTimeoutSeconds).Print(input.ProductionCosting,input.ProductionCostingVersion,ct);} 
    internal static void Map(WebApplication app){
        app.MapGet("/api/production/costing",(ProductionCostingService s, CancellationToken ct)=>ProductionResults.Run(()=>s.Definition(ct)));
        app.MapPost("/api/production/costing/prepare",(ProductionCostingRequest input,ProductionCostingService s,CancellationToken ct)=>ProductionResults.Run(()=>s.Run(input,false,ct)));
        // Prepare and assign differ only in the assign flag passed to Run.
        app.MapPost("/api/production/costing/assign",(ProductionCostingRequest input,ProductionCostingService s,CancellationToken ct)=>ProductionResults.Run(()=>s.Run(input,true,ct)));
    }
}

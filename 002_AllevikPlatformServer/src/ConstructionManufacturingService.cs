/*
 * Exposes the construction-manufacturing list, detail and command endpoints, each checking access
 * before delegating to ConstructionManufacturingStore on a company connection. Access reloads the
 * menu, requires company use and a read permission, and returns the actor with their customer
 * scope. Command also compares the client's session scope string and passes the store a callback
 * that repeats those checks. Result turns outcomes and known exceptions into JSON or problem
 * responses.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

// Domain facade composition layer. ConstructionManufacturingStore owns
// SQL; this layer owns permission, active-company and scope revalidation.
internal sealed class ConstructionManufacturingService(
    FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration configuration)
{
    private FormMenu _menu=menu;private ErpIdentityService _identities=identities;private ErpDatabaseSettings _settings=settings;private IConfiguration _configuration=configuration;
    /// <summary>
    /// Demo mode applies when the ERP database is not configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo=>!_settings.Configured||_configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Binds a command to the user, active company and company number that served the screen. Any
    /// change makes Command reject it.
    /// </summary>
    private string Scope=>$"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}:construction-manufacturing";
    private async Task<(ErpIdentity Actor,CustomerAccess Customers,bool Delete)> Access(string? action,CancellationToken ct)
    {if(Demo)throw new ErpAccessDeniedException();
     await _menu.YukleAsync(ct);var actor=await _identities.FindAsync(_menu.AktifKullanici.Id,ct)??throw new ErpAccessDeniedException();
     if(!await _identities.CanUseCompanyAsync(actor,_menu.SirketNo,ct)||!await _identities.CustomerPermission(actor,"Oku",ct,"14-5-8"))throw new ErpAccessDeniedException();
     bool delete=await _identities.CustomerPermission(actor,"Ekle",ct,"14-5-8");
     // A null action is a read. "delete" needs the flag from the "Ekle" check, and any other
     // action needs an admin actor.
     if(action=="delete"&&!delete||action is not(null or "delete")&&!actor.Admin)throw new ErpAccessDeniedException();
     return(actor,await _identities.CustomerScopeAsync(actor,_menu.SirketNo,ct),delete);
    }
    private ConstructionManufacturingStore Store(SqlConnection c,ErpIdentity actor,CustomerAccess access)
        =>new(c,new ConstructionManufacturingContext(_menu.SirketNo,actor.Id,actor.DisplayName,Scope,access),_settings.CommandTimeoutSeconds);
    internal async Task<object> List(CancellationToken ct)
    {if(Demo)return new{Rows=Array.Empty<object>(),Scope="demo",Readonly=true,Permissions=new{Delete=false,Standards=false}};
     var access=await Access(null,ct);using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
     var rows=await Store(c,access.Actor,access.Customers).List(ct);return new{Rows=rows,Scope,Readonly=false,Permissions=new{Delete=access.Delete,Standards=access.Actor.Admin}};
    }
    internal async Task<object?> Detail(int id,CancellationToken ct)
    {var access=await Access(null,ct);using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,access.Actor,access.Customers).Detail(id,ct);}
    internal async Task<object> Command(string action,ConstructionManufacturingCommand input,CancellationToken ct)
    {if(action!="delete")ConstructionManufacturingRules.Changes(action,"",DateTime.Now);
     // A mismatched scope returns 409, so the user reopens the screen instead of acting on a
     // different session.
     var access=await Access(action,ct);if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);
     using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
     // The callback re-runs Access and OperationAuthorityScope.Demand with the store's token,
     // letting the store revalidate permission and scope.
     return await Store(c,access.Actor,access.Customers).Command(action,input,async token=>{var fresh=await Access(action,token);OperationAuthorityScope.Demand(input.Scope,Scope);},ct);
    }
    internal static void Map(WebApplication app)
    {app.MapGet("/api/sectoral/construction/manufacturing",(ConstructionManufacturingService s,CancellationToken ct)=>Result(()=>s.List(ct)!));
     app.MapGet("/api/sectoral/construction/manufacturing/{id:int}",async(int id,ConstructionManufacturingService s,HttpContext context,CancellationToken ct)=>
     {context.Response.Headers.CacheControl="no-store";return await Result(()=>s.Detail(id,ct));});
     app.MapPost("/api/sectoral/construction/manufacturing/{action}",(string action,ConstructionManufacturingCommand input,ConstructionManufacturingService s,CancellationToken ct)=>Result(()=>s.Command(action,input,ct)!));
    }
    /// <summary>
    /// SQL errors 1205 (deadlock victim) and 1222 (lock request timeout) map to 409 as conflicts.
    /// Other SQL errors map to 503.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {try{return Results.Json(await action(),ErpDecimalJson.Api);}
     catch(CardRuleException ex){return Results.Problem(title:ex.Message,statusCode:ex.Status);}
     catch(ArgumentException ex){return Results.Problem(title:ex.Message,statusCode:400);}
     catch(ErpAccessDeniedException){return Results.Problem(title:"İnşaat imalatı veya bağlı kaydı için yetkiniz bulunmuyor.",statusCode:403);}
     catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
     catch(SqlException ex){return Results.Problem(title:$"Web App · İmalat işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı; listeyi yenileyin.",statusCode:ex.Number is 1205 or 1222?409:503);}
    }
}

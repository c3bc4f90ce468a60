/*
 * Serves the slaughter-animal record API. SlaughterAnimalEndpoints maps routes that hand each
 * request to SlaughterAnimalService and wrap the outcome in Result. Each service method first
 * calls Access, which checks demo mode and permissions and builds a SlaughterAnimalContext. Most
 * methods then open a company connection and pass that context to SlaughterAnimalStore. Result
 * serializes success as JSON and turns known exceptions into problem responses.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Server;
/// <summary>
/// HideEmpty comes from a per-user column in the system database, not from the request.
/// </summary>
internal sealed record SlaughterAnimalContext(string Company,int UserId,string UserName,string Scope,CustomerAccess Access,bool HideEmpty);
internal sealed partial class SlaughterAnimalService
{
 private FormMenu _menu;private ErpIdentityService _identities;private ErpDatabaseSettings _settings;private Microsoft.Extensions.Configuration.IConfiguration _config;
 public SlaughterAnimalService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration config){_menu=menu;_identities=identities;_settings=settings;_config=config;}
 /// <summary>
 /// In demo mode every Access call throws a 409, so no method here reaches the database.
 /// </summary>
 private bool Demo=>!_settings.Configured||_config.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// Joins active user id, active company id and company number with colons, e.g. user 5, company 3,
 /// number "01" gives "5:3:01".
 /// </summary>
 private string Scope=>$"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}";
 private async Task<SlaughterAnimalContext>Access(string? operation,CancellationToken ct)
 {
   // The demo check runs before YukleAsync, and YukleAsync must run before AktifKullanici is read.
   if(Demo)throw new CardRuleException("Örnek ortamda gerçek hayvan kayıt işlemi kapalıdır.",409);await _menu.YukleAsync(ct);var user=_menu.AktifKullanici;
   // Read permission on form "14-2-1" is always required; a non-null operation adds a second check
   // on the same form.
   if(!await _identities.CanUseCompanyAsync(user,_menu.SirketNo,ct)||!await _identities.CustomerPermission(user,"Oku",ct,"14-2-1")||(operation is not null&&!await _identities.CustomerPermission(user,operation,ct,"14-2-1")))throw new ErpAccessDeniedException();
   // Reads the flag through the system connection, unlike the other methods, which use the company
   // connection.
   using var s=_menu.SistemBaglantisiOlustur();await s.OpenAsync(ct);var user2=await SqlRowReader.Read(s,null,"SELECT SektorelMezbaaKupeKayitBosKayitlariGoremez FROM dbo.Kullanicilar WHERE ID=@id",_settings.CommandTimeoutSeconds,ct,("@id",user.Id));
   // A missing user row is treated as access denied; the flag is set only when the column value is
   // boolean true, otherwise false.
   var flags=user2.SingleOrDefault()??throw new ErpAccessDeniedException();return new SlaughterAnimalContext(_menu.SirketNo,user.Id,user.DisplayName,Scope,await _identities.CustomerScopeAsync(user,_menu.SirketNo,ct),flags.GetValueOrDefault("SektorelMezbaaKupeKayitBosKayitlariGoremez") is true);
 }
 internal async Task<object>Card(int id,CancellationToken ct){var context=await Access(null,ct);using var conn=_menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);return await new SlaughterAnimalStore(conn,context,_settings.CommandTimeoutSeconds).Card(id,ct);}
 /// <summary>
 /// Besides Access, this does no database work; it returns an empty header and today's date in
 /// Turkey Standard Time.
 /// </summary>
 internal async Task<object>New(CancellationToken ct){var context=await Access("Ekle",ct);var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time"));return new{header=new Dictionary<string,object?>(),typeCode="",grossRate=(decimal?)null,context.Scope,today};}
 internal async Task<object>Lookup(string kind,string search,int offset,int limit,CancellationToken ct){var context=await Access(null,ct);using var conn=_menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);return await new SlaughterAnimalStore(conn,context,_settings.CommandTimeoutSeconds).Lookup(kind,search,offset,limit,ct);}
 /// <summary>
 /// The ratio comes from the first parameter row; a missing row or key passes null to Net.
 /// </summary>
 internal async Task<object>Calculate(decimal gross,bool fat,CancellationToken ct){var context=await Access(null,ct);using var conn=_menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);var rows=await new SlaughterAnimalStore(conn,context,_settings.CommandTimeoutSeconds).Parameters(null,ct);var obj=rows.FirstOrDefault()?.GetValueOrDefault("YagliYagsizOran");return new{net=SlaughterAnimalRules.Net(gross,fat,obj is null?null:Convert.ToDecimal(obj))};}
 /// <summary>
 /// Id 0 means a new record and needs "Ekle"; any other Id needs "Duzenle".
 /// </summary>
 internal async Task<object>Save(SlaughterAnimalWrite input,CancellationToken ct){var context=await Access(input.Id==0?"Ekle":"Duzenle",ct);using var conn=_menu.SirketBaglantisiOlustur();await conn.OpenAsync(ct);return await new SlaughterAnimalStore(conn,context,_settings.CommandTimeoutSeconds).Save(input,ct);}
}
internal static class SlaughterAnimalEndpoints
{
 internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
 {
  app.MapGet("/api/sectoral/slaughter/animals",(SlaughterAnimalService s,CancellationToken ct)=>Result(()=>s.List(ct)));
  app.MapGet("/api/sectoral/slaughter/animals/new",(SlaughterAnimalService s,CancellationToken ct)=>Result(()=>s.New(ct)));
  app.MapGet("/api/sectoral/slaughter/animals/{id:int}",(int id,SlaughterAnimalService s,CancellationToken ct)=>Result(()=>s.Card(id,ct)));
  // Missing query values default to an empty search, offset 0 and limit 100.
  app.MapGet("/api/sectoral/slaughter/animals/lookup/{kind}",(string kind,string? search,int? offset,int? limit,SlaughterAnimalService s,CancellationToken ct)=>Result(()=>s.Lookup(kind,search??"",offset??0,limit??100,ct)));
  app.MapPost("/api/sectoral/slaughter/animals/calculate",(SlaughterAnimalCalculation input,SlaughterAnimalService s,CancellationToken ct)=>Result(()=>s.Calculate(input.Gross,input.Fat,ct)));
  app.MapPost("/api/sectoral/slaughter/animals/save",(SlaughterAnimalWrite input,SlaughterAnimalService s,CancellationToken ct)=>Result(()=>s.Save(input,ct)));
 }
 /// <summary>
 /// CardRuleException keeps its own status. ArgumentException and OverflowException give 400,
 /// denied access 403, and a missing company selection 409. SQL errors give 503, with 207 or 208
 /// (invalid column or object name) asking for a database update. Other exceptions propagate.
 /// </summary>
 private static async Task<IResult>Result(Func<Task<object>>action){try{return Results.Json(await action(),ErpDecimalJson.Api);}catch(CardRuleException e){return Results.Problem(statusCode:e.Status,detail:e.Message);}catch(ArgumentException e){return Results.Problem(statusCode:400,detail:e.Message);}catch(OverflowException){return Results.Problem(statusCode:400,detail:"Sayısal değer ERP aralığını aşıyor.");}catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,detail:"Hayvan kaydı için yetkiniz bulunmuyor.");}catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}catch(SqlException e){return Results.Problem(statusCode:503,detail:e.Number is 207 or 208?"Veritabanı güncelleme çalıştırınız.":$"Web App · Hayvan işlemi tamamlanamadı (SQL {e.Number}). İşlem geri alındı.");}}
 /// <summary>
 /// Gross also accepts a JSON string such as "12.5".
 /// </summary>
 internal sealed record SlaughterAnimalCalculation([property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal Gross,bool Fat);
}

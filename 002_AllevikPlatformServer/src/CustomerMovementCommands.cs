/*
 * Exposes HTTP endpoints for customer movement commands and routes each request through a service
 * that checks access, opens a company database connection and hands it to a
 * CustomerMovementCommandStore. Every service call runs Access first, which refuses work when the
 * database is not configured or demo mode is forced, loads the user's customer permissions and
 * checks company and movement read rights. Writes (Apply, Maintain and the voucher deletes) also
 * call DemandEdit, which requires the edit permission. Result turns the known exception types into
 * HTTP responses, so the store and service only throw and never build responses themselves.
 */
namespace Allevik.Platform.Server;

using System.Data; using System.Globalization; using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

/// <summary>
/// Numeric fields may arrive as JSON strings, so "12.5" binds to a Rate of 12.5m; omitted optional
/// fields bind as zero or false.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CustomerMovementCommand(int Id,string Scope,string Version,string Action,bool Confirmed=false,int CurrencyId=0,decimal Rate=0,decimal Amount=0,int PlanId=0);
internal sealed record CustomerMovementMaintenance(int CustomerId,string Scope,string Version,bool Confirmed);
internal sealed class CustomerMovementCommandService
{
 FormMenu Menu; ErpIdentityService Identities; ErpDatabaseSettings Settings; Microsoft.Extensions.Configuration.IConfiguration Config;
 public CustomerMovementCommandService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration config,Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
 {Menu=menu;Identities=identities;Settings=settings;Config=config;}
 /// <summary>
 /// The configuration check comes before any permission lookup, so demo or unconfigured setups fail
 /// with 409 without touching identities. The loaded permissions go into the BankContext, and the
 /// returned context also carries the admin flag and the result of the "Duzenle" permission check,
 /// which DemandEdit reads as Edit.
 /// </summary>
 async Task<CustomerMovementCommandContext> Access(CancellationToken ct)
 {
  if(!Settings.Configured||Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(Config,"Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda cari hareket kayıt işlemleri kapalıdır.",409);
  var access=await Menu.CariYetkileriniYukleAsync(ct); var user=Menu.AktifKullanici??throw new ErpAccessDeniedException();
  if(!await Identities.CanUseCompanyAsync(user,Menu.SirketNo,ct)||!await Identities.CanReadCustomerMovementsAsync(user,ct))throw new ErpAccessDeniedException();
  var context=new BankContext(Menu.SirketNo,Menu.AktifSirket.Id,user.Id,user.DisplayName,access);
  return new(context,user.Admin,await Identities.CustomerPermission(user,"Duzenle",ct,"4-2-5"));
 }
 void Verify() { }
 /// <summary>
 /// Access runs again on every call, and a new company connection is opened for each call. Because
 /// the action is awaited inside the using scope, the connection stays open until the store has
 /// finished and is disposed right after.
 /// </summary>
 async Task<object> With(Func<CustomerMovementCommandStore,Task<object>> action,CancellationToken ct)
 {
  var context=await Access(ct); using var connection=Menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
  return await action(new CustomerMovementCommandStore(connection,context,Settings.CommandTimeoutSeconds,Verify));
 }
 internal Task<object> Open(int id,CancellationToken ct)=>With(s=>s.Open(id,ct),ct);
 /// <summary>
 /// DemandEdit runs before With, so a user without edit rights is refused before any connection is
 /// opened. Access therefore runs twice for one Apply.
 /// </summary>
 internal async Task<object> Apply(CustomerMovementCommand input,CancellationToken ct){await DemandEdit(ct);return await With(s=>s.Apply(input,ct),ct);}
 internal async Task DemandEdit(CancellationToken ct){var context=await Access(ct);if(!context.Edit)throw new ErpAccessDeniedException();}
 internal Task<object> Rate(int id,int currency,CancellationToken ct)=>With(s=>s.Rate(id,currency,ct),ct);
 internal Task<object> Calculate(CustomerMovementCommand input,CancellationToken ct)=>With(s=>s.Calculate(input,ct),ct);
 /// <summary>
 /// Passes no scope or version and false as the confirmation flag. Maintain passes the caller's
 /// values with true, and only Maintain demands edit rights.
 /// </summary>
 internal Task<object> Maintenance(int customer,CancellationToken ct)=>With(s=>s.Maintenance(customer,null,null,false,ct),ct);
 /// <summary>
 /// The confirmation check happens before any access or database work, so an unconfirmed request
 /// returns 400 even for a user without rights.
 /// </summary>
 internal async Task<object> Maintain(CustomerMovementMaintenance input,CancellationToken ct) { if(!input.Confirmed)throw new ArgumentException("Bakım işlemini onaylayın."); await DemandEdit(ct); return await With(s=>s.Maintenance(input.CustomerId,input.Scope,input.Version,true,ct),ct); }
 /// <summary>
 /// Reads three flags of the active company over the system connection, then does the store work
 /// over a separate company connection. A missing company row is reported as access denied (403).
 /// Each "is true" test turns a null, DBNull or non-boolean value into false.
 /// </summary>
 internal async Task<object> Related(int id,CancellationToken ct)
 {
  await Access(ct);
  using var companyConnection=Menu.SistemBaglantisiOlustur();
  await companyConnection.OpenAsync(ct);
  var companyRows=await SqlRowReader.Read(companyConnection,null,"SELECT KapalıFaturadaKrediKartıOtomatikMuhasebelesmesin flag,SatisIadeIslemleriAlimIcındeGorunsun salesReturn,AlimIadeIslemleriSatisIcındeGorunsun purchaseReturn FROM dbo.Sirketler WHERE ID=@id",Settings.CommandTimeoutSeconds,ct,("@id",Menu.AktifSirket.Id));
  var company=companyRows.SingleOrDefault()??throw new ErpAccessDeniedException();
  return await With(s=>s.Related(id,company.GetValueOrDefault("flag") is true,ct,company.GetValueOrDefault("salesReturn") is true,company.GetValueOrDefault("purchaseReturn") is true),ct);
 }
}
internal static class CustomerMovementCommandEndpoints
{
 internal static void Map(WebApplication app)
 {
  app.MapGet("/api/customer-movement-commands/{id:int}",async(int id,CustomerMovementCommandService s,CancellationToken ct)=>await Result(()=>s.Open(id,ct)));
  app.MapPost("/api/customer-movement-commands",async(CustomerMovementCommand input,CustomerMovementCommandService s,CancellationToken ct)=>await Result(()=>s.Apply(input,ct)));
  app.MapPost("/api/customer-movement-commands/calculate",async(CustomerMovementCommand input,CustomerMovementCommandService s,CancellationToken ct)=>await Result(()=>s.Calculate(input,ct)));
  app.MapGet("/api/customer-movement-commands/{id:int}/related",async(int id,CustomerMovementCommandService s,CancellationToken ct)=>await Result(()=>s.Related(id,ct)));
  // The currency comes from the query string, for example /5/rate?currency=2.
  app.MapGet("/api/customer-movement-commands/{id:int}/rate",async(int id,int currency,CustomerMovementCommandService s,CancellationToken ct)=>await Result(()=>s.Rate(id,currency,ct)));
  app.MapGet("/api/customer-movement-commands/maintenance",async(int customerId,CustomerMovementCommandService s,CancellationToken ct)=>await Result(()=>s.Maintenance(customerId,ct)));
  app.MapPost("/api/customer-movement-commands/maintenance",async(CustomerMovementMaintenance input,CustomerMovementCommandService s,CancellationToken ct)=>await Result(()=>s.Maintain(input,ct)));
  // Both voucher routes run the edit check through the command service before they delegate to
  // CustomerVoucherService.
  app.MapGet("/api/customer-movement-commands/voucher-delete-preview",async(int voucherId,int movementId,int type,CustomerVoucherService s,CustomerMovementCommandService commands,CancellationToken ct)=>await Result(async()=>{await commands.DemandEdit(ct);return await s.MovementDeletePreview(voucherId,movementId,type,ct);}));
  app.MapPost("/api/customer-movement-commands/voucher-delete",async(CustomerVoucherMovementDelete input,CustomerVoucherService s,CustomerMovementCommandService commands,CancellationToken ct)=>await Result(async()=>{await commands.DemandEdit(ct);return await s.MovementDelete(input,ct);}));
 }
 /// <summary>
 /// Maps failures to HTTP responses: argument and overflow errors give 400, CardRuleException uses
 /// its own status, the two access exceptions give 403, a missing company selection gives 409, and
 /// SQL errors give 503 with the SQL error number in the title. Any other exception is not caught
 /// and propagates.
 /// </summary>
 static async Task<IResult> Result(Func<Task<object>> action)
 {
  try{return Results.Ok(await action());}
  catch(ArgumentException exception){return Results.BadRequest(new{error=exception.Message});}
  catch(OverflowException){return Results.BadRequest(new{error="Hesaplanan değer decimal tutar/hassasiyet sınırını aşıyor."});}
  catch(CardRuleException exception){return Results.Problem(statusCode:exception.Status,title:exception.Message);}
  catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,title:"Cari hareket işlemi için yetkiniz bulunmuyor.");}
  catch(UnauthorizedAccessException){return Results.Problem(statusCode:403,title:"Bu işlem için yönetici yetkisi gerekir.");}
  catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,title:"Önce şirket seçin.");}
  catch(SqlException exception){return Results.Problem(statusCode:503,title:$"Cari hareket işlemi tamamlanamadı (SQL {exception.Number}). İşlem geri alındı.");}
 }
}

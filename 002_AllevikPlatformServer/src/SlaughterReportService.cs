/*
 * Serves slaughter report options and print data, gating every real query on the signed-in user's
 * company access and read permission for the report's program. Options and Print both resolve
 * customer access and the user's hide-empty flag, then open a company connection and pass them to
 * SlaughterReportStore. In demo mode, options return empty lists and real reports are refused. Map
 * exposes the options endpoint and turns known exceptions into HTTP problem responses.
 */
namespace Allevik.Platform.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

internal sealed class SlaughterReportService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration config)
{
  /// <summary>
  /// Demo applies when the database is unconfigured or Platform:ForceDemo is true.
  /// </summary>
  bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
  /// <summary>
  /// The report type is mapped to a program before the demo check. Company use and "Oku" permission
  /// are both required, and the returned customer scope then limits the store's queries.
  /// </summary>
  internal async Task<CustomerAccess> Access(int type,CancellationToken ct){var program=SlaughterReportRules.Program(type);if(Demo)throw new CardRuleException("Örnek ortamda gerçek mezbaa raporu kapalıdır.",409);await menu.YukleAsync(ct);var user=menu.AktifKullanici;if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,program))throw new ErpAccessDeniedException();return await identities.CustomerScopeAsync(user,menu.SirketNo,ct);}
  /// <summary>
  /// Reads from the system database, not the company one. No user row gives null and raises access
  /// denied; a NULL column comes back as DBNull and counts as false.
  /// </summary>
  async Task<bool> HideEmpty(CancellationToken ct){using var connection=menu.SistemBaglantisiOlustur();await connection.OpenAsync(ct);using var command=new SqlCommand("SELECT SektorelMezbaaKupeKayitBosKayitlariGoremez FROM dbo.Kullanicilar WHERE ID=@user",connection){CommandTimeout=settings.CommandTimeoutSeconds};command.Parameters.AddWithValue("@user",menu.AktifKullanici.Id);var value=await command.ExecuteScalarAsync(ct);if(value==null)throw new ErpAccessDeniedException();return value is true;}
  /// <summary>
  /// The default range is today to tomorrow in Turkey time. The demo answer skips the access check
  /// and returns empty customer and car lists.
  /// </summary>
  internal async Task<object> Options(int type,CancellationToken ct){var title=SlaughterReportRules.Title(type);var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time"));var states=new{general=SlaughterReportRules.GeneralNames,offal=SlaughterReportRules.OffalNames,animal=SlaughterReportRules.AnimalGroupNames};if(Demo)return new{title,defaultStart=today,defaultEnd=today.AddDays(1),demo=true,states,options=new{customers=Array.Empty<object>(),cars=Array.Empty<object>()}};var access=await Access(type,ct);var hide=await HideEmpty(ct);using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return new{title,defaultStart=today,defaultEnd=today.AddDays(1),demo=false,states,options=await new SlaughterReportStore(connection,menu.SirketNo,access,hide,settings.CommandTimeoutSeconds).Options(type,ct)};}
  /// <summary>
  /// The filter is validated before any permission or database call.
  /// </summary>
  internal async Task<ReportDataSnapshot> Print(ReportPrintFilter filter,CancellationToken ct){SlaughterReportRules.Validate(filter);var access=await Access(filter.Type,ct);var hide=await HideEmpty(ct);using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return await new SlaughterReportStore(connection,menu.SirketNo,access,hide,settings.CommandTimeoutSeconds).Print(filter.Type,filter.Slaughter,ct);}
  /// <summary>
  /// Argument errors map to 400, rule errors to their own status, access denial to 403, missing
  /// company selection to 409, and SQL failures to 503 with the error number.
  /// </summary>
  internal static void Map(WebApplication app){app.MapGet("/api/sectoral/slaughter/reports/{type:int}/options",async(int type,SlaughterReportService service,CancellationToken ct)=>{try{return Results.Json(await service.Options(type,ct),ErpDecimalJson.Api);}catch(ArgumentException error){return Results.Problem(detail:error.Message,statusCode:400);}catch(CardRuleException error){return Results.Problem(detail:error.Message,statusCode:error.Status);}catch(ErpAccessDeniedException){return Results.Problem(detail:"Mezbaa raporu için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(detail:"Önce şirket seçin.",statusCode:409);}catch(SqlException error){return Results.Problem(detail:$"Web App · Mezbaa rapor seçenekleri alınamadı (SQL {error.Number}).",statusCode:503);}});} 
}

/*
 * Records which catalog screen a user opened from the dashboard, keeping recent-usage rows per
 * user in the system database. Map's POST endpoint passes the body to Save. Save skips demo or
 * unconfigured setups, resolves the screen through Resolve, checks the scope against the loaded
 * menu, then runs UsageSql in one serializable transaction. Map turns the exceptions into status
 * codes.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed record DashboardUsage(string Program, string Scope, string? Code = null);
internal sealed class DashboardUsageService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, NavigationCatalog catalog)
{
 /// <summary>
 /// Upserts the user's row under key-range locks so concurrent saves cannot both insert. It then
 /// deletes rows past the 25 newest per user, ordered by time and then Id; a 26th screen drops the
 /// oldest.
 /// </summary>
 internal const string UsageSql = "IF EXISTS(SELECT 1 FROM dbo.Sonkullaninanlar WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND NameProgram=@program)\r\n  UPDATE dbo.Sonkullaninanlar SET KullanimTarihi=@now WHERE KullaniciId=@user AND NameProgram=@program\r\nELSE INSERT dbo.Sonkullaninanlar(Name,NameProgram,ModuleNo,GrupAdi,Dasboard,KullaniciId,KullanimTarihi) VALUES(@program,@program,@code,@group,0,@user,@now);\r\n;WITH excess AS(SELECT Id,ROW_NUMBER() OVER(ORDER BY KullanimTarihi DESC,Id DESC) rn FROM dbo.Sonkullaninanlar WHERE KullaniciId=@user)\r\nDELETE FROM excess WHERE rn>25;";
 internal async Task Save(DashboardUsage input, CancellationToken ct)
 {
  if(!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo")) return;
  var (program,code,group)=Resolve(catalog,input);
  // Scope must equal the loaded user and company ids joined by a colon, e.g. "7:3", or Map answers
  // 403.
  await menu.YukleAsync(ct);if(input.Scope!=$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}")throw new ErpAccessDeniedException();
  // CustomersAsync's result is discarded; an exception from it aborts the save before any
  // connection opens.
  await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,code);await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  await using var q=new SqlCommand(UsageSql,c,tx){CommandTimeout=settings.CommandTimeoutSeconds};
  q.Parameters.Add("@user",SqlDbType.Int).Value=menu.AktifKullanici.Id;q.Parameters.Add("@program",SqlDbType.NVarChar,250).Value=program;
  q.Parameters.Add("@code",SqlDbType.NVarChar,50).Value=code;q.Parameters.Add("@group",SqlDbType.NVarChar,100).Value=group;
  // Stored as Turkey wall-clock time with kind Unspecified, since a DateTime column holds no
  // offset.
  q.Parameters.Add("@now",SqlDbType.DateTime).Value=DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Turkey Standard Time").DateTime,DateTimeKind.Unspecified);
  await q.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);
 }
 internal static (string Program,string Code,string Group) Resolve(NavigationCatalog catalog,DashboardUsage input)
 {
  if(string.IsNullOrWhiteSpace(input.Program)||input.Program.Length>250||input.Code?.Length>50)throw new ArgumentException("Web ekranı bulunamadı.");
  // Flattens top-level and folder items of every module, tagged with the module name, keeping only
  // matching codes when a code is given.
  var rows=catalog.Modules.SelectMany(m=>m.Items.Concat(m.Folders.SelectMany(f=>f.Items)).Select(i=>(i,Module:m.Name))).Where(e=>string.IsNullOrEmpty(input.Code)||e.i.Code==input.Code).ToArray();
  var row=rows.FirstOrDefault(e=>e.i.Name==input.Program);
  // With code "C1" and no name match, a single C1 item still resolves; two candidates do not.
  if(row.i==null&&!string.IsNullOrEmpty(input.Code)&&rows.Length==1)row=rows[0];
  return row.i is null?throw new ArgumentException("Menü kataloğunda ekran bulunamadı."):(row.i.Name,row.i.Code,row.Module);
 }
 internal static void Map(WebApplication app)=>app.MapPost("/api/dashboard-usage",async(DashboardUsage input,DashboardUsageService service,CancellationToken ct)=>{try{await service.Save(input,ct);return Results.NoContent();}catch(ArgumentException e){return Results.BadRequest(new{error=e.Message});}catch(ErpAccessDeniedException){return Results.StatusCode(403);}catch(CompanySelectionRequiredException){return Results.StatusCode(409);}catch(SqlException e){return Results.Problem(title:$"Son kullanım kaydedilemedi (SQL {e.Number}).",statusCode:503);}});
}

/*
 * Checks the caller's report rights, then reads sales lines company by company from the store and
 * combines them with ConsolidatedSalesRules. Demand, run before any database work, loads the menu,
 * resolves customer access for the active company and reads the user's row from dbo.Kullanicilar.
 * Report validates the filter, refuses demo mode, maps each requested company ID to an allowed
 * company and builds a JSON list of excluded identity numbers. It then reads each company in turn
 * and calculates one result from all the lines.
 */
using System.Data;using System.Text.Json;using Microsoft.Data.SqlClient;using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed class ConsolidatedSalesService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration configuration,ConsolidatedSalesStore store){
 /// <summary>
 /// Demo mode applies when database settings are not configured or the Platform:ForceDemo setting
 /// is true.
 /// </summary>
 bool Demo=>!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// Access is denied unless exactly one user row matches. Non-admins are also denied when the row's
 /// flag column is true. The customer lookup result is discarded, so only its exceptions affect the
 /// outcome.
 /// </summary>
 async Task Demand(CancellationToken ct){await menu.YukleAsync(ct);await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"24-2-6");using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);var r=await SqlRowReader.Read(c,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id));if(r.Count!=1||(!menu.AktifKullanici.Admin&&r[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true))throw new ErpAccessDeniedException();}
 /// <summary>
 /// In demo mode an empty company list is returned without calling Demand or touching the database.
 /// </summary>
 internal async Task<object> Options(CancellationToken ct){if(Demo)return new{demo=true,companies=Array.Empty<object>(),selectedCompanyId=0,isAdmin=false,canReadHidden=false};await Demand(ct);var allowed=await menu.YetkiliSirketlerAsync(ct);return new{demo=false,companies=allowed,selectedCompanyId=menu.AktifSirket.Id,isAdmin=menu.AktifKullanici.Admin,canReadHidden=await SalesReportSql.AllowHidden(menu,settings.CommandTimeoutSeconds,ct)};}
 internal async Task<List<Dictionary<string,object?>>> Exclusions(CancellationToken ct){await Demand(ct);return await store.Exclusions(ct);}
 /// <summary>
 /// Saving exclusions requires an admin in addition to passing Demand.
 /// </summary>
 internal async Task<object> SaveExclusion(ConsolidatedSalesExclusion input,CancellationToken ct){await Demand(ct);if(!menu.AktifKullanici.Admin)throw new ErpAccessDeniedException();return await store.SaveExclusion(input,ct);}
 /// <summary>
 /// Each requested ID must match exactly one allowed company or access is denied. Hidden visibility
 /// needs AllowHidden to pass. Calling Exclusions runs Demand a second time. Identity values are
 /// trimmed, emptied and de-duplicated: " 12 ", "" and "12" become ["12"].
 /// </summary>
 internal async Task<object> Report(ConsolidatedSalesFilter f,CancellationToken ct){ConsolidatedSalesRules.Validate(f);if(Demo)throw new CardRuleException("Örnek ortamda gerçek konsolide rapor üretilemez.",409);await Demand(ct);var allowed=await menu.YetkiliSirketlerAsync(ct);var selected=f.Companies.Select(id=>allowed.SingleOrDefault(x=>x.Id==id)??throw new ErpAccessDeniedException()).ToArray();bool hidden=await SalesReportSql.AllowHidden(menu,settings.CommandTimeoutSeconds,ct);if(!hidden&&f.Visibility=="hidden")throw new ErpAccessDeniedException();var exclusions=await Exclusions(ct);string excludedJson=JsonSerializer.Serialize(exclusions.Select(x=>(Convert.ToString(x["KimlikNo"])??"").Trim()).Where(x=>x.Length>0).Distinct());
 // Customer access is looked up again for each company by its code, and lines are appended in the
 // order the companies were requested.
 var lines=new List<ConsolidatedSalesLine>();foreach(var company in selected){var access=await identities.CustomersAsync(menu.AktifKullanici,company.Code,ct,"24-2-6");lines.AddRange(await store.Read(f,company,access,hidden,excludedJson,ct));}
 // The timestamp is taken after all companies have been read.
 return new{result=ConsolidatedSalesRules.Calculate(lines),generatedAtUtc=DateTimeOffset.UtcNow,companies=selected.Select(x=>new{x.Code,x.Name}),note="Salt okunur rapor. Şirketler sırasıyla okunur; şirketler arası ortak anlık görüntü garantisi yoktur. Cari/ürün/belge listeleri net ciroya göre ilk 100 kayıttır."};
}}
internal sealed record ConsolidatedSalesExclusion(int Id,string Identity,string Description);

/*
 * Serves the CRM visit screen. Options returns the salespeople list and the "visits" entry from
 * crm-catalog.json. Read checks the date range, loads visit data through CrmVisitStore, and passes
 * it to CrmVisitRules for report rows and customers not visited. Both methods demand read
 * permission first. In demo mode the database is skipped.
 */
using Microsoft.AspNetCore.Hosting;
using Allevik.Platform.Application;
using static Allevik.Platform.Server.CrmReportDataReader;
namespace Allevik.Platform.Server;
internal sealed record CrmVisitQuery(DateTime From,DateTime To,int SalespersonId=0,bool RouteMode=false);
internal sealed class CrmVisitService(FormMenu menu,CrmAccess access,ErpDatabaseSettings settings,IWebHostEnvironment environment)
{FormMenu menu=menu;CrmAccess access=access;ErpDatabaseSettings settings=settings;IWebHostEnvironment environment=environment;
 /// <summary>
 /// In demo mode no connection is opened and the people list stays empty.
 /// </summary>
 internal async Task<object> Options(CancellationToken ct){await access.Demand("26-3-1","Oku",ct);var people=new List<Dictionary<string,object?>>();if(!access.Demo){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);people=await SqlRowReader.Read(c,null,"SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));}
 // Single throws unless exactly one catalog entry has kind "visits". Clone keeps the element
 // usable after the JsonDocument is disposed.
 using var catalog=System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(environment.ContentRootPath,"Configuration","crm-catalog.json"),ct));return new{people,kind=catalog.RootElement.GetProperty("catalog").EnumerateArray().Single(m=>m.GetProperty("kind").GetString()=="visits").Clone(),access.Demo};}
 internal async Task<object> Read(CrmVisitQuery input,CancellationToken ct)
 {await access.Demand("26-3-1","Oku",ct);if(input.From.Date>input.To.Date||input.From.Year<1753||input.To.Date>=DateTime.MaxValue.Date||input.SalespersonId<0)throw new ArgumentException("Tarih aralığı veya Satış Tems(Plasiyer) seçimi geçersiz.");var from=input.From.Date;var to=input.To.Date.AddHours(23).AddMinutes(59).AddSeconds(59);var d=new CrmVisitData();if(!access.Demo){var customers=await access.Customers(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);d=await new CrmVisitStore(c,menu.SirketNo,settings.CommandTimeoutSeconds,customers).Read(from,to,input.SalespersonId,ct);}
 // A null company number is passed to the rules as an empty string.
 var rules=new CrmVisitRules(d,menu.SirketNo??"");return new{rows=rules.RaporSatirlariniGetir(from,to,input.SalespersonId,input.RouteMode).OrderBy(r=>r.TarihSaat).ToArray(),missing=rules.ZiyaretEdilmeyenleriGetir(from,to,input.SalespersonId),access.Demo};}
}

/*
 * Serves CRM history for the current company. Options returns the salesperson list for the filter,
 * and Read validates a query and returns either a flow view or a daily cumulative view built by
 * CrmHistoryRules. Both first demand the "26-3-2" "Oku" permission. In demo mode neither opens a
 * database connection; Read then passes empty CrmHistoryData to the rules.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using static Allevik.Platform.Application.CrmHistoryRules;
namespace Allevik.Platform.Server;
internal sealed record CrmHistoryQuery(DateTime From,DateTime To,string Mode="customer",
 int CustomerId=0,int SalespersonId=0,bool Daily=false);
internal sealed class CrmHistoryService(FormMenu menu,CrmAccess access,ErpDatabaseSettings settings){
 internal async Task<object> Options(CancellationToken ct){
  await access.Demand("26-3-2","Oku",ct);
  var values=new List<Dictionary<string,object?>>();
  if(!access.Demo)using(SqlConnection c=menu.SirketBaglantisiOlustur()){
   await c.OpenAsync(ct);
   values=await SqlRowReader.Read(c,null,
    "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu",
    settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
  }
  return new{data=values,demo=access.Demo};
 }
 internal async Task<object> Read(CrmHistoryQuery input,CancellationToken ct){
  await access.Demand("26-3-2","Oku",ct);
  if(input.Mode is not("customer" or "salesperson" or "cumulative"))
   throw new ArgumentException("History filtre modu geçersiz.");
  // The range may not run backwards or exceed 366 days: 2024-01-01 to 2025-01-02 is 367 days and
  // is rejected. A From year before 1753, the lower bound of SQL Server datetime, is also
  // rejected.
  if(input.To.Date<input.From.Date || (input.To.Date-input.From.Date).TotalDays>366 ||
   input.To.Date>=DateTime.MaxValue.Date || input.From.Year<1753)
   throw new ArgumentException("Tarih aralığı en fazla 1 yıl olabilir.");
  if(input.Mode=="customer" && input.CustomerId<=0)throw new ArgumentException("Cari bazlı görünüm için bir cari seçin.");
  if(input.Mode=="salesperson" && input.SalespersonId<=0)throw new ArgumentException("Satış Tems(Plasiyer) seçin.");
  // Only the id that belongs to the chosen mode is set and the other stays null; at most 120
  // records are requested.
  var query=new CrmHistoryRules.CrmHistorySorguParametreleri{
   CariId=input.Mode=="customer"?input.CustomerId:null,
   PlasiyerId=input.Mode=="salesperson"?input.SalespersonId:null,
   Kumule=input.Mode=="cumulative",Baslangic=input.From,Bitis=input.To,MaxKayit=120};
  CrmHistoryData data=new();
  if(!access.Demo){
   // Customer rights are loaded before the connection opens and are passed to the store, which
   // applies them while reading.
   var rights=await access.Customers(ct);
   using(SqlConnection c=menu.SirketBaglantisiOlustur()){
    await c.OpenAsync(ct);
    data=await new CrmHistoryStore(c,menu.SirketNo,settings.CommandTimeoutSeconds,rights).Read(query,input.Daily,ct);
   }
  }
  var rules=new CrmHistoryRules(data,menu.SirketNo??"");
  // Daily selects the daily cumulative view; otherwise the flow view is returned, and the
  // chronological flag tells the client which one it got.
  return input.Daily
   ? new{chronological=true,data=rules.GunlukKumuleGetir(query),demo=access.Demo}
   : new{chronological=false,data=rules.AkisGetir(query),demo=access.Demo};
 }
}

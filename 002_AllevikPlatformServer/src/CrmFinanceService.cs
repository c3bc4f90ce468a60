/*
 * Serves the CRM payment/collection action screen under program 26-1-3. Every public method goes
 * through Run, which checks the read right and then the operation's own right, refuses demo mode,
 * loads the user's customer access, and opens a company connection for a CrmFinanceStore that does
 * the work. In demo mode List returns an empty list before reaching Run, so the screen can open
 * without a database. CrmRecords holds the form field definitions and turns a save request into
 * the column values written, and CustomerContactStore renders a row as text.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
/// <summary>
/// An Id of 0 marks a new action, and Save picks Ekle or Duzenle from it.
/// </summary>
internal sealed record CrmSave(int Id,string Version,int CariId,DateTime Tarih,DateTime? PlanTarihi,decimal Tutar,
 string? AksiyonTipAciklamasi,string? Aciklama);
internal sealed record CrmCommand(int Id,string Version);
internal sealed record CrmMessage(int Id,string Version,string Text);
/// <summary>Cari ödeme/tahsilat aksiyonları: yetki 26-1-3, demo modunda boş liste.</summary>
internal sealed class CrmFinanceService(FormMenu menu,CrmAccess access,ErpDatabaseSettings settings){
 const string Program="26-1-3";
 async Task<T> Run<T>(string operation,Func<CrmFinanceStore,Task<T>> work,CancellationToken ct){
  // Oku is always demanded, so a write needs both the read right and its own right. In demo mode
  // Demand returns without checking, and the next line throws.
  await access.Demand(Program,"Oku",ct);if(operation!="Oku")await access.Demand(Program,operation,ct);
  // Demo mode never opens a connection; writes are refused there.
  if(access.Demo)throw new CardRuleException("Örnek ortamda CRM finans kaydı yapılamaz.",409);
  // The customer access is loaded before the connection opens and is handed to the store together
  // with the company and the timeout.
  var rights=await access.Customers(ct);
  // The connection is disposed when Run returns, after the work has finished, so the store is only
  // good inside the callback.
  await using SqlConnection c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  return await work(new CrmFinanceStore(c,menu.SirketNo,settings.CommandTimeoutSeconds,rights));
 }
 internal async Task<object?> List(CancellationToken ct){
  // In demo mode the read demand passes without a check, and demo=true lets the client tell this
  // empty list from a real one.
  if(access.Demo){await access.Demand(Program,"Oku",ct);return new{data=Array.Empty<object>(),demo=true};}
  return new{data=await Run("Oku",s=>s.List(ct),ct),demo=false};
 }
 internal async Task<object?> Card(int id,CancellationToken ct)=>await Run("Oku",s=>s.Card(id,ct),ct);
 /// <summary>
 /// AktifKullanici is read only inside the callback, after Run's demand and Customers have loaded
 /// the menu.
 /// </summary>
 internal async Task<object?> Save(CrmSave input,CancellationToken ct)=>new{id=await Run(input.Id==0?"Ekle":"Duzenle",
  s=>s.Save(input,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,ct),ct)};
 internal async Task<object?> Delete(CrmCommand input,CancellationToken ct)=>await Run("Cikar",async s=>{
  await s.Delete(input,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,ct);return new{id=input.Id};},ct);
 /// <summary>
 /// Any message operation under a parent action counts as editing that action, so it needs Duzenle.
 /// </summary>
 internal async Task<object?> Message(int parent,string operation,CrmMessage input,CancellationToken ct)=>await Run("Duzenle",async s=>{
  await s.Message(parent,input,operation,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,ct);return new{parent};},ct);
}
/// <summary>The form fields of a payment/collection action and the values a save writes.</summary>
internal static class CrmRecords{
 internal static readonly object[] FinanceFields=[
  new{key="CariId",label="Cari",type="customer",required=true},new{key="Tarih",label="Tarih",type="dateTime",required=true},
  new{key="PlanTarihi",label="Plan Tarihi",type="date",required=false},new{key="AksiyonTipAciklamasi",label="Aksiyon Tipi",type="string",required=false},
  new{key="Tutar",label="Tutar",type="decimal",required=true},new{key="Aciklama",label="Açıklama",type="text",required=false}];
 internal static Dictionary<string,object?> FinanceValues(CrmSave input){
  // Dates before 1753 are refused because SQL Server datetime starts in that year. A zero Tutar
  // passes and a negative one does not, and Id must be 0 or more.
  if(input is null||input.Id<0||input.CariId<=0||input.Tutar<0||input.Tarih.Year<1753||input.PlanTarihi?.Year<1753)
   throw new ArgumentException("Aksiyon bilgileri geçersiz.");
  // PlanTarihi keeps only its date part while Tarih keeps its time. Text fields are trimmed, and
  // null stays null.
  return new(){["CariId"]=input.CariId,["Tarih"]=input.Tarih,["PlanTarihi"]=input.PlanTarihi?.Date,["Tutar"]=input.Tutar,
   ["AksiyonTipAciklamasi"]=input.AksiyonTipAciklamasi?.Trim(),["Aciklama"]=input.Aciklama?.Trim()};
 }
}
/// <summary>Customer contact record values as the form shows them.</summary>
internal static class CustomerContactStore{
 /// <summary>Every value becomes text: dates as ISO, numbers in the invariant culture, null as empty.</summary>
 internal static Dictionary<string,object?> Text(Dictionary<string,object?> row)=>row.ToDictionary(p=>p.Key,p=>(object?)(p.Value switch{
  null or DBNull=>"",DateTime d=>d.ToString("yyyy-MM-ddTHH:mm:ss"),IFormattable f=>f.ToString(null,System.Globalization.CultureInfo.InvariantCulture),var v=>v.ToString()}));
}

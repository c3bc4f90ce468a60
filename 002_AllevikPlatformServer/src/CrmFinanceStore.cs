/*
 * Reads and changes a company's payment and collection actions and the messages attached to each
 * one. Every path that touches a single action first loads it for this company and checks its
 * customer with CrmCustomerScope.Allows, and throws ErpAccessDeniedException if either check
 * fails. Each write opens a serializable transaction in which the reads take UPDLOCK,HOLDLOCK. It
 * then compares the client's version with CardRecordValues.Version of the locked row, writes, logs
 * through ErpBusinessLog and commits. Card builds the form payload, including the versions that
 * later Save, Delete and Message calls must send back.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
/// <summary>Cari ödeme/tahsilat aksiyonu ve altında çok mesaj.</summary>
sealed class CrmFinanceStore(SqlConnection connection,string company,
 int timeout,CustomerAccess access){
 const string Table="CariOdemeTahsilatAksiyonlari",Messages="CariOdemeTahsilatAksiyonDetaylari";
 /// <summary>
 /// Runs SQL on this store's connection and timeout. A null tx means the read happens outside any
 /// transaction and takes no locks.
 /// </summary>
 Task<List<Dictionary<string,object?>>> Rows(
  SqlTransaction? tx,string sql,CancellationToken ct,
  params (string,object?)[] args)=>
  SqlRowReader.Read(connection,tx,sql,timeout,ct,args);
 internal async Task<List<Dictionary<string,object?>>> List(CancellationToken ct){
  var rows=await Rows(null,"SELECT a.*,c.Kodu CariKodu,c.Adi CariAdi,"+
   "c.YetkiKodu,c.BolumKodu,c.Turu FROM dbo.CariOdemeTahsilatAksiyonlari a "+
   "INNER JOIN dbo.Cariler c ON c.CariId=a.CariId AND c.SirketKodu=a.SirketKodu "+
   "WHERE a.SirketKodu=@company ORDER BY a.Id DESC",ct,("@company",company));
  // Keeps only the actions whose customer passes the access scope; the joined customer columns
  // exist just for this filter.
  rows=[..rows.Where(r=>CrmCustomerScope.Allows(r,access))];
  // The scope columns are removed only after filtering, so the list never returns them; a
  // lowercase id copy of Id is added.
  foreach(var r in rows){r.Remove("YetkiKodu");r.Remove("BolumKodu");r.Remove("Turu");r["id"]=r["Id"];
   // Tutar becomes an invariant-culture string, so 12.5 is returned as "12.5" whatever the server
   // culture.
   r["Tutar"]=Convert.ToString(r["Tutar"],System.Globalization.CultureInfo.InvariantCulture);}
  return rows;
 }
 /// <summary>
 /// Lock hints are added only inside a transaction, so the row stays locked until commit. An id
 /// that is missing or belongs to another company gives the same access error as a forbidden
 /// customer.
 /// </summary>
 async Task<Dictionary<string,object?>> Open(int id,SqlTransaction? tx,CancellationToken ct){
  var rows=await Rows(tx,$"SELECT * FROM dbo.{Table} "+
   (tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE Id=@id AND SirketKodu=@company",
   ct,("@id",id),("@company",company));
  var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
  await Customer(Convert.ToInt32(row["CariId"]),tx,ct);return row;
 }
 async Task Customer(int id,SqlTransaction? tx,CancellationToken ct){
  var rows=await Rows(tx,"SELECT CariId,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler "+
   (tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE CariId=@id AND SirketKodu=@company",
   ct,("@id",id),("@company",company));
  var row=rows.SingleOrDefault();
  if(row==null||!CrmCustomerScope.Allows(row,access))throw new ErpAccessDeniedException();
 }
 internal async Task<object> Card(int id,CancellationToken ct){
  if(id<0)throw new ArgumentException("Aksiyon kimliği geçersiz.");
  // An id of 0 means a new, empty card with no database read.
  var row=id==0?new Dictionary<string,object?>():await Open(id,null,ct);
  var values=CustomerContactStore.Text(row);
  // New-card defaults are the current time cut to the minute, today as the plan date, amount "0"
  // and type "Tahsilat".
  if(id==0){values["Tarih"]=DateTime.Now.ToString("yyyy-MM-ddTHH:mm:00");
   values["PlanTarihi"]=DateTime.Today.ToString("yyyy-MM-dd");values["Tutar"]="0";values["AksiyonTipAciklamasi"]="Tahsilat";}
  else values["Tarih"]=row["Tarih"]is DateTime d?d.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF"):"";
  var messages=id==0?new List<Dictionary<string,object?>>():await MessageList(id,null,ct);
  var cards=messages.Select(m=>new{record=m,version=CardRecordValues.Version(m)}).ToArray();
  // messageVersion is the version of an empty row, which is what Check compares against when a new
  // message (id 0) is posted.
  return new{id,record=values,version=CardRecordValues.Version(row),
   fields=CrmRecords.FinanceFields,messages=cards,
   messageVersion=CardRecordValues.Version(new Dictionary<string,object?>())};
 }
 Task<List<Dictionary<string,object?>>> MessageList(int id,SqlTransaction? tx,
  CancellationToken ct)=>Rows(tx,$"SELECT * FROM dbo.{Messages} "+
   (tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+
   " WHERE OdemeTahsilatAksiyonId=@id ORDER BY Tarih,Id",ct,("@id",id));
 internal async Task<int> Save(CrmSave input,int user,string name,CancellationToken ct){
  // The customer check uses the submitted CariId, so an action cannot be saved under a customer
  // outside the caller's scope. A new action is checked against an empty row's version.
  var values=CrmRecords.FinanceValues(input);await using SqlTransaction tx=(SqlTransaction)
   await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  var row=input.Id==0?new Dictionary<string,object?>():await Open(input.Id,tx,ct);
  Check(row,input.Version);await Customer(Convert.ToInt32(values["CariId"]),tx,ct);
  values["SirketKodu"]=company;values[input.Id==0?"EkleyenKullaniciAdi":"DuzenleyenKullaniciAdi"]=name+" · Web App";
  values[input.Id==0?"EklemeZamani":"DuzenlemeZamani"]=DateTime.Now;
  // Validation gets the live table schema and whether this is an insert; Write returns the new or
  // existing Id.
  SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Table,timeout,ct),values,input.Id==0);
  int id=await SqlRecordWriter.Write(connection,tx,Table,"Id",input.Id,values,timeout,ct);
  await Log(tx,id,user,name,"Cari Finans Aksiyonu",input.Id==0,false,ct);await tx.CommitAsync(ct);return id;
 }
 internal async Task Delete(CrmCommand input,int user,string name,CancellationToken ct){
  if(input.Id<=0)throw new ArgumentException("Silinecek aksiyon seçin.");
  await using SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // The action's messages are deleted before the action itself, in the same locked transaction.
  Check(await Open(input.Id,tx,ct),input.Version);await Rows(tx,$"DELETE dbo.{Messages} WHERE OdemeTahsilatAksiyonId=@id; "+
   $"DELETE dbo.{Table} WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",company));
  await Log(tx,input.Id,user,name,"Cari Finans Aksiyonu silindi",false,true,ct);await tx.CommitAsync(ct);
 }
 /// <summary>parent=aksiyon id; id=0 yeni, pozitif=güncelle. operation=save/delete.</summary>
 internal async Task Message(int parent,CrmMessage input,string operation,int user,string name,CancellationToken ct)
 {
  if(parent<=0||input.Id<0||operation is not("save"or"delete"))
   throw new ArgumentException("Mesaj isteği geçersiz.");
  if(operation=="save"&&string.IsNullOrWhiteSpace(input.Text))throw new ArgumentException("Mesaj boş olamaz.");
  await using SqlTransaction tx=(SqlTransaction)
   await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // Loading the parent locks it and checks its customer before any message is read or changed.
  await Open(parent,tx,ct);
  // Yeni mesaj id=0; mevcut version ise parent aksiyon id'sine değil messageVersion'a bakar.
  var row=input.Id==0?new Dictionary<string,object?>():(await MessageList(parent,tx,ct))
   .SingleOrDefault(r=>Convert.ToInt32(r["Id"])==input.Id)??
   throw new ErpAccessDeniedException();
  // A missing message id throws access denied before the version check; a new message must carry
  // the empty-row version.
  Check(row,input.Version);int id=input.Id;
  if(operation=="delete"){
   if(id<=0)throw new ArgumentException("Silinecek mesaj seçin.");
   await Rows(tx,$"DELETE dbo.{Messages} WHERE Id=@id AND OdemeTahsilatAksiyonId=@parent",
    ct,("@id",id),("@parent",parent));
  } else {
   // An update changes only Aciklama. The parent link, date and user name are set only on insert.
   var values=new Dictionary<string,object?>{["Aciklama"]=input.Text.Trim()};
   if(id==0){values["OdemeTahsilatAksiyonId"]=parent;values["Tarih"]=DateTime.Now;values["KullaniciAdi"]=name+" · Web App";}
   SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Messages,timeout,ct),values,id==0);
   id=await SqlRecordWriter.Write(connection,tx,Messages,"Id",id,values,timeout,ct);
  }
  await Log(tx,id,user,name,"Cari Finans Mesaj Aksiyonu",input.Id==0,operation=="delete",ct);await tx.CommitAsync(ct);
 }
 /// <summary>
 /// A version mismatch means the row changed since it was opened and raises a 409 rule error.
 /// </summary>
 static void Check(Dictionary<string,object?> row,string version)
  {if(CardRecordValues.Version(row)!=version)throw new CardRuleException("Kayıt değişti. Yeniden açın.",409);}
 Task Log(SqlTransaction tx,int id,int user,string name,string title,
  bool added,bool deleted,CancellationToken ct)=>ErpBusinessLog.Write(
  connection,tx,timeout,company,user,name,1,
  1,id,title,added,ct,deleted);
}

/*
 * Serves the mobile order-approval and collection screens from SQL Server, with queries scoped to
 * one company and the caller's allowed departments. Orders are listed, opened and approved. The
 * open path returns a version token that Approve recomputes inside a serializable transaction and
 * compares, so an order, warning or line that changed in between is rejected. Collection batches
 * get the same version check per receipt before their transfer mark is reset or their lines or
 * headers are deleted. Every write runs in one transaction, so any exception before commit
 * discards the whole batch.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;
internal sealed partial class MobileFieldStore(SqlConnection c,string? co,string department,int commandTimeout,CustomerAccess? access=null,string? company=null,Func<string,CancellationToken,Task<MobileReportDatabase>>? reports=null) {
/// <summary>
/// Order type filtered on b.Turu by every approval query; 80 unless set.
/// </summary>
internal int ApprovalType{get;set;}=80;
internal static string WarningSummary(IEnumerable<string> details)=>OrderControlStore.WarningSummary(details);
/// <summary>
/// Appends a department filter to CustomerScope("c") unless access is unrestricted, doubling single
/// quotes in each code. An empty department list yields IN(NULL), which matches no order. Needs
/// access to be set.
/// </summary>
internal string OrderScope()=>CustomerScope("c")+(access!.Unrestricted?"":" AND b.BolumKodu IN("+(access.Departments.Count==0?"NULL":string.Join(',',access.Departments.Select(s=>"N'"+s.Replace("'","''")+"'")))+")");
internal async Task<List<Dictionary<string,object?>>> Approvals(bool pending,bool allRequired,bool hidePrices,CancellationToken ct,bool recalculate=false){
// When @pending=1 only unapproved orders remain (NULL Onaylandi counts as 0), further narrowed to
// those marked OnayGerekli or type 2 mobile orders unless @all=1. Orders whose department row is
// missing from Bolumler are always excluded.
var rows=await Rows("SELECT b.SiparisId,b.Tarih,b.No,b.CariId,b.BelgeNo,b.Brut,b.Durumu,b.Durumu DurumKodu,b.EkKdv,b.GenelToplam,b.Isk,b.Kdv,b.Masraf,b.Net,b.Ozelkod,b.Turu,b.SirketKodu,b.BolumKodu,b.DovizKuru,b.DovizTuru,b.DovizGenelToplam,b.IstenilenTeslimTarihi,b.GerceklesmeDurumu,b.YazdirlimaSayisi,b.MobilSistemeGelisTarihi,b.OnayGerekli,b.Onaylandi,b.MobilSiparis,b.Onaylayan,b.YazdirmaZamani,b.MiktarHacimDs,b.MiktarBrutKg,c.Kodu CariKodu,c.Adi CariAdi,c.Il,c.Ilce,p.Adi PlasiyerAdi,(SELECT TOP(1) Adi FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu) Bolum,(SELECT TOP(1) Adi FROM dbo.CariSube sb WHERE sb.SirketKodu=b.SirketKodu AND sb.CariSubeId=b.CariSubeId) Sube,(SELECT TOP(1) MerkezBankasıKodu FROM dbo.Dovizturleri dv WHERE dv.DovizTuru=b.DovizTuru) DovizTuruYazi FROM dbo.Siparisler b JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=b.PlasiyerId AND p.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.Turu=@approvalType AND b.Durumu=0 AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu) AND "+OrderScope()+" AND (@pending=0 OR (ISNULL(b.Onaylandi,0)=0 AND (@all=1 OR b.OnayGerekli=1 OR (b.Turu=2 AND b.MobilSiparis=1)))) ORDER BY b.SiparisId",null,ct,("@company",co),("@approvalType",ApprovalType),("@pending",pending),("@all",allRequired));
// Replaces the stored volume and weight with sums of MobileFieldSales.Measure over each detail
// line, one extra query per order.
if(recalculate)foreach(var row in rows){var d=await Rows("SELECT d.AnaMiktari,m.OlcuBrm,m.Brm1Hacim,m.Yukseklik,m.En,m.Boy,m.Brm2Carpan,m.Brm1BrutKg,m.Brm2BrutKg FROM dbo.SiparisDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.SiparisId=@id",null,ct,("@id",row["SiparisId"]),("@company",co));decimal volume=0,weight=0;foreach(var x in d){var (v,w)=Allevik.Platform.Application.MobileFieldSales.Measure(new(Convert.ToDecimal(x["AnaMiktari"]),Convert.ToString(x["OlcuBrm"])!,Convert.ToDecimal(x["Brm1Hacim"]),Convert.ToDecimal(x["Yukseklik"]),Convert.ToDecimal(x["En"]),Convert.ToDecimal(x["Boy"]),Convert.ToDecimal(x["Brm2Carpan"]),Convert.ToDecimal(x["Brm1BrutKg"]),Convert.ToDecimal(x["Brm2BrutKg"])));volume+=v;weight+=w;}row["MiktarHacimDs"]=volume;row["MiktarBrutKg"]=weight;}
// Nulls header money columns after any recalculation, so totals never reach the caller.
if(hidePrices)foreach(var row in rows)foreach(var k in new[]{"GenelToplam","Brut","Net","Isk","Kdv","EkKdv","Masraf","DovizKuru","DovizGenelToplam"})row[k]=null;
return rows;
}
/// <summary>
/// Under a transaction the UPDLOCK,HOLDLOCK hint keeps the header locked until commit. A missing
/// order and an out-of-scope order both raise ErpAccessDeniedException.
/// </summary>
internal async Task<Dictionary<string,object?>> ApprovalRow(int id,SqlTransaction? t,CancellationToken ct){var rows=await Rows("SELECT b.* FROM dbo.Siparisler b "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.SiparisId=@id AND b.Turu=@approvalType AND b.Durumu=0 AND "+OrderScope(),t,ct,("@company",co),("@approvalType",ApprovalType),("@id",id));return rows.SingleOrDefault()??throw new ErpAccessDeniedException();}
internal Task<List<Dictionary<string,object?>>> Warnings(int id,SqlTransaction? t,CancellationToken ct)=>Rows("SELECT * FROM dbo.SiparisUyarilari WHERE SiparisId=@id ORDER BY Id",t,ct,("@id",id));
/// <summary>
/// Copies the header columns and adds one entry per warning and per line, keyed by their ids, each
/// holding that record's own version. The token therefore covers all three tables, and Approve
/// compares against it.
/// </summary>
internal async Task<string> ApprovalVersion(int id,SqlTransaction? t,CancellationToken ct){var row=await ApprovalRow(id,t,ct);var graph=new Dictionary<string,object?>(row);foreach(var d in await Warnings(id,t,ct))graph["warning:"+d["Id"]]=Allevik.Platform.Application.CardRecordValues.Version(d);foreach(var d in await Rows("SELECT * FROM dbo.SiparisDetaylari WHERE SiparisId=@id ORDER BY ID",t,ct,("@id",id)))graph["line:"+d["ID"]]=Allevik.Platform.Application.CardRecordValues.Version(d);return Allevik.Platform.Application.CardRecordValues.Version(graph);}
/// <summary>
/// Unit prices divide by AnaMiktari only when it is positive, otherwise by 1: Net 100 with
/// AnaMiktari 4 gives 25, with AnaMiktari 0 gives 100.
/// </summary>
internal async Task<object> Approval(int id,bool hidePrices,CancellationToken ct){using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);var row=await ApprovalRow(id,t,ct);var details=await Rows("SELECT d.ID,d.MalzemeId,d.SiparisId,d.Aciklama,d.Miktar,d.AnaMiktari,d.Brm,d.Isk1,d.Isk2,d.Isk3,d.Isk4,d.Isk5,d.Isk6,d.Isk7,d.KdvOran,d.Kdv,d.Masraf,d.BrmFiyati,d.Brut,d.Net,d.No,d.IskTutari,d.Tarih,d.Turu,d.SirketKodu,d.BolumKodu,d.DovizKuru,d.DovizTuru,d.GenelTutar,m.Kodu,m.Adi,d.BrmFiyati*(1+d.KdvOran/100) BrmFiyatiKdvli,d.Net/CASE WHEN d.AnaMiktari>0 THEN d.AnaMiktari ELSE 1 END NetAnaBrmFiyat,d.GenelTutar/CASE WHEN d.AnaMiktari>0 THEN d.AnaMiktari ELSE 1 END NetAnaBrmFiyatKdvli,(SELECT TOP(1) OdemeKodu FROM dbo.OdemeTipleri o WHERE o.ID=d.OdemeId) Vade FROM dbo.SiparisDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.SiparisId=@id ORDER BY d.ID",t,ct,("@company",co),("@id",id));
// Keys the query does not select, such as DovizBirimFiyat, are added with a null value.
if(hidePrices)foreach(var d in details)foreach(var k in new[]{"BrmFiyati","BrmFiyatiKdvli","NetAnaBrmFiyat","NetAnaBrmFiyatKdvli","Isk1","Isk2","Isk3","Isk4","Isk5","Isk6","Isk7","IskTutari","KdvOran","Masraf","Brut","EkKdv","DovizKuru","DovizBirimFiyat","Net","Kdv","GenelTutar"})d[k]=null;
// The version is read from the database, so the nulled prices do not change it. States keeps every
// header column whose name contains "Onay" in any case.
var result=new{id,version=await ApprovalVersion(id,t,ct),details,warnings=hidePrices?new List<Dictionary<string,object?>>():await Warnings(id,t,ct),states=row.Where(p=>p.Key.Contains("Onay",StringComparison.OrdinalIgnoreCase)).ToDictionary(p=>p.Key,p=>p.Value)};
// The transaction only reads; committing it releases the locks taken by ApprovalRow.
await t.CommitAsync(ct);return result;}
internal async Task Approve(MobileApprovalInput input,int user,string name,CancellationToken ct,Func<SqlTransaction,Task>? authorize=null){using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
// The authorize callback runs here and again before commit, both times inside the same
// transaction.
if(authorize!=null)await authorize(t);
// The version is recomputed under lock and compared with the one the client received when it
// opened the order.
if(await ApprovalVersion(input.Id,t,ct)!=input.Version)throw new Allevik.Platform.Application.CardRuleException("Sipariş veya uyarıları değişti. Yeniden açın.");
var now=DateTime.Now;string stamp=name+" · Web App";
// Approves one warning of this order only, rejecting a repeat. It then rebuilds
// SonSiparisSevkEngeli from the warnings still unapproved, where NULL counts as unapproved, and
// clears it to NULL once none remain.
if(input.WarningId>0){var w=(await Warnings(input.Id,t,ct)).SingleOrDefault(w=>Convert.ToInt32(w["Id"])==input.WarningId)??throw new ErpAccessDeniedException();if(w.GetValueOrDefault("UyariOnaylandi") is bool used&&used)throw new Allevik.Platform.Application.CardRuleException("Bu uyarı zaten onaylı.");await Rows("UPDATE dbo.SiparisUyarilari SET UyariOnaylandi=1,UyariOnaylayan=@name,UyariOnayZamani=@now WHERE Id=@warning AND SiparisId=@id",t,ct,("@name",stamp),("@now",now),("@warning",input.WarningId),("@id",input.Id));var rest=(await Warnings(input.Id,t,ct)).Where(w=>w.GetValueOrDefault("UyariOnaylandi") is not bool b||!b).Select(w=>Convert.ToString(w.GetValueOrDefault("UyariDetay"))).ToArray();await Rows("UPDATE dbo.Siparisler SET SonSiparisSevkEngeli=@message WHERE SiparisId=@id",t,ct,("@id",input.Id),("@message",rest.Length==0?null:WarningSummary(rest)));}
else{await Rows("UPDATE dbo.Siparisler SET Onaylandi=1,Onaylayan=@name,OnayTarihi=@now,SonSiparisSevkEngeli=NULL WHERE SiparisId=@id; UPDATE dbo.SiparisUyarilari SET UyariOnaylandi=1,UyariOnaylayan=@name,UyariOnayZamani=@now WHERE SiparisId=@id AND ISNULL(UyariOnaylandi,0)=0",t,ct,("@id",input.Id),("@name",stamp),("@now",now));if(input.UpdateDate)await Rows("UPDATE dbo.Siparisler SET Tarih=@now WHERE SiparisId=@id; UPDATE dbo.SiparisDetaylari SET Tarih=@now WHERE SiparisId=@id",t,ct,("@id",input.Id),("@now",now));}
await Log(t,user,name,input.Id,input.WarningId>0?"Mobil sipariş uyarısı onaylandı":"Mobil sipariş onaylandı",false,ct,false);
if(authorize!=null)await authorize(t);
await t.CommitAsync(ct);}
/// <summary>
/// Rejects unknown actions, then validates the batch. delete-line also requires exactly one receipt
/// and a positive line id.
/// </summary>
internal async Task<object> CollectionAction(string action,MobileCollectionBatch input,int user,string name,CancellationToken ct,Func<Task>? reauthorize=null){if(action is not("reset-transfer" or "delete" or "delete-line"))throw new ArgumentException("Tahsilat işlemi geçersiz.");Allevik.Platform.Application.MobileCollectionRules.Validate(new(input.Scope,input.Rows,"","",true,null,false));if(action=="delete-line"&&(input.Rows.Length!=1||input.Line<=0))throw new ArgumentException("Silinecek tahsilat kalemini seçin.");using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
// CollectionRow runs first, then the per-receipt version check; one stale receipt aborts the whole
// batch.
foreach(var row in input.Rows){await CollectionRow(row.Id,t,ct,false);if(await CollectionVersion(row.Id,t,ct,false)!=row.Version)throw new Allevik.Platform.Application.CardRuleException("Tahsilat veya kalemleri değişti. İşlem önizlemesini yenileyin.");
// Clears the transfer mark on the header and all its lines and deletes nothing.
if(action=="reset-transfer")await Rows("UPDATE dbo.ST_TABLO_TAHSILATFIS SET NETSISAKTARIM=NULL WHERE ID=@id; UPDATE dbo.ST_TABLO_TAHSILATDETAY SET NETSISAKTARIM=NULL WHERE FISID=@id",t,ct,("@id",row.Id));
else{var lines=await CollectionLines(row.Id,t,ct,false);if(action=="delete-line"&&!lines.Any(d=>Integer(d,"ID")==input.Line))throw new ErpAccessDeniedException();
// delete removes every line and delete-line only the chosen one. Each line must pass the reference
// guard before it is deleted.
foreach(var d in lines.Where(d=>action=="delete"||Integer(d,"ID")==input.Line)){int id=Integer(d,"ID");await SqlRecordReferenceGuard.DemandNone(c,t,commandTimeout,"ST_TABLO_TAHSILATDETAY","ID",id,["MobilTahsilatDetayId"],(_,_,_)=>false,ct);await Rows("DELETE dbo.ST_TABLO_TAHSILATDETAY WHERE ID=@line AND FISID=@id",t,ct,("@line",id),("@id",row.Id));}
// The header guard ignores references from the detail table's FISID column, whose lines were
// deleted just above.
if(action=="delete"){await SqlRecordReferenceGuard.DemandNone(c,t,commandTimeout,"ST_TABLO_TAHSILATFIS","ID",row.Id,["MobilTahsilatId","MobilTahsilatFisId"],(schema,table,column)=>schema=="dbo"&&table=="ST_TABLO_TAHSILATDETAY"&&column=="FISID",ct);await Rows("DELETE dbo.ST_TABLO_TAHSILATFIS WHERE ID=@id",t,ct,("@id",row.Id));}}
// The last argument is true only for the two delete actions.
await Log(t,user,name,row.Id,action=="reset-transfer"?"Mobil tahsilat aktarım işareti kaldırıldı; mali kayıtlar korundu":(action=="delete-line"?"Mobil tahsilat kalemi silindi; mali kayıtlar korundu":"Mobil tahsilat havuz kaydı silindi; mali kayıtlar korundu"),false,ct,action!="reset-transfer");}
// Runs the optional reauthorize callback before commit, then returns the number of receipts
// processed.
if(reauthorize!=null)await reauthorize();await t.CommitAsync(ct);return new{ok=true,rows=input.Rows.Length};}
}

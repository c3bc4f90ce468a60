/*
 * Reads the cheque or note list report for one company inside a single serializable transaction
 * and turns each row into a dictionary for the report layout. Read validates the filter and
 * rejects hidden visibility without the hidden permission. It then asks SqlFinancialReportScope
 * for per-table access predicates and column lists, splices them into one query, and maps the
 * returned rows. ChequeListReportRules.IsNote picks the source table, the movement flag column and
 * the output layout, so one method serves both kinds. The transaction is committed after mapping
 * and disposed on every path.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed class ChequeListReportStore
{
 private readonly SqlConnection connection;private readonly string company;private readonly CustomerAccess access;private readonly int commandTimeout;private readonly bool canHidden;private readonly bool actual;
 public ChequeListReportStore(SqlConnection connection,string company,CustomerAccess access,int timeout,bool canHidden,bool actual)
 {this.connection=connection;this.company=company;this.access=access;commandTimeout=timeout;this.canHidden=canHidden;this.actual=actual;}
 internal async Task<ReportDataSnapshot> Read(ReportPrintFilter filter,ReportDataCatalog catalog,System.Func<decimal,string> words,CancellationToken ct)
 {
  ChequeListReportRules.Validate(filter);
  // This check runs before any transaction is opened, so a denied request touches no data.
  if(filter.Visibility=="hidden"&&!canHidden)throw new ErpAccessDeniedException();
  // Serializable isolation keeps the scope lookups and the main query on one consistent view;
  // disposing without a commit rolls the transaction back.
  var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  try
  {
   var scope=new SqlFinancialReportScope(connection,tx,access,commandTimeout,SqlXmlList.Rows);
   // table and movementFlag are interpolated into the SQL, but each can only be one of two fixed
   // literals chosen by IsNote.
   bool note=ChequeListReportRules.IsNote(filter.Type);string table=note?"Senetler":"Cekler",movementFlag=note?"Senet":"Cek";
   string where=await scope.Where(table,"c",ct,false),movementWhere=await scope.Where("CekSenetHareketleri","h",ct,false),headerWhere=await scope.Where("CekSenetBordrolari","r",ct,false),bankWhere=await scope.Where("BankaHesaplari","b",ct,false);
   // If the movement table has no GizliBelge column, the rule becomes "1=0", which never matches,
   // so hidden movements cannot exclude anything.
   var movementColumns=await scope.Columns("CekSenetHareketleri",ct);string hiddenRule=movementColumns.Contains("GizliBelge")?"@hidden=0 AND h.GizliBelge=1":"1=0";
   // The record itself must pass the access scope, the status list, the Vade range and both hidden
   // filters, and any collection bank must be in scope. The NOT EXISTS then drops the whole record
   // if even one of its movements is out of scope, hidden, points to an out-of-scope bank, or
   // references a header that is out of scope, hidden or tied to an out-of-scope bank. @sort=1
   // orders by the first incoming movement date, and otherwise by c.Vade, with c.Id as tie-break.
   var rows=await SqlRowReader.Read(connection,tx,
    $"""
SELECT noteCustomer.Adi NoteCariAdi,noteCustomer.Adres NoteCariAdres,noteCustomer.Kodu NoteCariKodu,noteCustomer.TckNo NoteCariTckNo,
  c.Id,c.No,c.Ozelkod,c.Vade,c.Tutar,ISNULL(c.DovizTutari,0) DovizTutari,
  ISNULL(d.MerkezBankasıKodu,N'') DovizTuruYazi,c.BorcluAdi,c.BorcluVergiNoTckNo,c.SeriNo,c.Aciklama,c.OdemeYeri,{(note?"c.Kefil1,c.Kefil2":"c.Banka")},c.Durumu,
  currentIn.Adi CurrentIncoming,oldIn.Adi OldIncoming,currentOut.Adi CurrentRecipient,currentBank.HesapAdi CurrentBank,
  CASE WHEN c.Tur=2 OR c.Durumu=1 THEN currentOut.Adi ELSE currentBank.HesapAdi END CekKartVerilenHesap,
  currentIn.Adi CekKartAlinanHesap,
  CASE WHEN c.Tur=2 OR c.Durumu=1 THEN endorsedCustomer.Adi END EndorsedCustomer,
  CASE WHEN c.Tur=1 AND c.Durumu IN(2,3) THEN outgoingBank.HesapAdi ELSE N'' END OutgoingBank,
  incoming.Tarih GirisTarihi,endorsement.Tarih CiroTarihi,outgoing.Tarih CikisTarihi,{(note?"NULL":"c.SabitGirisTarihi")} SabitGirisTarihi
FROM dbo.{table} c
OUTER APPLY(SELECT TOP(1) MerkezBankasıKodu FROM dbo.Dovizturleri d WHERE d.DovizTuru=c.DovizTuru ORDER BY d.Id) d
LEFT JOIN dbo.Cariler currentIn ON currentIn.CariId=c.VerenCariId AND currentIn.SirketKodu=c.SirketKodu
LEFT JOIN dbo.Cariler currentOut ON currentOut.CariId=c.VerilenCariId AND currentOut.SirketKodu=c.SirketKodu
LEFT JOIN dbo.BankaHesaplari currentBank ON currentBank.ID=c.TahsileCikilanBankaHesapId AND currentBank.SirketKodu=c.SirketKodu
OUTER APPLY(SELECT TOP(1) h.CariId FROM dbo.CekSenetHareketleri h WHERE h.CekSenetId=c.Id AND h.{movementFlag}=1 AND h.SirketKodu=c.SirketKodu AND h.SonrakiDurumu=0 AND h.OncekiDurum IS NULL ORDER BY h.Id) oldIncoming
LEFT JOIN dbo.Cariler oldIn ON oldIn.CariId=oldIncoming.CariId AND oldIn.SirketKodu=c.SirketKodu
OUTER APPLY(SELECT TOP(1) h.Tarih FROM dbo.CekSenetHareketleri h WHERE h.CekSenetId=c.Id AND h.{movementFlag}=1 AND h.SirketKodu=c.SirketKodu AND h.SonrakiDurumu=0 AND (h.OncekiDurum IS NULL OR h.OncekiDurum=0) ORDER BY h.Id) incoming
OUTER APPLY(SELECT TOP(1) h.Tarih FROM dbo.CekSenetHareketleri h WHERE h.CekSenetId=c.Id AND h.{movementFlag}=1 AND h.SirketKodu=c.SirketKodu AND h.SonrakiDurumu>0 {(note?"":"AND h.SonrakiDurumu<4")} ORDER BY h.Id) outgoing
OUTER APPLY(SELECT TOP(1) h.Tarih,h.CariId FROM dbo.CekSenetHareketleri h WHERE h.CekSenetId=c.Id AND h.{movementFlag}=1 AND h.SirketKodu=c.SirketKodu AND h.SonrakiDurumu=1 ORDER BY h.Id) endorsement
LEFT JOIN dbo.Cariler endorsedCustomer ON endorsedCustomer.CariId=endorsement.CariId AND endorsedCustomer.SirketKodu=c.SirketKodu
OUTER APPLY(SELECT TOP(1) h.BankaId FROM dbo.CekSenetHareketleri h WHERE h.CekSenetId=c.Id AND h.{movementFlag}=1 AND h.SirketKodu=c.SirketKodu AND h.SonrakiDurumu IN(2,3) ORDER BY h.Id) bankMovement
LEFT JOIN dbo.BankaHesaplari outgoingBank ON outgoingBank.ID=bankMovement.BankaId AND outgoingBank.SirketKodu=c.SirketKodu
OUTER APPLY(SELECT TOP(1) r.CariId FROM dbo.CekSenetHareketleri h
  JOIN dbo.CekSenetBordrolari r ON r.ID=h.BordroId AND r.SirketKodu=c.SirketKodu
  WHERE h.CekSenetId=c.Id AND h.{movementFlag}=1 AND h.SirketKodu=c.SirketKodu AND h.Tur IN(11,12) ORDER BY h.Id) noteHeader
LEFT JOIN dbo.Cariler noteCustomer ON noteCustomer.CariId=noteHeader.CariId AND noteCustomer.SirketKodu=c.SirketKodu
WHERE {where} AND c.Tur=@type AND c.Durumu IN(SELECT value FROM {SqlXmlList.Rows("@statuses")})
  AND c.Vade>=@from AND c.Vade<=CONVERT(datetime2,@until,126)
  AND (@hidden=1 OR ISNULL(c.GizliBelge,0)=0)
  AND (@visibility=N'all' OR @visibility=N'normal' AND ISNULL(c.GizliBelge,0)=0 OR @visibility=N'hidden' AND (c.GizliBelge=1 OR @actual=1 AND c.GizliBelge IS NULL))
  AND (ISNULL(c.TahsileCikilanBankaHesapId,0)=0 OR EXISTS(SELECT 1 FROM dbo.BankaHesaplari b WHERE b.ID=c.TahsileCikilanBankaHesapId AND {bankWhere}))
  AND NOT EXISTS(SELECT 1 FROM dbo.CekSenetHareketleri h WHERE h.CekSenetId=c.Id AND h.{movementFlag}=1 AND h.SirketKodu=c.SirketKodu AND
    (NOT({movementWhere}) OR {hiddenRule}
     OR h.SonrakiDurumu IN(2,3) AND ISNULL(h.BankaId,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.BankaHesaplari b WHERE b.ID=h.BankaId AND {bankWhere})
     OR ISNULL(h.BordroId,0)>0 AND NOT EXISTS(SELECT 1 FROM dbo.CekSenetBordrolari r WHERE r.ID=h.BordroId AND {headerWhere} AND (@hidden=1 OR ISNULL(r.GizliBelge,0)=0)
       AND (ISNULL(r.BankaId,0)=0 OR EXISTS(SELECT 1 FROM dbo.BankaHesaplari b WHERE b.ID=r.BankaId AND {bankWhere})))) )
ORDER BY CASE WHEN @sort=1 THEN incoming.Tarih ELSE c.Vade END,c.Id
""",commandTimeout,ct,("@company",company),("@codes",SqlXmlList.Serialize(access.Codes)),("@departments",SqlXmlList.Serialize(access.Departments)),
    ("@types",SqlXmlList.Serialize(access.HiddenTypes)),("@statuses",SqlXmlList.Serialize(filter.ChequeStatuses)),("@type",ChequeListReportRules.CardType(filter.Type)),
    ("@from",filter.From!.Value.ToDateTime(TimeOnly.MinValue)),("@until",ReportPrintRules.End(filter.To!.Value).ToString("O",CultureInfo.InvariantCulture)),
    ("@hidden",canHidden),("@visibility",filter.Visibility),("@actual",actual),("@sort",filter.ChequeSort));
   var output=new List<Dictionary<string,object?>>();
   foreach(var row in rows)
   {
    // Missing keys become null through GetValueOrDefault. For notes the query selects no Banka
    // column, so that key is null until it is removed below.
    var value=new Dictionary<string,object?>();foreach(string key in new[]{"No","Ozelkod","Vade","Tutar","DovizTutari","DovizTuruYazi","BorcluAdi","BorcluVergiNoTckNo","SeriNo","Aciklama","OdemeYeri","Banka","GirisTarihi","CiroTarihi","CikisTarihi","CekKartVerilenHesap","CekKartAlinanHesap","SabitGirisTarihi"})value[key]=row.GetValueOrDefault(key);
    // A null Tutar is spelled as 0.
    value["TutarYazi"]=words(System.Convert.ToDecimal(row["Tutar"]??0));
    // Only notes carry the header customer fields; cheques get empty strings for these keys.
    foreach(string key in new[]{"CariAdi","CariAdres","CariKodu","CariTckNo"})value[key]=note?row["Note"+key]:"";
    // Status codes without a label, such as 6 or 7, produce an empty string.
    value["Durumu"]=System.Convert.ToInt32(row["Durumu"])switch{0=>"Pörtföyde",1=>"Ciro Edildi",2=>"Teminata Verildi",3=>"Tahsile Verildi",4=>"Karşılığı Yok",5=>"Tahsil Edilemiyor",8=>"Tahsil Edildi.",9=>"İade Edildi.",_=>""};
    value["RaporFiltreleri"]=$"Vade Aralığı : {filter.From:dd.MM.yyyy} / {filter.To:dd.MM.yyyy} Çek Türü : "+(filter.Type==1?"Müşteri Çeki":"Borç Çeki");
    // Text turns null into "", so an empty current incoming name falls back to the first old
    // incoming movement's customer.
    value["AlinanHesap"]=Text("CurrentIncoming")!=""?Text("CurrentIncoming"):Text("OldIncoming");
    value["VerilenHesap"]=Text("OutgoingBank")!=""?Text("OutgoingBank"):Text("EndorsedCustomer");
    // Notes replace several cheque fields, so this block must run after the shared mapping.
    if(note)
    {
     foreach(string key in new[]{"Banka","CekKartVerilenHesap","CekKartAlinanHesap","SabitGirisTarihi"})value.Remove(key);
     value["Kefil1"]=row["Kefil1"];value["Kefil2"]=row["Kefil2"];
     // Rounding then formatting with two decimals always yields one dot, for example 1234.5
     // becomes "1234.50", giving "1234" and "50".
     var parts=decimal.Round(System.Convert.ToDecimal(row["Tutar"]??0),2,MidpointRounding.AwayFromZero).ToString("F2",CultureInfo.InvariantCulture).Split('.');
     value["TLStr"]=parts[0];value["KrStr"]=parts[1];
     value["AlinanHesap"]=row["CurrentIncoming"];
     // Status 1 takes the current recipient customer; every other status takes the collection bank
     // account name, which may be null.
     value["VerilenHesap"]=System.Convert.ToInt32(row["Durumu"])==1?row["CurrentRecipient"]:row["CurrentBank"];
     value["RaporFiltreleri"]=$"Vade Aralığı : {filter.From:dd.MM.yyyy} / {filter.To:dd.MM.yyyy} Senet Türü : "+(filter.Type==7?"Müşteri Senedi":"Borç Senedi");
    }
    // Text is a local function capturing the current row; it is declared after its first use,
    // which C# allows.
    output.Add(value);string Text(string key)=>System.Convert.ToString(row.GetValueOrDefault(key))??"";
   }
   await tx.CommitAsync(ct);
   // The snapshot holds one table under "DataSetFinans", named after the source table, and selects
   // the report layout from the record kind.
   return new ReportDataSnapshot("DataSetFinans",table,note?"XtraReportSenetListesi":"XtraReportCeklistesi",[catalog.Table("DataSetFinans",table,output)]);
  }finally{tx.Dispose();}
 }
}

/*
 * Reads transfer source settings and the bank or document movements to be sent to the Panorama
 * service, shapes them into request XML, and guards each transfer with date locks, log markers and
 * application locks. All SQL goes through Rows on the one shared connection, with the company
 * taken from the bank context. Read filters rows by the caller's access rules in Visible. Lock and
 * Unlock hold a session-level application lock, while GuardDate, Mark and Audit can run inside the
 * caller's transaction.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Xml.Linq;
namespace Allevik.Platform.Server;
internal sealed class PanoramaStore
{
 private readonly SqlConnection connection; private readonly BankContext bank; private int commandTimeout;
 public PanoramaStore(SqlConnection db,BankContext context,int timeout){connection=db;bank=context;commandTimeout=timeout;}
 /// <summary>
 /// Every query in this class passes through here, so they all share the same connection and
 /// command timeout, and join the transaction only when one is given.
 /// </summary>
 private Task<List<Dictionary<string,object?>>> Rows(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(connection,tx,sql,commandTimeout,ct,args);
 internal async Task<List<PanoramaRow>> Parameters(CancellationToken ct)=>(await Rows("SELECT * FROM dbo.PanaromaParametre ORDER BY Adi,Id",null,ct)).Select(r=>new PanoramaRow(r)).ToList();
 /// <summary>
 /// When a transaction is passed, the row is read with UPDLOCK and HOLDLOCK so it stays locked
 /// until that transaction ends. A missing row throws, and so does a service version outside 0 to
 /// 2.
 /// </summary>
 internal async Task<PanoramaRow> Parameter(int id,CancellationToken ct,SqlTransaction? tx=null)
 {
  var p=(await Rows("SELECT * FROM dbo.PanaromaParametre"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE Id=@id",tx,ct,("@id",id))).Select(r=>new PanoramaRow(r)).SingleOrDefault()??throw new ArgumentException("Kaynak firma seçin.");
  var version=p.Number("ServisVersiyonu"); if(version is<0 or >2)throw new ArgumentException("Panorama servis sürümü desteklenmiyor.");
  // The address result is discarded, so only an exception from this call affects the method.
  PanoramaWire.Address(p.GetValueOrDefault("ScAktif") is true?PanoramaSmartConnect.AddressText(p.Text("ServisAdresi")):p.Text("ServisAdresi"));
  // The company code must parse as a byte (0 to 255), and the distributor code and year must parse
  // as ints.
  if(!byte.TryParse(p.Text("FirmaKodu"),out _)||!int.TryParse(p.Text("DistKodu"),out _)||!int.TryParse(p.Text("Yil"),out _))throw new ArgumentException("Firma, distribütör ve yıl tanımlarını kontrol edin.");
  return p;
 }
 /// <summary>
 /// Unrestricted access passes every row. Otherwise each non-empty department and access code must
 /// be granted. When any customer types are hidden, a row with no customer type is rejected too.
 /// For example, with hidden types {2}, a row with type 2 or no type fails.
 /// </summary>
 private bool Visible(PanoramaRow r)=> bank.Access.Unrestricted||(r.Text("BolumKodu")==""||bank.Access.Departments.Contains(r.Text("BolumKodu")))&&(r.Text("YetkiKodu")==""||bank.Access.Codes.Contains(r.Text("YetkiKodu")))&&(r.Text("CariYetkiKodu")==""||bank.Access.Codes.Contains(r.Text("CariYetkiKodu")))&&(bank.Access.HiddenTypes.Count==0||r.GetValueOrDefault("CariTuru")!=null&&!bank.Access.HiddenTypes.Contains((short)r.Number("CariTuru")));
 internal async Task<List<PanoramaRow>> Read(PanoramaQuery q,PanoramaRow p,SqlTransaction? tx,CancellationToken ct,int id=0)
 {
  var hints=tx==null?"":" WITH(UPDLOCK,HOLDLOCK)";
  // Adding one day makes @end exclusive, so every time on the End date is included. An End on the
  // 5th gives midnight of the 6th. An @id of 0 means no single-record filter.
  var args=new[]{("@sourceName",(object?)p.Text("Adi").Trim()),("@company",bank.Company),("@start",(object?)q.Start.Date),("@end",(object?)q.End.Date.AddDays(1)),("@project",(object?)p.Text("ProjeKodu")),("@category",(object?)p.Text("KategoriKodu")),("@depot",(object?)p.Text("DepoKodu").Trim()),("@id",id)};
  if(q.Mode==11||q.Mode==17)
  {
   // Mode 11 reads bank movements of types up to 4 and checks the bank account's access code.
   // Other modes here read customer movements of the listed types and check the customer's access
   // code.
   var t=q.Mode==11?"BankaHareketleri":"CariHareketleri"; var types=q.Mode==11?"h.Turu<=4":"h.Turu IN(38,6,16,75,76,67,63,69,68,91)";var bankJoin=q.Mode==11?"LEFT JOIN dbo.BankaHesaplari k ON k.ID=h.BankaId AND k.SirketKodu=h.SirketKodu":"";var access=q.Mode==11?"k.YetkiKodu":"c.YetkiKodu";
   // The project code is turned into its Id, or 0 when it is not found, so movements without a
   // project match an unknown code. The type label is set while ToList enumerates the rows.
   var data=(await Rows($"SELECT h.*,h.ID Id,c.Kodu CariKodu,c.Adi CariAdi,c.YetkiKodu CariYetkiKodu,c.Turu CariTuru,c.OzelAlanStr2 BayiKodu,{access} YetkiKodu,\ns.Kodu PlasiyerKodu,s.EslemeKodu PlasiyerKoduEsleme,cs.Kodu CariPlasiyerKodu,cs.EslemeKodu CariPlasiyerKoduEsleme\nFROM dbo.{t} h{hints}\nLEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu\nLEFT JOIN dbo.Plasiyer s ON s.PlasiyerId=h.PlasiyerId AND s.SirketKodu=h.SirketKodu\nLEFT JOIN dbo.Plasiyer cs ON cs.PlasiyerId=c.PlasiyerId AND cs.SirketKodu=h.SirketKodu\n{bankJoin}\nWHERE h.SirketKodu=@company AND (@id=0 OR h.ID=@id) AND h.Tarih>=@start AND h.Tarih<@end AND {types}\nAND h.ProjeId=COALESCE((SELECT TOP(1) Id FROM dbo.ProjeKodlari WHERE Kodu=@project AND SirketKodu=@company),0)\nORDER BY h.Tarih,h.ID",tx,ct,args)).Select(x=>new PanoramaRow(x)).Where(Visible).Select(r=>{r["TuruSozel"]=MovementType((int)r.Number("Turu"),q.Mode);return r;});
   return data.ToList();
  }
  // Document modes filter on material category, so an empty category is rejected before any query
  // runs.
  if(string.IsNullOrWhiteSpace(p.Text("KategoriKodu")))throw new ArgumentException("Kategori seçilmelidir. Kaynak firma tanımını kontrol edin.");
  var types2=q.Mode==12?"7,8,9":"3";
  // The product return code is the first non-empty description among alternative codes that equal
  // the trimmed source name under case-insensitive Turkish collation.
  var rows=(await Rows($"SELECT d.*,d.BelgeId Id,b.Turu BelgeTuru,b.BolumKodu,b.YetkiKodu,c.YetkiKodu CariYetkiKodu,\nc.Kodu CariKodu,c.Adi CariAdi,c.Turu CariTuru,c.IstasyonKodu PanoramaReturnCustomerCode,s.Kodu PlasiyerKodu,s.EslemeKodu PlasiyerKoduEsleme,\nm.Kodu MalzemeKodu,(SELECT TOP(1) a.Aciklama FROM dbo.MalzemeAlternatifKodlari a WHERE a.MalzemeId=m.MalzemeId AND LTRIM(RTRIM(a.AlternatifKod)) COLLATE Turkish_CI_AS=@sourceName COLLATE Turkish_CI_AS AND LTRIM(RTRIM(a.Aciklama))<>N'' ORDER BY a.Id) PanoramaReturnProductCode,m.Brm1 MalzemeBirim,m.Kategorikodu,m.YetkiKodu MalzemeYetkiKodu,\n(SELECT TOP(1) a.EntegrasyonKodu FROM dbo.MalzemeAmbarlari a WHERE a.SirketKodu=@company AND a.AmbarKodu=@depot) PanoramaDepotIntegrationCode\nFROM dbo.BelgeDetaylari d{hints}\nJOIN dbo.Belgeler b{hints} ON b.BelgeId=d.BelgeId AND b.SirketKodu=@company\nLEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId AND c.SirketKodu=@company\nLEFT JOIN dbo.Plasiyer s ON s.PlasiyerId=d.PlasiyerId AND s.SirketKodu=@company\nJOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company\nWHERE (@id=0 OR d.BelgeId=@id) AND d.Tarih>=@start AND d.Tarih<@end AND d.GirisCikisKodu<>0 AND d.Turu IN({types2}) AND m.Kategorikodu=@category\nORDER BY d.BelgeId,d.ID",tx,ct,args)).Select(x=>new PanoramaRow(x)).ToList();
  var result=new List<PanoramaRow>();
  foreach(var group in rows.GroupBy(r=>r.Number("Id")))
  {
   // A document is dropped whole if even one of its lines fails the visibility rules or carries a
   // material access code the user lacks.
   var lines=group.ToList(); if(lines.Any(r=>!Visible(r)||!bank.Access.Unrestricted&&r.Text("MalzemeYetkiKodu")!=""&&!bank.Access.Codes.Contains(r.Text("MalzemeYetkiKodu"))))continue;
   var header=new PanoramaRow(lines[0]);
   // For mode 13, the return customer code comes from the first detail line that has a customer,
   // and that customer must also be visible. With no such line, the first line's value stays.
   if(q.Mode==13)
   {
    var customers=await Rows("SELECT TOP(1) c.IstasyonKodu,c.YetkiKodu CariYetkiKodu,c.BolumKodu,c.Turu CariTuru FROM dbo.BelgeDetaylari d"+hints+" LEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId AND c.SirketKodu=@company WHERE d.SirketKodu=@company AND d.BelgeId=@document AND d.CariHesapId IS NOT NULL ORDER BY d.ID",tx,ct,("@company",bank.Company),("@document",(int)header.Number("Id")));
    if(customers.Count>0){var customer=new PanoramaRow(customers[0]);if(!Visible(customer))continue;header["PanoramaReturnCustomerCode"]=customer.Text("IstasyonKodu");}
   }
   header["Lines"]=lines;
   // Header totals are sums of the lines. For example, lines with Net 100 and 50 give a header Net
   // of 150.
   foreach(var field in new[]{"Net","Kdv","GenelTutar"})header[field]=lines.Sum(r=>r.Number(field));
   result.Add(header);
  }
  return result;
 }
 /// <summary>
 /// Type codes with no entry here map to an empty string.
 /// </summary>
 private static string MovementType(int type,int mode)=>mode==11?type switch{1=>"Gelen Havale",2=>"Gelen Eft",3=>"Gönderilen Havale",4=>"Gönderilen Eft",_=>""}:type switch{38=>"Dekont Fişi",16=>"Cari Borç Fişi",6=>"Cari Alacak Fişi",63=>"Çek İade Bordrosu Müşteri Çeki İşlem",64=>"Çek İade Bordrosu Borç Çeki İşlem",67=>"Senet İade Bordrosu Müşteri Senedi İşlem",68=>"Senet İade Bordrosu Borç Senedi İşlem",77=>"Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..",78=>"Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..",91=>"Virman Fişi",_=>""};
 /// <summary>
 /// The transfer rules give the entity, its version and its items. Each item becomes one entity
 /// element inside the request.
 /// </summary>
 internal XDocument Build(PanoramaQuery q,PanoramaRow p,PanoramaRow row){var document=PanoramaTransferRules.Build(q,p,row);return PanoramaWire.Request(p,document.Entity,document.Items.Select(item=>PanoramaWire.Entity(document.Entity,document.Version,item)));}
 internal async Task GuardDate(DateTime date,int mode,SqlTransaction? tx,CancellationToken ct)
 {
  // A lock on module -1 covers every module. Otherwise mode 11 checks module 7, mode 17 checks
  // module 2, and any other mode checks module 3. Both range ends are inclusive.
  var rows=await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,@module) AND Baslangic<=@date AND Bitis>=@date",tx,ct,("@company",bank.Company),("@module",mode==11?7:mode==17?2:3),("@date",date));
  if(rows.Count>0)throw new CardRuleException("İlgili tarih kilitlenmiş; aktarılamaz.",409);
 }
 /// <summary>
 /// Without a caller transaction, the log entry gets its own transaction. If the write or commit
 /// fails, disposing the uncommitted transaction rolls it back.
 /// </summary>
 internal async Task Audit(int id,string text,CancellationToken ct,SqlTransaction? tx=null){if(tx!=null){await ErpBusinessLog.Write(connection,tx,commandTimeout,bank.Company,bank.UserId,bank.UserName,0,0,id,text,false,ct);return;}var own=connection.BeginTransaction();try{await ErpBusinessLog.Write(connection,own,commandTimeout,bank.Company,bank.UserId,bank.UserName,0,0,id,text,false,ct);await own.CommitAsync(ct);}finally{own?.Dispose();}}
 /// <summary>
 /// Only the newest of the four marker headers is returned, or null when the marker has never been
 /// logged.
 /// </summary>
 internal async Task<Dictionary<string,object?>?> Attempt(string marker,CancellationToken ct,SqlTransaction? tx=null)=>(await Rows("SELECT TOP(1) Id,Header,Details FROM dbo.Log"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE SirketKodu=@company AND Header IN(@start,@ok,@reject,@retry) ORDER BY Id DESC",tx,ct,("@company",bank.Company),("@start","Web App · "+marker+" START"),("@ok","Web App · "+marker+" SUCCESS"),("@reject","Web App · "+marker+" REJECTED"),("@retry","Web App · "+marker+" RETRY"))).SingleOrDefault();
 /// <summary>
 /// True when the newest entry is START, meaning no success, rejection or retry was logged after
 /// it.
 /// </summary>
 internal async Task<bool> Unresolved(string marker,CancellationToken ct)=>Convert.ToString((await Attempt(marker,ct))?.GetValueOrDefault("Header"))=="Web App · "+marker+" START";
 /// <summary>
 /// Only bank (11) and customer (17) movements carry the transferred flag, so other modes do
 /// nothing.
 /// </summary>
 internal async Task Mark(int mode,int id,SqlTransaction? tx,CancellationToken ct){if(mode!=11&&mode!=17)return;var t=mode==11?"BankaHareketleri":"CariHareketleri";await Rows("UPDATE dbo."+t+" SET DisProgramaAktarim=1,DisProgramaAktarimZamani=@now,DisProgramaAktarimYapan=@name WHERE ID=@id AND SirketKodu=@company",tx,ct,("@now",DateTime.Now),("@name",bank.UserName+" · Web App"),("@id",id),("@company",bank.Company));}
 private string Resource(int mode,int id)=>$"Allevik.Panorama:{bank.Company}:{mode}:{id}";
 /// <summary>
 /// The lock is owned by the session with a zero timeout. A busy resource fails at once with a
 /// negative result instead of waiting. The lock outlives transactions until Unlock runs on this
 /// same connection or the session ends.
 /// </summary>
 internal async Task Lock(int mode,int id,CancellationToken ct){var rows=await Rows("DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0;SELECT @result Result",null,ct,("@resource",Resource(mode,id)));if(Convert.ToInt32(rows[0]["Result"])<0)throw new CardRuleException("Belge başka bir aktarımda işleniyor.",409);}
 internal Task Unlock(int mode,int id,CancellationToken ct)=>Rows("EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner='Session'",null,ct,("@resource",Resource(mode,id)));
}

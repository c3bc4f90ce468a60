/*
 * Builds the tables a report layout prints for one document. DispatchPrint reads a dispatch record
 * and its lines inside a single repeatable-read transaction. It fills, by catalog column position,
 * a header row, one detail row per line, a row of totals per unit and a row of VAT bases per rate,
 * and stops with 409 errors when access or layout limits are exceeded. Its local helpers share the
 * connection, transaction and token, so every query sees the same data. ExportPrint checks company
 * and user rights on the system database, then lets an export report store read the voucher under
 * a per-row access callback.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    /// <summary>
    /// Every query here runs on one company connection and its repeatable-read transaction, which
    /// is used only for reading. Header and detail values are written by column position in the
    /// catalog tables, so each index below must match that column order. VerifyDispatchPrint runs
    /// both first and again just before the snapshot is returned.
    /// </summary>
    private async Task<ReportDataSnapshot> DispatchPrint(ReportPrintFilter input, CancellationToken ct)
    {
        VerifyDispatchPrint(); var mode = ReportDataCatalog.Mode(input.Module, input.Type); await using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // The typed SqlTransaction is what SqlRowReader and the material store take, so every
        // helper query joins this transaction.
        using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct); var sql = (SqlTransaction)transaction;
        var (data, lines) = await dispatches.DispatchPrintRecord(connection, sql, await DispatchKind(input, ct), input.DocumentId, ct);
        // One throws 409 when the document has no customer id or the customer is not in this
        // company. Any user whose customer access is restricted gets 409, because the print
        // carries overall customer and stock balances.
        var customer = await One("Cariler", "CariId", Int(data, "CariId"), true); var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, mode.Program); if (!access.Unrestricted) throw new CardRuleException("ERP irsaliye dizaynı cari ve stok genel bakiyesi içerir. Sınırlı bölüm/yetki kodu kapsamında bu mali çıktı açılamaz.", 409);
        // SetD writes into header by position in columns, so columns must be loaded before the
        // first SetD call.
        Dictionary<string, object?> header, subsidiary, carrier, tartim, meter; var columns=catalog.Table(mode.DataSet,"DataTableIrsaliyeBaslik",[]).Columns; header=Row("DataTableIrsaliyeBaslik");
        // Each start index follows the previous field count: 3 names from 0, then 11 from 3, then
        // 11 from 14, which leaves 25 as the first free position.
        Copy(data,"Tarih,No,BelgeNo",0,SetD);
        Copy(customer,"Kodu,Adi,Adres,Il,Ilce,VergiNo,VergiDaire,TckNo,Tel1,Tel2,CepTel",3,SetD);
        Copy(data,"Aciklama,Brut,Isk,Net,Kdv,GenelToplam,Masraf,EkKdv,MiktarNetKg,MiktarBrutKg,MiktarHacimDs",14,SetD);
        // The configured library path wins, and otherwise a path under the application base
        // directory is used. GetType is called with throwOnError true, so a missing type fails
        // here rather than later in Words.
        var libraryPath = configuration?["Erp:LegacyLibraryPath"] ?? Path.Combine(AppContext.BaseDirectory,"Configuration","ElectronicBridge","Kutuphanem.dll"); var wordsType = System.Reflection.Assembly.LoadFrom(libraryPath).GetType("Kutuphanem.stringislem",true)!; decimal total=Dec(data,"GenelToplam");
        // The currency table is read once. Currency maps a currency id to its central bank code
        // and gives "" when the id is unknown.
        SetD(25,Words("YaziyaCevirYeni",total)); SetD(26,Get(data,"Ozelkod")); SetD(27,Get(data,"DovizKuru")); var currencies=await Query("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri"); string currency=Currency(Int(data,"DovizTuru")); SetD(28,currency); SetD(29,Get(data,"DovizGenelToplam"));
        // The branch is read without a company filter, so it must belong to the document's own
        // customer, otherwise access is denied. A missing branch leaves positions 30 to 33 unset.
        subsidiary=await Id("CariSube","CariSubeId",Int(data,"CariSubeId")); if(subsidiary.Count>0){if(Int(subsidiary,"CariId")!=Int(data,"CariId")) throw new ErpAccessDeniedException();Copy(subsidiary,"Adi,Adres,Ilce,Il",30,SetD);}
        // Position 35 holds the customer's current debit minus credit balance. Position 34 adds
        // the document total, or subtracts it when Turu is above 15. With a balance of 1000 and a
        // total of 200, type 16 gives 800 and type 2 gives 1200.
        var balance=(await Query("SELECT SUM(Borc-Alacak) Balance FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id",("@company",menu.SirketNo),("@id",Int(data,"CariId")))).Single(); SetD(35,Dec(balance,"Balance")); SetD(34,Dec(balance,"Balance")+(Int(data,"Turu")>15?-total:total));
        Copy(data,"TasiyiciPlaka,TasiyiciVkno,TasiyiciAdi,SoforAdi",36,SetD); carrier=await Lookup("TasiyiciPersoneller","Id",Int(data,"TasiciPersonelId")); if(carrier.Count>0){SetD(39,Text(carrier,"Adi")+" "+Text(carrier,"Soyadi"));SetD(40,Get(carrier,"Tel"));}
        // The weighbridge record must point back to this document id and type, otherwise access is
        // denied. Net weight is the last weighing minus the first, for example 12500 - 4300 =
        // 8200. The scale is read without a company filter and must exist.
        tartim=await Lookup("KantarTartim","Id",Int(data,"KantarTartimId")); if(tartim.Count>0){ if(Int(tartim,"IrsaliyeId")!=input.DocumentId || Int(tartim,"IrsaliyeTuru")!=Int(data,"Turu")) throw new ErpAccessDeniedException(); SetD(41,Get(tartim,"IlkTartimKg"));SetD(42,Get(tartim,"SonTartimKg"));SetD(43,Dec(tartim,"SonTartimKg")-Dec(tartim,"IlkTartimKg"));meter=await One("Kantarlar","Id",Int(tartim,"KantarId"),false);SetD(44,Get(meter,"KantarAdi"));}
        // The invariant "F2" form rounds the total to two decimals before splitting at the point.
        // For example, 1234.5 gives "1234.50", which yields 1234 at position 47 and 50 at position
        // 48.
        SetD(45,Words("YaziyaCevirYeniTRY",total));SetD(46,Words("YaziyaCevirYeniKRS",total)); var whole=total.ToString("F2",CultureInfo.InvariantCulture).Split('.');SetD(47,decimal.Parse(whole[0],CultureInfo.InvariantCulture));SetD(48,decimal.Parse(whole[1],CultureInfo.InvariantCulture));SetD(49,Get(customer,"SahisAdi"));SetD(50,Get(customer,"SahisSoyadi"));SetD(51,Get(data,"OdemePlanlananTarih"));
        // The amount in words uses the foreign-currency total. It ends in " CENT" for USD or EUR,
        // " FENIK" for GBP and " .." for any other code, including an empty one.
        bool euro=currency=="USD"||currency=="EUR"; SetD(52,"Yalnız (Alone) : "+Words("YaziyaCevirYeniVirguldenOnce",Dec(data,"DovizGenelToplam"))+" "+currency+Words("YaziyaCevirYeniVirguldenSonra",Dec(data,"DovizGenelToplam"))+(euro?" CENT":currency=="GBP"?" FENIK":" .."));
        // payload accumulates across all lines of the document and is never reset per line. cache
        // keeps each material row so that repeated materials are read once.
        var detailColumns=catalog.Table(mode.DataSet,mode.Member,[]).Columns; List<Dictionary<string,object?>> details=[]; long payload=0; Dictionary<int,Dictionary<string,object?>> cache=[];
        // Lines are processed in ID order. Positions 33 and 34 convert the base quantity by the
        // material's second and third unit multipliers only when the multiplier is nonzero,
        // otherwise they stay unset. For example, 120 with a multiplier of 12 gives 10.
        foreach(var line in lines.OrderBy(r=>Int(r,"ID"))){ int material=Int(line,"MalzemeId"); if(!cache.TryGetValue(material,out var m)){m=await One("Malzemeler","MalzemeId",material,true);cache[material]=m;} var row=Row(mode.Member);void Set(int index,object? value)=>row[detailColumns[index].Name]=value;Set(0,material);Copy(m,"Kodu,Adi",1,Set);Copy(line,"Miktar,Brm,BrmFiyati,Brut,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari,Net,Kdv,Masraf,GenelTutar,Aciklama,DetayAciklama,DovizKuru,DovizBirimFiyat,DovizGenelTutar",3,Set);Set(23,Currency(Int(line,"DovizTuru")));Set(24,Get(line,"KdvOran"));var payment=await One("OdemeTipleri","ID",Int(line,"OdemeId"),true);Set(25,Get(payment,"OdemeKodu"));Set(26,Get(m,"Aciklama1"));Set(27,Get(line,"AmbarKodu"));Copy(m,"Aciklama2,Brm1,Brm2,Brm3",28,Set);Set(32,Get(line,"AnaMiktari"));if(Dec(m,"Brm2Carpan")!=0)Set(33,Dec(line,"AnaMiktari")/Dec(m,"Brm2Carpan"));if(Dec(m,"Brm3Carpan")!=0)Set(34,Dec(line,"AnaMiktari")/Dec(m,"Brm3Carpan"));
            // Only the first picture record is used. Its img1 and img2 go to positions 35 and 36,
            // and a missing image counts zero bytes.
            var pictures=await new SqlMaterialCreationStore(settings,menu.SirketNo).Pictures(connection,sql,material,ct); var first=pictures.FirstOrDefault(); foreach(var (index,key) in new[]{(35,"img1"),(36,"img2")}){byte[]? image=first?.GetValueOrDefault(key) as byte[]; payload+= image?.Length??0;Set(index,image);}
            // Twelve language codes fill positions 37 to 48 in order. A stored byte payload is
            // decoded as UTF-8 and otherwise the plain text is used, and a missing translation
            // gives "". Each character is counted as two bytes toward payload.
            var translations=await Query("SELECT UlkeKodu,CevirTxtDat,Ceviri FROM dbo.Languages WHERE SirketKodu=@company AND Module=1 AND Turu=1 AND SourceId=@id ORDER BY ID",("@company",menu.SirketNo),("@id",material)); var codes=new[]{"EN","CH","RU","AR","DE","FR","INDIA","SP","AZ","AL","BD","JP"}; for(int i=0;i<codes.Length;i++){var translation=translations.FirstOrDefault(x=>Text(x,"UlkeKodu")==codes[i]); string html= translation!=null?(Get(translation,"CevirTxtDat") is byte[] bytes?System.Text.Encoding.UTF8.GetString(bytes):Text(translation,"Ceviri")):""; payload+=html.Length*2L;Set(37+i,html);}
            // The 20 MB limit (20,971,520 bytes) applies to the running total for the whole
            // document and is checked after each line.
            if(payload>20L*1024*1024) throw new CardRuleException("İrsaliye baskısının görsel/çeviri boyutu 20 MB sınırını aşıyor.",409);
            Copy(m,"Kategorikodu,AltKategorikodu,GrupKodu,Brm2Carpan",49,Set);Set(53,Get(line,"BrmCarpani"));Copy(m,"Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5",54,Set);
            // Stock is the signed sum of base quantities up to 23:59:59 today. The warehouse
            // filter is dropped when the line's warehouse code is empty.
            var stock=(await Query("SELECT SUM(AnaMiktari*GirisCikisKodu) Stock FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<=@until AND (@warehouse=N'' OR AmbarKodu=@warehouse)",("@company",menu.SirketNo),("@id",material),("@until",DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59)),("@warehouse",Text(line,"AmbarKodu")))).Single();Set(59,Dec(stock,"Stock"));Set(60,Get(customer,"Kodu"));Set(61,Get(customer,"CariId"));Set(62,material);Set(63,Get(line,"TeknikServisMalzemeId"));
            // The 24 technical service fields fill positions 64 to 87 only when that record exists
            // in the company. The measurement fields then start at 88.
            var tech=await Lookup("TeknikServisMalzemeler","Id",Int(line,"TeknikServisMalzemeId"));if(tech.Count>0)Copy(tech,"SeriNo,Model,SeriNo2,ModelYili,Aciklama,Tipi1,Tipi2,Tipi3,Tipi4,Tipi5,Tipi6,Tipi7,Ozellik1,Ozellik2,Ozellik3,Ozellik4,Ozellik5,Ozellik6,Ozellik7,Ozellik8,Ozellik9,Marka,Kodu,Adi",64,Set);Copy(line,"OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate",88,Set);details.Add(row);}
        // The totals layout below holds six unit groups and three VAT rates beyond 1, 8 and 18. A
        // document needing more is refused outright rather than printed with partial totals.
        var units=lines.OrderBy(r=>Int(r,"ID")).GroupBy(r=>Text(r,"Brm")).ToArray(); var tax=lines.OrderBy(r=>Int(r,"ID")).GroupBy(r=>Dec(r,"KdvOran")).ToArray(); if(units.Length>6 || tax.Count(g=>g.Key is not 1m and not 8m and not 18m)>3) throw new CardRuleException("ERP irsaliye dizaynının birim/KDV matrah alanları bu belgeyi tam karşılamıyor; eksik toplamlı baskı hazırlanmadı.",409);
        // Unit group i takes the pair of columns 2i and 2i+1, holding the unit and its summed
        // quantity. The third unit, for example, goes to columns 4 and 5.
        var totals=Row("DataTableBirimToplamlari");var tableColumns=catalog.Table(mode.DataSet,"DataTableBirimToplamlari",[]).Columns;for(int i=0;i<units.Length;i++){totals[tableColumns[i*2].Name]=units[i].Key;totals[tableColumns[i*2+1].Name]=units[i].Sum(r=>Dec(r,"Miktar"));}
        // Rates 1, 8 and 18 have fixed triples starting at 0, 3 and 6. Any other rate takes the
        // next triple from 9, so the first extra rate uses 9 to 11 and the second 12 to 14. Each
        // triple holds the rate, the summed net amount and the summed VAT.
        var matrahs=Row("DataTableKdvMatrah");var matrahColumns=catalog.Table(mode.DataSet,"DataTableKdvMatrah",[]).Columns;int indexBase=9;foreach(var g in tax){int day=g.Key==1?0:g.Key==8?3:g.Key==18?6:indexBase;if(day==indexBase)indexBase+=3;matrahs[matrahColumns[day].Name]=g.Key;matrahs[matrahColumns[day+1].Name]=g.Sum(r=>Dec(r,"Net"));matrahs[matrahColumns[day+2].Name]=g.Sum(r=>Dec(r,"Kdv"));}
        VerifyDispatchPrint(); return new ReportDataSnapshot(mode.DataSet,mode.Member,mode.ReportClass,[catalog.Table(mode.DataSet,"DataTableIrsaliyeBaslik",[header]),catalog.Table(mode.DataSet,mode.Member,details),catalog.Table(mode.DataSet,"DataTableBirimToplamlari",[totals]),catalog.Table(mode.DataSet,"DataTableKdvMatrah",[matrahs])]);
        // SetD converts a decimal to short for SmallInt columns, so a value outside the short
        // range throws there. One throws 409 when the id is not an int or no row is found, and
        // lookup chooses the company-scoped query.
        string Currency(int id)=>currencies.FirstOrDefault(x=>Int(x,"DovizTuru")==id) is { } found?Text(found,"MerkezBankasıKodu"):""; void SetD(int index,object? a){var column=columns[index];if(column.SqlDbType==System.Data.SqlDbType.SmallInt&&a is decimal n)a=(short)n;header[column.Name]=a;} async Task<Dictionary<string,object?>> One(string table,string key,object? id,bool lookup) { if (id is not int i) throw new CardRuleException("İrsaliye bağlı kaydı boş.",409); var r=lookup?await Lookup(table,key,i):await Id(table,key,i); if(r.Count==0)throw new CardRuleException("İrsaliye bağlı kaydı bulunamadı.",409); return r; }
        // Every helper query uses the shared connection, transaction, timeout and cancellation
        // token.
        Task<List<Dictionary<string,object?>>> Query(string text,params (string,object?)[] parameters)=>SqlRowReader.Read(connection,sql,text,settings.CommandTimeoutSeconds,ct,parameters);
        // A linked record by its key, within the company (Lookup) or across it (Id); none gives an empty row.
        async Task<Dictionary<string,object?>> Lookup(string table,string key,int id)=>(await Query($"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id AND SirketKodu=@company",("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??[];
        // SingleOrDefault throws when more than one row matches the key.
        async Task<Dictionary<string,object?>> Id(string table,string key,int id)=>(await Query($"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id",("@id",id))).SingleOrDefault()??[];
        // The method is resolved as a public method with one decimal parameter and invoked with a
        // null target, so it must be static and return a string.
        string Words(string method,decimal amount)=>(string)wordsType.GetMethod(method,[typeof(decimal)])!.Invoke(null,[amount])!;
    }
    /// <summary>
    /// Only a single document is allowed: an id of at least 1, no customer, cash, material,
    /// department or project filters, visibility "all" and PendingOnly off. Anything else throws
    /// ArgumentException.
    /// </summary>
    private async Task<ReportDataSnapshot> ExportPrint(ReportPrintFilter input,CustomerAccess access,CancellationToken ct)
    {
        if (input.DocumentId<1||input.CustomerId!=0||input.CashIds?.Length>0||input.MaterialIds?.Length>0||input.Departments?.Length>0||input.ProjectIds?.Length>0||input.Visibility!="all"||input.PendingOnly) throw new ArgumentException("İhracat baskısında tek fiş seçin; ek filtre kullanılamaz.");
        var user=menu.AktifKullanici; if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct))throw new ErpAccessDeniedException(); await using var company=menu.SirketBaglantisiOlustur(); await company.OpenAsync(ct);
        await using var system=menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct); var permission=(await SqlRowReader.Read(system,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id))).Single();
        // A non-admin user whose flag for hiding price and amount fields is set cannot print.
        if(!user.Admin&&permission["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool closed&&closed) throw new ErpAccessDeniedException();
        // For restricted users the callback denies a row when its department code or authority
        // code is non-empty and not granted, or when its type is hidden.
        var report=await new ExportVoucherReportStore(company,menu.SirketNo,settings.CommandTimeoutSeconds,Path.Combine(AppContext.BaseDirectory,"Configuration","export-reports.json")).Read(input.DocumentId,input.Type,access.Unrestricted,access.Departments.ToArray(),row=>{if(!access.Unrestricted&&((ForeignTradeVoucherStore.S(row,"BolumKodu")!=""&&!access.Departments.Contains(ForeignTradeVoucherStore.S(row,"BolumKodu")))||(ForeignTradeVoucherStore.S(row,"YetkiKodu")!=""&&!access.Codes.Contains(ForeignTradeVoucherStore.S(row,"YetkiKodu")))||access.HiddenTypes.Contains((short)ForeignTradeVoucherStore.N(row,"Turu"))))throw new ErpAccessDeniedException();},ct);
        var firm=await ReportSystemIdentityReader.Company(system,menu.AktifSirket.Id,settings.CommandTimeoutSeconds,ct); var actor=await ReportSystemIdentityReader.User(system,user.Id,settings.CommandTimeoutSeconds,ct); return new ReportDataSnapshot("Ihracat",report.Name,"XtraReportBosSerbestRapor",[firm,report,actor]);
    }
    /// <summary>
    /// Type 1 maps to sales and every other type maps to purchases.
    /// </summary>
    private string InvoiceKind(ReportPrintFilter input)=>input.Type==1?"sales":"purchases";
    /// <summary>
    /// Throws when no invoice print service is available, and otherwise delegates the access check
    /// for this document.
    /// </summary>
    private Task InvoicePrintAccess(ReportPrintFilter input,CancellationToken ct) => (invoicePrint??throw new InvalidOperationException("Fatura servisi bulunamadı.")).InvoicePrintAccess(InvoiceKind(input), input.DocumentId, ct);
    /// <summary>
    /// Verification fails with the given message when the invoice report mapping file no longer
    /// matches what it is checked against.
    /// </summary>
    private void VerifyInvoicePrint()=>new MaterialRelatedSourceRules(Path.Combine(AppContext.BaseDirectory,"Configuration")).Verify("invoice-reports.json",7,"ERP fatura baskı kaynağı değişmiş veya doğrulanamıyor. Eşleme ve testler uyarlanmadan çıktı üretilemez.",false);
}

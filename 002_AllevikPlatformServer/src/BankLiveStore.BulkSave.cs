/*
 * Saves one previewed live bank row as an ERP record and links the two, all inside one
 * serializable transaction on the shared connection. BulkSaveRow first re-checks the live row
 * against the draft. It then resolves currency, date, rate and department. After that it either
 * reuses a matching counter transfer (type 6), creates a service invoice (type 54), or saves a
 * bank voucher. The created movement is re-read, its amount and direction are checked, and it is
 * linked back with WriteLink and logged before commit. Any exception or early return leaves the
 * transaction uncommitted, so disposing it rolls the work back.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
namespace Allevik.Platform.Server{sealed partial class BankLiveStore
{
    /// <summary>
    /// Returns a result carrying the draft id, a success flag, the saved record id, a message, a
    /// duplicate flag and, for type 6 only, whether the counter dialog should open.
    /// </summary>
    public async Task<BankLiveBulkResult> BulkSaveRow(int accountId,BankLiveBulkRow draft,bool preventDuplicates,BankVoucherContext voucherContext,BankInvoicePolicy policy,bool autoRate,bool counterDialog,CancellationToken ct)
    {
        // Serializable isolation together with the UPDLOCK/HOLDLOCK hints below keeps the
        // duplicate and conflict ranges locked until commit, so two parallel saves cannot both
        // pass the same checks.
        using var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // The draft is rejected with 409 if its version differs from the current live and account
        // state, or if the row is already flagged matched or already points at a movement or
        // voucher.
        var (live,account)=await LiveRow(draft.Id,tx,ct);voucherContext=IntegrationContext(voucherContext);if(account.Id!=accountId)throw new ErpAccessDeniedException();if(PostingVersion(live,account)!=draft.Version||live.GetValueOrDefault("Eslendi") is true||I(live,"EslenenBankaHareketId")>0||I(live,"EslenenBankaFisId")>0)throw new Allevik.Platform.Application.CardRuleException("Canlı hareket veya hesap değişti/eşlendi. Önizlemeyi yenileyin.",409);
        // The sign of TutarEksiArti gives the direction and its absolute value the amount; a zero
        // amount is rejected along with any type that DirectionAllowed refuses for that direction.
        var liveTotal=N(live,"TutarEksiArti");var amount=Math.Abs(liveTotal);if(amount<=0||!BankLiveBulkRules.DirectionAllowed(draft.Type,liveTotal<0))throw new ArgumentException("İşlem türü hareketin yönüne uygun değil.");
        if(draft.Type==7)throw new Allevik.Platform.Application.CardRuleException("POS bloke çözümü kaynak toplu kayıt akışında uygulanmamıştır. POS çözüm ekranını kullanın.",409);
        if(draft.CurrencyId <= 0)throw new ArgumentException("Döviz türünü seçin.");
        // The chosen currency must exist in the catalog and its KurDovizTuru must equal the
        // account currency.
        var catalog=await BulkCurrencies(tx,ct);var currency=catalog.Dovizturleri.SingleOrDefault(x=>x.RecId==draft.CurrencyId)??throw new ArgumentException("Döviz türü bulunamadı.");if(currency.KurDovizTuru!=account.CurrencyId)throw new ArgumentException("Seçilen döviz türü banka hesabının kur döviziyle uyuşmuyor.");
        var date=live.GetValueOrDefault("IslemZamaniDT") is DateTime d?d:throw new Allevik.Platform.Application.CardRuleException("Hareket tarihi eksik.",409);
        var desc=Text(live,"Aciklama");var ref2=Text(live,"IslemNo");var erp=bulkDepartment??throw new Allevik.Platform.Application.CardRuleException("Aktif bölüm seçilmedi.",409);
        // Rate selection: type 6 takes the draft rate, which is recomputed later. A KurDovizTuru
        // of 1 forces 1. With autoRate and a positive draft rate, the draft rate is used.
        // Otherwise the ERP rate for the transaction date is read.
        var rate=draft.Type==6?draft.Rate:currency.KurDovizTuru==1?1m:autoRate&&draft.Rate>0?draft.Rate:(await ErpCurrencyRateReader.Read(connection,tx,context.Company,draft.CurrencyId,date,true,10,timeout,ct)).Value;
        if(draft.Type!=6 && rate <= 0)throw new Allevik.Platform.Application.CardRuleException("İşlem tarihi için geçerli alış kuru bulunamadı. Kur ve şirket ayarını kontrol edin.",409);
        // Example: amount 100 at rate 32.5 gives local 3250; type 6 overwrites this value below.
        var local=amount * rate;
        var bankId=account.Id;int foreign=0;int foreignCurrency=1;decimal outRate=1m;decimal outFx=0m;
        if(draft.Type==6){
            var rows=await Accounts(tx,ct);var transfer=rows.SingleOrDefault(x=>x.Id==draft.CounterBankId)??throw new ErpAccessDeniedException();
            // A counter candidate must match the amount to 4 decimals, the date, time, customer,
            // description and document number, and carry the opposite sign. IslemNo is compared
            // only when the live row has that field.
            var counters=await BulkCounterCandidates(live,transfer.Id,tx,ct,true);var counter=counters.FirstOrDefault(x=>Math.Round(N(x,"Alacak"),4)==Math.Round(amount,4) && DV(x,"Tarih")==date && DV(x,"Saat")==DV(live,"Saat") && I(x,"CariId")==I(live,"CariId") && Text(x,"Aciklama")==desc && Text(x,"BelgeNo")==ref2 && Text(x,"IslemNo")==(ErpJsonRequestReader.OptionalField(live,"IslemNo").present?ref2:Text(x,"IslemNo")) && N(x,"TutarEksiArti")==(liveTotal<0?amount:-amount));
            if(preventDuplicates && counter!=null){
                // Before reuse, the existing counter must sit on this account, have no live link
                // yet, and pass CanMatch.
                var existing=await CounterGraphRead(I(counter,"Id"),tx,ct);if(I(existing.Target,"BankaId")!=account.Id || I(existing.Target,"CanliHareketId")>0 || !CanMatch(live,existing.Target,account))throw new Allevik.Platform.Application.CardRuleException("Mevcut karşı EFT'nin boş hareket bağlantısı doğrulanamadı.",409);
                // If another live row is already matched to the same movement, the reuse is
                // refused rather than double-linked.
                var conflict=await Rows(tx,"SELECT Id FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Eslendi=1 AND EslenenBankaHareketId=@id",ct,("@company",context.Company),("@id",I(existing.Target,"ID")));if(conflict.Count>0)throw new Allevik.Platform.Application.CardRuleException("Mevcut EFT hareketi başka bir canlı kayda bağlı.",409);
                // Both the header date and the original live date are checked against lock periods
                // for module 7 or all modules (-1).
                foreach(var d0 in new[]{existing.Header.GetValueOrDefault("Tarih"),existing.Original.GetValueOrDefault("IslemZamaniDT")}.OfType<DateTime>()){
                    var lock0=await Rows(tx,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,7) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",context.Company),("@date",d0));if(lock0.Count>0)throw new Allevik.Platform.Application.CardRuleException("Mevcut EFT tarihi kilitli dönemdedir.",409);
                }
                // The reuse path commits here and returns, skipping voucher creation entirely.
                await WriteLink(tx,live,existing.Target,false,ct);await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,7,6,draft.Id,"Toplu canlı banka entegrasyonu: mevcut karşı EFT yeniden kullanıldı",false,ct);await tx.CommitAsync(ct);
                return new BankLiveBulkResult(draft.Id,true,I(existing.Header,"ID"),"Mevcut karşı EFT ile eşlendi.",false,false);
            }
            // The reference counter is the one with the same IslemNo, or else the single candidate
            // on the same day; with zero or several same-day candidates it stays null.
            var other=counters.FirstOrDefault(x=>!string.IsNullOrEmpty(ref2) && Text(x,"IslemNo")==ref2);var exact=counters.Where(x=>x.GetValueOrDefault("IslemZamaniDT") is DateTime t && t.Date==date.Date).ToArray();other??=exact.Length==1?exact[0]:null;
            // For an outgoing (negative) live total, money leaves this account toward the transfer
            // account. For an incoming total, the two roles swap.
            var outgoing=liveTotal<0;bankId=outgoing?account.Id:transfer.Id;foreign=outgoing?transfer.Id:account.Id;var fromCurrency=(short)(outgoing?account.CurrencyId:transfer.CurrencyId);foreignCurrency=outgoing?transfer.CurrencyId:account.CurrencyId;
            var transferRate=draft.Rate;if(transferRate<=0)transferRate=BankLiveBulkRules.HesaplarArasiKurOner(catalog,amount,BankLiveBulkRules.CanliParaBirimindenDovizTuru(catalog,currency.MerkezBankasıKodu),Transfer(other),fromCurrency,(short)foreignCurrency);
            // A non-positive draft rate is replaced by the suggested rate. This call then
            // recomputes local, rate, converted, outRate and outFx, or throws its reason. The
            // converted amount becomes the saved foreign amount.
            decimal converted;if(!BankLiveBulkRules.HesaplarArasiTutarlariHesapla(catalog,fromCurrency,(short)foreignCurrency,BankLiveBulkRules.CanliParaBirimindenDovizTuru(catalog,currency.MerkezBankasıKodu),amount,transferRate,Transfer(other),out local,out rate,out converted,out outRate,out outFx,out var localReason))throw new Allevik.Platform.Application.CardRuleException(localReason,409);
            amount=converted;
        }
        var fields=await SqlRecordSchema.Read(connection,tx,"BankaHareketleri",timeout,ct);
        // Each value passes through ComputedDecimal with its BankaHareketleri column before use,
        // and a user-entered transfer rate is validated against the DovizKuru column.
        local=SqlRecordSchema.ComputedDecimal(fields,"Tutar",local);if(draft.Type==6){if(draft.Rate>0){SqlRecordSchema.Validate(fields,new Dictionary<string,object?>{["DovizKuru"]=draft.Rate},false);}amount=SqlRecordSchema.ComputedDecimal(fields,"DovizTutar",amount);outFx=SqlRecordSchema.ComputedDecimal(fields,"GirisBankaDovizTutar",outFx);rate=SqlRecordSchema.ComputedDecimal(fields,"DovizKuru",rate);outRate=SqlRecordSchema.ComputedDecimal(fields,"GirisBankaDovizKuru",outRate);}
        // For types 2 and 4 a same-day row with equal bank, customer, type, local amount and
        // project (or no project) counts as a duplicate. It blocks the save when preventDuplicates
        // is set or the draft has not confirmed it. That early return reports the duplicate flag
        // without committing anything.
        if(draft.Type is 2 or 4){var dup=await Rows(tx,"SELECT TOP(1) ID FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaId=@bank AND CariId=@customer AND Turu=@type AND Tarih>=@start AND Tarih<@end AND (ProjeId=@project OR ProjeId IS NULL) AND Tutar=@amount",ct,("@company",context.Company),("@bank",account.Id),("@customer",draft.CustomerId),("@type",draft.Type),("@start",date.Date),("@end",date.Date.AddDays(1)),("@project",draft.ProjectId),("@amount",local));if(dup.Count>0 && (preventDuplicates||!draft.ConfirmDuplicate))return new BankLiveBulkResult(draft.Id,false,0,preventDuplicates?"Aynı gün/cari/hesap/proje/tutarda kayıt var. Mükerrer kayıt engellendi.":"Aynı gün/cari/hesap/proje/tutarda kayıt var. Kaydetmek için ayrıca onaylayın.",true,false);}
        // Type 54 uses a manual number built from the live IslemNo; other types draw a number for
        // the department and type.
        var nu=draft.Type==54?new ErpNumberOption(0,"manual","","BNK."+ref2,context.UserId,""):await BulkNumber(tx,erp,7,draft.Type,ct);int savedId;int movement;
        if(draft.Type==54){
            // The warehouse with RehberSira 1 is preferred, then the lowest ID; with no warehouse
            // at all the invoice is refused.
            var wh=(await Rows(tx,"SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY CASE WHEN RehberSira=1 THEN 0 ELSE 1 END,ID",ct,("@company",context.Company))).SingleOrDefault()
                ?? throw new Allevik.Platform.Application.CardRuleException("Hizmet faturası için ambar bulunamadı.",409);
            var invoice=new Allevik.Platform.Application.BankServiceInvoiceInput(
                Id:0,Type:54,Scope:voucherContext.Scope,Version:CashCardStore.Version(new Dictionary<string,object?>()),
                BankId:account.Id,DepartmentCode:erp,WarehouseId:I(wh,"ID"),Date:date,Preview:nu.Preview,NumberMode:nu.Mode,
                NumberId:nu.Id,CurrencyId:draft.CurrencyId,CurrencyRate:rate,Hidden:voucherContext.HiddenDefault,
                SalespersonId:0,ProjectId:draft.ProjectId,CostCenterId:draft.CostCenterId,Description:desc,Reference:ref2,
                Lines:new[]{new Allevik.Platform.Application.BankServiceInvoiceLine(draft.ServiceId,local,0,desc)});
            // The invoice store works inside the same transaction and reports both the voucher id
            // and the created movement id.
            var invoiceResult=await new BankInvoiceStore(connection,voucherContext,policy,timeout,()=>{}).CreateInTransaction(invoice,tx,ct);
            savedId=invoiceResult.VoucherId;movement=invoiceResult.MovementId;
        }else{
            // A customer is set only for types 2 and 4. For type 6 the currency comes from the
            // account in bankId. For type 11 the amount goes into one of two slots depending on
            // the live sign, with the other slot left 0.
            var view=new BankVoucherLine(0,bankId,draft.Type is 2 or 4?draft.CustomerId:0,foreign,draft.Type==6?(await Accounts(tx,ct)).Single(x=>x.Id==bankId).CurrencyId:draft.CurrencyId,
                rate,amount,local,draft.Type==11&&liveTotal<0?amount:0,draft.Type==11&&liveTotal>0?amount:0,0,foreignCurrency,outRate,outFx,draft.ProjectId,0,null,desc,"");
            var save=new BankVoucherSave(0,draft.Type,CashCardStore.Version(new Dictionary<string,object?>()),voucherContext.Scope,erp,nu.Preview,nu.Mode,nu.Id,date,0,voucherContext.HiddenDefault,0,desc,"",ref2,new List<BankVoucherLine>{view});
            savedId=await new BankVoucherStore(connection,voucherContext,timeout,()=>{}).Save(save,ct,null,tx,true);
            // Exactly one movement of the new voucher must belong to this account; that row is
            // what gets linked to the live row.
            var bankRows=await Rows(tx,"SELECT * FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND BankaFisId=@id AND BankaId=@bank",ct,("@company",context.Company),("@id",savedId),("@bank",account.Id));
            if(bankRows.Count!=1)throw new Allevik.Platform.Application.CardRuleException("Oluşturulan banka fişinin hareket bağlantısı tekil doğrulanamadı.",409);
            movement=I(bankRows[0],"ID");
        }
        var hr=(await Rows(tx,"SELECT * FROM dbo.BankaHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",movement),("@company",context.Company)))!.Single();
        // The stored movement must reproduce the live total and direction, with foreign-amount
        // comparison when the account currency is above 1; type 11 is exempt.
        if(draft.Type!=11 && !BankLiveMatchingRules.SameAmount(liveTotal,N(hr,"Borc"),N(hr,"Alacak"),N(hr,"DovizTutar"),account.CurrencyId>1,N(hr,"Komisyon")))throw new Allevik.Platform.Application.CardRuleException("Oluşturulan hareketin banka tutarı/yönü doğrulanamadı.",409);
        // Service invoices also record the voucher id on the live row in EslenenBankaFisId,
        // alongside the movement link.
        await WriteLink(tx,live,hr,false,ct);if(draft.Type==54)await SqlRecordWriter.Write(connection,tx,"BankaHareketCanliTempOb","Id",draft.Id,new Dictionary<string,object?>{["EslenenBankaFisId"]=savedId},timeout,ct);
        await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,7,draft.Type,draft.Id,"Toplu canlı banka entegrasyonu",true,ct);await tx.CommitAsync(ct);
        // Reaching this line means the link, log and commit all succeeded.
        return new BankLiveBulkResult(draft.Id,true,savedId,"Kaydedildi ve eşlendi.",false,draft.Type==6 && counterDialog);
    }
}}

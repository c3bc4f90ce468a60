/*
 * Keeps loan installment payments and POS settlement vouchers consistent with the bank movements
 * they consume, as part of the bank voucher store. Loan payments are tracked as per-voucher
 * allocation rows whose sum must always equal the installment's paid total. POS work has two modes
 * sharing the posSettlement field: a single blocked movement resolved by one voucher, or a batch
 * chosen through PosCandidates and saved by SavePosSettlement. While the field is set, Save's
 * calls into PreparePos and ResolvePos take the batch path, and the field is cleared once Save
 * finishes. Guard methods recheck company, department, permissions, dates and movement flags on
 * each read.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class BankVoucherStore
{
    /// <summary>
    /// Turns a legacy paid total into allocation rows on first touch: a plan with no allocations
    /// but a positive paid amount gets one row for its anchor voucher. Otherwise the locked
    /// allocations must add up to OdenenTutar, or a 409 is thrown. A plan with no allocations and
    /// zero paid passes untouched.
    /// </summary>
    private async Task SeedLoanAllocations(Dictionary<string, object?> row, CancellationToken ct)
    { var existing = await Rows("SELECT * FROM dbo.WebLoanPaymentAllocation WITH(UPDLOCK,HOLDLOCK) WHERE PaymentPlanId=@id AND SirketKodu=@company", ct, ("@id", I(row, "Id")), ("@company", Bank.Company)); if (existing.Count == 0 && N(row, "OdenenTutar") > 0) await Execute("INSERT dbo.WebLoanPaymentAllocation(SirketKodu,PaymentPlanId,VoucherId,Amount,HasExpense) VALUES(@company,@id,@voucher,@amount,@expense)", ct, ("@company", Bank.Company), ("@id", I(row, "Id")), ("@voucher", I(row, "OdemeBankaHareketId")), ("@amount", N(row, "OdenenTutar")), ("@expense", B(row, "HizmetFaturasiOlustu"))); else if (existing.Sum(a => N(a, "Amount")) != N(row, "OdenenTutar")) throw new CardRuleException("Taksit ödeme toplamı kayıtlı ödeme paylarıyla uyuşmuyor. Kaydı yenileyip ödeme bağlantılarını kontrol edin.", 409); }
    /// <summary>
    /// The new paid total is computed from the row as passed in, so the caller must have read it
    /// under lock. For example, a paid total of 300 plus an amount of 150 writes 450, and the new
    /// voucher becomes the anchor.
    /// </summary>
    private async Task AddLoanAllocation(Dictionary<string, object?> row, int voucher, decimal amount, bool expense, CancellationToken ct)
    { await SeedLoanAllocations(row, ct); await Execute("INSERT dbo.WebLoanPaymentAllocation(SirketKodu,PaymentPlanId,VoucherId,Amount,HasExpense) VALUES(@company,@id,@voucher,@amount,@expense)", ct, ("@company", Bank.Company), ("@id", I(row, "Id")), ("@voucher", voucher), ("@amount", amount), ("@expense", expense)); await Write("KrediOdemePlani", I(row, "Id"), new Dictionary<string, object?> { ["OdenenTutar"] = N(row, "OdenenTutar") + amount, ["OdemeBankaHareketId"] = voucher }, ct, false); }
    /// <summary>
    /// After the voucher's allocations are deleted, the plan is rebuilt from what remains. The
    /// total is the remaining sum, the anchor is the highest remaining voucher id, and the expense
    /// flag is set if any remaining row has it. With nothing left, all three fall back to 0.
    /// </summary>
    private async Task ReverseLoanAllocation(Dictionary<string, object?> allocation, int voucher, CancellationToken ct)
    { var row = (await Rows("SELECT * FROM dbo.KrediOdemePlani WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", I(allocation, "Id")), ("@company", Bank.Company))).Single(); await SeedLoanAllocations(row, ct); await Execute("DELETE dbo.WebLoanPaymentAllocation WHERE PaymentPlanId=@id AND VoucherId=@voucher AND SirketKodu=@company", ct, ("@id", I(row, "Id")), ("@voucher", voucher), ("@company", Bank.Company)); await Execute(@"UPDATE p SET OdenenTutar=ISNULL(a.Total,0),OdemeBankaHareketId=ISNULL(a.Anchor,0),HizmetFaturasiOlustu=ISNULL(a.Expense,0)
FROM dbo.KrediOdemePlani p OUTER APPLY(SELECT SUM(Amount) Total,MAX(VoucherId) Anchor,MAX(CONVERT(int,HasExpense)) Expense
FROM dbo.WebLoanPaymentAllocation WHERE PaymentPlanId=p.Id AND SirketKodu=p.SirketKodu) a
WHERE p.Id=@id AND p.SirketKodu=@company", ct, ("@id", I(row, "Id")), ("@company", Bank.Company)); }

	/// <summary>
	/// The token covers both the movement and its POS definition, so a change to either invalidates
	/// a selection.
	/// </summary>
	private static string PosVersion(Dictionary<string, object?> row, Dictionary<string, object?> pos)=>Version(new{row,pos});
	/// <summary>
	/// Lists unresolved blocked movements whose POS settles into the destination account. Search is
	/// an exact substring match on No or Aciklama, and an empty search matches every row.
	/// </summary>
	internal async Task<object> PosCandidates(int destination,string search,CancellationToken ct){
	 if(search.Length>100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
	 // Requires write access to the destination before anything is listed.
	 _=await Account(destination,true,ct);
	 var rows=await Rows(@"SELECT h.* FROM dbo.BankaHareketleri h JOIN dbo.VisaPoslar p ON p.PosId=h.VisaPosId AND p.SirketKodu=h.SirketKodu
WHERE h.SirketKodu=@company AND p.BankaHesapCozumId=@destination AND ISNULL(h.VisaPosCozuldu,0)=0 AND ISNULL(h.VisaPosVirmanFisId,0)=0 AND ISNULL(h.CanliHareketId,0)=0
AND (@search=N'' OR CHARINDEX(@search,h.No)>0 OR CHARINDEX(@search,h.Aciklama)>0) ORDER BY h.Tarih,h.ID",ct,("@company",Bank.Company),("@destination",destination),("@search",search));
	 var items=new List<object>();
	 // Rows the user may not see or that fail the rule checks are skipped silently rather than
	 // failing the list. The break fires after the 101st item is added.
	 foreach(var row in rows)
	  try{await GuardPosOrigin(row,ct);var pos=await PosDefinition(I(row,"VisaPosId"),ct);if(pos.GetValueOrDefault("Aktif") is bool a&&!a)continue;_=await Account(I(pos,"BankaHesapId"),true,ct);items.Add(new{ID=I(row,"ID"),FisNo=S(row,"No"),Aciklama=S(row,"Aciklama"),Tarih=row.GetValueOrDefault("Tarih"),Tutar=N(row,"Tutar").ToString(CultureInfo.InvariantCulture),Pos=S(pos,"Adi"),Version=PosVersion(row,pos)});if(items.Count>100)break;}
	  catch(ErpAccessDeniedException){ } catch(CardRuleException){ }
	 return new{data=items};
	}
	/// <summary>
	/// Only a brand-new, visible, open type-7 voucher may be saved this way. It needs 1 to 1000
	/// distinct positive movement ids.
	/// </summary>
	internal async Task<int> SavePosSettlement(BankVoucherSave input,IReadOnlyList<BankPosSelection> items,decimal net,CancellationToken ct,Func<SqlTransaction,int,CancellationToken,Task>? beforeCommit=null)
	{ if(input.Id!=0||input.Type!=7||input.Status!=0||input.Hidden is true||items==null||items.Count<1||items.Count>1000||items.Any(i=>i==null||i.Id<=0)||items.Select(i=>i.Id).Distinct().Count()!=items.Count)throw new ArgumentException("Yeni POS çözümü ve tekil bloke kayıtları seçin.");
	 // Setting the field is what switches PreparePos and ResolvePos into batch mode. The finally
	 // clears it even if Save throws, so later saves fall back to single-movement mode.
	 posSettlement=new(items,net);
	 try{return await Save(input,ct,beforeCommit);}finally{posSettlement=null;}
	}
	private sealed partial record PosSettlement(IReadOnlyList<BankPosSelection> Items,decimal Net)
	{
		public IReadOnlyList<BankPosSelection> Items { get; } = Items;
		public decimal Net { get; } = Net;
	}
	/// <summary>
	/// Each selected movement is relocked and compared against the version token it was listed
	/// with. Any change since listing, or a resolution by another voucher, gives a 409.
	/// </summary>
	private async Task<BankVoucherLine> PreparePosSettlement(BankVoucherLine line,CancellationToken ct)
	{ var selected=posSettlement!;var rows=new List<Dictionary<string,object?>>();Dictionary<string,object?>? first=null;foreach(var item in selected.Items){
	 var row=(await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",item.Id),("@company",Bank.Company))).SingleOrDefault()?? throw new ErpAccessDeniedException();await GuardPosOrigin(row,ct);var pos=await PosDefinition(I(row,"VisaPosId"),ct);if(PosVersion(row,pos)!=item.Version||B(row,"VisaPosCozuldu")||I(row,"VisaPosVirmanFisId")>0||I(row,"CanliHareketId")>0)throw new CardRuleException("Seçilen POS hareketi veya tanımı değişti. Yeniden seçin.",409);
	 // Every row must sit on its POS's block account, and the POS must settle into the line's
	 // counter account, which may not be the block account itself. The first POS seen fixes the
	 // account pair for the whole batch.
	 if(pos.GetValueOrDefault("Aktif") is bool a&&!a||I(row,"BankaId")!=I(pos,"BankaHesapId")||I(pos,"BankaHesapCozumId")!=line.CounterBankId||I(pos,"BankaHesapId")==line.CounterBankId)throw new ArgumentException("POS bloke ve çözüm hesaplarını kontrol edin.");if(first!=null&&(I(first,"BankaHesapId")!=I(pos,"BankaHesapId")||I(first,"BankaHesapCozumId")!=I(pos,"BankaHesapCozumId")))throw new ArgumentException("Seçilen kayıtlar aynı POS bloke ve çözüm hesabına ait olmalıdır.");
	 first??=pos;rows.Add(row);}
	 // The gross sum is rounded to 2 places. For example, 100 and 50 sum to 150, and with a net of
	 // 147 the line carries a commission of 3.
	 _=await Account(I(first!,"BankaHesapId"),true,ct);_=await Account(line.CounterBankId,true,ct);var amount=Decimal.Round(rows.Sum(r=>N(r,"Tutar")),2);BankLiveContextRules.PosCommission(rows.Select(r=>N(r,"Tutar")).ToArray(),selected.Net);
	 // The first selected id stands as the line's POS movement. Both sides are forced to currency
	 // 1 at rate 1, and the counter side receives the net amount.
	 return line with{BankId=I(first!,"BankaHesapId"),CustomerId=0,PosMovementId=selected.Items[0].Id,CurrencyId=1,CounterCurrencyId=1,Rate=1,CounterRate=1,Amount=amount,ForeignAmount=amount,CounterForeignAmount=selected.Net,Commission=amount-selected.Net};
	}
	/// <summary>
	/// Returns every movement linked to the voucher, locked and in id order, so origins[0] is
	/// stable.
	/// </summary>
	private Task<List<Dictionary<string,object?>>> PosOrigins(int voucher,CancellationToken ct)
	 =>Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE VisaPosVirmanFisId=@id ORDER BY ID",ct,("@id",voucher));
	/// <summary>
	/// A missing definition is reported as access denied, the same as a definition outside the
	/// user's authorization code or department.
	/// </summary>
	private async Task<Dictionary<string,object?>> PosDefinition(int id,CancellationToken ct)
	{var b=(await Rows("SELECT * FROM dbo.VisaPoslar WITH(HOLDLOCK) WHERE PosId=@id AND SirketKodu=@company",ct,("@id",id),("@company",Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!context.Code(b.GetValueOrDefault("YetkiKodu"))||!context.Department(b.GetValueOrDefault("BolumKodu")))throw new ErpAccessDeniedException();return b;}
	/// <summary>
	/// Non-POS headers contribute nothing. For type 7, the result is the origin list followed by
	/// one definition per origin, in the same order.
	/// </summary>
	private async Task<object?[]> PosGraph(Dictionary<string,object?>header,CancellationToken ct){if(I(header,"Turu")!=7)return[];var o=await PosOrigins(I(header,"ID"),ct);var result=new List<object?>{o};foreach(var row in o)result.Add(await PosDefinition(I(row,"VisaPosId"),ct));return result.ToArray();}
	/// <summary>
	/// Only a positive, pure-debit movement of type 22 in currency 1 qualifies. It must carry no
	/// lock, custody, exchange-difference, accounting or export flag and no accounting voucher.
	/// Approved movements also need admin rights or permission to change approved records.
	/// </summary>
	private async Task GuardPosOrigin(Dictionary<string,object?>row,CancellationToken ct)
	{if(!context.PosPermission)throw new ErpAccessDeniedException();if(S(row,"SirketKodu")!=Bank.Company||!context.Department(row.GetValueOrDefault("BolumKodu")))throw new ErpAccessDeniedException();_=await Account(I(row,"BankaId"),false,ct);await GuardDate(Convert.ToDateTime(row["Tarih"]),ct);if(B(row,"Onaylandi")&&!context.Admin&&!context.ChangeApproved)throw new ErpAccessDeniedException();if(new[]{"Kilitlendi","EmaneteAlindi","KurFarkiHareketineDonustu","Muhasebelesti","DisProgramaAktarim"}.Any(k=>B(row,k))||I(row,"MuhasebeFisId")>0||I(row,"Turu")!=22||N(row,"Alacak")!=0||N(row,"Borc")!=N(row,"Tutar")||N(row,"Tutar")<=0||I(row,"DovizTuru")!=1)throw new CardRuleException("POS hareketi korunmuş veya çözüm kapsamı dışında.",409);}
	/// <summary>
	/// Header status 1 is treated as cancelled, and a cancelled voucher must keep neither movements
	/// nor origins.
	/// </summary>
	private async Task GuardPosExisting(Dictionary<string,object?>header,List<Dictionary<string,object?>>items,CancellationToken ct)
	{if(I(header,"Turu")!=7)return;var origins=await PosOrigins(I(header,"ID"),ct);if(I(header,"Durumu")==1){if(items.Count!=0||origins.Count!=0)throw new CardRuleException("İptal POS çözümünün bağlantıları tutarsız.",409);return;}
	 // A live settlement must have at least one origin, and two movements of which only one is the
	 // transfer line.
	 if(origins.Count<1||items.Count!=2||items.Count(h=>B(h,"VirmanSatirHareketi"))!=1)throw new CardRuleException("POS çözümünün kaynak/karşı hareketi tutarsız.",409);
	 // Every origin must still be guarded and flagged as resolved. A cleared flag means the
	 // settlement was undone outside this voucher.
	 var source=origins[0];foreach(var origin in origins){await GuardPosOrigin(origin,ct);if(!B(origin,"VisaPosCozuldu"))throw new CardRuleException("POS çözümü geri alınmış.",409);}
	 // A single origin's amount is used as-is, while several are summed and rounded to match
	 // PreparePosSettlement.
	 var sourceTotal=origins.Count==1?N(source,"Tutar"):Decimal.Round(origins.Sum(o=>N(o,"Tutar")),2);
	 var main=items.Single(h=>!B(h,"VirmanSatirHareketi"));var counter=items.Single(h=>B(h,"VirmanSatirHareketi"));var pos=await PosDefinition(I(source,"VisaPosId"),ct);
	 // The credit on the main line must equal the origin total, and the counter debit must equal
	 // that credit minus commission. For example, origins of 100 and 50 need a main credit of 150,
	 // and with a commission of 3 a counter debit of 147.
	 if(I(main,"BankaId")!=I(pos,"BankaHesapId")||I(counter,"BankaId")!=I(pos,"BankaHesapCozumId")||N(main,"Alacak")!=sourceTotal||N(main,"Borc")!=0||N(counter,"Alacak")!=0||N(counter,"Borc")!=N(main,"Alacak")-N(main,"Komisyon")||items.Any(h=>I(h,"CariId")>0))throw new CardRuleException("POS çözüm tutarları veya hesapları uyuşmuyor.",409);
	}
	private async Task<BankVoucherLine> PreparePos(BankVoucherSave input,BankVoucherLine line,CancellationToken ct)
	{ if(posSettlement is not null)return await PreparePosSettlement(line,ct);
	 var row=(await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",line.PosMovementId),("@company",Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
	 // A movement already resolved is accepted only when it is linked to the voucher being edited.
	 await GuardPosOrigin(row,ct);if(B(row,"VisaPosCozuldu")||I(row,"VisaPosVirmanFisId")>0){if(I(row,"VisaPosVirmanFisId")!=input.Id)throw new CardRuleException("POS hareketi zaten çözülmüş.",409);}
	 var pos=await PosDefinition(I(row,"VisaPosId"),ct);if(pos.GetValueOrDefault("Aktif") is bool a&&!a)throw new CardRuleException("POS pasif.",409);
	 _=await Account(I(pos,"BankaHesapId"),true,ct);_=await Account(I(pos,"BankaHesapCozumId"),true,ct);
	 // The line amount must match the movement exactly, and the line may carry no customer, DBS
	 // record or accounting account.
	 if(I(pos,"BankaHesapId")==I(pos,"BankaHesapCozumId")||I(row,"BankaId")!=I(pos,"BankaHesapId")||line.Amount!=N(row,"Tutar")||line.CustomerId!=0||line.DbsRecordId!=0||line.AccountingAccountId!=0)throw new ArgumentException("POS kaynak hareketi, hesap veya tutarı uyuşmuyor.");
	 // For example, 200 at a rate of 1.75 gives a commission of 3.5. The bounds keep the effective
	 // rate between 0 and 100.
	 var commission=N(row,"Tutar")*N(pos,"KomisyonOrani")/100;if(commission<0||commission>N(row,"Tutar"))throw new ArgumentException("POS komisyon oranı geçersiz.");
	 // Both foreign amounts carry the gross movement amount, and the commission is kept in its own
	 // field.
	 return line with{BankId=I(pos,"BankaHesapId"),CounterBankId=I(pos,"BankaHesapCozumId"),CurrencyId=1,CounterCurrencyId=1,Rate=1,CounterRate=1,ForeignAmount=N(row,"Tutar"),CounterForeignAmount=N(row,"Tutar"),Commission=commission};
	}
	/// <summary>
	/// Non-positive ids mean no voucher exists yet, so there is nothing to unlink.
	/// </summary>
	private async Task ReversePos(int voucher,CancellationToken ct){if(voucher<=0)return;foreach(var row in await PosOrigins(voucher,ct))_=await Write("BankaHareketleri",I(row,"ID"),new(){["VisaPosCozuldu"]=false,["VisaPosVirmanFisId"]=0},ct,false);}
	private async Task<int> ResolvePos(int voucher,int source,CancellationToken ct)
	{ if(posSettlement is null)return await Write("BankaHareketleri",source,new(){["VisaPosCozuldu"]=true,["VisaPosVirmanFisId"]=voucher},ct,false);
	 // Amounts are reread in selection order, so commissions[i] lines up with Items[i]. Each row
	 // then records its own share of the commission.
	 var selected=posSettlement;var amounts=new List<decimal>();foreach(var item in selected.Items)amounts.Add(N((await Rows("SELECT Tutar FROM dbo.BankaHareketleri WHERE ID=@id",ct,("@id",item.Id))).Single(),"Tutar"));var commissions=BankLiveContextRules.PosCommission(amounts,selected.Net);for(var i=0;i<selected.Items.Count;i++)_=await Write("BankaHareketleri",selected.Items[i].Id,new(){["VisaPosCozuldu"]=true,["VisaPosVirmanFisId"]=voucher,["Komisyon"]=commissions[i]},ct,false);return source;
	}
	/// <summary>
	/// Borrows the caller's transaction for the reads. Access is denied unless the customer appears
	/// on one of the voucher's movements and passes the customer check.
	/// </summary>
	internal async Task DemandClosingCustomer(int voucher,int customer,SqlTransaction parent,CancellationToken ct)
	{transaction=parent;try{await Header(voucher,ct);var rows=await Movements(voucher,ct);if(!rows.Any(row=>I(row,"CariId")==customer))throw new ErpAccessDeniedException();_=await Customer(customer,false,ct);}finally{transaction=null;}}
	/// <summary>
	/// The version is taken from the current graph inside the caller's transaction, so the delete
	/// checks against current state rather than a version supplied by a client.
	/// </summary>
	internal async Task DeleteInTransaction(int id,SqlTransaction tx,CancellationToken ct)
	{if(tx.Connection!=connection)throw new ArgumentException("İşlem bağlantısı uyuşmuyor.");transaction=tx;try{var v=Version(await Graph(id,ct));await Delete(new(id,context.Scope,v),ct,tx);}finally{transaction=null;}}
	/// <summary>
	/// Makes a shallow copy with decimals rendered invariantly, so 1234.50m becomes "1234.50" and
	/// keeps its scale. Other values are copied by reference.
	/// </summary>
	internal static Dictionary<string,object?>Clone(Dictionary<string,object?>r)=>r.ToDictionary(p=>p.Key,p=>p.Value is decimal d?(object?)d.ToString(CultureInfo.InvariantCulture):p.Value);
	internal static Dictionary<string,object?>Snap(Dictionary<string,object?>row)=>row.ToDictionary(pair=>pair.Key,pair=>pair.Value is decimal value?(object?)value.ToString(System.Globalization.CultureInfo.InvariantCulture):pair.Value);
}

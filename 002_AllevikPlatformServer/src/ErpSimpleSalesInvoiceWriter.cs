/*
 * Writes one invoice into the ERP tables inside a transaction the caller supplies. It first
 * validates the input and checks that every row belongs to the caller's company. It then enforces
 * the blacklist, salesperson and date-lock guards, resolves the payment term and due date, and
 * allocates a number when none is given. Next it inserts the header, one detail row per line, the
 * header totals and a customer movement, and writes the log entry. The header insert must come
 * first because its new id links the detail rows and the movement. Every query shares the
 * constructor's connection, context and timeout.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class ErpSimpleSalesInvoiceWriter
{
    SqlConnection db; SimpleInvoiceWriteContext context; int timeout;
    public ErpSimpleSalesInvoiceWriter(SqlConnection db, SimpleInvoiceWriteContext context, int timeout)
    { this.db = db; this.context = context; this.timeout = timeout; }
    /// <summary>
    /// Looks up payment definition 0, so the same company check in Payment applies to it.
    /// </summary>
    internal static async Task<Dictionary<string, object?>?> DefaultPayment(SqlConnection db, SqlTransaction t, string company, int timeout, CancellationToken ct)
        => await Payment(db,t,company,0,timeout,ct);
    internal static async Task<Dictionary<string,object?>?> Payment(SqlConnection db, SqlTransaction t, string company, int id, int timeout, CancellationToken ct)
    {
        // HOLDLOCK keeps the looked-up row locked until the caller's transaction ends.
        var rows=await SqlRowReader.Read(db,t,"SELECT ID,SirketKodu,Gun FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE ID=@id",timeout,ct,("@id",id));
        var value=rows.SingleOrDefault();
        // A row owned by another company is denied, except that id 0 with an empty SirketKodu
        // passes as a shared default. For example, id 0 with "" passes, but id 5 with "" throws.
        if(value!=null&&S(value,"SirketKodu")!=company&&(id!=0||S(value,"SirketKodu")!="")) throw new ErpAccessDeniedException();
        // A missing row returns null and is not an error, but a found row with a null Gun is
        // rejected with 409.
        if(value!=null&&value.GetValueOrDefault("Gun")==null) throw new CardRuleException("ERP ödeme tanımının gün değeri boş. Kaynak yardımcı bu tanımla kayıt yapamıyor.",409);
        return value;
    }
    /// <summary>
    /// When there is no payment row, the rules receive null for the day count instead of reading
    /// Gun.
    /// </summary>
    internal static DateTime Due(DateTime date, DateTime supplied, Dictionary<string,object?>? payment) => ErpSimpleInvoiceRules.Due(date,supplied,payment==null?null:Convert.ToInt32(payment["Gun"]));
    /// <summary>
    /// Returns "" when the field is missing or null, so company comparisons never see null.
    /// </summary>
    static string S(IReadOnlyDictionary<string,object?> r,string field)=>Convert.ToString(r.GetValueOrDefault(field))??"";
    static int I(IReadOnlyDictionary<string,object?> r,string field)=>r.GetValueOrDefault(field)==null?0:Convert.ToInt32(r[field]);
    Task<List<Dictionary<string,object?>>> Rows(SqlTransaction t,string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(db,t,sql,timeout,ct,args);
    /// <summary>
    /// Validates the values against the table's live schema before writing with key 0, and returns
    /// the new record's id.
    /// </summary>
    async Task<int> Insert(string table,string key,Dictionary<string,object?> values,SqlTransaction t,CancellationToken ct)
    {var schema=await SqlRecordSchema.Read(db,t,table,timeout,ct);SqlRecordSchema.Validate(schema,values,true);return await SqlRecordWriter.Write(db,t,table,key,0,values,timeout,ct);}

    internal async Task<object> Write(SimpleInvoiceDocument document,Dictionary<string,object?> customer,Dictionary<string,object?> warehouse,Dictionary<string,object?> company,SqlTransaction t,CancellationToken ct)
    {
        // Requiring a positive Rate also protects the later divisions that turn amounts into
        // currency values. The line count must be between 1 and 99999.
        if(document.PaymentId<0||document.SalespersonId<0||document.ProjectId<0||document.CustomerBranchId<0||document.Lines.Length==0||document.Lines.Length>99999||document.Currency<=0||document.Rate<=0)
            throw new ArgumentException("Kaynak fatura kalemleri veya döviz bilgisi geçersiz.");
        // Line-specific warehouses are checked only when a line has one; otherwise the default
        // warehouse covers it.
        if(S(customer,"SirketKodu")!=context.Company||S(warehouse,"SirketKodu")!=context.Company||document.Lines.Any(l=>S(l.Material,"SirketKodu")!=context.Company||l.Warehouse is{}wr&&S(wr,"SirketKodu")!=context.Company))
            throw new ErpAccessDeniedException();
        if(CustomerBlacklistRules.InvoiceBlocked(document.Type)) await CustomerBlacklistGuard.Demand(db,t,context.Company,I(customer,"CariId"),timeout,ct);
        if(CustomerSalespersonAuthority.Invoice(document.Type)) await CustomerSalespersonAuthority.Demand(db,t,context.Company,CustomerSalespersonAuthority.Enabled(company),I(customer,"CariId"),document.SalespersonId,timeout,ct);
        // Every guard runs before any insert, so a rejection leaves nothing written.
        await ErpDocumentDateLock.Demand(db,t,context.Company,3,document.Date,"Fatura",timeout,ct);
        var payment=await Payment(db,t,context.Company,document.PaymentId,timeout,ct);
        // The supplied due date is replaced by the one derived from the payment term.
        document=document with{Due=Due(document.Date,document.Due,payment)};
        var now=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time");
        var user=context.UserName+" · Web App";
        var customerId=I(customer,"CariId");
        // The header's warehouse comes from the last line's own warehouse, or from the default
        // when that line has none.
        var warehouseId=I((document.Lines[^1].Warehouse??warehouse),"ID");
        var outgoing=ErpSimpleInvoiceRules.Outgoing(document.Type);
        // The sign is -1 for outgoing and +1 for incoming, and it is written to both the detail
        // rows and the customer movement.
        var direction=outgoing?-1:1;
        var number=document.Number;
        // Both flags must be the boolean true; a missing value or any other type counts as false.
        var eInvoice=company.GetValueOrDefault("EfaturaKullanicisi") is true && customer.GetValueOrDefault("Efatura") is true;
        // A number is allocated only when the document has none.
        if(string.IsNullOrEmpty(number))
        {
            // When the company uses e-archive, the customer qualifies only if both VergiNo and
            // TckNo are non-null and at least one of them is non-empty.
            var efaturaOut=outgoing
                && (customer.GetValueOrDefault("Efatura") is true
                    || (company.GetValueOrDefault("EarsivKullanicisi") is true
                        && customer.GetValueOrDefault("VergiNo")!=null
                        && customer.GetValueOrDefault("TckNo")!=null && (S(customer,"VergiNo")!=""||S(customer,"TckNo")!="")));
            // E-document invoices use series 16, with subtype 1 for e-invoice customers and 2
            // otherwise. All other invoices use series 3 with the document type.
            var scope=new ErpNumberScope(context.Company,context.UserId,context.Department,efaturaOut?16:3,efaturaOut?(customer.GetValueOrDefault("Efatura") is true?1:2):document.Type);
            var numbering=await ErpNumbering.Read(db,t,scope,ct,true);
            // A dynamic template owned by this user wins over the standard one; with neither, the
            // call fails with 409.
            var option=numbering.FirstOrDefault(n=>n.Mode=="dynamic"&&n.UserId==context.UserId)
                ?? numbering.FirstOrDefault(n=>n.Mode=="standard") ?? throw new CardRuleException("Fatura numarası için ERP şablonu bulunamadı.",409);
            number=option.Preview;
            // The number is consumed inside the same transaction as the invoice it is given to.
            await ErpNumbering.Consume(db,t,scope,option.Mode,option.Id,number,ct);
        }
        // UPDLOCK and HOLDLOCK lock the matching range until the transaction ends. @purchase=0
        // searches the whole company, and @daily=1 limits the search to the same calendar day.
        var numberCheck="SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@number AND (@purchase=0 OR CariId=@customer) AND (@daily=0 OR CAST(Tarih AS date)=@day)";
        // Types below 5 are always checked per customer. For example, type 6 without
        // NumberPerCustomer gives @purchase=0, a company-wide check. The whole check runs only
        // when CheckDuplicateNumber is set.
        if(document.CheckDuplicateNumber && (await Rows(t,numberCheck,ct,("@company",context.Company),("@number",number),("@type",document.Type),("@purchase",document.Type>=5&&!document.NumberPerCustomer?0:1),("@customer",customerId),("@daily",document.NumberPerDate?1:0),("@day",document.Date.Date))).Count>0)
            throw new CardRuleException("Aynı numaralı fatura zaten var.",409);
        var description=document.Description;
        // Header totals start at zero and are overwritten once every line has been summed.
        // Earsivfatura is set only when the invoice is not an e-invoice.
        var b=new Dictionary<string,object?>{
            ["Muhasebelesti"]=false,["EklemeZamani"]=now,["EkleyenKullaniciAdiSoyadi"]=user,["EkleyenKullaniciId"]=context.UserId,
            ["BelgeNo"]=document.Reference,["Efatura"]=eInvoice,
            ["EfaturaSenaryo"]=eInvoice?customer.GetValueOrDefault("EfaturaSenaryo"):null,
            ["EfaturaSenaryoText"]=eInvoice?customer.GetValueOrDefault("EfaturaSenaryoText"):null,
            ["Eirsaliye"]=false,["Earsivfatura"]=!eInvoice&&company.GetValueOrDefault("EarsivKullanicisi") is true,
            ["GizliBelge"]=false,["CariId"]=customerId,["CariSubeId"]=document.CustomerBranchId,["DovizTuru"]=document.Currency,["DovizKuru"]=document.Rate,["BankaId"]=0,["Banka"]=false,
            ["PersonelId"]=0,["Durumu"]=0,["EkKdv"]=0m,["Aciklama"]=description,["GenelIskTutar1"]=0m,["GenelIsk1"]=0m,
            ["IhracKayitli"]=false,["IhracKayitliKdv"]=0m,["TevfikatTutar"]=0m,["Masraf"]=0m,["No"]=number,["Ozelkod"]="Aktarım",
            ["SirketKodu"]=context.Company,["Tarih"]=document.Date,["Turu"]=document.Type,["MiktarBrutKg"]=0m,["MiktarNetKg"]=0m,
            ["MiktarHacimDs"]=0m,["Pesin"]=false,["Vade"]=document.Due,["BolumKodu"]=context.Department,["BankaHareketId"]=0,
            ["Personel"]=false,["PersonelFisId"]=0,["PersonelHareketId"]=0,["GvStopajTutari"]=0m,["SgkPrimKesintisiTutari"]=0m,
            ["BorsaTescilUcretTutari"]=0m,["PlasiyerId"]=document.SalespersonId,["AmbarId"]=warehouseId};
        // OdemeGun is added only when a payment definition was found.
        if(payment!=null)b["OdemeGun"]=payment["Gun"];
        var id=await Insert("Belgeler","BelgeId",b,t,ct);
        decimal gross=0,discount=0,net=0,tax=0,extra=0;
        for(int index=0;index<document.Lines.Length;index++)
        {
            var imported=document.Lines[index].Line;
            var material=document.Lines[index].Material;
            var box=document.Lines[index].Warehouse??warehouse;
            var quantity=imported.Quantity;
            // The unit sequence is the imported one when positive. Otherwise it is 1 when the unit
            // is blank or equals the material's Brm1, and 0 in any other case.
            var unit=InvoiceUnits.Resolve(material,new InvoiceLineInput(0,I(material,"MalzemeId"),imported.Unit,quantity,imported.Price,imported.Vat,imported.Discounts,"",imported.UnitSequence>0?imported.UnitSequence:string.IsNullOrWhiteSpace(imported.Unit)||imported.Unit==S(material,"Brm1")?1:0,imported.UnitFactor));
            var amounts=ErpSimpleInvoiceRules.Amounts(imported);
            // AnaMiktari is quantity times the unit factor, so 3 units of factor 12 give 36.
            // Currency fields divide by Rate, so a price of 100 at rate 4 gives 25.
            var row=new Dictionary<string,object?>{
                ["TeknikServisMalzemeId"]=0,["MalzemeId"]=I(material,"MalzemeId"),["Tarih"]=document.Date,["No"]=number,["GizliBelge"]=false,
                ["AnaMiktari"]=quantity*unit.Factor,["BelgeId"]=id,["BolumKodu"]=context.Department,["Brm"]=unit.Name,
                ["BrmCarpani"]=unit.Factor,["BrmFiyati"]=amounts.Price,["KdvOran"]=imported.Vat,["BrmSira"]=unit.Sequence,
                ["Aciklama"]=imported.Description,["DetayAciklama"]=imported.DetailDescription,["Brut"]=amounts.Gross,
                ["EkKdv"]=0m,["PlasiyerId"]=document.SalespersonId,["PersonelId"]=0,["CariHesapId"]=customerId,
                ["CariHesapSubeId"]=document.CustomerBranchId,["ProjeId"]=document.ProjectId,["GirisCikisKodu"]=direction,
                ["IskTutari"]=amounts.Discount,["Net"]=amounts.Net,["Masraf"]=0m,["Miktar"]=quantity,["Kdv"]=amounts.Tax,
                ["BorsaTescilUcretOrani"]=0m,["SgkPrimKesintisiOrani"]=0m,["GvStopajOrani"]=0m,["GenelIsk1"]=0m,
                ["GenelIskTutar1"]=0m,["GenelTutar"]=amounts.Total,["IsTanimId"]=0,["IsTanimKalemDetayId"]=0,
                ["SirketKodu"]=context.Company,["Turu"]=document.Type,["TevfikatPay"]=0m,["TevfikatPayda"]=0m,
                ["TevfikatTutar"]=0m,["EkVergiTutari"]=amounts.ExtraTax,["EkVergiKdvOrani"]=0m,
                ["EkVergiOrani"]=imported.ExtraTaxRate>0?imported.ExtraTaxRate:0m,["EkVergiKodu"]=imported.ExtraTaxRate>0?imported.ExtraTaxCode:null,
                ["DovizTuru"]=document.Currency,["DovizKuru"]=document.Rate,["DovizBirimFiyat"]=imported.Price/document.Rate,
                ["DovizGenelTutar"]=amounts.Total/document.Rate,["OdemeId"]=0,["AmbarKodu"]=S(box,"AmbarKodu")};
            // Fills the six discount rate and amount slots, so both discount arrays need at least
            // six entries.
            for(int discountIndex=1;discountIndex<=6;discountIndex++)
            {
                row["Isk"+discountIndex]=imported.Discounts[discountIndex-1];
                row["Isk"+discountIndex+"Tutar"]=amounts.Discounts[discountIndex-1];
            }
            // Code "250" is set only when an automatic-exemption flag is true and the first
            // discount is at least 100.
            if((company.GetValueOrDefault("EfaturaKismiIstisnaOtoYapilsin") is true || company.GetValueOrDefault("EfaturaTamIstisnaOtoYapilsin") is true) && imported.Discounts[0]>=100) row["KdvMuafiyetKodu"]="250";
            await Insert("BelgeDetaylari","ID",row,t,ct);
            gross+=amounts.Gross;discount+=amounts.Discount;net+=amounts.Net;tax+=amounts.Tax;extra+=amounts.ExtraTax;
        }
        // For example, net 100, tax 20 and extra 5 give a total of 125.
        var total=net+tax+extra;
        await SqlRecordWriter.Write(db,t,"Belgeler","BelgeId",id,new(){["Brut"]=gross,["Isk"]=discount,["Net"]=net,["Kdv"]=tax,["GenelToplam"]=total,["EkVergiTutari"]=extra,["DovizGenelToplam"]=total/document.Rate},timeout,ct);
        // The movement is posted only when the customer id is positive. Outgoing invoices debit
        // the full total and incoming ones credit it, and the whole amount starts open.
        if(customerId>0)await Insert("CariHareketleri","ID",new(){["Aciklama"]=description,["DovizTutar"]=total/document.Rate,["BolumKodu"]=context.Department,["CariId"]=customerId,["HareketBelgeId"]=id,["HareketModul"]=3,["SirketKodu"]=context.Company,["Turu"]=ErpSimpleInvoiceRules.MovementType(document.Type),["Tutar"]=total,["Tarih"]=document.Date,["KayitTarihi"]=now,["No"]=number,["DovizKuru"]=document.Rate,["DovizTuru"]=document.Currency,["Vade"]=document.Due,["PlasiyerId"]=document.SalespersonId,["ProjeId"]=document.ProjectId,["BelgeOzelKodu"]="Aktarım",["BelgeNo"]=number,["AmbarId"]=warehouseId,["GirisCikisKodu"]=direction,["Alacak"]=outgoing?0m:total,["Borc"]=outgoing?total:0m,["AcikTutar"]=total,["GizliBelge"]=false,["KaydedenKullanici"]=user},t,ct);
        await ErpBusinessLog.Write(db,t,timeout,context.Company,context.UserId,context.LoginName,3,0,id,document.AuditTitle,true,ct);
        // Reads the header back, filtered by company as well as id.
        var saved=await Rows(t,"SELECT No,GenelToplam FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company));
        // A header that cannot be read back raises 409 instead of returning a result.
        var value=saved.SingleOrDefault()??throw new CardRuleException("Kaydedilen ERP faturası doğrulanamadı; işlem geri alındı.",409);
        // Number and Total come from the stored header, not from local variables.
        return new{InvoiceId=id,Number=S(value,"No"),Total=Convert.ToDecimal(value["GenelToplam"]),Recalculate=false,Message="Aktarıldı. ERP belge id "+id};
    }
}

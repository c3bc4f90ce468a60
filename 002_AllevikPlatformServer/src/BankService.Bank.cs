/*
 * Serves the bank screens of the server: bank definition and account cards, bank vouchers and
 * movements, bank service invoices, live bank balances and movements, mapping and tracking
 * records, and dated balance reports. Most entry points check Demo, resolve the user and company
 * through Access, and test field rights through Permission. They then open a new SQL connection
 * and pass the work to a store class, reshaping its result into an anonymous object. Voucher work
 * goes through VoucherContext, and live-bank work through LiveAccess or LiveMatchAccess, which add
 * more permission and source checks. A scope string of user id, company code and company id is
 * sent to clients, and on later writes a mismatch is refused with 409.
 */
namespace Allevik.Platform.Server;

using System.Collections.Generic;
using Microsoft.Data.SqlClient;

/// <summary>
/// Keeps only injected services between calls. The active company, user and department are read
/// from menu, which Access loads, so helpers such as Permission and InvoicePolicy rely on an Access
/// call having run earlier in the same request.
/// </summary>
internal sealed class BankService
{
    /// <summary>
    /// Supplies SirketNo, AktifSirket, AktifKullanici and BolumNo, plus the two connection
    /// factories SirketBaglantisiOlustur and SistemBaglantisiOlustur that every database step here
    /// uses.
    /// </summary>
    FormMenu menu;
    ErpIdentityService identities;
    ErpDatabaseSettings database;
    Microsoft.Extensions.Configuration.IConfiguration config;
    /// <summary>
    /// Supplies the Verify callbacks that stores call while saving; live paths also call VerifyLive
    /// directly before writing.
    /// </summary>
    BankSourceRules sources;
    /// <summary>
    /// Read only in LiveCredentials, to turn a token into a license id when no key is configured.
    /// </summary>
    WebServerLicense license;
    /// <summary>
    /// Validates the query first, refuses demo mode with 409, and checks company access under
    /// program 4-3-40. It then reads dated rows and adds counts and column totals beside them.
    /// </summary>
    internal async Task<object> DatedBalance(Application.BankBalanceQuery query,CancellationToken ct)
    {
        Application.BankBalanceReports.Validate(query);
        if(Demo)throw new Application.CardRuleException("Örnek ortamda gerçek banka bakiye raporu kapalıdır.",409);
        var context=await Access("4-3-40",ct);
        using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store=new BankBalanceReportStore(c,context.Company,context.Access,database.CommandTimeoutSeconds);
        var rows=await store.Dated(query,ct);
        // Null cells count as zero. For example, TryBakiye values 150.25, null and 49.75 give
        // 200.00. foreignAccounts counts only rows whose DovizliHesap holds a boxed true.
        decimal Sum(string field)=>rows.Sum(r=>Convert.ToDecimal(r[field]??0));
        return new{rows,company=menu.AktifSirket.Name,at=query.To,rate=query.Rate,totals=new{count=rows.Count,foreignAccounts=rows.Count(r=>r["DovizliHesap"] is true),TryBakiye=Sum("TryBakiye"),GuncelTryBakiye=Sum("GuncelTryBakiye"),OlasiKurFarki=Sum("OlasiKurFarki")}};
    }
    public BankService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration config,BankSourceRules sourceRules,WebServerLicense licenses){this.menu=menu;this.identities=identities;database=settings;this.config=config;sources=sourceRules;license=licenses;}
    /// <summary>
    /// Re-evaluated on every read. It is true when the ERP database is not configured or
    /// Platform:ForceDemo is set, and it decides whether each method returns samples, refuses with
    /// 409 or uses the real database.
    /// </summary>
    bool Demo=>!database.Configured||config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Loads menu state, demands an active user and then company access for SirketNo. It builds a
    /// BankContext whose last part is the customer access set for the given program code. Because
    /// that set depends on the program, methods that must hold rights on several programs call
    /// Access more than once and keep the context whose scope they need.
    /// </summary>
    async Task<BankContext> Access(string program,CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct))throw new ErpAccessDeniedException();
        return new(menu.SirketNo,menu.AktifSirket.Id,user.Id,user.DisplayName,await identities.CustomersAsync(user,menu.SirketNo,ct,program));
    }
    /// <summary>
    /// Checks one field right (Ekle, Duzenle, Cikar or Oku) for AktifKullanici under a program
    /// code. It reads the user as it stands, so Access must already have loaded the menu.
    /// </summary>
    Task<bool> Permission(string field,string program,CancellationToken ct)=>identities.CustomerPermission(menu.AktifKullanici,field,ct,program);
    /// <summary>
    /// Maps a screen kind to its program code. Any other kind throws ArgumentException, so callers
    /// that call Program first reject unknown kinds with this message before their own narrower
    /// checks.
    /// </summary>
    static string Program(string kind)=>kind switch{"definitions"=>"4-1-5","accounts"=>"4-1-6","vouchers"=>"4-2-3","movements"=>"4-2-6",_=>throw new ArgumentException("Banka ekranı geçersiz.")};
    internal async Task<object> Cards(string kind,CancellationToken ct)
    {
        // Program runs first, so unknown kinds fail with the screen message. Vouchers and
        // movements pass Program but are then rejected, because only definitions and accounts have
        // cards.
        var program=Program(kind);if(kind is not("definitions"or"accounts"))throw new ArgumentException("Banka kart türü geçersiz.");
        // Demo mode returns sample cards instead of refusing, unlike the write paths below.
        if(Demo)return BankDemo.Cards(kind);
        var context=await Access(program,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // The definitions kind sets the expenses flag to true for BankReadStore.Cards; accounts
        // sets it to false.
        var expenses=kind=="definitions";var rows=await new BankReadStore(c,context,database.CommandTimeoutSeconds).Cards(expenses,ct);
        // add and update come from Ekle and Duzenle under the card's program. delete is always
        // false here, and locked is false on every non-demo result.
        return new{locked=false,rows,access=new{add=await Permission("Ekle",program,ct),update=await Permission("Duzenle",program,ct),delete=false},accountTypes=Application.BankRules.AccountTypes};
    }
    internal async Task<object> CardCodes(string kind,string search,CancellationToken ct)
    {
        // Only the accounting and authority guides exist. The accounts program governs both, and
        // the caller needs at least one of Ekle or Duzenle on it.
        if(kind is not("accounting"or"authority"))throw new ArgumentException("Kod rehberi geçersiz.");
        if(Demo)throw new Application.CardRuleException("Örnek ortamda banka kod rehberi kapalıdır.",409);
        var context=await Access(Program("accounts"),ct);
        if(!await Permission("Ekle",Program("accounts"),ct)&&!await Permission("Duzenle",Program("accounts"),ct))throw new ErpAccessDeniedException();
        // The accounting guide reads from the SirketBaglantisiOlustur connection, the authority
        // guide from SistemBaglantisiOlustur. The matching boolean goes to SqlCardCodeLookup.Read
        // so it can pick its query.
        using var c=kind=="accounting"?menu.SirketBaglantisiOlustur():menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var items=await SqlCardCodeLookup.Read(c,context.Company,context.Access,kind=="accounting",search,database.CommandTimeoutSeconds,ct);
        return new{locked=false,items};
    }
    /// <summary>
    /// Opens a card for editing, for a new record (id 0) or as a copy. The copy flag changes both
    /// the permission asked for and the id and version returned.
    /// </summary>
    internal async Task<object> OpenCard(string kind,int id,CancellationToken ct,bool copy=false)
    {
        if(Demo)throw new Application.CardRuleException("Örnek ortamda banka kaydı kapalıdır.",409);
        var program=Program(kind);
        if(kind is not("definitions"or"accounts"))throw new ArgumentException("Banka kart türü geçersiz.");
        // A new or copied card needs Ekle; an existing card opened for editing needs Duzenle.
        var context=await Access(program,ct);if(!await Permission(id==0||copy?"Ekle":"Duzenle",program,ct))throw new ErpAccessDeniedException();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankCardStore(c,context,database.CommandTimeoutSeconds);
        var row=await store.Open(kind=="definitions",id,null,ct);
        var catalog=await new BankReadStore(c,context,database.CommandTimeoutSeconds).Catalog(ct);
        // A copy returns id 0 and a version computed over an empty dictionary, so a later save is
        // treated as new. Decimals become invariant strings, for example 1234.5m gives "1234.5"
        // whatever the server culture. The scope string is what SaveCard receives back.
        return new{id=copy?0:id,version=CashCardStore.Version(copy?new Dictionary<string,object?>():row),scope=$"{context.UserId}:{context.Company}:{context.CompanyId}",
            row=row.ToDictionary(p=>p.Key,p=>p.Value is decimal n?n.ToString(System.Globalization.CultureInfo.InvariantCulture):p.Value),
            catalog.Banks,catalog.Currencies,catalog.Departments,accountTypes=Application.BankRules.AccountTypes};
    }
    /// <summary>
    /// Saves a card. The id, version, scope and values the client sends back are wrapped into one
    /// record, and VerifyCards is passed for the store to call during the save.
    /// </summary>
    internal async Task<object> SaveCard(string kind,BankSaveRequest input,CancellationToken ct)
    {
        if(Demo)throw new Application.CardRuleException("Örnek ortamda banka kaydı kapalıdır.",409);
        var program=Program(kind);if(kind is not("definitions"or"accounts"))throw new ArgumentException("Banka kart türü geçersiz.");
        // Permission follows input.Id: 0 asks for Ekle, any other id for Duzenle.
        var context=await Access(program,ct);if(!await Permission(input.Id==0?"Ekle":"Duzenle",program,ct))throw new ErpAccessDeniedException();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var id=await new BankCardStore(c,context,database.CommandTimeoutSeconds).Save(kind=="definitions",new(input.Id,input.Version,input.Scope,input.Values),input.Department,ct,sources.VerifyCards);
        return new{id};
    }
    internal async Task<object> Vouchers(CancellationToken ct)
    {
        // Demo returns sample vouchers. Listing needs only Access under 4-2-3; the Ekle, Duzenle
        // and Cikar checks only set the returned access flags.
        if(Demo)return BankDemo.Vouchers();
        var context=await Access("4-2-3",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var rows=await new BankReadStore(c,context,database.CommandTimeoutSeconds).Vouchers(ct);
        return new{locked=false,rows,modes=Application.BankVoucherRules.Modes,access=new{add=await Permission("Ekle","4-2-3",ct),update=await Permission("Duzenle","4-2-3",ct),delete=await Permission("Cikar","4-2-3",ct)}};
    }
    internal async Task<object> Movements(int accountId,CancellationToken ct)
    {
        // Negative ids are rejected before the demo check; 0 is passed on to the store.
        if(accountId<0)throw new ArgumentException("Banka hesabı geçersiz.");
        if(Demo)return BankDemo.Movements(accountId);
        var context=await Access(Program("movements"),ct);
        bool hideCancelled,salesReturnsInPurchases,purchaseReturnsInSales;
        using(var system=menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            // The company row must match both the active company id and code; no row gives access
            // denied. The three flags count as set only when the column holds a boxed true.
            var company=(await SqlRowReader.Read(system,null,"SELECT IptalHareketlerGorunmesin,SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",database.CommandTimeoutSeconds,ct,("@id",context.CompanyId),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
            hideCancelled=company.GetValueOrDefault("IptalHareketlerGorunmesin") is true;
            salesReturnsInPurchases=company.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun") is true;
            purchaseReturnsInSales=company.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun") is true;
        }
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Only hideCancelled affects the query; the two return flags are sent back as settings for
        // the client.
        var rows=await new BankReadStore(c,context,database.CommandTimeoutSeconds).Movements(accountId,hideCancelled,ct);
        // Lists the type of every writable voucher mode, so the client knows which movements it
        // may open as vouchers.
        var openable=Application.BankVoucherRules.Modes.Where(m=>m.Writable).Select(m=>m.Type);
        return new{locked=false,rows,accountId,settings=new{salesReturnsInPurchases,purchaseReturnsInSales},openable,access=new{update=await Permission("Duzenle","4-2-3",ct)}};
    }
    internal async Task<object> Voucher(int id,CancellationToken ct)
    {
        if(Demo)return BankDemo.Voucher(id);
        var context=await Access("4-2-3",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // A missing voucher and one from another company give the same access-denied error.
        var head=(await SqlRowReader.Read(c,null,"SELECT Turu,BolumKodu FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company",database.CommandTimeoutSeconds,ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        // Unrestricted access skips the check. Otherwise the voucher's BolumKodu must be one of
        // the allowed departments; a null BolumKodu becomes null and must be in that list.
        if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(Convert.ToString(head["BolumKodu"])))throw new ErpAccessDeniedException();
        // Types 54 and 59 return only a cardView marker with the type, not voucher lines. These
        // are the same types PostLiveInvoice accepts.
        int type=Convert.ToInt32(head["Turu"]);if(type is 54 or 59)return new{cardView=true,type=Convert.ToInt32(head["Turu"])};
        return await new BankReadStore(c,context,database.CommandTimeoutSeconds).Voucher(id,ct);
    }
    internal async Task<Application.ReportDataSnapshot> VoucherPrint(Application.ReportPrintFilter input,CancellationToken ct)
    {
        // The print filter must name exactly one positive DocumentId under module 7, type 3, and
        // carry no customer, cash, material, project or department filter, visibility "all" and no
        // pending-only flag. Null arrays count as empty, so a filter with null CashIds passes.
        if(input.Module!=7||input.Type!=3||input.DocumentId<1||input.CustomerId!=0||(input.CashIds?.Length??0)>0||(input.MaterialIds?.Length??0)>0||
            (input.ProjectIds?.Length??0)>0||(input.Departments?.Length??0)>0||input.Visibility!="all"||input.PendingOnly)
            throw new ArgumentException("Banka fişi baskısında tek fiş seçin; kısmi mali çıktı üretilemez.");
        const string source="NewDataSet",table="BankaFisi",program="XtraReportBosSerbestRapor";
        var ctx=await VoucherContext("Oku",ct);
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // The voucher table comes from the store through VerifyVouchers. The company and user
        // tables are read by id from the system database, and the three are returned in the order
        // company, voucher, user.
        var voucher=await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers).PrintRows(input.DocumentId,ct);
        var company=await SqlReportTable.Read(system,null,"Sirket","SELECT ID,SirketKodu,Adi,TicariUnvani,Adres,Il,Ilce,Ulke,PostaKodu,Tel,Tel2,Fax,Vdairesi,VNo,TckNo,MersisNo,TicaretSicilNo,YetkiliAdi,YetkiliSoyadi,Email,InternetAdresi,FirmaLogo FROM dbo.Sirketler WHERE ID=@id",database.CommandTimeoutSeconds,ct,("@id",ctx.Bank.CompanyId));
        var user=await SqlReportTable.Read(system,null,"Kullanici","SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id",database.CommandTimeoutSeconds,ct,("@id",ctx.Bank.UserId));
        return new Application.ReportDataSnapshot(source,table,program,new[]{company,voucher,user});
    }
    /// <summary>
    /// Records the print of a snapshot that VoucherPrint produced. Single throws when the snapshot
    /// has no table named BankaFisi or has more than one.
    /// </summary>
    internal async Task RecordVoucherPrint(Application.ReportPrintFilter input,Application.ReportDataSnapshot expected,CancellationToken ct)
    {
        var ctx=await VoucherContext("Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers).RecordPrint(input.DocumentId,expected.Tables.Single(t=>t.Name=="BankaFisi"),ct);
    }
    async Task<BankInvoicePolicy> InvoicePolicy(int type,CancellationToken ct)
    {
        // DocumentType is called before anything else and its return value is dropped here. Type
        // 54 maps to program 3-2-1; every other type maps to 2-2-1.
        Application.BankServiceInvoiceRules.DocumentType(type);
        var program=type==54?"3-2-1":"2-2-1";
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        // The null-forgiving read of AktifKullanici relies on Access having loaded the menu
        // earlier in the request.
        var users=await SqlRowReader.Read(system,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali,FaturaIptalYetkisiVar,MuhasebelesmisKayitlariDegistirebilsin FROM dbo.Kullanicilar WHERE ID=@id",database.CommandTimeoutSeconds,ct,
            ("@id",menu.AktifKullanici!.Id));
        // A non-admin user with DigerYetkiFiyatTutarsalAlanlarKapali set is refused outright;
        // admins skip that check.
        if(!menu.AktifKullanici.Admin&&users.Any(r=>r.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali")is true))throw new ErpAccessDeniedException();
        // Single throws if the active company has no row, so a missing company row ends the
        // request with an exception rather than a policy.
        var company=(await SqlRowReader.Read(system,null,"SELECT AlislardaMasrafMerkeziZorunlu FROM dbo.Sirketler WHERE ID=@id",database.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id))).Single();
        // create, update and delete all require Oku first. With Oku missing, all three are false,
        // whatever Ekle, Duzenle or Cikar say.
        bool read=await Permission("Oku",program,ct),create=read&&await Permission("Ekle",program,ct),update=read&&await Permission("Duzenle",program,ct);
        // The cost-centre rule applies only to type 54. For any other type it is false even when
        // AlislardaMasrafMerkeziZorunlu is set.
        bool delete=read&&await Permission("Cikar",program,ct),costCenter=type==54&&company.GetValueOrDefault("AlislardaMasrafMerkeziZorunlu")is true;
        // Cancelling needs Oku and Duzenle, plus either admin status or the FaturaIptalYetkisiVar
        // flag. An admin with Duzenle can cancel without the flag.
        bool cancel=read&&await Permission("Duzenle",program,ct)&&(menu.AktifKullanici.Admin||users.Any(r=>r.GetValueOrDefault("FaturaIptalYetkisiVar")is true));
        // The last flag comes only from MuhasebelesmisKayitlariDegistirebilsin. Unlike cancel,
        // admin status does not grant it, so an admin without the column gets false.
        return new(create,update,delete,costCenter,cancel,users.Any(r=>r.GetValueOrDefault("MuhasebelesmisKayitlariDegistirebilsin")is true));
    }
    /// <summary>
    /// For an existing voucher the stored Turu replaces the caller's type, after the voucher's
    /// department is checked. A new record (id 0) keeps the caller's type. Either way DocumentType
    /// sees the type that is returned.
    /// </summary>
    async Task<int> InvoiceType(int id,int type,BankVoucherContext ctx,CancellationToken ct)
    {
        if(id>0){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
            var head=(await SqlRowReader.Read(c,null,"SELECT Turu,BolumKodu FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company",database.CommandTimeoutSeconds,ct,("@id",id),("@company",ctx.Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
            if(!ctx.Department(head["BolumKodu"]))throw new ErpAccessDeniedException();type=Convert.ToInt32(head["Turu"]);}
        Application.BankServiceInvoiceRules.DocumentType(type);return type;
    }
    /// <summary>
    /// Gives a payment voucher the invoice policy of type 54, but only when its type is 10. For an
    /// existing id the stored Turu wins, and a missing row makes it 0. Example: id 0 with type 10
    /// gets the policy of 54; id 5 stored as type 2 gets null even if the caller passed 10.
    /// </summary>
    async Task<BankInvoicePolicy?> PaymentInvoicePolicy(int id,int type,CancellationToken ct)
    {
        if(id>0)
        {
            using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
            var rows=await SqlRowReader.Read(c,null,"SELECT Turu FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company",database.CommandTimeoutSeconds,ct,
                ("@id",id),("@company",menu.SirketNo));
            type=rows.Count==1?Convert.ToInt32(rows[0]["Turu"]):0;
        }
        return type==10?await InvoicePolicy(54,ct):null;
    }
    internal async Task<object> OpenBankInvoice(int id,int type,bool inspect,CancellationToken ct)
    {
        // The voucher right follows the mode: inspect needs Oku, a new invoice Ekle, and an edit
        // Duzenle. InvoiceType then fixes the real type from the stored row.
        var ctx=await VoucherContext(inspect?"Oku":id==0?"Ekle":"Duzenle",ct);
        type=await InvoiceType(id,type,ctx,ct);
        var policy=await InvoicePolicy(type,ct);
        var program=type==54?"3-2-1":"2-2-1";
        // InvoicePolicy computes a read flag but does not refuse when it is false, so Oku on the
        // invoice program is demanded here explicitly.
        if(!await Permission("Oku",program,ct))throw new ErpAccessDeniedException();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankInvoiceStore(c,ctx,policy,database.CommandTimeoutSeconds,sources.VerifyInvoices).Open(id,type,ct,inspect);
    }
    internal async Task<object> SaveBankInvoice(Application.BankServiceInvoiceInput input,CancellationToken ct)
    {
        var ctx=await VoucherContext(input.Id==0?"Ekle":"Duzenle",ct);
        // InvoiceType returns the stored type for an existing invoice; if it differs from
        // input.Type the save is rejected, so an invoice keeps its type.
        int type=await InvoiceType(input.Id,input.Type,ctx,ct);if(type!=input.Type)throw new ArgumentException("Fatura türü değiştirilemez.");
        var policy=await InvoicePolicy(type,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var result=await new BankInvoiceStore(c,ctx,policy,database.CommandTimeoutSeconds,sources.VerifyInvoices).Save(input,ct,null);
        return new{id=result.VoucherId,invoiceId=result.InvoiceId};
    }
    internal async Task<object> BankInvoiceDeletePreview(int id,CancellationToken ct)
    {
        // Type 0 is passed so InvoiceType takes the stored row's type. With no positive id, 0 goes
        // straight to DocumentType.
        var ctx=await VoucherContext("Cikar",ct);int type=await InvoiceType(id,0,ctx,ct);
        var policy=await InvoicePolicy(type,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankInvoiceStore(c,ctx,policy,database.CommandTimeoutSeconds,sources.VerifyInvoices).DeletePreview(id,ct);
    }
    internal async Task<object> DeleteBankInvoice(BankVoucherCommand input,CancellationToken ct)
    {
        // As in the preview, the type comes from the stored voucher, and the policy is rebuilt for
        // that type before deleting.
        var ctx=await VoucherContext("Cikar",ct);int type=await InvoiceType(input.Id,0,ctx,ct);
        var policy=await InvoicePolicy(type,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await new BankInvoiceStore(c,ctx,policy,database.CommandTimeoutSeconds,sources.VerifyInvoices).Delete(input,ct);return new{ok=true};
    }
    internal async Task<object> BankInvoiceCatalog(int type,string? department,CancellationToken ct)
    {
        var ctx=await VoucherContext("Oku",ct);
        var policy=await InvoicePolicy(type,ct);var program=type==54?"3-2-1":"2-2-1";
        if(!await Permission("Oku",program,ct))throw new ErpAccessDeniedException();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Every query in this method binds only @company, so the lookups are company-wide and are
        // narrowed later in memory.
        Task<List<Dictionary<string,object?>>> get(string sql)=>SqlRowReader.Read(c,null,sql,database.CommandTimeoutSeconds,ct,("@company",ctx.Bank.Company));
        var catalog=await new BankReadStore(c,ctx.Bank,database.CommandTimeoutSeconds).Catalog(ct);
        // Inactive accounts are left out in SQL. Authority filtering on YetkiKodu happens in the
        // return below, which also drops that column from the output.
        var banks=await get("SELECT ID id,HesapKodu code,HesapAdi name,DovizTuru currencyId,YetkiKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY HesapKodu");
        var warehouses=await get("SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY CASE WHEN RehberSira=1 THEN 0 ELSE 1 END,ID");
        var projects=await get("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu");
        var centers=await get("SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu");
        var people=await get("SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu");
        var departments=catalog.Departments;
        // Without a requested department, the first catalog department's code is used, or an empty
        // string when the catalog has none. Either value must still pass ctx.Department.
        var dept=department??Convert.ToString(departments.FirstOrDefault()?.GetValueOrDefault("code"))??"";
        if(!ctx.Department(dept))throw new ErpAccessDeniedException();
        // Numbering is read under module 3 with the value DocumentType returns for this type;
        // VoucherNumbers uses module 7 for ordinary vouchers.
        var numbers=await ErpNumbering.Read(c,null,new(ctx.Bank.Company,ctx.Bank.UserId,dept,3,Application.BankServiceInvoiceRules.DocumentType(type)),ct);
        // date is the server's local date as yyyy-MM-dd. salespersonRequired is the general flag,
        // or for type 54 also the PurchaseSalespersonRequired flag. costCenterRequired comes from
        // the policy, so it is false for any type other than 54.
        return new{banks=banks.Where(r=>ctx.Code(r["YetkiKodu"])).Select(r=>new{id=r["id"],code=r["code"],name=r["name"],currencyId=r["currencyId"]}),departments,catalog.Currencies,warehouses,projects,costCenters=centers,salespeople=people,numbers=numbers,department=dept,date=DateTime.Today.ToString("yyyy-MM-dd"),canHidden=ctx.CanHidden,hiddenDefault=ctx.HiddenDefault,triState=ctx.TriState,projectRequired=ctx.ProjectRequired,costCenterRequired=policy.CostCenterRequired,salespersonRequired=ctx.SalespersonRequired||type==54&&ctx.PurchaseSalespersonRequired,accountingPrompt=ctx.AccountingPrompt};
    }
    internal async Task<object> BankInvoiceServices(int type,string? search,CancellationToken ct)
    {
        Application.BankServiceInvoiceRules.DocumentType(type);
        // InvoicePolicy is awaited only for its refusal of restricted users; the policy itself is
        // not used.
        var ctx=await VoucherContext("Oku",ct);await InvoicePolicy(type,ct);var program=type==54?"3-2-1":"2-2-1";
        if(!await Permission("Oku",program,ct))throw new ErpAccessDeniedException();
        if(search?.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // An empty search matches every row. Otherwise the term must appear in Kodu and Adi joined
        // by a space, so a term can span the end of the code and the start of the name. Only rows
        // with Turu 4 that are active are read.
        var rows=await SqlRowReader.Read(c,null,
            "SELECT MalzemeId serviceId,Kodu code,Adi name,Brm1 unit,Kdv,AlisKdv,YetkiKodu,BolumKodu FROM dbo.Malzemeler WHERE SirketKodu=@company AND Turu=4 AND ISNULL(Aktif,1)=1 AND (@search=N'' OR CHARINDEX(@search,ISNULL(Kodu,N'')+N' '+ISNULL(Adi,N''))>0) ORDER BY Kodu,MalzemeId",
            database.CommandTimeoutSeconds,ct,
            ("@company",ctx.Bank.Company),("@search",search??""));
        // The SQL has no TOP, so authority and department filtering happen before the cap of 101
        // rows. Rows with an empty BolumKodu pass the department test. Type 54 takes its VAT rate
        // from AlisKdv; other types use Kdv.
        return new{rows=rows.Where(r=>ctx.Code(r["YetkiKodu"])&&(string.IsNullOrEmpty(Convert.ToString(r["BolumKodu"]))||ctx.Department(r["BolumKodu"]))).Take(101)
            .Select(r=>new{serviceId=r["serviceId"],code=r["code"],name=r["name"],unit=r["unit"],
                vatRate=Convert.ToDecimal(type==54?r["AlisKdv"]??0:r["Kdv"]??0).ToString(System.Globalization.CultureInfo.InvariantCulture)})};
    }
    internal async Task<object> CalculateBankInvoice(int type,Application.BankServiceInvoiceLine[] lines,CancellationToken ct)
    {
        // In demo mode no access checks run and the totals are still calculated. Otherwise voucher
        // Oku and the invoice policy of the type are demanded first.
        if(!Demo){await VoucherContext("Oku",ct);await InvoicePolicy(type,ct);}
        var amounts=Application.BankServiceInvoiceRules.Calculate(type,lines);
        return new{net=Decimal(amounts.Net),vat=Decimal(amounts.Vat),total=Decimal(amounts.Total)};
    }
    async Task<BankLiveCredentials> LiveCredentials(BankContext context,CancellationToken ct)
    {
        using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
        // Provider lookup order is the company-specific key, then the global key, then
        // "erp-service". For example, with neither Companies:3:Provider nor Provider set, company
        // 3 gets "erp-service".
        var provider=config[$"BankIntegration:Companies:{context.CompanyId}:Provider"]??config["BankIntegration:Provider"]??"erp-service";
        var legacyKey=config[$"BankIntegration:Companies:{context.CompanyId}:ErpLicenseKey"];
        if(string.IsNullOrWhiteSpace(legacyKey))legacyKey=config["BankIntegration:ErpLicenseKey"];
        // With a configured ErpLicenseKey (company-specific first, then global) the callback
        // returns it unchanged. Without one, it asks license.LicenseId to turn the token into an
        // id, and the final flag passed is true.
        return await BankLiveCredentialStore.Read(c,context,database.CommandTimeoutSeconds,provider,
            token=>string.IsNullOrWhiteSpace(legacyKey)?license.LicenseId(token):Task.FromResult(legacyKey),ct,
            string.IsNullOrWhiteSpace(legacyKey));
    }
    async Task<BankContext> LiveAccess(CancellationToken ct)
    {
        // Every live-bank path starts here. Demo mode refuses with 409, the user needs Duzenle on
        // 4-1-6, and VerifyLive runs before the context is returned.
        if(Demo)throw new Application.CardRuleException("Örnek ortamda canlı banka bağlantısı kapalıdır.",409);
        var context=await Access("4-1-6",ct);
        if(!await Permission("Duzenle","4-1-6",ct))throw new ErpAccessDeniedException();
        sources.VerifyLive();return context;
    }
    internal async Task<object> LivePreview(CancellationToken ct)
    {
        var context=await LiveAccess(ct);
        var credentials=await LiveCredentials(context,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,context,database.CommandTimeoutSeconds);
        // An empty list of accessible local accounts stops the call before any remote request.
        var local=await store.Accounts(ct:ct);if(local.Count==0)throw new Application.CardRuleException("Erişebildiğiniz banka hesabı bulunamadı.",409);
        var remote=await new BankLiveClient(BankLiveClient.Production).Accounts(credentials,"https://lisans.vendor.example/LicenseService.asmx",ct);
        var matches=BankLiveStore.Match(local,remote,credentials.Provider);
        // queriedAt is the server's local time. The scope string lets RefreshLive reject a refresh
        // made under another user or company.
        return new{scope=$"{context.UserId}:{context.Company}:{context.CompanyId}",provider=credentials.Provider,queriedAt=DateTime.Now,
            accounts=matches.Select(m=>new{m.Account.Id,m.Account.Code,m.Account.Name,m.Account.Version,m.Account.Currency,stored=m.Account.Stored,storedDate=m.Account.StoredDate,m.Balance,bankDate=m.BankDate,m.State})};
    }
    internal async Task<object> RefreshLive(BankLiveRefresh input,CancellationToken ct)
    {
        var context=await LiveAccess(ct);
        // The scope the client saw in LivePreview must still equal the current user, company code
        // and company id; otherwise 409.
        if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}")throw new Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
        var credentials=await LiveCredentials(context,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,context,database.CommandTimeoutSeconds);
        var local=await store.Accounts(ct:ct);
        // Each id and version sent must still match a current local account, and the map may hold
        // 1 to 2000 entries. A subset of accounts is allowed, but any changed version forces a new
        // preview.
        if(input.Versions is null||input.Versions.Count==0||input.Versions.Count>2000||
            input.Versions.Any(p=>!local.Any(r=>r.Id==p.Key&&r.Version==p.Value)))
            throw new Application.CardRuleException("Hesap listesi değişti. Canlı sorguyu yeniden açın.",409);
        var remote=await new BankLiveClient(BankLiveClient.Production).Accounts(credentials,"https://lisans.vendor.example/LicenseService.asmx",ct);
        // The timestamp is taken after the remote call, and VerifyLive runs again before writing.
        // It is also passed to Refresh to run during the update.
        var queried=DateTime.Now;sources.VerifyLive();
        var updated=await store.Refresh(input,local,remote,credentials.Provider,queried,ct,sources.VerifyLive);
        return new{updated,queriedAt=queried};
    }
    internal async Task<object> LiveMovements(int accountId,CancellationToken ct)
    {
        var context=await LiveAccess(ct);
        // Access under 4-2-6 only demands rights on that program; its context is discarded and the
        // 4-1-6 context from LiveAccess is kept.
        await Access("4-2-6",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,context,database.CommandTimeoutSeconds);
        // The account must be among those the 4-1-6 context can see; otherwise access denied, even
        // if the id exists.
        var account=(await store.Accounts(ct:ct)).SingleOrDefault(a=>a.Id==accountId)??throw new ErpAccessDeniedException();
        // Each create or link flag pairs the target program's Ekle or Oku with Duzenle on 4-2-6.
        // For example, canCreateVoucher needs Ekle on 4-2-3 and Duzenle on 4-2-6.
        return new{accountId,account.Code,account.Name,account.Version,account.CurrencyId,scope=$"{context.UserId}:{context.Company}:{context.CompanyId}",
            add=await Permission("Ekle","4-2-6",ct),update=await Permission("Duzenle","4-2-6",ct),
            canCreateVoucher=await Permission("Ekle","4-2-3",ct)&&await Permission("Duzenle","4-2-6",ct),
            canReadLinked=await Permission("Oku","4-2-2",ct)&&await Permission("Duzenle","4-2-6",ct),
            canCreateLinked=await Permission("Ekle","4-2-2",ct)&&await Permission("Duzenle","4-2-6",ct),
            canCreateCashLinked=await Permission("Ekle","4-2-4",ct)&&await Permission("Duzenle","4-2-6",ct),
            rows=await store.StoredMovements(accountId,ct)};
    }
    internal async Task<object> FetchLiveMovements(BankLiveImport input,CancellationToken ct)
    {
        var context=await LiveAccess(ct);await Access("4-2-6",ct);
        if(!await Permission("Ekle","4-2-6",ct))throw new ErpAccessDeniedException();
        if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}")throw new Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,context,database.CommandTimeoutSeconds);
        var account=(await store.Accounts(ct:ct)).SingleOrDefault(a=>a.Id==input.AccountId)??throw new ErpAccessDeniedException();
        // A version mismatch means the account changed since the client listed it, so 409 is
        // returned before any license lookup or remote call.
        if(account.Version!=input.Version)throw new Application.CardRuleException("Banka hesabı değişti. Listeyi yenileyin.",409);
        var credentials=await LiveCredentials(context,ct);
        var rows=await new BankLiveClient(BankLiveClient.Production).Movements(credentials,"https://lisans.vendor.example/LicenseService.asmx",account.BankId,account.IntegrationId,ct);
        // Stage returns how many movements came back and how many were new, and gets VerifyLive to
        // call while storing.
        var (fetched,inserted)=await store.Stage(input,rows,ct,sources.VerifyLive);
        return new{fetched,inserted};
    }
    /// <summary>
    /// Shared gate for the matching and posting paths: LiveAccess (Duzenle on 4-1-6 and
    /// VerifyLive), then Access and Duzenle on 4-2-6. It returns the 4-1-6 context.
    /// </summary>
    async Task<BankContext> LiveMatchAccess(CancellationToken ct)
    {
        var context=await LiveAccess(ct);await Access("4-2-6",ct);
        if(!await Permission("Duzenle","4-2-6",ct))throw new ErpAccessDeniedException();
        return context;
    }
    internal async Task<object> LiveMatchPreview(int id,CancellationToken ct)
    {
        var context=await LiveMatchAccess(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,context,database.CommandTimeoutSeconds).MatchPreview(id,ct);
    }
    internal async Task<object> LiveState(BankLiveStateCommand input,CancellationToken ct)
    {
        var context=await LiveMatchAccess(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await new BankLiveStore(c,context,database.CommandTimeoutSeconds).ChangeState(input,ct);
        return new{updated=true};
    }
    internal async Task<object> LiveCounterPreview(int id,CancellationToken ct)
    {
        var context=await LiveMatchAccess(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,context,database.CommandTimeoutSeconds).CounterPreview(id,ct);
    }
    internal async Task<object> LiveCounterMatch(BankLiveCounterCommand input,CancellationToken ct)
    {
        var context=await LiveMatchAccess(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await new BankLiveStore(c,context,database.CommandTimeoutSeconds).CounterMatch(input,ct);
        return new{matched=true};
    }
    /// <summary>
    /// Both the live gate and voucher Ekle are required. The company's VNo and TckNo go to Prepare
    /// as a two-item array, with null values as empty strings. Single throws if the company row is
    /// missing.
    /// </summary>
    internal async Task<object> PrepareLivePosting(int id,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);
        var ctx=await VoucherContext("Ekle",ct);
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        var company=(await SqlRowReader.Read(system,null,"SELECT VNo,TckNo FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
            database.CommandTimeoutSeconds,ct,("@id",bank.CompanyId),("@company",bank.Company))).Single();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).Prepare(
            id,ctx.Bank.Access,new[]{Convert.ToString(company["VNo"])??"",Convert.ToString(company["TckNo"])??""},
            ct,true,null);
    }
    internal async Task<object> LiveMatch(BankLiveMatchCommand input,bool undo,CancellationToken ct)
    {
        var context=await LiveMatchAccess(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // The same call matches or undoes depending on undo; the response echoes the resulting
        // state as matched=!undo.
        await new BankLiveStore(c,context,database.CommandTimeoutSeconds).Match(input,undo,ct,sources.VerifyLive);
        return new{matched=!undo};
    }
    internal async Task<object> PostLiveVoucher(BankLiveVoucherPost input,CancellationToken ct)
    {
        // Only a new, non-hidden voucher with one line, status 0 and one of the listed types can
        // be posted from a live movement. Null Lines gives a null count, which is not 1, so it is
        // rejected too; a null Hidden counts as false.
        if(input.Source is null||input.Voucher is null||input.Source.MovementId<1||input.Voucher.Id!=0||
            input.Voucher.Type is not(1 or 2 or 3 or 4 or 10 or 13 or 51 or 52)||
            input.Voucher.Lines?.Count!=1||input.Voucher.Status!=0||input.Voucher.Hidden.GetValueOrDefault())
            throw new ArgumentException("Canlı kayıttan tek satırlı, geçerli ve gizli olmayan yeni havale/EFT, DBS veya ödeme fişi oluşturulabilir.");
        var bank=await LiveMatchAccess(ct);
        var ctx=await VoucherContext("Ekle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,bank,database.CommandTimeoutSeconds);
        // PostingSnapshot reads the live movement and its account. DemandPosting then checks the
        // voucher type against the movement's signed amount before anything is saved.
        var (b,account)=await store.PostingSnapshot(input.Source,ct);
        Application.BankLiveContextRules.DemandPosting(input.Voucher.Type,Convert.ToDecimal(b["TutarEksiArti"]));
        // Both VerifyVouchers and VerifyLive run through one callback. Because the voucher id is
        // 0, PaymentInvoicePolicy uses the requested type: type 10 gets the policy of 54, others
        // get null.
        var id=await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,
            ()=>{sources.VerifyVouchers();sources.VerifyLive();},
            await PaymentInvoicePolicy(0,input.Voucher.Type,ct),sources.VerifyInvoices)
            .Save(input.Voucher,ct,async(t,id,token)=>
            {
                // Runs on transaction t inside the save. The new voucher must have exactly one
                // bank movement of module 7 whose HareketBelgeId is the voucher itself, leaving
                // out VirmanSatirHareketi rows; @id is bound to both columns.
                var rows=await SqlRowReader.Read(c,t,"SELECT ID FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND BankaFisId=@id AND HareketModul=7 AND HareketBelgeId=@id AND ISNULL(VirmanSatirHareketi,0)=0",
                    database.CommandTimeoutSeconds,token,("@company",bank.Company),("@id",id));
                // Zero or several matching movements throw inside the save's callback, so no live
                // link is written.
                if(rows.Count!=1)throw new Application.CardRuleException("Oluşturulan fişin tek banka hareketi doğrulanamadı.",409);
                await store.LinkCreated(t,input.Source,Convert.ToInt32(rows[0]["ID"]),token);
            });
        return new{id};
    }
    internal async Task<object> PostLiveInvoice(BankLiveInvoicePost input,CancellationToken ct)
    {
        // Only new, non-hidden invoices of type 54 or 59 linked to a positive live movement id are
        // accepted.
        if(input.Source is null||input.Invoice is null||input.Source.MovementId<1||input.Invoice.Id!=0||
            input.Invoice.Type is not(54 or 59)||input.Invoice.Hidden.GetValueOrDefault())
            throw new ArgumentException("Canlı kayıttan gizli olmayan yeni banka hizmet faturası oluşturulabilir.");
        var bank=await LiveMatchAccess(ct);
        var ctx=await VoucherContext("Ekle",ct);
        var policy=await InvoicePolicy(input.Invoice.Type,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,bank,database.CommandTimeoutSeconds);
        // The store reports the movement id of the new invoice itself, so the callback links
        // result.MovementId without a lookup.
        var result=await new BankInvoiceStore(c,ctx,policy,database.CommandTimeoutSeconds,()=>{sources.VerifyInvoices();sources.VerifyLive();})
            .Save(input.Invoice,ct,async(t,result,token)=>await store.LinkCreated(t,input.Source,result.MovementId,token));
        return new{id=result.VoucherId,invoiceId=result.InvoiceId};
    }
    /// <summary>
    /// Reads the live settings along with the company's CanliBankadaOtomatikMbKuruAtilsin flag and
    /// its VNo and TckNo (as the Ledger array, nulls as empty strings). A missing company row gives
    /// access denied.
    /// </summary>
    async Task<(BankLiveSettings Settings,bool Type,string[] Ledger)> BulkSettings(BankContext bank,CancellationToken ct)
    {
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        var row=(await SqlRowReader.Read(system,null,"SELECT CanliBankadaOtomatikMbKuruAtilsin,VNo,TckNo FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
            database.CommandTimeoutSeconds,ct,("@id",bank.CompanyId),("@company",bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        var settings=await BankLiveSettingsStore.Read(system,bank,database.CommandTimeoutSeconds,ct);
        return(settings,row.GetValueOrDefault("CanliBankadaOtomatikMbKuruAtilsin") is true,[
            Convert.ToString(row.GetValueOrDefault("VNo"))??"",Convert.ToString(row.GetValueOrDefault("TckNo"))??""
        ]);
    }
    internal async Task<object> LiveBulkPreview(int accountId,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);var ctx=await VoucherContext("Ekle",ct);
        var options=await BulkSettings(bank,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,bank,database.CommandTimeoutSeconds);
        var preparation=await store.BulkPreview(accountId,options.Settings,options.Type,ctx.Bank.Access,options.Ledger,ct);
        var projects=await SqlRowReader.Read(c,null,"SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu,Id",
            database.CommandTimeoutSeconds,ct,("@company",bank.Company));
        var costCenters=await SqlRowReader.Read(c,null,"SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu,Id",
            database.CommandTimeoutSeconds,ct,("@company",bank.Company));
        // receipt is true only with both Oku and Ekle on 3-2-1. department is the menu's current
        // BolumNo, not one chosen by the client.
        return new{
            preparation,projects,costCenters,
            projectRequired=ctx.ProjectRequired,department=menu.BolumNo,
            receipt=await Permission("Oku","3-2-1",ct)&&await Permission("Ekle","3-2-1",ct)
        };
    }
    internal async Task<object> LiveBulkSettings(BankLiveSettingsSave input,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);
        using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
        // Live settings are stored through the SistemBaglantisiOlustur connection, not the company
        // database.
        return await BankLiveSettingsStore.Save(c,bank,input,database.CommandTimeoutSeconds,ct);
    }
    internal async Task<object> LiveBulkRate(BankLiveBulkRateRequest input,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);
        // The scope check runs before the connection opens, so a stale screen never reaches
        // BulkRate.
        if(input.Scope!=$"{bank.UserId}:{bank.Company}:{bank.CompanyId}")throw new Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).BulkRate(
            input.Id,input.CounterBankId,input.Rate,ct,input.CurrencyId);
    }
    internal async Task<object> LiveBulkSave(BankLiveBulkRequest input,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);var ctx=await VoucherContext("Ekle",ct);
        // The scope is compared with the voucher context's Scope rather than a string built here.
        if(input.Scope!=ctx.Scope)throw new Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
        // A null row list or any null row rejects the whole batch before DemandBatch sees the id
        // and project pairs.
        if(input.Rows is null||input.Rows.Any(r=>r is null))throw new ArgumentException("Onaylı hareketler geçersiz.");
        Application.BankLiveBulkRules.DemandBatch(input.AccountId,input.Rows.Select(r=>(r.Id,r.ProjectId)).ToArray(),ctx.ProjectRequired);
        var options=await BulkSettings(bank,ct);
        // The default policy grants nothing. Only when a row has type 54 is the real policy
        // loaded; if that is refused, the all-false policy stays for those rows instead of failing
        // the batch.
        var policy=new BankInvoicePolicy(false,false,false,false,false,false);
        if(input.Rows.Any(r=>r.Type==54))
        {
            try{policy=await InvoicePolicy(54,ct);}
            catch(ErpAccessDeniedException){}
        }
        var results=new List<BankLiveBulkResult>();using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,bank,database.CommandTimeoutSeconds);
        // BulkDepartment is set once, before the loop, so every row is saved under the menu's
        // department, or an empty string when none is set.
        store.BulkDepartment(menu.BolumNo??"");
        // Rows are saved one at a time, and the listed exception types become failed results.
        // Example: three rows where the second hits a SqlException give total 3 and saved 2. Other
        // exception types and cancellation stop the remaining rows.
        foreach(var row in input.Rows!)
        {
            ct.ThrowIfCancellationRequested();
            try{results.Add(await store.BulkSaveRow(input.AccountId,row,input.PreventDuplicates,ctx,policy,options.Type,options.Settings.CounterMatch,ct));}
            catch(OverflowException){results.Add(new BankLiveBulkResult(row.Id,false,0,
                "Tutar veya kur hesaplama sınırını aşıyor; satır kaydedilmedi.",false,false));}
            catch(ArgumentException ex){results.Add(new BankLiveBulkResult(row.Id,false,0,ex.Message,false,false));}
            catch(Application.CardRuleException ex){results.Add(new BankLiveBulkResult(row.Id,false,0,ex.Message,false,false));}
            catch(ErpAccessDeniedException){results.Add(new BankLiveBulkResult(row.Id,false,0,"Seçilen kayıt veya işlem için yetkiniz bulunmuyor.",false,false));}
            catch(SqlException)
            {
                results.Add(new BankLiveBulkResult(row.Id,false,0,
                    "Kayıt veritabanına yazılamadı; satırın işlemleri geri alındı. Ekranı yenileyip kontrol edin.",false,false));
            }
        }
        return new{total=results.Count,saved=results.Count(r=>r.Success),results};
    }
    /// <summary>
    /// Compares the live bank context with one built by another service; any difference in company
    /// code, company id or user id gives 409.
    /// </summary>
    static void DemandLiveContext(BankContext bank,string company,int companyId,int userId)
    {
        if(bank.Company!=company||bank.CompanyId!=companyId||bank.UserId!=userId)throw new Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);
    }
    /// <summary>
    /// Loan rate requests reuse the payment rate path with type 10.
    /// </summary>
    internal Task<object> LiveLoanRate(int id,CancellationToken ct)=>LivePaymentRate(id,10,ct);
    internal async Task<object> LiveManualPreview(int id,CancellationToken ct)
    {
        var ctx=await LiveMatchAccess(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,ctx,database.CommandTimeoutSeconds).MatchPreview(id,ct,true);
    }
    internal async Task<object> LiveManualMatch(BankLiveMatchCommand input,CancellationToken ct)
    {
        var ctx=await LiveMatchAccess(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await new BankLiveStore(c,ctx,database.CommandTimeoutSeconds).Match(input,false,ct,sources.VerifyLive,true);return new{matched=true};
    }
    /// <summary>
    /// Suggests a rate for posting an unmatched live movement as a payment voucher of type 10, 13,
    /// 51 or 52. Local-currency accounts (CurrencyId 1 or less) always get 1.
    /// </summary>
    internal async Task<object> LivePaymentRate(int id,int type,CancellationToken ct)
    {
        if(type is not(10 or 13 or 51 or 52))throw new ArgumentException("Ödeme türü geçersiz.");
        var bank=await LiveMatchAccess(ct);await VoucherContext("Ekle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var (b,account)=await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).UnmatchedPosting(id,ct);
        Application.BankLiveContextRules.DemandPosting(type,Convert.ToDecimal(b["TutarEksiArti"]));
        // Other currencies read the rate for the movement's timestamp with the flag true and the
        // value 10.
        decimal rate=account.CurrencyId<=1?1:(await ErpCurrencyRateReader.Read(c,null,bank.Company,account.CurrencyId,Convert.ToDateTime(b["IslemZamaniDT"]),true,10,database.CommandTimeoutSeconds,ct)).Value;
        // A zero rate from the reader is reported as 1, so the client never gets "0".
        return new{rate=(rate==0?1:rate).ToString(System.Globalization.CultureInfo.InvariantCulture)};
    }
    internal async Task<object> LiveCashMatchPreview(int id,string? search,CashService cash,CancellationToken ct)
    {
        // The cash context comes from CashService with Oku and the false flag. DemandLiveContext
        // refuses when its session differs from the bank context.
        var bank=await LiveMatchAccess(ct);var ctx=await cash.WriteContext("Oku",ct,false);DemandLiveContext(bank,ctx.Company,ctx.CompanyId,ctx.UserId);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).CashMatchPreview(id,search,ctx,ct);
    }
    internal async Task<object> LiveCashMatch(BankLiveCashMatchCommand input,CashService cash,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);var ctx=await cash.WriteContext("Oku",ct,false);DemandLiveContext(bank,ctx.Company,ctx.CompanyId,ctx.UserId);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).CashMatch(input,ctx,ct);return new{matched=!input.Undo};
    }
    internal async Task<object> PrepareLiveContext(int id,CancellationToken ct)
    {
        var ctx=await LiveMatchAccess(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Unlike PrepareLivePosting, this passes no tax numbers, the false flag and the menu's
        // BolumNo.
        return await new BankLiveStore(c,ctx,database.CommandTimeoutSeconds).Prepare(id,ctx.Access,[],ct,false,menu.BolumNo);
    }
    internal async Task<object> LiveRelated(int id,CancellationToken ct)
    {
        var ctx=await LiveMatchAccess(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,ctx,database.CommandTimeoutSeconds).Related(id,ct);
    }
    internal async Task<object> LivePosCandidates(int id,string? search,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);var ctx=await VoucherContext("Ekle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var (b,account)=await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).UnmatchedPosting(id,ct);
        // POS settlement is only for incoming amounts (greater than zero) on local-currency
        // accounts (CurrencyId 1 or less).
        if(Convert.ToDecimal(b["TutarEksiArti"])<=0||account.CurrencyId>1)throw new ArgumentException("POS çözümü için TL hesaba gelen hareket seçin.");
        return await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers).PosCandidates(account.Id,search,ct);
    }
    internal async Task<object> PostLivePos(BankLivePosPost input,CancellationToken ct)
    {
        if(input.Source is null)throw new ArgumentException("Canlı hareket seçin.");
        var bank=await LiveMatchAccess(ct);var ctx=await VoucherContext("Ekle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var live=new BankLiveStore(c,bank,database.CommandTimeoutSeconds);
        var (b,account)=await live.PostingSnapshot(input.Source,ct);
        // Rounding uses decimal.Round's default banker's rounding, for example 250.125 becomes
        // 250.12; the positive and currency checks then use the rounded value.
        var amount=decimal.Round(Convert.ToDecimal(b["TutarEksiArti"]),2);
        if(amount<=0||account.CurrencyId>1)throw new ArgumentException("POS çözümü için TL hesaba gelen hareket seçin.");
        var row=new BankVoucherLine(0,0,0,account.Id,1,1,0,0,0,0,0,1,1,0,0,0,null,"Visa Bloke Çözüm","","",0,0,0,0,0,true,false,0,0,0);
        // Builds a type 7 voucher holding only the single line above on the movement's account,
        // dated at the movement's timestamp, with numbering and scope taken from the request.
        var voucher=new BankVoucherSave(0,7,input.Version,input.Scope,input.Department,input.Number,input.NumberMode,input.NumberTemplateId,
            Convert.ToDateTime(b["IslemZamaniDT"]),0,false,0,"Visa Blokaj Çözüm","","",new List<BankVoucherLine>{row});
        var id=await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers).SavePosSettlement(
            voucher,input.Items,amount,ct,async(t,id,token)=>
            {
                // Unlike PostLiveVoucher, the link target is the one movement on this account
                // flagged VirmanSatirHareketi=1. LinkCreated gets true for this case.
                var rows=await SqlRowReader.Read(c,t,"SELECT ID FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND BankaFisId=@id AND BankaId=@account AND VirmanSatirHareketi=1",
                    database.CommandTimeoutSeconds,token,("@company",bank.Company),("@id",id),("@account",account.Id));
                if(rows.Count!=1)throw new Application.CardRuleException("POS çözümünün tek ticari hesap hareketi doğrulanamadı.",409);
                await live.LinkCreated(t,input.Source,Convert.ToInt32(rows[0]["ID"]),token,true);
            });
        return new{id};
    }
    internal async Task<object> LiveChequeCards(int id,int type,string? search,ChequeReceiptService cheques,CancellationToken ct)
    {
        // Only types 3, 4 and 13 are accepted.
        if(type is not(3 or 4 or 13))throw new ArgumentException("Canlı çek/senet komutu geçersiz.");
        var bank=await LiveMatchAccess(ct);var ctx=await cheques.Access("Ekle",ct);DemandLiveContext(bank,ctx.Bank.Company,ctx.Bank.CompanyId,ctx.Bank.UserId);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // The live movement must belong to the company and be neither matched nor cancelled;
        // anything else gives access denied.
        var rows=await SqlRowReader.Read(c,null,"SELECT BankaHesapErpId,TutarEksiArti FROM dbo.BankaHareketCanliTempOb WHERE Id=@id AND SirketKodu=@company AND ISNULL(Eslendi,0)=0 AND ISNULL(IptalEdildi,0)=0",
            database.CommandTimeoutSeconds,ct,("@id",id),("@company",bank.Company));
        if(rows.Count!=1)throw new ErpAccessDeniedException();
        int account=Convert.ToInt32(rows[0]["BankaHesapErpId"]);
        var accounts=await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).Accounts(ct:ct);
        // The movement's account must be visible to the bank context, and its sign must agree with
        // the type. A negative amount is allowed only for type 4, a positive or zero amount only
        // for 3 or 13; for example, -500 with type 3 is refused.
        if(!accounts.Any(a=>a.Id==account)||Convert.ToDecimal(rows[0]["TutarEksiArti"])<0!=(type==4))throw new ErpAccessDeniedException();
        return await new ChequeReceiptStore(c,ctx,database.CommandTimeoutSeconds,()=>{}).Cards(search,type,ct,type==4?1:4,account);
    }
    internal async Task<object> PostLiveCheque(BankLiveChequePost input,ChequeReceiptService cheques,CancellationToken ct)
    {
        // Only two shapes are accepted: type 3 or 13 with Operation 4, or type 4 with Operation 1.
        // The voucher must also be new, have status 0 and one line, and not be hidden.
        if(input.Source is null||input.Voucher is null||input.Source.MovementId<1||input.Voucher.Id!=0||input.Voucher.Status!=0||input.Voucher.Hidden==true||
            input.Voucher.Lines?.Length!=1||input.Voucher.Type is not(3 or 13)&&(input.Voucher.Type!=4||input.Voucher.Operation!=1)||
            input.Voucher.Type is 3 or 13 &&input.Voucher.Operation!=4)
            throw new ArgumentException("Canlı hareket için tek çek/senet tahsilat veya çek ödeme bordrosu seçin.");
        var bank=await LiveMatchAccess(ct);var ctx=await cheques.Access("Ekle",ct);
        DemandLiveContext(bank,ctx.Bank.Company,ctx.Bank.CompanyId,ctx.Bank.UserId);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var live=new BankLiveStore(c,bank,database.CommandTimeoutSeconds);
        var (b,account)=await live.PostingSnapshot(input.Source,ct);
        decimal signed=Convert.ToDecimal(b["TutarEksiArti"]);
        // Direction, bank account and calendar date must agree with the live movement.
        if(signed<0!=(input.Voucher.Type==4)||input.Voucher.BankId!=account.Id||input.Voucher.Date.Date!=Convert.ToDateTime(b["IslemZamaniDT"]).Date)
            throw new ArgumentException("Bordro banka hesabı, tarihi veya yönü canlı hareketle uyuşmuyor.");
        // Local-currency accounts use rate 1. Otherwise the single line's rate is used and must be
        // positive.
        var rate=account.CurrencyId<=1?1m:input.Voucher.Lines![0].Rate;if(rate<=0)throw new ArgumentException("Dövizli tahsilat/ödeme için geçerli bir kur girin.");
        decimal amount=Math.Abs(signed);
        return await new ChequeReceiptStore(c,ctx,database.CommandTimeoutSeconds,()=>{})
            .SaveOperation(input.Voucher,ct,async(t,id,token)=>
            {
                var rows=await SqlRowReader.Read(c,t,"SELECT ID FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND HareketModul=6 AND HareketBelgeId=@id",
                    database.CommandTimeoutSeconds,token,("@company",bank.Company),("@id",id));
                if(rows.Count!=1)throw new Application.CardRuleException("Bordronun tek banka hareketi doğrulanamadı.",409);
                await live.LinkCreated(t,input.Source,Convert.ToInt32(rows[0]["ID"]),token);
            },new(amount*rate,amount,rate,account.CurrencyId));
    }
    internal async Task<object> LiveCashCards(string search,CashService cash,CancellationToken ct)
    {
        // search must not be null, since its Length is read.
        if(search.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var bank=await LiveMatchAccess(ct);var ctx=await cash.WriteContext("Ekle",ct,false);DemandLiveContext(bank,ctx.Company,ctx.CompanyId,ctx.UserId);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var rows=await SqlRowReader.Read(c,null,"SELECT ID id,KasaKodu code,Adi name,DovizTuru currencyId,YetkiKodu FROM dbo.KasaKartlari WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY KasaKodu",
            database.CommandTimeoutSeconds,ct,("@company",ctx.Company));
        // Filtering happens in memory with current-culture, case-insensitive Contains on code and
        // name joined by a space. An empty search matches every authorised cash card.
        var all=rows.Where(r=>ctx.CanCode(r["YetkiKodu"])&&(Convert.ToString(r["code"])+" "+Convert.ToString(r["name"])).Contains(search,StringComparison.CurrentCultureIgnoreCase)).ToArray();
        // Up to 101 items are returned; matches carries the full count before the cap.
        return new{items=all.Take(101).Select(r=>new{id=r["id"],code=r["code"],name=r["name"],currencyId=r["currencyId"]}),matches=all.Length};
    }
    /// <summary>
    /// The sources parameter hides the bank field of the same name, so this path verifies with
    /// CashSourceRules.Verify, not the bank rules.
    /// </summary>
    internal async Task<object> PostLiveCash(BankLiveCashPost input,CashService cash,CashSourceRules sources,CancellationToken ct)
    {
        if(input.Source is null||input.Voucher is null||input.Source.MovementId<1||input.Voucher.Id!=0||
            input.Voucher.Type is not(70 or 71)||input.Voucher.Status!=0||input.Voucher.Hidden==true)
            throw new ArgumentException("Canlı hareketten geçerli, gizli olmayan yeni kasa yatırma/çekme fişi oluşturulabilir.");
        var bank=await LiveMatchAccess(ct);var ctx=await cash.WriteContext("Ekle",ct,false);DemandLiveContext(bank,ctx.Company,ctx.CompanyId,ctx.UserId);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,bank,database.CommandTimeoutSeconds);
        var (b,account)=await store.PostingSnapshot(input.Source,ct);
        decimal signed=Convert.ToDecimal(b["TutarEksiArti"]);
        // An outgoing (negative) movement needs type 70; zero or incoming needs 71. Amounts are
        // compared after rounding both to two decimals.
        if(input.Voucher.BankId!=account.Id||input.Voucher.CurrencyId!=account.CurrencyId||input.Voucher.Type!=(signed<0?70:71)||
            input.Voucher.Date.Date!=Convert.ToDateTime(b["IslemZamaniDT"]).Date||decimal.Round(input.Voucher.Amount,2)!=decimal.Round(Math.Abs(signed),2))
            throw new ArgumentException("Kasa fişinin hesabı, dövizi, tarihi, yönü veya tutarı canlı hareketle uyuşmuyor.");
        // The saved amount is the unrounded absolute movement value. Example: -1234.567 with an
        // input of 1234.57 passes the check and is saved as 1234.567.
        var voucher=input.Voucher with{Amount=Math.Abs(signed)};
        var id=await new CashDocumentStore(c,ctx,database.CommandTimeoutSeconds,sources.Verify)
            .Save(voucher,ct,async(t,id,token)=>
            {
                // The new cash voucher must produce exactly one bank movement with module 4, which
                // is then linked to the live movement inside the save's transaction.
                var rows=await SqlRowReader.Read(c,t,"SELECT ID FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND HareketModul=4 AND HareketBelgeId=@id",
                    database.CommandTimeoutSeconds,token,("@company",bank.Company),("@id",id));
                if(rows.Count!=1)throw new Application.CardRuleException("Kasa fişinin tek banka hareketi doğrulanamadı.",409);
                await store.LinkCreated(t,input.Source,Convert.ToInt32(rows[0]["ID"]),token);
            },true);
        return CashSaveReceipt.Create(id,voucher,ctx);
    }
    /// <summary>
    /// Reading the directory needs only Access under 4-1-17; writing also needs Duzenle there.
    /// </summary>
    async Task<BankContext> DirectoryAccess(bool write,CancellationToken ct)
    {
        var context=await Access("4-1-17",ct);
        if(write&&!await Permission("Duzenle","4-1-17",ct))throw new ErpAccessDeniedException();
        return context;
    }
    internal async Task<object> LiveDirectory(CancellationToken ct)
    {
        // Demo returns a locked, empty directory with every right false instead of refusing.
        if(Demo)return new{locked=true,rows=Array.Empty<object>(),scope="",latestQueriedAt="",canUpdate=false,canUpdateBank=false,canImport=false};
        var context=await DirectoryAccess(false,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,context,database.CommandTimeoutSeconds);
        var (rows,latestQueriedAt)=await store.Directory(ct);
        return new{locked=false,rows,scope=$"{context.UserId}:{context.Company}:{context.CompanyId}",
            latestQueriedAt,canUpdate=await Permission("Duzenle","4-1-17",ct),
            canUpdateBank=await Permission("Duzenle","4-1-6",ct),
            canImport=await Permission("Ekle","4-1-17",ct)&&await Permission("Ekle","4-2-6",ct)};
    }
    internal async Task<object> RefreshLiveDirectory(BankLiveDirectoryCommand input,CancellationToken ct)
    {
        if(Demo)throw new Application.CardRuleException("Örnek ortamda canlı banka bağlantısı kapalıdır.",409);
        var context=await DirectoryAccess(true,ct);
        if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}")throw new Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
        var credentials=await LiveCredentials(context,ct);
        // The directory refresh only works with the "erp-service" provider; any other configured
        // provider gets 409.
        if(credentials.Provider!="erp-service")throw new Application.CardRuleException("Canlı hesap rehberi ERP lisans servisi / Obifin bağlantısını kullanır. Vomsis bakiye sorgusu Banka Hesapları ekranındadır.",409);
        var remote=await new BankLiveClient(BankLiveClient.Production).Accounts(credentials,"https://lisans.vendor.example/LicenseService.asmx",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // The refresh time is the server's local time at write.
        int updated=await new BankLiveStore(c,context,database.CommandTimeoutSeconds).RefreshDirectory(input,remote,credentials.Provider,DateTime.Now,ct);
        return new{updated};
    }
    internal async Task<object> ImportLiveExcel(BankLiveExcelCommand input,CancellationToken ct)
    {
        if(Demo)throw new Application.CardRuleException("Örnek ortamda hareket aktarımı kapalıdır.",409);
        var context=await DirectoryAccess(false,ct);
        // Import needs Ekle on both the directory program and 4-2-6.
        if(!await Permission("Ekle","4-1-17",ct)||!await Permission("Ekle","4-2-6",ct))throw new ErpAccessDeniedException();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        int inserted=await new BankLiveStore(c,context,database.CommandTimeoutSeconds).ImportExcel(input,ct);
        return new{inserted};
    }
    internal async Task<byte[]> LiveReceipts(BankLiveReceiptRequest input,IReportRenderer renderer,CancellationToken ct)
    {
        if(Demo)throw new Application.CardRuleException("Örnek ortamda gerçek banka dekont çıktısı kapalıdır.",409);
        // These are plain Access checks on 4-1-6 and 4-2-6, so unlike LiveAccess no Duzenle right
        // or VerifyLive is demanded.
        var context=await Access("4-1-6",ct);await Access("4-2-6",ct);
        if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}")throw new Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        var row=(await SqlRowReader.Read(system,null,"SELECT Adi,TicariUnvani,Adres,Ilce,Il,VNo,TckNo FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
            database.CommandTimeoutSeconds,ct,("@id",context.CompanyId),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        // The row dictionary is turned into JSON and back so its keys fill the Company record.
        // With default System.Text.Json options this matching is case-sensitive, so the property
        // names must equal the selected column names.
        var company=System.Text.Json.JsonSerializer.Deserialize<Application.BankLiveReceiptRules.Company>(System.Text.Json.JsonSerializer.Serialize(row))!;
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        ErpAmountWords? converter=null;
        var snapshot=await new BankLiveStore(c,context,database.CommandTimeoutSeconds)
            .Receipts(input.Ids,company,amount=>
            {
                // The converter is created on first use and reused for every receipt in the
                // request. The listed load failures give empty words instead of failing the whole
                // print.
                try{return(converter??=new ErpAmountWords(config)).Turkish(amount);}
                catch(Exception ex) when(ex is System.IO.IOException or System.Reflection.TargetInvocationException or TypeLoadException
                    or BadImageFormatException or MissingMethodException){return"";}
            },BankService.Logo,ct);
        var path=Path.Combine(AppContext.BaseDirectory,"Configuration","Templates","bank-live-receipt.repx");
        // A missing design file gives 503 before any rendering is tried.
        if(!File.Exists(path))throw new Application.CardRuleException("Banka dekont dizaynı bulunamadı. Build-BankLiveReceipt.ps1 ile hazırlayın.",503);
        var design=await File.ReadAllBytesAsync(path,ct);
        return await renderer.Render(design,snapshot,"pdf",1,ct);
    }
    internal async Task<object> LiveSplitOpen(int id,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);
        var ctx=await VoucherContext("Ekle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).SplitOpen(id,ctx,ct);
    }
    internal async Task<object> LiveSplitCustomer(int id,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);
        var ctx=await VoucherContext("Ekle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).SplitCustomerDefaults(id,ctx,ct);
    }
    internal async Task<object> LiveSplitPost(BankLiveSplitRequest input,bool save,CancellationToken ct)
    {
        var bank=await LiveMatchAccess(ct);
        var ctx=await VoucherContext("Ekle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankLiveStore(c,bank,database.CommandTimeoutSeconds);
        store.BulkDepartment(menu.BolumNo??"");
        return save
            ? await store.SplitSave(input,ctx,ct)
            : await store.SplitPreview(input,ctx,ct);
    }
    internal async Task<object> LiveSplitDetails(int id,CancellationToken ct)
    {
        // Details are read-only. Plain Access on 4-1-6 and 4-2-6 and voucher Oku are enough, so
        // the live gate's Duzenle checks and VerifyLive do not apply.
        var bank=await Access("4-1-6",ct);
        await Access("4-2-6",ct);
        var ctx=await VoucherContext("Oku",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankLiveStore(c,bank,database.CommandTimeoutSeconds).SplitDetails(id,ctx,ct);
    }
    async Task<BankContext> MappingContext(string permission,CancellationToken ct)
    {
        if(Demo)throw new Application.CardRuleException("Örnek ortamda eşleştirme tanımı kayıtları kullanılamaz.",409);
        var context=await Access("4-1-16",ct);
        // Oku needs only Access under 4-1-16; Ekle, Duzenle and Cikar are checked as field rights.
        if(permission!="Oku"&&!await Permission(permission,"4-1-16",ct))throw new ErpAccessDeniedException();
        return context;
    }
    internal async Task<object> MappingList(CancellationToken ct)
    {
        // Demo returns a locked, empty list, even though MappingContext itself would refuse demo
        // mode.
        if(Demo)return new{locked=true,rows=Array.Empty<object>(),access=new{add=false,update=false,delete=false}};
        var ctx=await MappingContext("Oku",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var rows=await new BankMappingStore(c,ctx,database.CommandTimeoutSeconds).List(ct);
        return new{locked=false,rows,access=new{add=await Permission("Ekle","4-1-16",ct),update=await Permission("Duzenle","4-1-16",ct),delete=await Permission("Cikar","4-1-16",ct)}};
    }
    internal async Task<object> MappingOpen(int id,CancellationToken ct)
    {
        // Opening id 0 is treated as creating, so it needs Ekle; existing ids need only Oku.
        var ctx=await MappingContext(id==0?"Ekle":"Oku",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankMappingStore(c,ctx,database.CommandTimeoutSeconds).Open(id,ct);
    }
    internal async Task<object> MappingSave(BankMappingSave input,CancellationToken ct)
    {
        var ctx=await MappingContext(input.Id==0?"Ekle":"Duzenle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return new{id=await new BankMappingStore(c,ctx,database.CommandTimeoutSeconds).Save(input,ct)};
    }
    internal async Task<object> MappingDelete(BankMappingCommand input,CancellationToken ct)
    {
        var ctx=await MappingContext("Cikar",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await new BankMappingStore(c,ctx,database.CommandTimeoutSeconds).Delete(input,ct);return new{ok=true};
    }
    internal async Task<object> VoucherClosing(int voucher,int customer,SpecialAccountClosingCommand? input,CancellationToken ct)
    {
        // A null input means preview and needs Oku; an input means execute and needs Ekle. Ids are
        // checked only after this context succeeds.
        var context=await VoucherContext(input is null?"Oku":"Ekle",ct);
        if(voucher<1||customer<1)throw new ArgumentException("Fiş ve cari hesabı seçin.");
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        var user=(await SqlRowReader.Read(system,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
            database.CommandTimeoutSeconds,ct,("@id",context.Bank.UserId))).Single();
        // Non-admins with DigerYetkiFiyatTutarsalAlanlarKapali set are refused; Single throws if
        // the user row is missing.
        if(!context.Admin&&user.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)throw new ErpAccessDeniedException();
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var vouchers=new BankVoucherStore(connection,context,database.CommandTimeoutSeconds,sources.VerifyVouchers);
        // The store gets a callback that checks, inside its transaction, that the customer belongs
        // to the voucher through BankVoucherStore.DemandClosingCustomer.
        var store=new SpecialAccountClosingStore(connection,context.Bank,context.CanHidden,database.CommandTimeoutSeconds,
            ()=>{},(c,tx,token)=>vouchers.DemandClosingCustomer(voucher,customer,tx,token));
        if(input is null)return new{cards=await store.Open(customer,ct),diff=true};
        return new{id=await store.Execute(input,ct)};
    }
    async Task<(BankContext Access,bool Approved,bool ConnectedUpdate,bool Hidden)> TrackingContext(string kind,string permission,CancellationToken ct)
    {
        if(Demo)throw new Application.CardRuleException("Örnek ortamda banka takip verileri ve kayıt işlemleri kullanılamaz.",409);
        var mode=Application.BankTracking.Mode(kind);var context=await Access(mode.Program,ct);
        if(permission!="Oku"&&!await Permission(permission,mode.Program,ct))throw new ErpAccessDeniedException();
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        var user=(await SqlRowReader.Read(system,null,"SELECT OnaylanmisKayitlariDegistirebilsin,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
            database.CommandTimeoutSeconds,ct,("@id",context.UserId))).Single();
        var company=(await SqlRowReader.Read(system,null,"SELECT DbsTanimlanincaCaridenDussun FROM dbo.Sirketler WHERE ID=@id",
            database.CommandTimeoutSeconds,ct,("@id",context.CompanyId))).Single();
        // Approved reduces to admin or OnaylanmisKayitlariDegistirebilsin, and Hidden to admin or
        // GizliBelgeKullanimi. For example, a non-admin with the flag set gets true, and an admin
        // always does. ConnectedUpdate comes from the company's DbsTanimlanincaCaridenDussun.
        return(context,!menu.AktifKullanici!.Admin&&user["OnaylanmisKayitlariDegistirebilsin"] is true||menu.AktifKullanici.Admin,
            company["DbsTanimlanincaCaridenDussun"] is true,!menu.AktifKullanici.Admin&&user["GizliBelgeKullanimi"] is true||menu.AktifKullanici.Admin);
    }
    internal async Task<object> TrackingList(string kind,int parent,CancellationToken ct)
    {
        var mode=Application.BankTracking.Mode(kind);
        var ctx=await TrackingContext(kind,"Oku",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Lists are read with all three store flags false, whatever the user's tracking rights.
        var store=new BankTrackingStore(c,ctx.Access,database.CommandTimeoutSeconds,false,false,false);
        var items=await store.List(kind,parent,ct);
        // The definition number is fetched only for dbs-records with a positive parent; otherwise
        // it is null.
        string? definitionNumber=kind=="dbs-records"&&parent>0?await store.DbsDefinitionNumber(parent,ct):null;
        return new{rows=items.Select(BankTrackingStore.Exact),definitionNumber,mode,access=new{add=await Permission("Ekle",mode.Program,ct),update=await Permission("Duzenle",mode.Program,ct),delete=await Permission("Cikar",mode.Program,ct),
            triggeredCash=await Permission("Ekle","4-2-3",ct)&&await Permission("Duzenle",kind=="pos"?"4-2-6":mode.Program,ct)}};
    }
    internal async Task<object> TrackingOpen(string kind,int id,bool copy,CancellationToken ct)
    {
        var ctx=await TrackingContext(kind,id==0||copy?"Ekle":"Oku",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=new BankTrackingStore(c,ctx.Access,database.CommandTimeoutSeconds,false,false,ctx.Hidden);
        var row=await store.Open(kind,id,ct,copy);
        var catalog=await store.Catalog(kind,ct);
        var fields=Application.BankTracking.Mode(kind).Fields;
        // The access flags are computed only for loans; every other kind gets all three false.
        var c1=kind=="loans"&&await Permission("Duzenle","4-1-13",ct)&&await Permission("Ekle","4-2-3",ct);
        var c2=kind=="loans"&&await Permission("Duzenle","4-2-3",ct);
        var c3=kind=="loans"&&await Permission("Duzenle","4-1-13",ct)&&await Permission("Cikar","4-2-3",ct);
        return new{row,catalog,fields,access=new{add=c1,update=c2,delete=c3}};
    }
    internal async Task<object> TrackingSave(string kind,BankTrackingSave input,CancellationToken ct)
    {
        var ctx=await TrackingContext(kind,input.Id==0?"Ekle":"Duzenle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Saving is the only tracking path that passes Approved, ConnectedUpdate and Hidden
        // together to the store.
        return new{id=await new BankTrackingStore(c,ctx.Access,database.CommandTimeoutSeconds,ctx.Approved,ctx.ConnectedUpdate,ctx.Hidden).Save(kind,input,ct)};
    }
    internal async Task<object> TrackingDeletePreview(string kind,int id,CancellationToken ct)
    {
        var ctx=await TrackingContext(kind,"Cikar",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankTrackingStore(c,ctx.Access,database.CommandTimeoutSeconds,false,false,false).DeletePreview(kind,id,ct);
    }
    internal async Task<object> TrackingDelete(string kind,BankTrackingCommand input,CancellationToken ct)
    {
        var ctx=await TrackingContext(kind,"Cikar",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Delete passes only Approved; the other two flags are false.
        await new BankTrackingStore(c,ctx.Access,database.CommandTimeoutSeconds,ctx.Approved,false,false).Delete(kind,input,ct);return new{ok=true};
    }
    internal async Task<object> TrackingPosMovements(int id,CancellationToken ct)
    {
        var ctx=await TrackingContext("pos","Oku",ct);
        // POS movements also demand Access under 4-2-6, although the tracking context is what the
        // store uses.
        await Access("4-2-6",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var rows=await new BankTrackingStore(c,ctx.Access,database.CommandTimeoutSeconds,false,false,false).PosMovements(id,ct);
        return new{rows=rows.Select(BankTrackingStore.Exact),access=new{canCreateVoucher=await Permission("Ekle","4-2-3",ct)&&await Permission("Duzenle","4-2-6",ct)}};
    }
    internal async Task<object> CalculateLoanSchedule(LoanScheduleRequest input,CancellationToken ct)
    {
        await TrackingContext("loans","Oku",ct);
        // Demands loan read rights, then returns the computed schedule with every amount as an
        // invariant string.
        return new{rows=Application.LoanScheduleRules.Calculate(input.Date,input.Amount,input.Interest,input.Tax,input.Kkdf,input.Count)
            .Select(p=>new{p.Id,p.TaksitNo,p.Vade,Taksit=p.TaksitTutari.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Ana=p.AnaParaTutar.ToString(System.Globalization.CultureInfo.InvariantCulture),Faiz=p.FaizTutari.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Vergi=p.VergiTutari.ToString(System.Globalization.CultureInfo.InvariantCulture),p.Aciklama})};
    }
    internal async Task<object> VoucherRate(int type,int currency,DateTime date,CancellationToken ct)
    {
        // Types 51 and 52 are DBS and never use the buying rate; other types ask
        // BankVoucherRules.BuyingRate.
        bool dbs=type is 51 or 52,buying=!dbs&&Application.BankVoucherRules.BuyingRate(type);
        // 1753-01-01 is the lowest SQL Server datetime value; years from 9999 on are refused as
        // well.
        if(currency<1||date<new DateTime(1753,1,1)||date.Year>=9999)throw new ArgumentException("Döviz türü veya kur tarihi geçersiz.");
        // In demo mode currency 1 gets rate 1 and any other currency 0, which becomes a null rate
        // and a message below.
        var value=Demo
            ?new ErpCurrencyRate(currency==1?1:0,null)
            :await VoucherRateResult(type,currency,date,buying,ct);
        return new{rate=value.Value>0?value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture):null,value.Date,sales=buying?"Alış":"Satış",
            message=value.Value>0?null:dbs
                ?"DBS için satış kuru bulunamadı. Fiş tarihi ve önceki beş günün ERP döviz kurlarını kontrol edin."
                :"Seçilen tarih ve döviz için kur bulunamadı. Kuru girin veya başka bir döviz seçin."};
    }
    async Task<ErpCurrencyRate> VoucherRateResult(int type,int currency,DateTime date,bool buying,CancellationToken ct)
    {
        var context=await Access("4-2-3",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        if(type is not(51 or 52))
            return await ErpCurrencyRateReader.Read(c,null,context.Company,currency,date.Date,buying,type is 10 or 11 or 13?5:1,database.CommandTimeoutSeconds,ct);
        return await BankVoucherStore.DbsRate(c,null,context.Company,currency,date.Date,database.CommandTimeoutSeconds,ct);
    }
    internal async Task<object> CalculateVoucher(BankVoucherCalculation input,CancellationToken ct)
    {
        // Outside demo only Access under 4-2-3 is demanded. Type 11 uses debit and credit, and
        // every other type converts amount and rate.
        if(!Demo)await Access("4-2-3",ct);
        (decimal amount,decimal tutar2,decimal kur)=input.Type==11
            ?Transaction()
            :Application.BankVoucherRules.ConvertAmounts(input.Amount,input.ForeignAmount,input.Rate,input.CounterRate,input.FromForeign);
        return new{amount=Decimal(amount),convertedAmount=Decimal(tutar2),rate=Decimal(kur)};
        (decimal,decimal,decimal) Transaction()
        {
            // Only the third and fourth items of the transaction amounts are used, and the rate is
            // reported as 0.
            var amounts=Application.BankVoucherRules.TransactionAmounts(input.Debit,input.Credit,input.Rate);
            return(amounts.Item3,amounts.Item4,0);
        }
    }
    /// <summary>
    /// Shared gate for bank voucher work: refuses demo mode, demands the right under 4-2-3, and
    /// builds the voucher context. Its POS flag holds only when the user has both Oku and Duzenle
    /// on 4-2-6.
    /// </summary>
    async Task<BankVoucherContext> VoucherContext(string permission,CancellationToken ct)
    {
        if(Demo)throw new Application.CardRuleException("Örnek ortamda mali kayıt kapalıdır.",409);
        var bank=await Access("4-2-3",ct);
        if(!await Permission(permission,"4-2-3",ct))throw new ErpAccessDeniedException();
        using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
        return await BankVoucherContextReader.Read(c,bank,menu.AktifKullanici!.Admin,
            await Permission("Oku","4-2-6",ct)&&await Permission("Duzenle","4-2-6",ct),database.CommandTimeoutSeconds,ct);
    }
    internal async Task<object> OpenVoucher(int id,int type,CancellationToken ct,bool inspect=false,bool copy=false)
    {
        // inspect and copy cannot both be set, and either needs a positive id.
        if(inspect&&copy||id<1&&(inspect||copy))throw new ArgumentException("Fiş açılış modu geçersiz.");
        var ctx=await VoucherContext(inspect?"Oku":copy||id==0?"Ekle":"Duzenle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Inspect and copy open a document without an invoice policy; only normal editing gets the
        // payment invoice policy.
        if(inspect||copy)return await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers)
            .OpenDocument(id,copy,ct);
        return await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers,
            await PaymentInvoicePolicy(id,type,ct),sources.VerifyInvoices).Open(id,type,ct);
    }
    internal async Task<object> SaveVoucher(BankVoucherSave input,CancellationToken ct)
    {
        var ctx=await VoucherContext(input.Id==0?"Ekle":"Duzenle",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Serializable isolation covers the save and the receipt read. Disposing an uncommitted
        // SqlTransaction rolls it back, so an exception before CommitAsync writes nothing.
        // PaymentInvoicePolicy runs on its own connections, outside this transaction.
        using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var id=await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers,
            await PaymentInvoicePolicy(input.Id,input.Type,ct),sources.VerifyInvoices).Save(input,ct,null,tx,false,false);
        // The receipt is read in the same transaction, so it reflects the just-saved voucher
        // before commit.
        var receipt=await FinancialPostSaveReader.Bank(c,tx,ctx,id,database.CommandTimeoutSeconds,ct);
        await tx.CommitAsync(ct);
        return new{id,receipt};
    }
    internal async Task<object> VoucherDeletePreview(int id,CancellationToken ct)
    {
        var ctx=await VoucherContext("Cikar",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers,
            await PaymentInvoicePolicy(id,0,ct),sources.VerifyInvoices).DeletePreview(id,ct);
    }
    internal async Task<object> DeleteVoucher(BankVoucherCommand input,CancellationToken ct)
    {
        var ctx=await VoucherContext("Cikar",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers,
            await PaymentInvoicePolicy(input.Id,0,ct),sources.VerifyInvoices).Delete(input,ct);return new{ok=true};
    }
    internal async Task<object> VoucherCatalog(CancellationToken ct)
    {
        var ctx=await VoucherContext("Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await BankVoucherCatalogReader.Read(c,ctx,database.CommandTimeoutSeconds,ct);
    }
    internal async Task<object> VoucherAccounting(string? search,CancellationToken ct)
    {
        var ctx=await VoucherContext("Oku",ct);if(search?.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // At most 101 rows. The search term may appear in either the code or the name, and only
        // leaf accounts chosen by SqlCardCodeLookup.AccountingLeaf are returned.
        var rows=await SqlRowReader.Read(c,null,"SELECT TOP(101) r.Id accountId,r.Kod code,r.Adi name FROM dbo.MuhasebeHesapPlani r WHERE r.SirketKodu=@company AND "+SqlCardCodeLookup.AccountingLeaf("r")+" AND (@search=N'' OR CHARINDEX(@search,r.Kod)>0 OR CHARINDEX(@search,r.Adi)>0) ORDER BY r.Kod,r.Id",database.CommandTimeoutSeconds,ct,("@company",ctx.Bank.Company),("@search",search??""));
        return new{rows};
    }
    internal async Task<object> VoucherDbs(int type,string? search,CancellationToken ct)
    {
        var ctx=await VoucherContext("Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers).DbsCandidates(type,search,ct);
    }
    internal async Task<object> VoucherPos(string? search,CancellationToken ct)
    {
        // Needs the POS flag from VoucherContext, meaning Oku and Duzenle on 4-2-6, before the
        // length check.
        var ctx=await VoucherContext("Oku",ct);if(!ctx.PosPermission)throw new ErpAccessDeniedException();if(search?.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var rows=await SqlRowReader.Read(c,null,"""
            SELECT h.ID movementId,h.No code,p.Adi name,h.BankaId bankId,h.Tutar,h.BolumKodu,p.YetkiKodu posCode,p.BolumKodu posDepartment,b.YetkiKodu bankCode
            FROM dbo.BankaHareketleri h JOIN dbo.VisaPoslar p ON p.PosId=h.VisaPosId AND p.SirketKodu=h.SirketKodu
            JOIN dbo.BankaHesaplari b ON b.ID=h.BankaId AND b.SirketKodu=h.SirketKodu
            WHERE h.SirketKodu=@company AND h.Turu=22 AND ISNULL(h.VisaPosCozuldu,0)=0 AND ISNULL(h.VisaPosVirmanFisId,0)=0 AND ISNULL(p.Aktif,1)=1
            AND (@search=N'' OR CHARINDEX(@search,ISNULL(h.No,N'')+N' '+ISNULL(p.Adi,N''))>0) ORDER BY h.Tarih,h.ID
            """,database.CommandTimeoutSeconds,ct,("@company",ctx.Bank.Company),("@search",search??""));
        // The movement's department, the POS department, and the authority codes of both POS and
        // bank must all pass, then the list is capped at 101. The display name joins code and id,
        // for example "A12 #345".
        return new{rows=rows.Where(r=>ctx.Department(r["BolumKodu"])&&ctx.Department(r["posDepartment"])&&ctx.Code(r["posCode"])&&ctx.Code(r["bankCode"])).Take(101)
            .Select(r=>new{movementId=r["movementId"],name=Convert.ToString(r["code"])+" #"+r["movementId"],title=r["name"],bankId=r["bankId"],
            amount=Convert.ToDecimal(r["Tutar"]??0).ToString(System.Globalization.CultureInfo.InvariantCulture)})};
    }
    internal async Task<object> VoucherPaymentAccounts(int type,string? search,CancellationToken ct)
    {
        var ctx=await VoucherContext("Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new BankVoucherStore(c,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers).PaymentAccounts(type,search??"",ct);
    }
    internal async Task<object> VoucherCustomers(string? search,CancellationToken ct)
    {
        var ctx=await VoucherContext("Oku",ct);if(search?.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var rows=await CustomerLookupReader.Read(c,ctx.Bank.Company,ctx.Bank.Access,search??"",database.CommandTimeoutSeconds,ct,false,true,false);
        return new{rows};
    }
    internal async Task<object> VoucherNumbers(int type,string? department,CancellationToken ct,int id=0)
    {
        // An existing id needs Duzenle and a new one Ekle. BankVoucherRules.Demand checks the type
        // before the department.
        var ctx=await VoucherContext(id>0?"Duzenle":"Ekle",ct);Application.BankVoucherRules.Demand(type);
        if(!ctx.Department(department))throw new ErpAccessDeniedException();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Numbering for bank vouchers is read under module 7 for the checked department.
        return new{rows=await ErpNumbering.Read(c,null,new(ctx.Bank.Company,ctx.Bank.UserId,department!,7,type),ct)};
    }
    /// <summary>
    /// Builds a voucher context without Access, from a customer access set the caller supplies. The
    /// menu's company and user must equal the given ones, and demo mode is refused. The POS flag is
    /// always false here.
    /// </summary>
    internal async Task<BankVoucherContext> ContractContext(CustomerAccess access,string company,int user,CancellationToken ct)
    {
        await menu.YukleAsync(ct);if(Demo||menu.SirketNo!=company||menu.AktifKullanici?.Id!=user)throw new ErpAccessDeniedException();
        var bank=new BankContext(company,menu.AktifSirket.Id,user,menu.AktifKullanici!.DisplayName,access);
        using var connection=menu.SistemBaglantisiOlustur();await connection.OpenAsync(ct);
        return await BankVoucherContextReader.Read(connection,bank,menu.AktifKullanici.Admin,false,database.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// Runs on the caller's connection and transaction. VoucherContext must grant Cikar, and its
    /// company and user must equal the ones the caller expects.
    /// </summary>
    internal async Task DeleteContractPayment(SqlConnection connection,SqlTransaction? tx,int id,string company,int user,CancellationToken ct)
    {
        var ctx=await VoucherContext("Cikar",ct);
        if(ctx.Bank.Company!=company||ctx.Bank.UserId!=user)throw new ErpAccessDeniedException();
        await new BankVoucherStore(connection,ctx,database.CommandTimeoutSeconds,sources.VerifyVouchers).DeleteInTransaction(id,tx,ct);
    }
    /// <summary>
    /// Invariant formatting keeps the decimal's scale, for example 1234.50m gives "1234.50".
    /// </summary>
    internal static string Decimal(decimal n)=>n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    internal static byte[]? Logo(string name)
    {
        // Path.GetFileName drops any directory part, so "../x.png" becomes "x.png" and only files
        // directly in BankLogos are read; a missing file gives null.
        var path=Path.Combine(AppContext.BaseDirectory,"Configuration","BankLogos",Path.GetFileName(name));
        return File.Exists(path)?File.ReadAllBytes(path):null;
    }
}

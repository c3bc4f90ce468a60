/*
 * Builds the data snapshots and scope keys behind several print reports: lot labels, material
 * cards and classic material menu reports, mobile collection lists, operational work orders and
 * order print access. Each report method first checks that the filter matches one narrow shape and
 * throws ArgumentException otherwise. It then opens its own company or system connection from
 * menu, reads rows, and wraps them as a ReportDataSnapshot of dataset, member, report class and
 * one table. Lot printing has two steps: LotPrint builds the preview, and RecordLotPrint compares
 * those printed values with the current card before it marks the barcode as printed and logs it.
 * Scope keys hash the company, user, access and data together, so any change among them gives a
 * different key.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource {
    /// <summary>
    /// Returns an uppercase hex SHA-256 of JSON holding the company number, active user id, and the
    /// invoice header and lines read under repeatable read, so the same invoice yields a different
    /// key per user or company and any header or line change alters it.
    /// </summary>
    private async Task<string> InvoicePrintScope(ReportPrintFilter input, CancellationToken ct) {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var r = await invoicePrint.InvoicePrintRecord(c, t, InvoiceKind(input), input.DocumentId, ct);
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { c=menu.SirketNo, u=menu.AktifKullanici.Id, r.Header, r.Lines })));
    }
    private async Task<ReportDataSnapshot> LotPrint(ReportPrintFilter input, CustomerAccess access, CancellationToken ct) {
        LotSourceRules.Verify();
        // Only Type 1 or 2 with a positive DocumentId and no customer, material, cash, project or
        // department filter gets through; for example, Type 3 or DocumentId 0 throws.
        if (input.Type is not (1 or 2) || input.DocumentId <= 0 || input.CustomerId != 0 || input.MaterialIds is { Length: > 0 } || input.CashIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 }) throw new System.ArgumentException("Lot etiketi için tek lot seçin.");
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var store = new LotStore(c, t, menu.SirketNo, settings.CommandTimeoutSeconds, access);
        // A card whose TURU differs from the requested type is treated as an access denial, not a
        // bad argument.
        var row = await store.Card(input.DocumentId, ct); if (LotStore.I(row,"TURU")!=input.Type) throw new ErpAccessDeniedException();
        var schema = await store.Schema("TBL_DEPO_LOTURUNYERI", ct); var columns = new List<ReportDataColumn>(); var values = new Dictionary<string,object?>(StringComparer.Ordinal);
        // Columns with system_type_id 34, 165 or 173 are left out; the listed ids map to date,
        // boolean, int or decimal, and any other id becomes string. Values are taken from the card
        // by column name, or null when the card lacks it.
        foreach (var f in schema.Where(f=>LotStore.I(f,"system_type_id") is not (34 or 165 or 173))) { var n=LotStore.S(f,"name"); var type=LotStore.I(f,"system_type_id") switch{40 or 42 or 58 or 61=>"date",104=>"boolean",48 or 52 or 56=>"int",59 or 60 or 62 or 106 or 108 or 127=>"decimal",_=>"string"}; columns.Add(new(n,type)); values[n]=row.GetValueOrDefault(n); }
        // Balance is the sum of ANAMIKTAR*TUR over the lot's movements, or 0 with none; rows (10,
        // 1) and (4, -1) give 6. HOLDLOCK keeps the read range locked until the transaction ends.
        var rows=await store.Rows("SELECT ISNULL(SUM(ANAMIKTAR*TUR),0) balance FROM dbo.TBL_DEPO_LOTHAREKET WITH(HOLDLOCK) WHERE LOTURUNYERIID=@id",ct,("@id",input.DocumentId)); var balance=rows.Single();
        // Bakiye and TurAdi are added after the card columns; RecordLotPrint skips these keys when
        // it compares values.
        columns.Add(new("Bakiye","decimal")); values["Bakiye"]=LotStore.N(balance,"balance"); columns.Add(new("TurAdi","string")); values["TurAdi"]=input.Type==1?"Üretim Mamül Y.Mamül Lotu":"Hammedde lotu";
        return new("LotReport","TabloLotYazdirma","XtraReportLotYazdir",[new("TabloLotYazdirma",columns,[values])]);
    }
    internal async Task RecordLotPrint(ReportPrintFilter input, ReportDataSnapshot snapshot, CancellationToken ct) {
        // Access is derived again here. The serializable transaction keeps the card from changing
        // between the comparison and the write.
        var access=await Demand(input,ct); LotSourceRules.Verify(); await using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var store=new LotStore(c,t,menu.SirketNo,settings.CommandTimeoutSeconds,access); var rows=await store.Card(input.DocumentId,ct); var printed=snapshot.Tables.Single().Rows.Single();
        // Each printed value except Bakiye, TurAdi and BARKODBASIM must equal the current card
        // value after RecordAuditHtml.Value; any difference throws 409 so the user previews again.
        // A balance change alone does not block.
        foreach (var p in printed.Where(p=>p.Key is not ("Bakiye" or "TurAdi" or "BARKODBASIM"))) if (RecordAuditHtml.Value(rows.GetValueOrDefault(p.Key))!=RecordAuditHtml.Value(p.Value)) throw new CardRuleException("Lot etiketi hazırlanırken kart değişti. Yeniden önizleyin.",409);
        // The barcode flag and the business log entry share one transaction, so both commit or
        // neither does.
        await store.Write("TBL_DEPO_LOTURUNYERI",input.DocumentId,new(){["BARKODBASIM"]=1},ct); await ErpBusinessLog.Write(c,t,settings.CommandTimeoutSeconds,menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,19,0,input.DocumentId,"Lot etiketi yazdırma için hazırlandı",false,ct:ct);
        // Sources are checked again right before the commit.
        LotSourceRules.Verify(); await t.CommitAsync(ct);
    }
    private static int[] MaterialIds(ReportPrintFilter input) {
        // Type 1 takes the single card in DocumentId and refuses an id list.
        if (input.Type==1) { if(input.DocumentId<=0||input.MaterialIds is{Length:>0}) throw new System.ArgumentException("Etiket için tek bir malzeme kartı seçin."); return [input.DocumentId]; }
        // Type 100 needs DocumentId 0 and 1 to 1000 positive ids. Duplicates are removed only
        // after the length check, so [5,5,7] passes and becomes [5,7].
        if (input.Type==100&&input.DocumentId==0&&input.MaterialIds is { Length:>0 } && input.MaterialIds.Length<=1000&&!input.MaterialIds.Any(id=>id<=0)) return input.MaterialIds.Distinct().ToArray();
        throw new System.ArgumentException("Liste raporu için en fazla 1.000 malzeme kartı seçin.");
    }
    private async Task<string> MaterialScopeKey(ReportPrintFilter input, CustomerAccess access, CancellationToken ct) {
        if (input.MaterialStock is not null) {
            // For classic menu reports the key covers the full ClassicMaterials snapshot, which
            // also reruns its access and version checks.
            return AccountingVoucherStore.Version(new { company=menu.SirketNo, companyId=menu.AktifSirket.Id, user=menu.AktifKullanici.Id, type=input.Type, retailProgram=input.RetailLabelProgram, stock=input.MaterialStock, rows=input.MaterialReportRows, version=input.MaterialReportVersion, snapshot=await ClassicMaterials(input,ct) });
        }
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The cards are read under the caller's access before the key is built; their result is
        // not used here.
        var ids = MaterialIds(input); await new SqlMaterialReportReader(settings,menu.SirketNo).Cards(c,access,ids,ct);
        // Ids, codes and departments are sorted before joining, so the input order does not change
        // the fingerprint.
        return MaterialCardRules.Fingerprint(new Dictionary<string,string>{
            ["retailProgram"]=input.RetailLabelProgram,["company"]=menu.SirketNo,
            ["companyId"]=menu.AktifSirket.Id.ToString(),["user"]=menu.AktifKullanici.Id.ToString(),
            ["ids"]=string.Join(',',ids.Order()),["codes"]=string.Join('|',access.Codes.Order()),
            ["departments"]=string.Join('|',access.Departments.Order()),["unrestricted"]=access.Unrestricted.ToString()});
    }
    private async Task<ReportDataSnapshot> Materials(ReportPrintFilter input, CustomerAccess access, CancellationToken ct) {
        // The classic path derives its own access in ClassicMaterialsAccess and ignores the access
        // passed in.
        if (input.MaterialStock is not null) return await ClassicMaterials(input, ct);
        var ids = MaterialIds(input);
        // Material sources are verified both before and after the rows are read.
        var mode = ReportDataCatalog.Mode(input.Module, input.Type); catalog.VerifyMaterialSources();
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var sys = menu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct);
        // Single requires exactly one company row for the active company id.
        var scope = (await SqlRowReader.Read(sys,null,"SELECT SirketKodu,DovizTuru,SatisFiyatListesiTipi FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id))).Single();
        var rows = await new SqlMaterialReportReader(settings,menu.SirketNo).Read(c,access,ids,scope,System.DateTime.Now,ct);
        catalog.VerifyMaterialSources();
        return new(mode.DataSet,mode.Member,mode.ReportClass,[catalog.Table(mode.DataSet,mode.Member,rows)]);
    }
    private async Task<CustomerAccess> ClassicMaterialsAccess(ReportPrintFilter input, CancellationToken ct) {
        // Accepts Type 2, 3 or 100 in Module 1 with MaterialStock set, no document or id list, and
        // at most 10000 row keys, each non-null and at most 100 characters.
        if (input.Type is not (2 or 3 or 100) || input.Module!=1 || input.MaterialStock is null ||
            input.DocumentId!=0 || input.MaterialIds is not null || input.MaterialReportRows?.Length>10000 ||
            input.MaterialReportRows?.Any(s=>s is null||s.Length>100) is true) throw new System.ArgumentException("Malzeme menü raporu kapsamı geçersiz.");
        input.MaterialStock.Validate();
        var status = new StockStatusService(menu,identities,settings,configuration ?? new ConfigurationBuilder().Build(),new StockStatusStore(menu,settings));
        var (access,_,_,_) = await status.Access(ct,input.Type==100?"1-3-1":input.Type==2?"1-3-2":"1-3-3");
        // Unless access is unrestricted, every requested department must be one the user may see.
        if (input.MaterialStock.Departments is not null && !access.Unrestricted && input.MaterialStock.Departments.Any(d=>!access.Departments.Contains(d))) throw new ErpAccessDeniedException();
        return access;
    }
    private async Task<ReportDataSnapshot> ClassicMaterials(ReportPrintFilter input, CancellationToken ct) {
        var access = await ClassicMaterialsAccess(input,ct);
        await using var sys = menu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct);
        var permission = await SqlRowReader.Read(sys,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id));
        if (permission.Count != 1) throw new ErpAccessDeniedException();
        // Price fields are hidden only for non-admin users whose flag is true; a null or non-bool
        // flag leaves them shown.
        var hide = !menu.AktifKullanici.Admin && permission[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool b && b;
        var mode = MaterialStockMenus.Mode(input.Type==100?"1-3-1":input.Type==2?"1-3-2":"1-3-3");
        var actual = await menu.FiiliGercekBelgeYapisiAsync(ct);
        var rows = await new MaterialClassicMenuStore(menu,settings).Report(mode,input.MaterialStock,access,actual,hide,ct);
        // The version is recomputed from the current rows, code, stock filter, company, user,
        // access, hide flag and document structure, and it must equal the client's value. This
        // check runs before row selection, so it covers the whole report.
        if (input.MaterialReportVersion != MaterialStockMenuService.ReportVersion(mode.Code,input.MaterialStock,
            rows,menu.SirketNo,menu.AktifKullanici.Id,access,hide,actual))
                throw new CardRuleException("Rapor verileri veya yetki kapsamı değişti. Raporu yeniden hazırlayın.",409);

        if (input.MaterialReportRows is not null) {
            // Rows are matched by the string form of their id with ordinal comparison; selected
            // keys with no matching row are dropped silently.
            var selected = input.MaterialReportRows.ToHashSet(StringComparer.Ordinal);
            rows = rows.Where(r => selected.Contains(Convert.ToString(r["id"])!)).ToList();
        }

        // The field whitelist depends on Type: the card list for 100, the category stock layout
        // for 3, and the plain stock layout for 2.
        var fields = input.Type == 100
            ? MaterialClassicFields.MalzemeKart
            : input.Type == 3
                ? MaterialClassicFields.DataTableStokDurumuRaporKategori
                : MaterialClassicFields.DataTableStokDurumuRapor;
        // Each row keeps only whitelisted keys, so columns outside the layout never reach the
        // export.
        var exportRows = rows.Select(row =>
            row.Where(p => fields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)
        ).ToList();
        var dataMode=ReportDataCatalog.Mode(1,input.Type);
        return new(dataMode.DataSet,dataMode.Member,dataMode.ReportClass,
            [catalog.Table(dataMode.DataSet,dataMode.Member,exportRows)]);
    }

    private async Task<ReportDataSnapshot> MobileCollectionReport(
        ReportPrintFilter input, CustomerAccess access, CancellationToken ct) {
        // Needs Type 429 and at least one collection id.
        if (input.Type != 429 || input.MobileCollectionIds is not { Length: > 0 })
            throw new System.ArgumentException("Bordro için tahsilat seçin.");
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new MobileFieldStore(
            c, menu.SirketNo, string.Empty, settings.CommandTimeoutSeconds, access, reportDatabase: null)
                .CollectionReport(input.MobileCollectionIds, input.MobileAverageDue, ct);
    }

    private static bool OperationalWorkOrderMode(ReportPrintFilter input)
        => input.ProductionKind == "operational-work-orders";

    private async Task<ReportDataSnapshot> OperationalWorkOrderPrint(ReportPrintFilter input, CancellationToken ct) {
        ReportPrintRules.Validate(input);
        if (input.Module != 9 || input.Type is not (11 or 12) || input.DocumentId <= 0 ||
            input.CustomerId != 0 || input.MaterialIds is { Length: > 0 } || input.CashIds is { Length: > 0 } ||
            input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } ||
            input.Visibility != "all")
            throw new System.ArgumentException("Operasyonel iş emri baskı filtreleri geçersiz.");
        var production = productions ?? throw new System.InvalidOperationException("Üretim servisi bulunamadı.");
        // Runs under program "5-2-15" with "Oku"; Type 12 passes true to Print. The delegate
        // returns object, so the result is cast back.
        return (ReportDataSnapshot)await production.WithProgram("5-2-15", "Oku", async (c, context, timeout) =>
            (object)await new TreeWorkOrderStore(c, context, timeout).Print(
                input.DocumentId, input.Type == 12, ct), ct);
    }

    /// <summary>
    /// Type 2 selects sales; any other type selects purchases.
    /// </summary>
    private string OrderKind(ReportPrintFilter input) => input.Type == 2 ? "sales" : "purchases";
    private Task<OrderPrintState> OrderPrintAccess(ReportPrintFilter input, CancellationToken ct)
        => (orders ?? throw new System.InvalidOperationException("Sipariş servisi bulunamadı."))
            .PrintState(OrderKind(input), input.DocumentId, ct);
    /// <summary>
    /// Checks order-reports.json under the application's Configuration folder with the argument 5,
    /// passing the message to show when the check fails.
    /// </summary>
    private void VerifyOrderPrint() => new MaterialRelatedSourceRules(Path.Combine(AppContext.BaseDirectory, "Configuration")).Verify("order-reports.json", 5, "ERP sipariş baskı kaynağı değişmiş veya doğrulanamıyor. Eşleme ve testler uyarlanmadan çıktı üretilemez.");
}

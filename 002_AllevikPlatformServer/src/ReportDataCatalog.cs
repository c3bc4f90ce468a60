/*
 * Maps report modes to their dataset, table and report settings, and builds column-typed tables
 * for the rows a caller supplies. A caller finds a mode by its module and type with Mode. The
 * caller then passes a dataset name, a table name and the rows to Table. Table takes its columns
 * from code-defined sets for a few tables, and otherwise from JSON schema files under the content
 * root's Configuration folder, which are parsed on first use and kept for the life of the
 * instance. It rejects any row field that the chosen columns do not name. The Verify methods hand
 * source checks to separate rule classes that read from the same configuration location.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The only state that changes after construction is the lazily parsed schema documents, so one
/// instance can serve repeated Table calls.
/// </summary>
internal sealed class ReportDataCatalog
{
    /// <summary>
    /// Used to locate the schema files and by the Verify methods to locate their rule files.
    /// </summary>
    private readonly IWebHostEnvironment environment;
    /// <summary>
    /// Parsed from report-data-schemas.json, whose root is an array of dataset entries, each with a
    /// name and a tables array. It serves every dataset except DataSetUretim and DataSetMuhasebe.
    /// </summary>
    private readonly Lazy<JsonDocument> schemas;
    /// <summary>
    /// Its root object has a tables array and is read only for the MuhasebeYevmiyeDefteri and
    /// MuhasebeKebirDefteri tables of DataSetMuhasebe.
    /// </summary>
    private readonly Lazy<JsonDocument> booksSchema;
    /// <summary>
    /// Read for every DataSetMuhasebe table other than the two ledger tables.
    /// </summary>
    private readonly Lazy<JsonDocument> accountingSchema;
    /// <summary>
    /// Read for every DataSetUretim table.
    /// </summary>
    private readonly Lazy<JsonDocument> productionSchema;
    public ReportDataCatalog(IWebHostEnvironment environment)
    {
        this.environment = environment;
        // Each Lazy uses the default thread-safe mode, so a factory runs once even if several
        // threads ask at the same moment. A file is opened only when a table that needs it is
        // first requested, so a missing or malformed file fails at that Table call and not here.
        // That mode also caches a factory's exception, so later calls on the same instance fail
        // the same way.
        schemas = new(() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "report-data-schemas.json")))); booksSchema = new(() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "books-report-schema.json")))); accountingSchema = new(() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "accounting-report-schema.json")))); productionSchema = new(() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "production-report-schema.json"))));
    }

    /// <summary>
    /// Each entry starts with the module and type numbers that Mode matches on, followed by a
    /// title, a code string, dataset and table names of the kind Table resolves, and a report name.
    /// The module and type pair must be unique, because Mode uses SingleOrDefault and a second
    /// entry with the same pair makes every lookup of that pair throw InvalidOperationException.
    /// Titles and dataset/table pairs may repeat, as (2,7) and (4,3) share a title.
    /// </summary>
    internal static readonly ReportRuntimeMode[] Modes = [
        new(38,1,"Dekont Fişi","13-2-5","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(19,7,"Kantar Tartım Fişi","19-2-5","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(11,2,"Tarih Aralıklı Mizan","13-3-3","DataSetMuhasebe","MuhasebeBorcAlacakToplamiMizan","XtraReportMuhasebeHesapBorcAlacakToplamlariMizan"),
        new(11,8,"Tarih Aralıklı Mizan 2","13-3-10","NewDataSet","MuhasebeBorcAlacakToplamiMizan","XtraReportBosSerbestRapor"),
        new(11,9,"Hızlı Tarih Aralıklı Mizan","13-3-13","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(99,104,"Muavin Raporu","13-3-14","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(3,203,"Fatura Raporu","2-3-17","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(9,11,"Ürün Ağacı İş Emri","5-2-12","NewDataSet","Table1","XtraReportTreeWorkOrderWeb"),
        new(9,12,"Ürün Ağacı İş Emri Operasyonları","5-2-12","NewDataSet","Table1","XtraReportTreeOperationsWeb"),
        new(9,6,"Üretim İş Emri","5-2-1","NewDataSet","Table1","XtraReportWorkOrderWeb"), new(9,13,"Üretim İş Emri Parçalı Yazdırma","5-2-1","NewDataSet","Table1","XtraReportWorkOrderWeb"),new(9,7,"Üretim","5-2-2","ProductionDocument","Table1","XtraReportProductionDocumentWeb"),
        new(9,5,"Üretim Masraf Dağılım Raporu","5-2-4","NewDataSet","tabloOzetListesi","XtraReportProductionCostingWeb"),
        new(9,1,"Üretim Reçetesi","5-1-1","DataSetUretim","UretimReceteDetayi","XtraReportUretimRecete1"),new(9,2,"Reçete Maliyet Listesi","5-1-1","ProductionRecipeList","Recipes","XtraReportProductionRecipeListWeb"),
        new(9,3,"Maliyet Reçetesi","5-1-2","DataSetUretim","UretimReceteDetayi","XtraReportUretimRecete1"),new(26,1,"Satış Sözleşmesi","14-5-4","NewDataSet","OdemePlani","XtraReportBosSerbestRapor"),
        new(29,101,"Teknik Servis Formu","11-2-1","ServiceMaintenance","Form","XtraReportServiceMaintenanceWeb"),new(29,102,"Elektrik Teknik Servis Formu","11-2-2","ServiceMaintenance","Form","XtraReportServiceMaintenanceWeb"),
        new(45,1,"Adisyon Fişi","10-2-13","NewDataSet","Table1","XtraReportBosSerbestRapor"),new(45,2,"Ürün Mutfak Bar Fişi","10-2-13","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(30,1,"Besici Ve Kasap Raporu","14-2-5","MezbaaReport","MezbaaHayvanlar","XtraReportBosSerbestRapor"),new(30,2,"Kesim Destek Raporu","14-2-6","MezbaaReport","MezbaaHayvanlar","XtraReportBosSerbestRapor"),
        new(30,3,"Genel Kesim Dökümü","14-2-8","MezbaaReport","MezbaaHayvanlar","XtraReportBosSerbestRapor"),new(3,104,"Alınan Sipariş Raporu","2-3-15","NewDataSet","Table1","XtraReportBosSerbestRapor"),new(3,103,"Satış Tems(Plasiyer) Özet Raporu","2-3-14","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(39,5,"Sicil Bilgi Formu / Etiket","39-001","NewDataSet","SicilKartlari","XtraReportCooperative5Web"),new(39,1,"Sicil Ekstresi","39-002","NewDataSet","SicilHareket","XtraReportCooperative1Web"),
        new(39,2,"Sicil Listesi","39-006","NewDataSet","SicilBilgisi","XtraReportCooperative2Web"),new(39,3,"Sicil Borç Alacak Listesi","39-007","NewDataSet","SicilBorcalacak","XtraReportCooperative3Web"),
        new(39,4,"Sicil Tahsilat Makbuzu","39-002","NewDataSet","SicilKartHareketleri","XtraReportCooperative4Web"),new(24,7,"Finans Durum Raporu","4-3-11","FinansDurum","Baslik","XtraReportFinansDurumWeb"),
        new(27,1,"Palet Fişi","8-2-1","DataSetPalet","DataTablePaletHareket","XtraReportPaletFisi"),new(1,101,"Paket Listesi","19-2-9","WarehousePackages","PaketlemeDetaylari","XtraReportBosSerbestRapor"),
        new(1,102,"Paket Kalemi","19-2-9","WarehousePackageLine","PaketlemeDetaylari","XtraReportBosSerbestRapor"),new(4,3,"Cari Tahsilat Makbuzu","4-2-2","CariTahsilatMakbuzu","Table1","XtraReportBosSerbestRapor"),
        new(4,4,"Cari Tediye Makbuzu","4-2-2","CariTahsilatMakbuzu","Table1","XtraReportBosSerbestRapor"),new(34,1,"Bütçe Belge Hareket Formu","34-1-003","ButceForm","TabloHareketler","XtraReportButceFormWeb"),
        new(34,2,"Bütçe Serbest Hareket Formu","34-1-003","ButceForm","TabloHareketler","XtraReportButceFormWeb"),new(10,1,"Demirbaş Zimmet Formu","12-2-3","DataSetDemirbasReportYeni","DataTableDemirbasZimmet","XtraReportDemirbasZimmetFormu"),
        new(10,2,"Demirbaş Zimmet İade Formu","12-2-3","DataSetDemirbasReportYeni","DataTableDemirbasZimmet","XtraReportDemirbasZimmetIadeFormu"),new(18,7,"Personel Kart Bilgisi","7-1-1","PersonelReport","Personel","XtraReportPersonnelCardWeb"),
        new(18,8,"İşe Giriş Formu","7-1-1","PersonelReport","Personel","XtraReportPersonnelEntryWeb"),new(18,9,"İşten Çıkış Formu","7-1-1","PersonelReport","Personel","XtraReportPersonnelExitWeb"),
        new(11,7,"Bilanço","13-3-6","NewDataSet","Bilanco","XtraReportPeriodBalanceWeb"),new(11,10,"Bilanço Raporu","13-1-3","NewDataSet","Bilanco","XtraReportMuhasebeBilancoWeb"),
        new(99,102,"Gelir Tablosu","13-1-5","GelirTablosu","Table1","XtraReportAccountingIncomeWeb"),new(11,12,"Ön Muhasebe Bilanço Raporu","4-3-32","NewDataSet","OnMuhasebeBilanco","XtraReportOnMuhasebeBilanco"),
        new(7,2,"Banka Hesap Durumları","4-3-23","NewDataSet","BankaHesaplari","XtraReportBankaHesapDurumWeb"),new(7,3,"Banka Fişi","4-2-3","NewDataSet","BankaFisi","XtraReportBosSerbestRapor"),
        new(22,1,"Proforma Invoice","22-2-1","Ihracat","ProformaInvoice","XtraReportBosSerbestRapor"),new(22,2,"Commercial Invoice (Main Order Only)","22-2-1","Ihracat","CommercialInvoice","XtraReportBosSerbestRapor"),
        new(22,3,"Packing List","22-2-1","Ihracat","PackingDetails","XtraReportBosSerbestRapor"),new(22,4,"Commercial Invoice (All Packed)","22-2-1","Ihracat","CommercialInvoice","XtraReportBosSerbestRapor"),
        new(33,429,"Tahsilat Bordrosu","4-2-9","DatasetRapor","TabloTahsilatBodro","XtraReportMobilTahsilatBodro"),new(6,7,"Müşteri Senetleri Listesi","4-3-17","DataSetFinans","Senetler","XtraReportSenetListesi"),
        new(6,8,"Borç Senetleri Listesi","4-3-18","DataSetFinans","Senetler","XtraReportSenetListesi"),new(6,1,"Müşteri Çekleri Listesi","4-3-4","DataSetFinans","Cekler","XtraReportCeklistesi"),
        new(6,2,"Borç Çekleri Listesi","4-3-5","DataSetFinans","Cekler","XtraReportCeklistesi"),new(11,3,"Yevmiye Defteri","13-3-1","DataSetMuhasebe","MuhasebeYevmiyeDefteri","XtraReportMuhasebeYevmiyeDefteri"),
        new(11,4,"Büyük Defter","13-3-2","DataSetMuhasebe","MuhasebeKebirDefteri","XtraReportMuhasebeKebirDefteri"),new(7,1,"Banka Hesap Extresi","4-3-15","BankaExtre","Table1","XtraReportBankaExtreWeb"),
        new(19,1,"Lot Etiketi","19-1-1","LotReport","TabloLotYazdirma","XtraReportLotYazdir"),new(19,2,"Hammadde Lot Etiketi","19-1-2","LotReport","TabloLotYazdirma","XtraReportLotYazdir"),
        new(46,1,"Cari Risk Onay Formu","4-1-1","RiskOnayFormu","TabloKapanmayanlar","XtraReportRiskOnayFormu"),new(6,3,"Çek Bordrosu","4-2-4","DataSetFinans","CekBordrosu","XtraReportCekBordrosu"),
        new(6,13,"Senet Bordrosu","4-2-4","DataSetFinans","SenetBordrosu","XtraReportSenetBordrosu"),new(6,5,"Matbu Çek Yazdır","4-1-9","CekMatbu","Table1","XtraReportBosSerbestRapor"),
        new(6,11,"Matbu Senet Yazdır","4-1-10","DataSetFinans","Senetler","XtraReportSenet"),new(2,2,"Cari Hesap Borç Alacak Toplamları","4-3-2","DataSetFinans","CariBorcAlacakToplami","XtraReportCariHesapBorcAlacakToplamlari"),
        new(2,3,"Cari Hesap Mutabakat Raporu","4-3-6","DataSetFinans","CariHesapMutabakat","XtraReportCariHesapMutabakat"),new(2,4,"Cari Hesap Ba Bs Mutabakat Raporu","4-3-7","DataSetFinans","CariHesapBaBsMutabakat","XtraReportCariHesapBaBsMutabakat"),
        new(2,8,"Cari Hesap Extresi Belge Detaylı","4-3-31","CariRapor","CariDetayliExtre","XtraReportBosSerbestRapor"),new(2,12,"Cari Kart Etiket Yazdır","4-1-1","CariRapor","CariKartEtiket","XtraReportBosSerbestRapor"),
        new(2,1,"Cari Hesap Extresi","4-3-31","DataSetReport","DataTableCariHesapExtreDetay","XtraReportCariExtre"),new(14,2,"Verilen Teklif","2-2-4","DataSetReport","DataTableTeklifDetay","XtraReportTeklif"),
        new(14,1,"Alınan Teklif","3-2-4","DataSetReport","DataTableTeklifDetay","XtraReportTeklif"),new(5,2,"Alınan Sipariş","2-2-3","DataSetReport","DataTableSiparisDetay","XtraReportSiparis"),
        new(5,1,"Verilen Sipariş","3-2-3","DataSetReport","DataTableSiparisDetay","XtraReportSiparis"),new(2,7,"Cari Tahsilat Makbuzu","4-2-5","CariTahsilatMakbuzu","Table1","XtraReportBosSerbestRapor"),
        new(2,10,"Cari Hareket Fişi","4-2-1","CariHareketFisi","CariHareketKalemleri","XtraReportBosSerbestRapor"),new(3,1,"Satış Faturası","2-2-1","DataSetReport","DataTableFaturaDetay","XtraReportFatura"),
        new(3,2,"Alım Faturası","3-2-1","DataSetReport","DataTableFaturaDetay","XtraReportFatura"),new(3,105,"Satış Tems(Plasiyer) Gün Sonu Raporu","4-3-30","NewDataSet","Table1","XtraReportBosSerbestRapor"),
        new(8,1,"Kredi Kartı Toplam Ekstre","4-1-12","KrediKartiToplamExtre","KrediKartiToplamExtre","XtraReportBosSerbestRapor"),new(11,1,"Muhasebe Fişi","13-2-1","DataSetMuhasebe","MuhasebeFisi","XtraReportMuhasebeFisi"),new(2,5,"Ayrıntılı Kapanmamış Borçlu Hesaplar Raporu (Tahsilat Raporu)","4-3-8","DataSetFinans","CariHesapAyrintiliTahsilEdilecekler","XtraReportAyrintiliTahsiledilecekler"),
        new(2,11,"Detaylı Cari Hesap Ödeme Raporu","4-3-24","NewDataSet","CariOdemeRaporu","XtraReportBosSerbestRapor"),new(2,6,"Ayrıntılı Kapanmamış Alacaklı Hesaplar Raporu (Ödeme Raporu)","4-3-9","DataSetFinans","CariHesapAyrintiliTahsilEdilecekler","XtraReportAyrintiliOdeneceklercekler"),
        new(1,1,"Malzeme Kart Etiket Yazdır","1-1-1","DataSetMalzemeVeStok","MalzemeKart","XtraReportMalzemeEtiket"),new(1,100,"Malzeme Listesi","1-1-1","DataSetMalzemeVeStok","MalzemeKart","XtraReportMalzemeListesi"),
        new(1,2,"Malzeme Stok Durum Raporu","1-3-2","DataSetMalzemeVeStok","DataTableStokDurumuRapor","XtraReportStokDurumRaporu"),new(1,3,"Kategorilere Göre Stok Raporu","1-3-3","DataSetMalzemeVeStok","DataTableStokDurumuRaporKategori","XtraReportStokDurumRaporuKategori"),
        new(3,3,"Satış İrsaliyesi","2-2-2","DataSetReport","DataTableIrsaliyeDetay","XtraReportIrsaliye"),new(3,4,"Alım İrsaliyesi","3-2-2","DataSetReport","DataTableIrsaliyeDetay","XtraReportIrsaliye"),
        new(4,1,"Kasa Ekstresi","4-3-3","DataSetFinans","KasaDurumRaporu","XtraReportKasaDurumu"),new(4,2,"Kasa İşlem Fişi","4-2-2","DataSetFinans","KasaIslemFisi","XtraReportKasaIslemFisi"),
        new(4,5,"Kasa Bakiye Raporu","4-3-38","DataSetFinans","KasaDurumRaporu","XtraReportKasaBakiye")];

    /// <summary>
    /// Each Verify call builds a new rule object, so nothing from an earlier check is reused. This
    /// one points MaterialRelatedSourceRules at customer-movement-commands.json in the
    /// Configuration folder, using the same class and folder as VerifyMaterialSources but a
    /// different file, number and message.
    /// </summary>
    internal void VerifyMovementSources()=>new MaterialRelatedSourceRules(Path.Combine(environment.ContentRootPath,"Configuration")).Verify("customer-movement-commands.json",5,"ERP cari hareket makbuz kaynağı değişmiş veya doğrulanamıyor.",false);
    /// <summary>
    /// These two delegate to rule classes that take the host environment rather than a folder path.
    /// </summary>
    internal void VerifyCustomerVoucherSources()=>new CustomerVoucherSourceRules(environment).Verify();
    internal void VerifyCompanyCardSources()=>new CompanyCreditCardSourceRules(environment).Verify();
    /// <summary>
    /// Uses the same rule class as VerifyMovementSources, given material-reports.json, 16 instead
    /// of 5, and its own message, with the same trailing false.
    /// </summary>
    internal void VerifyMaterialSources()=>new MaterialRelatedSourceRules(Path.Combine(environment.ContentRootPath,"Configuration")).Verify("material-reports.json",16,"ERP malzeme baskı/fiyat kaynağı değişmiş veya doğrulanamıyor. Eşleme ve testler uyarlanmadan çıktı üretilemez.",false);

    /// <summary>
    /// Matches both numbers at once, so (9,6) and (9,13) are separate modes even though they share
    /// a dataset, table and report name. When nothing matches, SingleOrDefault yields null and the
    /// ?? throws CardRuleException with 409 instead of falling back to a similar mode.
    /// </summary>
    internal static ReportRuntimeMode Mode(int module,int type)=>Modes.SingleOrDefault(m=>m.Module==module&&m.Type==type)??throw new CardRuleException("Bu rapor modunun ERP veri sağlayıcısı henüz aktarılmadı; kısmi veya tahmini rapor üretilmedi.",409,null);

    /// <summary>
    /// Resolves a column list for the dataset and table name, then wraps it together with the rows
    /// unchanged. The checks below run in order and the first match wins. The five early returns
    /// use column sets defined in code and skip the unknown-field check at the end, while every
    /// other table goes through the JSON schemas and that check.
    /// </summary>
    internal ReportDataTable Table(string dataset,string name,IReadOnlyList<Dictionary<string,object?>> rows)
    {
        if(dataset=="ProductionDocument"&&name=="Table1") return new ReportDataTable(name,ProductionDocumentPrintSchema.Columns,rows);
        // A NewDataSet name found in ProductionCostingPrint.Schema is taken here, before the
        // CariOdemeRaporu check on the next line. If both could match, this lookup decides which
        // column set the name gets.
        if(dataset=="NewDataSet"&&ProductionCostingPrint.Schema.TryGetValue(name,out var productionColumns)) return new ReportDataTable(name,productionColumns,rows);
        if(name=="CariOdemeRaporu"&&dataset=="NewDataSet") return new ReportDataTable(name,CustomerDetailedPaymentRules.Columns,rows);
        if(dataset=="DatasetRapor"&&name=="TabloTahsilatBodro") return new ReportDataTable(name,MobileFieldStore.CollectionReportColumns,rows);
        // Matches only when the table name equals the dataset name, as in the
        // KrediKartiToplamExtre mode entry.
        if(dataset=="KrediKartiToplamExtre"&&name==dataset) return new ReportDataTable(name,CompanyCreditCardReadStore.StatementColumns,rows);
        // Picks the schema root: DataSetUretim goes to the production file, and DataSetMuhasebe
        // goes to the books file for the two ledger tables and to the accounting file otherwise.
        // Any other dataset goes to its entry in the shared array. For example
        // ("DataSetMuhasebe","MuhasebeFisi") reads accounting-report-schema.json, while
        // ("DataSetMuhasebe","MuhasebeKebirDefteri") reads books-report-schema.json. Single throws
        // InvalidOperationException when the shared array has no entry, or more than one, with
        // that dataset name.
        var catalog=dataset=="DataSetUretim"?productionSchema.Value.RootElement:dataset=="DataSetMuhasebe"?(name is "MuhasebeYevmiyeDefteri" or "MuhasebeKebirDefteri"?booksSchema.Value.RootElement:accountingSchema.Value.RootElement):schemas.Value.RootElement.EnumerateArray().Single(d=>d.GetProperty("name").GetString()==dataset);
        // The table must appear exactly once in the chosen root's tables array; no entry or a
        // duplicate entry throws here instead of giving an empty table.
        var table=catalog.GetProperty("tables").EnumerateArray().Single(t=>t.GetProperty("name").GetString()==name);
        // Each column needs name and type properties, and a missing one throws
        // KeyNotFoundException from GetProperty. Columns keep the schema file's order.
        var sourceColumns=table.GetProperty("columns").EnumerateArray().Select(c=>new ReportDataColumn(c.GetProperty("name").GetString()!,c.GetProperty("type").GetString()!)).ToArray();
        // The two group columns go after the schema columns, so rows that carry CariGrupKodu and
        // CariGrupAdi pass the field check below.
        if(dataset=="DataSetFinans"&&name=="CariBorcAlacakToplami") sourceColumns=[.. sourceColumns,new("CariGrupKodu","string"),new("CariGrupAdi","string")];
        // Adds the same two group columns for this statement header table.
        if(dataset=="DataSetReport"&&name=="DataTableCariHesapExtresiBaslik") sourceColumns=[.. sourceColumns,new("CariGrupKodu","string"),new("CariGrupAdi","string")];
        // Unlike the other additions, this one is skipped when the schema already lists
        // MalzemeOzellikleri, so both extra columns are added together or not at all.
        if(dataset=="DataSetReport"&&name=="DataTableTeklifDetay"&&!sourceColumns.Any(c=>c.Name=="MalzemeOzellikleri")) sourceColumns=[.. sourceColumns,new("MalzemeOzellikleri","string"),new("MalzemeId1","int")];
        // Adds Id as int and ButceId as string so invoice detail rows that carry them are
        // accepted.
        if(dataset=="DataSetReport"&&name=="DataTableFaturaDetay") sourceColumns=[.. sourceColumns,new("Id","int"),new("ButceId","string")];
        // Ordinal comparison makes the check case-sensitive, so a row key cariGrupKodu would not
        // match the column CariGrupKodu.
        var known=sourceColumns.Select(c=>c.Name).ToHashSet(StringComparer.Ordinal);
        // Every key of every row must be a known column, or the whole call fails with the table
        // and field name in the message. Rows may leave columns out, and an empty row list passes
        // with the full column set.
        foreach(var row in rows)foreach(var field in row.Keys.Where(k=>!known.Contains(k)))throw new InvalidOperationException("ERP rapor alan eşlemesi eksik: "+name+"."+field);
        // The table carries the schema columns plus any added above, even when the rows fill only
        // some of them.
        return new ReportDataTable(name,sourceColumns,rows);
    }
}

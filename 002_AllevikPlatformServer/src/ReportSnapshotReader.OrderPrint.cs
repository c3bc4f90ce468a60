/*
 * Builds the data snapshot for an order print. It reads the order header and lines inside one
 * repeatable-read transaction, then fills four tables: one header row, one detail row per line,
 * one row of per-unit quantity totals, and one row of net and VAT amounts per tax rate. Values are
 * written by column position into tables from the catalog, so every index must match the column
 * order of the report data set. The local helpers One and Rows share the open connection,
 * transaction and cancellation token. The print is refused when customer access is restricted,
 * when images and translations pass 20 MB, or when units or tax rates outgrow the fixed summary
 * columns.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Server;
using Allevik.Platform.Application;
using System.Globalization;
using System.Text;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    private async Task<ReportDataSnapshot> OrderPrint(ReportPrintFilter input, CancellationToken ct)
    {
        VerifyOrderPrint();
        ReportRuntimeMode mode = ReportDataCatalog.Mode(input.Module, input.Type);

        await using SqlConnection connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Under RepeatableRead, rows already read keep their shared locks until the transaction
        // ends, so the header, lines and linked records stay consistent across the many reads
        // below.
        await using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        OrderGraph graph = await orders.PrintRecord(connection, transaction, OrderKind(input), input.DocumentId, ct, true);
        Dictionary<string, object?> header = graph.Header;
        Dictionary<string, object?> customer = await One("Cariler", "CariId", Int(header, "CariId"), true);
        CustomerAccess access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, mode.Program);
        // The output includes customer risk balances and stock totals, so any restricted access
        // scope stops the print before any row is built.
        if (!access.Unrestricted)
        {
            throw new CardRuleException("ERP sipariş dizaynı cari ve stok genel bakiyesi içerir. Sınırlı bölüm/yetki kodu kapsamında bu mali çıktı açılamaz.");
        }

        Dictionary<string, object?> row = Row("DataTableSiparisBaslik");
        // The table is requested with no rows only to get its column list. The start indexes below
        // follow the field counts: 3 fields at 0, 11 at 3 and 11 at 14, which leaves column 25 for
        // the total in words.
        IReadOnlyList<ReportDataColumn> columns = catalog.Table(mode.DataSet, "DataTableSiparisBaslik", Array.Empty<Dictionary<string, object?>>()).Columns;
        CopyMany(header, "Tarih,No,BelgeNo", 0, (index, value) => row[columns[index].Name] = value);
        CopyMany(customer, "Kodu,Adi,Adres,Il,Ilce,VergiNo,VergiDaire,TckNo,Tel1,Tel2,CepTel", 3, (index, value) => row[columns[index].Name] = value);
        CopyMany(header, "Aciklama,Brut,Isk,Net,Kdv,GenelToplam,Masraf,EkKdv,MiktarNetKg,MiktarBrutKg,MiktarHacimDs", 14, (index, value) => row[columns[index].Name] = value);
        string erpLibraryPath = configuration?["Erp:LegacyLibraryPath"]
            ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll");
        // GetType is called with throwOnError true, so a library that lacks the type fails here
        // rather than returning null.
        Type wordsType = System.Reflection.Assembly.LoadFrom(erpLibraryPath)
            .GetType("Kutuphanem.stringislem", true)!;
        decimal total = Money(header, "GenelToplam");
        row[columns[25].Name] = words(wordsType, "YaziyaCevirYeni", total);
        row[columns[26].Name] = Value(header, "Ozelkod");
        row[columns[27].Name] = Value(header, "DovizKuru");
        // Currencies are read once and looked up by CurrencyCode for the header and for every
        // detail line.
        var currencies = await Rows(connection, transaction, "SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri");
        string currency = CurrencyCode(Int(header, "DovizTuru"));
        row[columns[28].Name] = currency;
        row[columns[29].Name] = Value(header, "DovizGenelToplam");
        // The branch lookup does not filter by company. An id of zero or less yields an empty
        // dictionary, so the branch columns 30 to 33 stay unset.
        Dictionary<string, object?> branch = await One("CariSube", "CariSubeId", Int(header, "CariSubeId"), false);
        if (branch.Count > 0)
        {
            // The branch must belong to the order's own customer, otherwise the print is denied.
            if (Int(branch, "CariId") != Int(header, "CariId")) throw new ErpAccessDeniedException();
            CopyMany(branch, "Adi,Adres,Ilce,Il", 30, (index, value) => row[columns[index].Name] = value);
        }
        var risks = await CustomerFinancialReader.Exposure(connection, transaction, menu.SirketNo, Int(header, "CariId"), false, settings.CommandTimeoutSeconds, ct, false);
        // Single throws unless the exposure query returns exactly one row.
        Dictionary<string, object?> risk = risks.Single();
        decimal open = Money(risk, "OpenAccount");
        // Worked example with open account 1000 and total 200. For Turu 2 the sign is +1. A
        // realization state of 0 or 3 gives 1000 before and 1200 after; any other state gives 800
        // before and 1000 after. Any other Turu flips the sign.
        decimal sign = Int(header, "Turu") == 2 ? 1m : -1m;
        int realizationState = Int(header, "GerceklesmeDurumu");
        bool realized = realizationState == 0 || realizationState == 3;
        row[columns[34].Name] = realized ? open : open - sign * total;
        row[columns[35].Name] = realized ? open + sign * total : open;
        Dictionary<string, object?> seller = await One("Plasiyer", "PlasiyerId", Int(header, "PlasiyerId"), true);
        if (seller.Count > 0) row[columns[36].Name] = Text(seller, "Kodu") + " " + Text(seller, "Adi");
        List<Dictionary<string, object?>> company;
        // The company flag comes from the system database over its own connection, outside the
        // order transaction, and that connection is disposed right after the read.
        await using (SqlConnection administrative = menu.SistemBaglantisiOlustur())
        {
            await administrative.OpenAsync(ct);
            company = await SqlRowReader.Read(administrative, null, "SELECT EarsivKullanicisi FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        }
        // The `is true` pattern matches only a boxed true, so null or DBNull falls through. The
        // customer's own flag wins over the company-wide one, and the column is null when neither
        // is set.
        row[columns[37].Name] = Value(customer, "Efatura") is true
            ? "E-Fatura"
            : company.Single().GetValueOrDefault("EarsivKullanicisi") is true ? "E-ArşivFatura" : null;
        CopyMany(header, "OdemePlanlananTarih,Vade", 38, (index, value) => row[columns[index].Name] = value);
        CopyMany(customer, "MahalleAdi,Risklimit", 40, (index, value) => row[columns[index].Name] = value);
        CopyMany(risk, "OpenAccount,Cheques,Notes,Dispatches", 42, (index, value) => row[columns[index].Name] = value);
        CopyMany(customer, "Not1,GrupKodu,AltGrupKodu,Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5,OzelAlanStr1,OzelAlanStr2,OzelAlanDecimal1,OzelAlanDecimal2,OzelAlanDate1", 46, (index, value) => row[columns[index].Name] = value);
        // The amount in words for the foreign-currency total is built from separate parts before
        // and after the decimal separator.
        string cents = words(wordsType, "YaziyaCevirYeniVirguldenOnce", Money(header, "DovizGenelToplam"));
        string move = currency;
        string decimals = words(wordsType, "YaziyaCevirYeniVirguldenSonra", Money(header, "DovizGenelToplam"));
        string minor = currency;
        // The suffix depends on the currency code: USD or EUR gets " CENT", GBP gets " FENIK", and
        // any other code, including an empty one, gets " ..".
        row[columns[59].Name] = "Yalnız (Alone) : " + cents + " " + move + decimals + (minor is "USD" or "EUR" ? " CENT" : currency == "GBP" ? " FENIK" : " ..");
        // In pending-only mode the document number in column 1 is given a prefix, so the print is
        // marked as covering only the open quantities.
        if (input.PendingOnly) row[columns[1].Name] = "Bekleyen-" + Text(header, "No");
        decimal volume = 0;
        foreach (Dictionary<string, object?> line in graph.Lines)
        {
            Dictionary<string, object?> material = await One("Malzemeler", "MalzemeId", Int(line, "MalzemeId"), true);
            // Volume first comes from the per-unit volume field divided by 100, for example 10 × 5
            // / 100 = 0.5.
            decimal materialVolume = Money(line, "Miktar") * Money(material, "Brm1Hacim") / 100;
            // The dimension fallback runs only when that gives zero and the second-unit multiplier
            // is non-zero, which also keeps the division below away from zero.
            if (materialVolume == 0 && Money(material, "Brm2Carpan") != 0)
            {
                // The divisor turns dimensions into metres. Example for CM: quantity 10, size
                // 50×40×30 and multiplier 5 gives 10 × 0.5 × 0.4 × 0.3 / 5 = 0.12. An unknown unit
                // leaves the volume at zero.
                decimal unit = Text(material, "OlcuBrm") switch { "CM" => 100m, "MM" => 1000m, "MT" => 1m, _ => 0m };
                if (unit != 0) materialVolume = Money(line, "Miktar") * (Money(material, "Yukseklik") / unit) * (Money(material, "En") / unit) * (Money(material, "Boy") / unit) / Money(material, "Brm2Carpan");
            }
            volume += materialVolume;
        }
        // Column 24 already holds the copied header field MiktarHacimDs. It is overwritten only
        // when the computed total is positive.
        if (volume > 0) row[columns[24].Name] = volume;
        IReadOnlyList<ReportDataColumn> detailColumns = catalog.Table(mode.DataSet, mode.Member, Array.Empty<Dictionary<string, object?>>()).Columns;
        List<Dictionary<string, object?>> details = [];
        // Payload is summed over all lines rather than reset per line, so the 20 MB checks limit
        // the whole print.
        long payload = 0;
        Dictionary<int, Dictionary<string, object?>> materialCache = [];
        // Lines are processed in ID order so detail rows come out in a stable order.
        foreach (Dictionary<string, object?> detail in graph.Lines.OrderBy(r => Int(r, "ID")))
        {
            // In pending-only mode a line whose ordered quantity is already fully realized is
            // skipped.
            if (input.PendingOnly && Money(detail, "Miktar") <= Money(detail, "GerceklesenMiktar")) continue;
            int materialId = Int(detail, "MalzemeId");
            // Material rows are cached by id so that repeated materials are read only once in this
            // loop.
            if (!materialCache.TryGetValue(materialId, out Dictionary<string, object?>? material))
            {
                material = await One("Malzemeler", "MalzemeId", materialId, true);
                materialCache[materialId] = material;
            }
            Dictionary<string, object?> item = Row(mode.Member);
            item[detailColumns[0].Name] = materialId;
            CopyMany(material, "Kodu,Adi", 1, (index, value) => item[detailColumns[index].Name] = value);
            CopyMany(detail, "Miktar,Brm,BrmFiyati,Brut,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari,Net,Kdv,Masraf,GenelTutar,Aciklama,DetayAciklama,DovizKuru,DovizBirimFiyat,DovizGenelTutar", 3, (index, value) => item[detailColumns[index].Name] = value);
            // The copied quantity is replaced by the remaining amount, for example 10 ordered
            // minus 4 realized gives 6.
            if (input.PendingOnly) item[detailColumns[3].Name] = Money(detail, "Miktar") - Money(detail, "GerceklesenMiktar");
            item[detailColumns[23].Name] = CurrencyCode(Int(detail, "DovizTuru"));
            // The VAT rate is derived from the amounts and rounded to a whole number, for example
            // Kdv 18 over Net 100 gives 18. A zero net gives 0 instead of dividing by zero.
            item[detailColumns[24].Name] = Money(detail, "Net") == 0 ? 0 : Math.Round(Money(detail, "Kdv") / (Money(detail, "Net") / 100m), 0);
            Dictionary<string, object?> paymentMethod = await One("OdemeTipleri", "ID", Int(detail, "OdemeId"), true);
            item[detailColumns[25].Name] = Value(paymentMethod, "OdemeKodu");
            item[detailColumns[26].Name] = Value(material, "Aciklama1");
            item[detailColumns[27].Name] = Value(detail, "AmbarKodu");
            CopyMany(material, "Aciklama2", 28, (index, value) => item[detailColumns[index].Name] = value);
            // Takes the barcode of unit order 1 with the lowest ID, and an empty string when there
            // is none.
            List<Dictionary<string, object?>> barcode = await Rows(connection, transaction,
                "SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE MalzemeId=@id AND BirimSira=1 ORDER BY ID",
                ("@id", materialId));
            item[detailColumns[29].Name] = barcode.FirstOrDefault()?.GetValueOrDefault("Barkod") ?? "";
            CopyMany(material, "Brm2Carpan,Brm2,Brm1", 30, (index, value) => item[detailColumns[index].Name] = value);
            item[detailColumns[33].Name] = Value(detail, "AnaMiktari");
            // The second-unit quantity is written only for a non-zero multiplier, since it divides
            // by it.
            if (Money(material, "Brm2Carpan") != 0) item[detailColumns[34].Name] = Money(detail, "AnaMiktari") / Money(material, "Brm2Carpan");
            var pictures = await new SqlMaterialCreationStore(settings, menu.SirketNo).Pictures(connection, transaction, materialId, ct);
            var picture = pictures.FirstOrDefault();
            // Both picture columns come from the first picture row, and their byte lengths count
            // toward the payload.
            foreach ((int index, string column) in new[] { (35, "img1"), (36, "img2") })
            {
                byte[]? raw = picture?.GetValueOrDefault(column) as byte[];
                payload += raw?.Length ?? 0;
                item[detailColumns[index].Name] = raw;
            }
            var languages = await Rows(connection, transaction,
                "SELECT UlkeKodu,CevirTxtDat,Ceviri FROM dbo.Languages WHERE SirketKodu=@company AND Module=1 AND Turu=1 AND SourceId=@id ORDER BY ID",
                ("@company", menu.SirketNo), ("@id", materialId));
            // The twelve codes map in order to columns 37 to 48. A code with no matching row gets
            // an empty string.
            string[] codes = ["EN", "CH", "RU", "AR", "DE", "FR", "INDIA", "SP", "AZ", "AL", "BD", "JP"];
            for (int i = 0; i < codes.Length; i++)
            {
                var language = languages.FirstOrDefault(item => string.Equals(Text(item, "UlkeKodu"), codes[i], StringComparison.OrdinalIgnoreCase));
                // A binary translation is decoded as UTF-8 and takes precedence over the text
                // column. Match on the country code ignores case and takes the first row by ID.
                string translation = language is null ? "" : Value(language, "CevirTxtDat") is byte[] raw ? Encoding.UTF8.GetString(raw) : Text(language, "Ceviri");
                // Characters are counted as two bytes each toward the payload estimate.
                payload += translation.Length * 2L;
                item[detailColumns[37 + i].Name] = translation;
            }
            if (payload > 20L * 1024 * 1024) throw new CardRuleException("Sipariş baskısının görsel/çeviri boyutu 20 MB sınırını aşıyor.");
            // The three analysis fields go to columns 49 to 51. For non-admin users the first and
            // third are cleared while column 50 is kept.
            CopyMany(detail, "AnalizAlisfiyati,AnalizSatisfiyati,AnalizKzOran", 49, (index, value) => item[detailColumns[index].Name] = value);
            if (!menu.AktifKullanici.Admin)
            {
                item[detailColumns[49].Name] = null;
                item[detailColumns[51].Name] = null;
            }
            if (Money(material, "Brm2Carpan") != 0)
            {
                // The base quantity is split into whole sets and leftover pieces. With 23 and a
                // multiplier of 10 this gives 2 sets and 3 pieces, each formatted with Turkish
                // digit grouping and written only when positive.
                decimal setQuantity = Math.Floor(Money(detail, "AnaMiktari") / Money(material, "Brm2Carpan"));
                decimal pieceQuantity = Money(detail, "AnaMiktari") - setQuantity * Money(material, "Brm2Carpan");
                if (setQuantity > 0) item[detailColumns[52].Name] = setQuantity.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));
                if (pieceQuantity > 0) item[detailColumns[53].Name] = pieceQuantity.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));
            }
            CopyMany(material, "Kategorikodu,AltKategorikodu,GrupKodu,Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5", 54, (index, value) => item[detailColumns[index].Name] = value);
            // Stock is the signed sum of base quantities up to now. An empty warehouse code on the
            // line matches all warehouses.
            var stockRows = await Rows(connection, transaction,
                "SELECT SUM(AnaMiktari*GirisCikisKodu) Stock FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<=@until AND (@warehouse=N'' OR AmbarKodu=@warehouse)",
                ("@company", menu.SirketNo), ("@id", materialId), ("@until", DateTime.Now), ("@warehouse", Text(detail, "AmbarKodu")));
            Dictionary<string, object?> stock = stockRows.Single();
            item[detailColumns[62].Name] = Money(stock, "Stock");
            item[detailColumns[63].Name] = Value(customer, "Kodu");
            item[detailColumns[64].Name] = Value(customer, "CariId");
            item[detailColumns[65].Name] = materialId;
            item[detailColumns[66].Name] = Value(detail, "TeknikServisMalzemeId");
            Dictionary<string, object?> service = await One("TeknikServisMalzemeler", "Id", Int(detail, "TeknikServisMalzemeId"), true);
            // A line with no linked service record has an empty service dictionary, so columns 67
            // to 90 stay unset.
            if (service.Count > 0)
                CopyMany(service, "SeriNo,Model,SeriNo2,ModelYili,Aciklama,Tipi1,Tipi2,Tipi3,Tipi4,Tipi5,Tipi6,Tipi7,Ozellik1,Ozellik2,Ozellik3,Ozellik4,Ozellik5,Ozellik6,Ozellik7,Ozellik8,Ozellik9,Marka,Kodu,Adi", 67, (index, value) => item[detailColumns[index].Name] = value);
            CopyMany(detail, "OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate", 91, (index, value) => item[detailColumns[index].Name] = value);
            // Up to five gallery images are taken with the main image first, filling columns 100
            // to 104 in that order.
            var images = await Rows(connection, transaction,
                "SELECT TOP(5) img1 FROM dbo.MalzemeResimleriGaleri WHERE MalzemeId=@id AND SirketKodu=@company AND img1 IS NOT NULL ORDER BY CASE WHEN AnaResim=1 THEN 0 ELSE 1 END,ID",
                ("@id", materialId), ("@company", menu.SirketNo));
            for (int index = 0; index < images.Count; index++)
            {
                byte[]? image = Value(images[index], "img1") as byte[];
                payload += image?.Length ?? 0;
                item[detailColumns[100 + index].Name] = image;
            }
            item[detailColumns[105].Name] = picture?.GetValueOrDefault("img1");
            item[detailColumns[106].Name] = Value(material, "Katalog");
            // The second size check also counts the gallery images added after the translation
            // check.
            if (payload > 20L * 1024 * 1024) throw new CardRuleException("Sipariş görselleri 20 MB sınırını aşıyor.");
            details.Add(item);
            material = null;
        }
        // The summaries use only lines whose GirisCikisKodu text is "0", in ID order.
        var exact = graph.Lines.Where(r => Text(r, "GirisCikisKodu") == "0").ToArray();
        var units = exact.OrderBy(r => Int(r, "ID")).GroupBy(r => Text(r, "Brm")).ToArray();
        var rates = exact.OrderBy(r => Int(r, "ID")).GroupBy(r => Money(r, "Net") == 0 ? 0 : Math.Round(Money(r, "Kdv") / (Money(r, "Net") / 100m), 0)).ToArray();
        // The unit row holds 6 units in 12 columns. The tax row has fixed slots for the rates 1, 8
        // and 18 plus room for three other rates, so a document beyond that is refused rather than
        // printed with missing totals.
        if (units.Length > 6 || rates.Count(g => g.Key is not (1m or 8m or 18m)) > 3)
            throw new CardRuleException("ERP sipariş dizaynının birim/KDV matrah alanları bu belgeyi tam karşılamıyor; eksik toplamlı baskı hazırlanmadı.");
        Dictionary<string, object?> unitRow = Row("DataTableBirimToplamlari");
        IReadOnlyList<ReportDataColumn> unitColumns = catalog.Table(mode.DataSet, "DataTableBirimToplamlari", Array.Empty<Dictionary<string, object?>>()).Columns;
        for (int i = 0; i < units.Length; i++)
        {
            // Unit group i fills column 2i with the unit name and column 2i+1 with its summed
            // quantity.
            unitRow[unitColumns[i * 2].Name] = units[i].Key;
            unitRow[unitColumns[i * 2 + 1].Name] = units[i].Sum(r => Money(r, "Miktar"));
        }
        Dictionary<string, object?> matrix = Row("DataTableKdvMatrah");
        IReadOnlyList<ReportDataColumn> taxColumns = catalog.Table(mode.DataSet, "DataTableKdvMatrah", Array.Empty<Dictionary<string, object?>>()).Columns;
        int extra = 9;
        foreach (var group in rates)
        {
            // Rates 1, 8 and 18 use offsets 0, 3 and 6. Every other rate takes the next free block
            // from 9, so rates 10 and 20 go to 9 and 12.
            int offset = group.Key switch { 1m => 0, 8m => 3, 18m => 6, _ => extra };
            if (offset == extra) extra += 3;
            matrix[taxColumns[offset].Name] = group.Key;
            matrix[taxColumns[offset + 1].Name] = group.Sum(r => Money(r, "Net"));
            matrix[taxColumns[offset + 2].Name] = group.Sum(r => Money(r, "Kdv"));
        }


        VerifyOrderPrint();
        // The four tables are returned in the order header, detail, unit totals, tax base.
        return new(mode.DataSet, mode.Member, mode.ReportClass,
            [
                catalog.Table(mode.DataSet, "DataTableSiparisBaslik", [row]),
                catalog.Table(mode.DataSet, mode.Member, details),
                catalog.Table(mode.DataSet, "DataTableBirimToplamlari", [unitRow]),
                catalog.Table(mode.DataSet, "DataTableKdvMatrah", [matrix])
            ]);

        // Binds the configured command timeout and the print's cancellation token to every query.
        Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction t, string sql, params (string, object?)[] args) =>
            SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);
        // A non-positive id means no linked record; zero or several matches stop the print with a 409.
        async Task<Dictionary<string, object?>> One(string table, string key, int id, bool company)
        {
            if (id <= 0) return new(StringComparer.OrdinalIgnoreCase);
            // With the company flag, the lookup is also filtered by the current company code. The
            // @company parameter is sent either way.
            var r = await Rows(connection, transaction, $"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id" + (company ? " AND SirketKodu=@company" : ""), ("@id", id), ("@company", menu.SirketNo));
            if (r.Count != 1) throw new CardRuleException($"Sipariş baskısının bağlı kaydı bulunamadı veya belirsiz: {table}", 409, null);
            return r[0];
        }
        // Returns an empty string for an unknown currency id. SingleOrDefault throws if the id
        // appears more than once.
        string CurrencyCode(int id) => currencies.Where(r => Int(r, "DovizTuru") == id).Select(r => Text(r, "MerkezBankasıKodu")).SingleOrDefault() ?? "";
    }

    /// <summary>
    /// Needs the configuration and throws InvalidOperationException when it is null, before the
    /// preferences store is created.
    /// </summary>
    private PreAccountingBalanceService BalanceService() => new(menu, identities, settings,
        configuration ?? throw new InvalidOperationException("Bilanço yapılandırması bulunamadı."), new WebPreferencesStore(menu, settings, configuration));
}

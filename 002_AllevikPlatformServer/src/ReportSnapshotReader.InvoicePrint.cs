/*
 * Builds the printable data snapshot for one invoice: the header record and its lines are read
 * inside a single repeatable-read transaction, joined with account, branch, salesperson, material,
 * tax, barcode, picture, translation, warehouse, stock and service-order rows, and written into
 * four report tables by column position. Column names come from the catalog layout for the mode's
 * data set, so each numeric index below addresses a fixed slot in that layout. Amounts in words
 * and currency names come from static methods of an external assembly loaded by reflection.
 * Queries go through two local helpers bound to the same connection and transaction.
 */
using Allevik.Platform.Contracts;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Reflection;
namespace Allevik.Platform.Server;
sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
  private async Task<ReportDataSnapshot> InvoicePrint(ReportPrintFilter input, CancellationToken ct)
  {
    VerifyInvoicePrint();
    // The mode supplies the data set, the detail member name, the default program code and the
    // report class used for the snapshot.
    ReportRuntimeMode mode = ReportDataCatalog.Mode(input.Module, input.Type);
    using MsSqlConnection connection = menu.SirketBaglantisiOlustur();
    await connection.OpenAsync(ct);
    // Repeatable read keeps every row read by this method stable until the transaction ends; it is
    // disposed uncommitted in the finally block, which rolls it back.
    SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
    try
    {
      (Dictionary<string, object?> record, List<Dictionary<string, object?>> lines) = await invoicePrint.InvoicePrintRecord(connection, transaction, InvoiceKind(input), input.DocumentId, ct);
      Dictionary<string, object?> account = await IncludeSingle("Cariler", "CariId", Int(record, "CariId"), true);
      // The program code used for the access check depends on the invoice type: type 2 uses
      // "3-2-5", types 5 and 10 use the receipt mode's program, and any other type uses the mode's
      // own program.
      string program = Int(record, "Turu") == 2 ? "3-2-5" : Int(record, "Turu") is 5 or 10 ? ProfessionalReceiptMode.Get(Int(record, "Turu")).Program : mode.Program;
      CustomerAccess access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, program);
      // Only unrestricted customer access may print, because the output carries account and stock
      // balances across all sections.
      if (!access.Unrestricted)
        throw new CardRuleException("ERP fatura dizaynı cari ve stok genel bakiyesi içerir. Sınırlı bölüm/yetki kodu kapsamında bu mali çıktı açılamaz.", 409);
      Dictionary<string, object?> header = Blank("DataTableFaturaBaslik");
      // The catalog is asked for the table with no rows only to learn its column order for the
      // index-based writes.
      IReadOnlyList<ReportDataColumn> headerColumns = catalog.Table(mode.DataSet, "DataTableFaturaBaslik", Array.Empty<Dictionary<string, object?>>()).Columns;
      // Record fields fill columns 0 to 2, account fields 3 to 13 and the remaining record fields
      // 14 to 24, so the offsets chain without gaps.
      Copy(record, "Tarih,No,BelgeNo", 0, (i, value) => header[headerColumns[i].Name] = value);
      Copy(account, "Kodu,Adi,Adres,Il,Ilce,VergiNo,VergiDaire,TckNo,Tel1,Tel2,CepTel", 3, (i, value) => header[headerColumns[i].Name] = value);
      Copy(record, "Aciklama,Brut,Isk,Net,Kdv,GenelToplam,Masraf,EkKdv,MiktarNetKg,MiktarBrutKg,MiktarHacimDs", 14, (i, value) => header[headerColumns[i].Name] = value);
      // A configured path takes precedence; otherwise the assembly is expected under the
      // application's Configuration/ElectronicBridge folder.
      string legacy = configuration?["Erp:LegacyLibraryPath"] ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll");
      // Passing true makes GetType throw when the type is missing, instead of returning null.
      Type wordsType = Assembly.LoadFrom(legacy).GetType("Kutuphanem.stringislem", true)!;
      decimal general = Dec(record, "GenelToplam");
      header[headerColumns[25].Name] = Words("YaziyaCevirYeni", general);
      header[headerColumns[26].Name] = Value(record, "Ozelkod");
      header[headerColumns[27].Name] = Value(record, "DovizKuru");
      // The currency table is read once and passed to every currency-name conversion in the
      // method.
      List<Dictionary<string, object?>> currencies = await Query("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri");
      string currency = Currency(Int(record, "DovizTuru"));
      header[headerColumns[28].Name] = currency;
      header[headerColumns[29].Name] = Value(record, "DovizGenelToplam");
      Dictionary<string, object?> branch = await IncludeSingle("CariSube", "CariSubeId", Int(record, "CariSubeId"), false);
      if (branch.Count > 0)
      {
        // A branch that belongs to a different account than the invoice stops the print with an
        // access error.
        if (Int(branch, "CariId") != Int(record, "CariId")) throw new ErpAccessDeniedException();
        Copy(branch, "Adi,Adres,Ilce,Il", 30, (i, value) => header[headerColumns[i].Name] = value);
      }
      List<Dictionary<string, object?>> balanceRows = await Query("SELECT SUM(Borc-Alacak) Balance FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id", ("@company", menu.SirketNo), ("@id", Int(record, "CariId")));
      // An aggregate query always yields one row, so Single does not fail on an account with no
      // movements.
      Dictionary<string, object?> balance = balanceRows.Single();
      header[headerColumns[35].Name] = Dec(balance, "Balance");
      // Types above 5 subtract the grand total and the rest add it; with balance 1000, total 200
      // and type 2 this column gets 1200, while column 35 keeps 1000.
      header[headerColumns[34].Name] = Dec(balance, "Balance") + (Int(record, "Turu") > 5 ? -general : general);
      Copy(record, "GenelIsk1,GenelIskTutar1,TevfikatTutar", 36, (i, value) => header[headerColumns[i].Name] = value);
      decimal rate = Dec(record, "DovizKuru");
      // Types 2, 5 and 10 with no exchange rate are treated as rate 1, so their amounts pass
      // through unchanged.
      if (rate == 0 && Int(record, "Turu") is 2 or 5 or 10) rate = 1;
      foreach ((int index, string source) in new[] { (39, "Brut"), (40, "Isk"), (41, "Net"), (42, "Kdv") })
        if (Value(record, source) != null) header[headerColumns[index].Name] = Dec(record, source) / rate;
      header[headerColumns[43].Name] = InvoicePrintRules.TypeName(Int(record, "Turu"));
      header[headerColumns[44].Name] = Value(record, "EkVergiTutari");
      Dictionary<string, object?> seller = await IncludeSingle("Plasiyer", "PlasiyerId", Int(record, "PlasiyerId"), true);
      Copy(seller, "Kodu,Adi", 45, (i, value) => header[headerColumns[i].Name] = value);
      header[headerColumns[53].Name] = Value(seller, "Tel");
      // E-archive status lives in the system database, so it is read on a separate connection
      // outside the invoice transaction.
      using (MsSqlConnection system = menu.SistemBaglantisiOlustur())
      {
        await system.OpenAsync(ct);
        List<Dictionary<string, object?>> site = await SqlRowReader.Read(system, null, "SELECT EarsivKullanicisi FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        // An e-invoice account wins; otherwise the company's e-archive flag decides, and with
        // neither the column stays null. Single throws unless exactly one company row matches.
        header[headerColumns[47].Name] = Value(account, "Efatura") is true ? "E-Fatura" : site.Single().GetValueOrDefault("EarsivKullanicisi") is true ? "E-ArşivFatura" : null;
      }
      header[headerColumns[50].Name] = Value(account, "MahalleAdi");
      header[headerColumns[51].Name] = Value(account, "OdemeKodu");
      header[headerColumns[52].Name] = Value(account, "OdemeKodu");
      // The foreign-currency grand total is spelled in two parts, before and after the decimal
      // point, and joined with the currency name and a minor-unit word.
      string before = Words("YaziyaCevirYeniVirguldenOnce", Dec(record, "DovizGenelToplam"));
      string money = currency;
      string after = Words("YaziyaCevirYeniVirguldenSonra", Dec(record, "DovizGenelToplam"));
      // USD and EUR get " CENT", GBP gets " FENIK", and any other currency gets " ..".
      string cent = money is "USD" or "EUR" ? " CENT" : currency == "GBP" ? " FENIK" : " ..";
      header[headerColumns[54].Name] = $"Yalnız (Alone) : {before} {money}{after}{cent}";

      List<Dictionary<string, object?>> detail = [];
      IReadOnlyList<ReportDataColumn> detailColumns = catalog.Table(mode.DataSet, mode.Member, Array.Empty<Dictionary<string, object?>>()).Columns;
      // Pictures and translations are cached per material so repeated materials on the invoice are
      // loaded once.
      Dictionary<int, (byte[]? Image1, byte[]? Image2, string[] Texts)> attachments = [];
      Dictionary<int, Dictionary<string, object?>> materials = [];
      // Lines are processed in ID order, which fixes the order of the detail table.
      foreach (var row in lines.OrderBy(r => Int(r, "ID")))
      {
        int materialId = Int(row, "MalzemeId");
        if (!materials.TryGetValue(materialId, out Dictionary<string, object?>? material))
        {
          material = await IncludeSingle("Malzemeler", "MalzemeId", materialId, true);
          materials[materialId] = material;
        }
        Dictionary<string, object?> next = Blank(mode.Member);
        next["Id"] = Int(row, "ID");
        next["ButceId"] = Text(row, "ButceId");
        next[detailColumns[0].Name] = materialId;
        Copy(material, "Kodu,Adi", 1, (i, value) => next[detailColumns[i].Name] = value);
        // Line fields occupy columns 3 to 22, so Isk1 to Isk6 sit at columns 7 to 12.
        Copy(row, "Miktar,Brm,BrmFiyati,Brut,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari,Net,Kdv,Masraf,GenelTutar,Aciklama,DetayAciklama,DovizKuru,DovizBirimFiyat,DovizGenelTutar", 3, (i, value) => next[detailColumns[i].Name] = value);
        // A discount level whose value is zero is removed from the row, matching the 6 + n
        // position of Isk n.
        for (int discount = 1; discount <= 6; discount++) if (Dec(row, "Isk" + discount) == 0) next.Remove(detailColumns[6 + discount].Name);
        next[detailColumns[23].Name] = Currency(Int(row, "DovizTuru"));
        decimal net = InvoicePrintRules.EffectiveVat(Dec(row, "Net"), Dec(row, "Kdv"));
        // The effective VAT value is written only when Net is present and non-zero and Kdv is
        // present.
        if (Value(row, "Net") != null && Dec(row, "Net") != 0 && Value(row, "Kdv") != null) next[detailColumns[24].Name] = net;
        // The payment type lookup returns an empty row when the ID is not found, leaving the code
        // column null.
        Dictionary<string, object?> dueType = await IncludeSingle("OdemeTipleri", "ID", Int(row, "OdemeId"), true);
        next[detailColumns[25].Name] = Value(dueType, "OdemeKodu");
        next[detailColumns[26].Name] = Value(material, "Aciklama1");
        next[detailColumns[27].Name] = Value(row, "AmbarKodu");
        next[detailColumns[28].Name] = Value(material, "Aciklama2");
        Copy(row, "TevfikatPay,TevfikatPayda,TevfikatTutar", 29, (i, value) => next[detailColumns[i].Name] = value);
        foreach ((int index, string source) in new[] { (32, "Brut"), (33, "IskTutari"), (34, "Net"), (35, "Kdv") })
          if (Value(row, source) != null) next[detailColumns[index].Name] = Dec(row, source) / rate;
        next[detailColumns[36].Name] = Value(row, "EkVergiKodu");
        if (Text(row, "EkVergiKodu").Length > 0)
        {
          List<Dictionary<string, object?>> tax = await Query("SELECT Adi FROM dbo.EkVergiKodlari WHERE Kodu=@code", ("@code", Text(row, "EkVergiKodu")));
          // A tax code that matches no row or several rows stops the print rather than picking
          // one.
          if (tax.Count != 1) throw new CardRuleException("Ek vergi kodu bulunamadı veya belirsiz.", 409);
          next[detailColumns[37].Name] = Value(tax[0], "Adi");
        }
        Copy(row, "EkVergiOrani,EkVergiTutari", 38, (i, value) => next[detailColumns[i].Name] = value);
        Copy(material, "Brm2,Brm1", 40, (i, value) => next[detailColumns[i].Name] = value);
        next[detailColumns[42].Name] = Value(row, "AnaMiktari");
        // The secondary quantity is written only for a non-zero multiplier, e.g. 24 base units
        // with a multiplier of 12 give 2.
        if (Dec(material, "Brm2Carpan") != 0) next[detailColumns[43].Name] = Dec(row, "AnaMiktari") / Dec(material, "Brm2Carpan");
        // The VAT-inclusive unit price, e.g. 100 at an 18 percent rate gives 118.
        next[detailColumns[44].Name] = Dec(row, "BrmFiyati") * (1 + Dec(row, "KdvOran") / 100);
        List<Dictionary<string, object?>> barcodeRows = await Query("SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE SirketKodu=@company AND MalzemeId=@id AND BirimSira=1 ORDER BY ID", ("@company", menu.SirketNo), ("@id", materialId));
        // A material with no first-unit barcode gets an empty string rather than null.
        next[detailColumns[45].Name] = barcodeRows.Count == 0 ? "" : Value(barcodeRows[0], "Barkod");
        if (!attachments.TryGetValue(materialId, out var attachment))
        {
          SqlMaterialCreationStore pictureStore = new(settings, menu.SirketNo);
          List<Dictionary<string, object?>> pictures = await pictureStore.Pictures(connection, transaction, materialId, ct);
          Dictionary<string, object?>? picture = pictures.FirstOrDefault();
          // Translation rows for this material are read once and matched against a fixed list of
          // twelve country codes below.
          List<Dictionary<string, object?>> def = await Query("SELECT UlkeKodu,CevirTxtDat,Ceviri FROM dbo.Languages WHERE SirketKodu=@company AND Module=1 AND Turu=1 AND SourceId=@id ORDER BY ID", ("@company", menu.SirketNo), ("@id", materialId));
          string[] codes = ["EN", "CH", "RU", "AR", "DE", "FR", "INDIA", "SP", "AZ", "AL", "BD", "JP"];
          string[] texts = new string[codes.Length];
          for (int languageIndex = 0; languageIndex < codes.Length; languageIndex++)
          {
            Dictionary<string, object?>? entry = def.FirstOrDefault(language => Text(language, "UlkeKodu") == codes[languageIndex]);
            // Binary translation text is decoded as UTF-8 and takes precedence over the plain text
            // column; a missing language yields an empty string.
            texts[languageIndex] = entry is null ? "" : Value(entry, "CevirTxtDat") is byte[] binary ? System.Text.Encoding.UTF8.GetString(binary) : Text(entry, "Ceviri");
          }
          attachment = (picture?.GetValueOrDefault("img1") as byte[], picture?.GetValueOrDefault("img2") as byte[], texts);
          attachments.Add(materialId, attachment);
        }
        next[detailColumns[46].Name] = attachment.Image1;
        next[detailColumns[47].Name] = attachment.Image2;
        // The twelve translations fill columns 48 to 59 in the order of the code list, directly
        // before the extra descriptions at 60.
        for (int language = 0; language < attachment.Texts.Length; language++) next[detailColumns[48 + language].Name] = attachment.Texts[language];
        Copy(row, "Aciklama2,Aciklama3,Aciklama4,Aciklama5", 60, (i, value) => next[detailColumns[i].Name] = value);
        List<Dictionary<string, object?>> warehouseRows = await Query("SELECT TOP(1) Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND AmbarKodu=@code ORDER BY ID", ("@company", menu.SirketNo), ("@code", Text(row, "AmbarKodu")));
        if (warehouseRows.Count > 0) next[detailColumns[64].Name] = Value(warehouseRows[0], "Adi");
        Copy(material, "Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5", 65, (i, value) => next[detailColumns[i].Name] = value);
        // Stock is summed through the end of today; an empty warehouse code matches every
        // warehouse through the @warehouse=N'' test.
        List<Dictionary<string, object?>> stockRows = await Query("SELECT SUM(AnaMiktari*GirisCikisKodu) Stock FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<=@until AND (@warehouse=N'' OR AmbarKodu=@warehouse)", ("@company", menu.SirketNo), ("@id", materialId), ("@until", DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59)), ("@warehouse", Text(row, "AmbarKodu")));
        Dictionary<string, object?> stock = stockRows.Single();
        next[detailColumns[70].Name] = Dec(stock, "Stock");
        next[detailColumns[71].Name] = Value(account, "Kodu");
        next[detailColumns[72].Name] = Value(account, "CariId");
        next[detailColumns[73].Name] = materialId;
        next[detailColumns[74].Name] = Value(row, "TeknikServisMalzemeId");
        Dictionary<string, object?> order = await IncludeSingle("TeknikServisMalzemeler", "Id", Int(row, "TeknikServisMalzemeId"), true);
        // Service-order fields fill columns 75 to 98 only when the order row exists; dimension
        // fields follow at 99.
        if (order.Count > 0) Copy(order, "SeriNo,Model,SeriNo2,ModelYili,Aciklama,Tipi1,Tipi2,Tipi3,Tipi4,Tipi5,Tipi6,Tipi7,Ozellik1,Ozellik2,Ozellik3,Ozellik4,Ozellik5,Ozellik6,Ozellik7,Ozellik8,Ozellik9,Marka,Kodu,Adi", 75, (i, value) => next[detailColumns[i].Name] = value);
        Copy(row, "OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate", 99, (i, value) => next[detailColumns[i].Name] = value);
        detail.Add(next);
      }

      // Lines are grouped by unit for quantity totals and by effective VAT for base and tax
      // totals.
      var rateGroups = lines.OrderBy(r => Int(r, "ID")).GroupBy(r => Text(r, "Brm")).ToArray();
      var taxGroups = lines.OrderBy(r => Int(r, "ID")).GroupBy(r => InvoicePrintRules.EffectiveVat(Dec(r, "Net"), Dec(r, "Kdv"))).ToArray();
      // The unit table holds six unit pairs and the VAT table holds three fixed rates plus three
      // extra slots, so a document that does not fit is refused instead of printed with partial
      // totals.
      if (rateGroups.Length > 6 || taxGroups.Count(g => g.Key is not 1 and not 8 and not 18) > 3)
        throw new CardRuleException("ERP fatura dizaynının birim/KDV matrah alanları bu belgeyi tam karşılamıyor; eksik toplamlı baskı hazırlanmadı.", 409);
      Dictionary<string, object?> unit = Blank("DataTableBirimToplamlari");
      IReadOnlyList<ReportDataColumn> unitColumns = catalog.Table(mode.DataSet, "DataTableBirimToplamlari", Array.Empty<Dictionary<string, object?>>()).Columns;
      for (int index = 0; index < rateGroups.Length; index++)
      {
        // Unit group n writes its unit at column 2n and its summed quantity at 2n+1.
        unit[unitColumns[index * 2].Name] = rateGroups[index].Key;
        unit[unitColumns[index * 2 + 1].Name] = rateGroups[index].Sum(r => Dec(r, "Miktar"));
      }
      Dictionary<string, object?> totals = Blank("DataTableKdvMatrah");
      IReadOnlyList<ReportDataColumn> totalColumns = catalog.Table(mode.DataSet, "DataTableKdvMatrah", Array.Empty<Dictionary<string, object?>>()).Columns;
      int target = 9;
      foreach (var group in taxGroups)
      {
        // Rates 1, 8 and 18 have fixed slots at 0, 3 and 6; any other rate takes the next free
        // slot from 9. Groups keyed 1, 18, 20 and 10 land at 0, 6, 9 and 12.
        int slot = group.Key == 1 ? 0 : group.Key == 8 ? 3 : group.Key == 18 ? 6 : target;
        if (slot == target) target += 3;
        totals[totalColumns[slot].Name] = group.Key;
        totals[totalColumns[slot + 1].Name] = group.Sum(r => Dec(r, "Net"));
        totals[totalColumns[slot + 2].Name] = group.Sum(r => Dec(r, "Kdv"));
      }

      VerifyInvoicePrint();
      return new ReportDataSnapshot(mode.DataSet, mode.Member, mode.ReportClass, [
        catalog.Table(mode.DataSet, "DataTableFaturaBaslik", [header]),
        catalog.Table(mode.DataSet, mode.Member, detail),
        catalog.Table(mode.DataSet, "DataTableBirimToplamlari", [unit]),
        catalog.Table(mode.DataSet, "DataTableKdvMatrah", [totals])]);

      // Local functions defined after the return can still be called above; they use the loaded
      // type and the currency rows captured earlier.
      string Words(string method, decimal value) => wordsType.GetMethod(method)!.Invoke(null, [value])!.ToString()!;
      string Currency(int currencyType) => wordsType.GetMethod("DolariCevir")!.Invoke(null, [currencies, currencyType])!.ToString()!;
    }
    finally { transaction.Dispose(); }

    // Runs a query on the method's connection and inside its transaction, with the configured
    // command timeout.
    Task<List<Dictionary<string, object?>>> Query(string sql, params (string, object)[] parameters) =>
      SqlRowReader.Read(connection, transaction, sql, settings.CommandTimeoutSeconds, ct, parameters);

    async Task<Dictionary<string, object?>> IncludeSingle(string table, string keyColumn, long key, bool company)
    {
      // With the company flag set, only rows of the active company match; the @company parameter
      // is sent in both cases.
      string company_filter = company ? " AND SirketKodu=@company" : "";
      List<Dictionary<string, object?>> rows = await SqlRowReader.Read(connection, transaction, $"SELECT e.* FROM dbo.{table} e WHERE e.{keyColumn}=@id{company_filter}", settings.CommandTimeoutSeconds, ct, ("@id", key), ("@company", menu.SirketNo));
      // A missing row gives an empty dictionary, which callers test with Count; more than one
      // matching row makes SingleOrDefault throw.
      return rows.SingleOrDefault() ?? [];
    }
  }
}

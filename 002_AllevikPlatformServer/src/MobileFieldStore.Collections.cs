/*
 * Posts one mobile collection line into the financial tables, and supplies helpers for collection
 * reports. TransferPayment reads the line's type codes to choose a cash receipt or a POS receipt.
 * It allocates a transfer number, writes the receipt header and its movements, and, when the line
 * pays against a portfolio note, passes the receipt to TransferPartialNote to record the partial
 * payment. Every read and write in these two methods gets the caller's SqlTransaction, and the
 * lookups use lock hints, so the rows they read stay stable until commit. The static helpers total
 * balances, resolve formula operands against report rows and build a DataTable from dictionary
 * rows.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Line defaults to 0 when the caller does not pass it.
/// </summary>
internal sealed record MobileCollectionBatch(string Scope, MobileTransferRow[] Rows, int Line = 0);

internal sealed partial class MobileFieldStore
{
    /// <summary>
    /// Each space-separated "name:type" pair becomes one column; for example "tutar:double" gives
    /// the name tutar and the type double.
    /// </summary>
    internal static readonly ReportDataColumn[] CollectionReportColumns = "tarih:dateTime fisno:string stkod:string stad:string carikod:string cariad:string aciklama:string tur:string turkod:string vade:dateTime tutar:double odemeyer:string banka:string hesapno:string serino:string netsisfisno:string nakit:double visa:double cek:double senet:double senedeistaciklama:string makbuzno:string BakiyeToplam:decimal BakiyeGizli:decimal BakiyeNormal:decimal OrtalamVade:dateTime OrtalamaVadeGun:decimal".Split(' ').Select(s => { var p = s.Split(':'); return new ReportDataColumn(p[0], p[1]); }).ToArray();

    async Task<string> TransferPayment(SqlTransaction t, MobileCollectionTransfer input, MobileTransferContext user, Dictionary<string, object> f, Dictionary<string, object> l, Dictionary<string, object> customer, DateTime date, int? rep, int? project, bool hidden, CancellationToken ct)
    {
        // TURKOD 1 selects the cash path, and any other value takes the POS path.
        var cash = Integer(l, "TURKOD") == 1;
        var note = Integer(l, "SENEDEIST") == 1;
        var amount = MobileCollectionRules.CashAmount(l.GetValueOrDefault("TUTAR"));
        Dictionary<string, object>? asset = null;
        if (note)
        {
            // UPDLOCK with HOLDLOCK keeps the note row locked until the transaction ends. Without
            // it, two concurrent collections could read the same ParcaliTahsilati and overwrite
            // each other's running total. SingleOrDefault throws if several notes match.
            var n = await Rows("SELECT * FROM dbo.Senetler WITH(UPDLOCK,HOLDLOCK) WHERE No=@number AND SirketKodu=@company AND Tur=1 AND Durumu=0", t, ct, ("@number", Text(l,"SENETNO")), ("@company", company));
            asset = n.SingleOrDefault() ?? throw new CardRuleException("Senede istinaden tahsilat için portföydeki müşteri senedi bulunamadı.");
        }
        // Module 4 is used for cash and 2 for POS. The type is 34 for a cash note collection, 1
        // for plain cash and 2 for POS. The same codes are reused for the header and the business
        // log.
        var number = await TransferNumber(t, cash ? 4 : 2, cash ? note ? 34 : 1 : 2, cash ? "KasaFisleri" : "CariHareketFisleri", "ID", user, ct);
        var header = FinancialHeader(user, date, number, cash ? note ? 34 : 1 : 2, rep, project, hidden);
        var receipt = Text(f, "MAKBUZNO");
        var customerName = Text(customer, "Adi");
        int document;
        if (cash)
        {
            // Looks up the cashbox of the rep whose code is STKOD; ORDER BY ID with TOP(1) takes
            // the lowest ID.
            var e = await Rows("SELECT TOP(1) NAKITKASA FROM dbo.ST_TABLO_KULLANICI WITH(HOLDLOCK) WHERE KODU=@code ORDER BY ID", t, ct, ("@code", f["STKOD"]));
            var row = e.SingleOrDefault();
            var cashbox = row == null ? "" : Text(row, "NAKITKASA");
            // The default cashbox is used only for plain cash collections. For a note collection
            // an empty code is looked up as it is, and the lookup below throws if no box matches.
            if (string.IsNullOrEmpty(cashbox) && !note) cashbox = input.DefaultCash;
            var cashRows = await Rows("SELECT * FROM dbo.KasaKartlari WITH(HOLDLOCK) WHERE KasaKodu=@code AND SirketKodu=@company", t, ct, ("@code", cashbox), ("@company", company));
            var kasa = cashRows.SingleOrDefault() ?? throw new CardRuleException("Satış Tems(Plasiyer) nakit kasası veya öndeğer kasa bulunamadı.");
            // CekSenId links the receipt to the note's Id, or is 0 when no note is involved.
            header["KasaId"] = kasa["ID"]; header["CariId"] = customer["CariId"]; header["BankaHesapId"] = 0; header["CekSenId"] = asset?.GetValueOrDefault("Id") ?? 0;
            // The cash receipt debits the full amount in currency type 1 and is tagged with the
            // receipt number.
            header["BelgeNo"] = "Mobil " + receipt; header["Ozelkod"] = "Mobil " + receipt; header["DovizTuru"] = 1; header["Borc"] = amount; header["Alacak"] = 0m; header["Toplam"] = amount; header["DovizToplami"] = amount;
            header["EkAciklama"] = Text(f, "ACIKLAMA") + "Mobil Tahsilat ";
            header["Aciklama"] = note ? " Parçalı Senet Tahsilatı ( " + Text(l, "SENETNO") + " ,Parçalı Senet Tahsili Borçlu :" + Short(customerName, 25) + " )" : CashRules.TypeName(1) + " ( " + Short(customerName, 25) + " )";
            document = await FinancialWrite(t, "KasaFisleri", "ID", 0, header, ct);
            // A customer movement is posted only for plain cash. For a note collection, the note's
            // own movements are written in TransferPartialNote.
            if (!note) await TransferCustomer(t, header, document, 4, 1, Integer(customer, "CariId"), amount, null, CashRules.TypeName(1), ct);
        }
        else
        {
            var banks = await Rows("SELECT VISABANKAHESAPKODU FROM dbo.ST_TABLO_BANKA WITH(HOLDLOCK) WHERE ADI=@bank", t, ct, ("@bank", Text(l, "BANKA")));
            if (banks.Count > 1) throw new CardRuleException("Mobil banka adı birden fazla POS eşlemesi içeriyor.");
            // Precedence for the POS code is the line's VISAPOSKODU, then the bank-name mapping
            // when exactly one row matched, then input.DefaultPos.
            var posCode = Text(l, "VISAPOSKODU"); if (string.IsNullOrEmpty(posCode) && banks.Count == 1) posCode = Text(banks[0], "VISABANKAHESAPKODU"); if (string.IsNullOrEmpty(posCode)) posCode = input.DefaultPos;
            var rows = await Rows("SELECT * FROM dbo.VisaPoslar WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company", t, ct, ("@code", posCode), ("@company", company));
            var pos = rows.SingleOrDefault() ?? throw new CardRuleException("Tahsilat satırının POS kodu veya öndeğer POS bulunamadı.");
            var description = "Mobil Visa Tahs " + Short(customerName, 10) + " MakNo:" + receipt + (note ? " (" + Text(l, "SENETNO") + ") Senede İstinaden Pos Tahsilatı" : "");
            header["Aciklama"] = description; header["BelgeNo"] = "Mobil"; header["Ozelkod"] = "Mobil_" + Text(f, "STKOD"); header["Tutar"] = amount; header["MakbuzNo"] = receipt; header["MobilBanka"] = l.GetValueOrDefault("BANKA");
            document = await FinancialWrite(t, "CariHareketFisleri", "ID", 0, header, ct);
            // For example, a POS with 30 days gives date plus 30. A null setting leaves release
            // null, so Vade falls back to date and no block release time is stored.
            var release = pos.GetValueOrDefault("VadeHesabaGecmeGunu") == null ? (DateTime?)null : date.AddDays(Integer(pos, "VadeHesabaGecmeGunu"));
            var fx = await PosCurrencyDefaults.Mobile(connection, t, company, pos, date, amount, timeout, ct);
            // The customer is credited the amount only for a plain POS collection.
            if (!note) await FinancialWrite(t, "CariHareketleri", "ID", 0, new Dictionary<string, object?>
            {
                ["SirketKodu"] = company, ["BolumKodu"] = branch, ["CariId"] = customer["CariId"], ["HareketBelgeId"] = document, ["HareketModul"] = 2, ["Turu"] = 2, ["GirisCikisKodu"] = 1,
                ["Borc"] = 0m, ["Alacak"] = amount, ["Tutar"] = amount, ["AcikTutar"] = amount, ["DovizTuru"] = fx.Type, ["DovizTutar"] = fx.Amount, ["DovizKuru"] = fx.Rate, ["No"] = number, ["BelgeNo"] = number, ["BelgeOzelKodu"] = header["Ozelkod"], ["Tarih"] = date, ["Vade"] = release ?? date, ["KayitTarihi"] = DateTime.Now, ["Aciklama"] = description, ["PlasiyerId"] = rep, ["ProjeId"] = project, ["GizliBelge"] = hidden, ["AmbarId"] = -1, ["PosId"] = pos["PosId"], ["PosOnayKodu"] = l.GetValueOrDefault("VISAONAYKODU"),
            }, ct);
            // The bank movement is always written. The commission is amount / 100 * KomisyonOrani,
            // so 250 at a rate of 2 gives 5. It stays null when the POS has no rate.
            await FinancialWrite(t, "BankaHareketleri", "ID", 0, new Dictionary<string, object?>
            {
                ["SirketKodu"] = company, ["BolumKodu"] = branch, ["CariId"] = customer["CariId"], ["HareketBelgeId"] = document, ["HareketModul"] = 2, ["Turu"] = 22, ["GirisCikisKodu"] = 1, ["Borc"] = amount, ["Alacak"] = 0m, ["Tutar"] = amount, ["DovizTuru"] = fx.Type, ["DovizTutar"] = fx.Amount, ["DovizKuru"] = fx.Rate, ["No"] = number, ["Tarih"] = date, ["KayitTarihi"] = DateTime.Now, ["Aciklama"] = Text(pos, "Kodu") + (note ? " (" + Text(l, "SENETNO") + ") Senede İstinaden Pos Tahsilatı " : " Pos Tahsilatı ") + customerName, ["PlasiyerId"] = rep, ["ProjeId"] = project, ["GizliBelge"] = hidden, ["BankaId"] = pos.GetValueOrDefault("BankaHesapId"), ["KasaId"] = 0, ["CariHesapNo"] = "", ["CariIban"] = "", ["Komisyon"] = pos.GetValueOrDefault("KomisyonOrani") == null ? null : amount / 100m * Number(pos, "KomisyonOrani"), ["VisaPosId"] = pos["PosId"], ["VisaPosCozuldu"] = false, ["BlokeCozulmeZamani"] = release,
            }, ct);
        }
        // asset is non-null exactly when the line is a note collection.
        if (asset != null) await TransferPartialNote(t, user, asset, header, document, cash, amount, ct);
        await ErpBusinessLog.Write(connection, t, timeout, company, user.User, user.Name, cash ? 4 : 2, cash ? (note ? 34 : 1) : 2, document, "Mobil tahsilat " + (cash ? "kasa" : "POS") + " fişi eklendi", true, ct);
        // Returns the allocated transfer number, not the written document id.
        return number;
    }

    /// <summary>
    /// Records a partial payment on a note in three writes: a movement of type 16, an update of the
    /// note's running total and status, and a history row with the amounts before and after.
    /// </summary>
    async Task TransferPartialNote(SqlTransaction t, MobileTransferContext user, Dictionary<string, object> asset, Dictionary<string, object> header, int document, bool cash, decimal amount, CancellationToken ct)
    {
        var previous = Number(asset, "ParcaliTahsilati");
        var paid = previous + amount;
        // For example, Tutar 1000 with 600 already collected and 400 paid now makes 400 >= 400, so
        // the note closes with status 8. Overpaying also closes it.
        var closed = amount >= Number(asset, "Tutar") - previous;
        await FinancialWrite(t, "CekSenetHareketleri", "Id", 0, new Dictionary<string, object?> { [cash ? "KasaFisId" : "CariHesapFisId"] = document, ["Aciklama"] = cash ? "Kasadan Senet Tahsili" : "Kredi Kartı İle Parçalı Senet Tahsili", ["Banka"] = "", ["BankaHesapNo"] = "", ["BankaIBAN"] = "", ["BankaId"] = 0, ["BolumKodu"] = branch, ["BorcluAdi"] = asset.GetValueOrDefault("BorcluAdi"), ["BorcluVergiNoTckNo"] = asset.GetValueOrDefault("BorcluVergiNoTckNo"), ["BordroId"] = 0, ["CariId"] = 0, ["ProjeId"] = header["ProjeId"], ["Cek"] = false, ["Senet"] = false, ["CekSenetId"] = asset["Id"], ["CekSenetTuru"] = asset["Tur"], ["OncekiDurum"] = asset["Durumu"], ["PlasiyerId"] = header["PlasiyerId"], ["SirketKodu"] = company, ["SonrakiDurumu"] = closed ? 8 : asset["Durumu"], ["SonDurum"] = false, ["Tarih"] = header["Tarih"], ["Tur"] = 16 }, ct);
        // Passes the note's Id where the other writes pass 0, and stores the new running total.
        await FinancialWrite(t, "Senetler", "Id", Integer(asset, "Id"), new Dictionary<string, object?> { ["ParcaliTahsilati"] = paid, ["Durumu"] = closed ? 8 : asset["Durumu"] }, ct);
        // OncekiSenetTutari is the balance before this payment and KalanTutar the balance after
        // it; in the example above they are 400 and 0.
        await FinancialWrite(t, "ParcaliSenetTahsilati", "Id", 0, new Dictionary<string, object?> { [cash ? "KasaFisId" : "CariFisId"] = document, ["Ekleyen"] = user.Name + " · Web App", ["EklemeTarihi"] = DateTime.Now, ["OncekiSenetTutari"] = Number(asset, "Tutar") - previous, ["KalanTutar"] = Number(asset, "Tutar") - paid, ["SenetId"] = asset["Id"], ["SirketKodu"] = company, ["TahsilatTutari"] = amount, ["Tarih"] = header["Tarih"] }, ct);
    }

    /// <summary>
    /// A missing key throws from the dictionary indexer; a null value gives null.
    /// </summary>
    static decimal? OptionalNumber(string field, Dictionary<string, object> values) => values[field] != null ? Convert.ToDecimal(values[field]) : null;

    /// <summary>
    /// Sums debit minus credit over the rows, so a positive result means debits exceed credits; an
    /// empty sequence gives 0.
    /// </summary>
    internal static decimal BalanceSign(IEnumerable<Dictionary<string, object>> rows) => rows.Sum(m => Number(m, "Borc") - Number(m, "Alacak"));

    static object? MathOperand(string key, List<Dictionary<string, object>> rows, List<ReportDataColumn> columns, Dictionary<string, object> fields)
    {
        // Operands read only the first row, so an empty row list makes the column forms return
        // null.
        var source = Text(fields, key); var row = rows.FirstOrDefault();
        // "CN" followed by a name reads that column by name.
        if (source.StartsWith("CN", StringComparison.Ordinal)) return row?.GetValueOrDefault(source[2..]);
        // "C" followed by an index reads the report column at that position. An index outside the
        // list falls through and returns the text itself.
        if (source.StartsWith('C') && int.TryParse(source[1..], out var i) && i >= 0 && i < columns.Count) return row?.GetValueOrDefault(columns[i].Name);
        return source;
    }

    /// <summary>
    /// Parses in Turkish culture, which is day-first. Unparsable text or a null operand yields
    /// today's date.
    /// </summary>
    static DateTime MathDate(string key, List<Dictionary<string, object>> rows, List<ReportDataColumn> columns, Dictionary<string, object> fields) => DateTime.TryParse(Convert.ToString(MathOperand(key, rows, columns, fields)), new CultureInfo("tr-TR"), DateTimeStyles.None, out var d) ? d : DateTime.Today;

    internal static DataTable ToTable(List<Dictionary<string, object>> rows)
    {
        var table = new DataTable();
        // The first pass builds the union of keys across all rows. Each column takes the type of
        // the first value seen for its key, or object when that value is null.
        foreach (var row in rows) foreach (var item in row) if (!table.Columns.Contains(item.Key)) table.Columns.Add(item.Key, item.Value?.GetType() ?? typeof(object));
        // Nulls are stored as DBNull.Value, and keys absent from a row leave that cell at its
        // default.
        foreach (var row in rows) { var values = table.NewRow(); foreach (var item in row) values[item.Key] = item.Value ?? DBNull.Value; table.Rows.Add(values); }
        return table;
    }
}

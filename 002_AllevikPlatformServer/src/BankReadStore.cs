using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>The lists a bank card form offers: banks, currencies and the user's departments.</summary>
internal sealed record BankCatalog(List<Dictionary<string, object?>> Banks, List<Dictionary<string, object?>> Currencies, List<Dictionary<string, object?>> Departments);

/// <summary>
/// The bank screens' read-only lists: cards, the card catalog, vouchers, an account's movements
/// and one voucher with its movements. Rows out of the user's reach are left out of lists and
/// denied when asked for one by one.
/// </summary>
internal sealed class BankReadStore(SqlConnection connection, BankContext bank, int timeout)
{
    Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] values)
        => SqlRowReader.Read(connection, null, sql, timeout, ct, values.Prepend(("@company", bank.Company)).ToArray());

    bool Department(object? value) => bank.Access.Unrestricted || bank.Access.Departments.Contains(Convert.ToString(value) ?? "");

    /// <summary>Bank definitions (definitions true) or bank accounts, as the card forms show them.</summary>
    internal async Task<List<Dictionary<string, object?>>> Cards(bool definitions, CancellationToken ct)
    {
        var cards = new BankCardStore(connection, bank, timeout);
        var rows = await Rows($"SELECT {BankCardStore.Projection(definitions)} FROM dbo.{(definitions ? "Bankalar" : "BankaHesaplari")} WHERE SirketKodu=@company ORDER BY {(definitions ? "Adi" : "HesapKodu")},ID", ct);
        return rows.Where(cards.CanAccess).Select(AccountingVoucherStore.Exact).ToList();
    }

    internal async Task<BankCatalog> Catalog(CancellationToken ct)
    {
        var banks = await Rows("SELECT ID id,Adi name FROM dbo.Bankalar WHERE SirketKodu=@company ORDER BY Adi,ID", ct);
        var currencies = await Rows("SELECT DovizTuru id,[MerkezBankasıKodu] code FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);
        var departments = await Rows("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct);
        return new(banks, currencies, departments.Where(d => Department(d["code"])).ToList());
    }

    /// <summary>The company's bank vouchers with their type names, at most 10,000.</summary>
    internal async Task<List<Dictionary<string, object?>>> Vouchers(CancellationToken ct)
    {
        var rows = await Rows("SELECT TOP(10001) ID,No,Tarih,Turu,Durumu,BelgeNo,Tutar,Aciklama,BolumKodu,GizliBelge FROM dbo.BankaFisleri WHERE SirketKodu=@company ORDER BY Tarih DESC,ID DESC", ct);
        if (rows.Count > 10000) throw new CardRuleException("10.000'den fazla banka fişi var; liste kısmi gösterilmedi.", 409);
        return rows.Where(r => Department(r["BolumKodu"])).Select(r => AccountingVoucherStore.Exact(new(r) { ["TuruSozel"] = BankVoucherRules.Modes.FirstOrDefault(m => m.Type == Convert.ToInt32(r["Turu"] ?? 0))?.Name ?? "" })).ToList();
    }

    /// <summary>
    /// Movements of one account (0: every account the user reaches), oldest first, each account's
    /// through BankMovementRules.Populate (net of commission, foreign amounts, type and module
    /// labels, running Bakiye/DovizliBakiye), at most 50,000. hideCancelled leaves cancelled
    /// movements out.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Movements(int accountId, bool hideCancelled, CancellationToken ct)
    {
        var cards = new BankCardStore(connection, bank, timeout);
        var accounts = (await Rows($"SELECT {BankCardStore.Projection(false)} FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND (@id=0 OR ID=@id)", ct, ("@id", accountId))).Where(cards.CanAccess).ToDictionary(r => Convert.ToInt32(r["ID"]));
        if (accountId > 0 && accounts.Count != 1) throw new ErpAccessDeniedException();
        var rows = await Rows("SELECT TOP(50001) h.*,f.No FisNo,f.Turu FisTuru FROM dbo.BankaHareketleri h LEFT JOIN dbo.BankaFisleri f ON f.ID=h.BankaFisId AND f.SirketKodu=h.SirketKodu WHERE h.SirketKodu=@company AND (@id=0 OR h.BankaId=@id) ORDER BY h.BankaId,h.Tarih,h.ID", ct, ("@id", accountId));
        if (rows.Count > 50000) throw new CardRuleException("50.000'den fazla banka hareketi var; hesap seçin.", 409);
        return Balances(rows.Where(r => accounts.ContainsKey(Convert.ToInt32(r["BankaId"] ?? 0)) && Department(r.GetValueOrDefault("BolumKodu"))
            && !(hideCancelled && (r.GetValueOrDefault("Iptal") is true || r.GetValueOrDefault("IptalEdildi") is true)))
            .Select(r => new Dictionary<string, object?>(r) { ["HesapAdi"] = accounts[Convert.ToInt32(r["BankaId"])]["HesapAdi"] }));
    }

    /// <summary>Each account's movements (one account's rows at a time) through BankMovementRules.Populate.</summary>
    internal static List<Dictionary<string, object?>> Balances(IEnumerable<Dictionary<string, object?>> rows)
        => rows.GroupBy(r => r["BankaId"]).SelectMany(account => { var list = account.ToList(); BankMovementRules.Populate(list, true); return list; }).Select(AccountingVoucherStore.Exact).ToList();

    /// <summary>One voucher with its movements; a movement out of the user's departments denies the whole voucher.</summary>
    internal async Task<object> Voucher(int id, CancellationToken ct)
    {
        var header = (await Rows("SELECT * FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault();
        if (header is null || !Department(header.GetValueOrDefault("BolumKodu"))) throw new ErpAccessDeniedException();
        var rows = await Rows("SELECT h.*,b.HesapAdi,b.HesapKodu,c.Kodu CariKodu,c.Adi CariAdi FROM dbo.BankaHareketleri h LEFT JOIN dbo.BankaHesaplari b ON b.ID=h.BankaId AND b.SirketKodu=h.SirketKodu LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu WHERE h.BankaFisId=@id AND h.SirketKodu=@company ORDER BY h.ID", ct, ("@id", id));
        if (rows.Any(r => !Department(r.GetValueOrDefault("BolumKodu")))) throw new ErpAccessDeniedException();
        return new { header = AccountingVoucherStore.Exact(header), rows = rows.Select(AccountingVoucherStore.Exact).ToList() };
    }
}

/*
 * Serves the bank screens in demo mode from fixed in-memory samples: two banks, two accounts and
 * three vouchers whose lines each post to one account. Every response carries the locked and demo
 * flags and denies writing. Movements go through BankReadStore.Balances, and voucher type names
 * are looked up in BankVoucherRules.Modes.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The bank screens of demo mode: sample banks, accounts, vouchers and movements held in memory
/// under the ERP's column names, shown locked (nothing can be written).
/// </summary>
internal static class BankDemo
{
    static readonly object[] Banks = [new { ID = 1, Adi = "Örnek Bankası", EntegrasyonId = "" }, new { ID = 2, Adi = "Deneme Katılım Bankası", EntegrasyonId = "" }];

    /// <summary>
    /// The account Id is the key that sample voucher lines point to, and Currency is sent as
    /// DovizTuru.
    /// </summary>
    static readonly (int Id, int BankId, string Code, string Name, int Currency)[] Accounts = [(1, 1, "102.01", "Örnek Bankası TL", 1), (2, 2, "102.02", "Deneme Katılım USD", 2)];

    /// <summary>
    /// Each line is (account, debit, credit). Each Type needs an entry in BankVoucherRules.Modes,
    /// because Vouchers looks the name up with First, which throws when nothing matches.
    /// </summary>
    static readonly (int Id, int Type, string No, DateTime Date, string Description, (int Account, decimal Debit, decimal Credit)[] Lines)[] Samples =
    [
        (1, 2, "BNK0001", new DateTime(2026, 1, 5), "Müşteri EFT tahsilatı", [(1, 12500m, 0m)]),
        (2, 4, "BNK0002", new DateTime(2026, 1, 9), "Tedarikçi EFT ödemesi", [(1, 0m, 4300m)]),
        (3, 11, "BNK0003", new DateTime(2026, 1, 12), "Hesap işletim ücreti", [(1, 0m, 75m)])
    ];

    static object Locked(object rows) => new { locked = true, demo = true, rows, access = new { add = false, update = false, delete = false } };

    /// <summary>
    /// Only "definitions" returns banks. Any other kind returns accounts, each with Aktif true and
    /// the list of account types.
    /// </summary>
    internal static object Cards(string kind) => kind == "definitions"
        ? Locked(Banks)
        : new { locked = true, demo = true, rows = Accounts.Select(a => new { ID = a.Id, BankaId = a.BankId, HesapKodu = a.Code, HesapAdi = a.Name, DovizTuru = a.Currency, Aktif = true }), access = new { add = false, update = false, delete = false }, accountTypes = BankRules.AccountTypes };

    /// <summary>
    /// Tutar is the sum of debit plus credit over a voucher's lines, so voucher 2 gives "4300".
    /// </summary>
    internal static object Vouchers() => new
    {
        locked = true, demo = true, modes = BankVoucherRules.Modes, access = new { add = false, update = false, delete = false },
        rows = Samples.Select(v => new { ID = v.Id, No = v.No, Tarih = v.Date, Turu = v.Type, TuruSozel = BankVoucherRules.Modes.First(m => m.Type == v.Type).Name, Aciklama = v.Description, Tutar = Amount(v.Lines.Sum(l => l.Debit + l.Credit)) })
    };

    /// <summary>An account's sample movements through BankReadStore.Balances; account 0 gives every account's.</summary>
    internal static object Movements(int accountId)
    {
        // accountId 0 keeps every account, and an unknown id yields no rows. Each sample line
        // becomes a row under the ERP's column names, grouped by account and then in voucher
        // order.
        var rows = BankReadStore.Balances(Accounts.Where(a => accountId == 0 || a.Id == accountId).SelectMany(account => Samples.SelectMany(v => v.Lines.Where(l => l.Account == account.Id).Select(l => new Dictionary<string, object?>
            { ["BankaFisId"] = v.Id, ["FisNo"] = v.No, ["BankaId"] = account.Id, ["HesapAdi"] = account.Name, ["Tarih"] = v.Date, ["Turu"] = v.Type, ["Aciklama"] = v.Description, ["Borc"] = l.Debit, ["Alacak"] = l.Credit }))));
        // openable is empty, so no listed row opens a voucher.
        return new { locked = true, demo = true, rows, accountId, openable = Array.Empty<int>(), access = new { update = false } };
    }

    /// <summary>An unknown id is refused as not found.</summary>
    internal static object Voucher(int id)
    {
        var v = Samples.FirstOrDefault(v => v.Id == id);
        // When nothing matches, FirstOrDefault on a value tuple returns the default tuple, whose
        // Id is 0. So Id 0 means not found, and asking for id 0 is refused too.
        if (v.Id == 0) throw new CardRuleException("Banka fişi bulunamadı.", 404);
        return new
        {
            demo = true, header = new { ID = v.Id, No = v.No, Tarih = v.Date, Turu = v.Type, Aciklama = v.Description },
            rows = v.Lines.Select(l => new { BankaId = l.Account, HesapAdi = Accounts.First(a => a.Id == l.Account).Name, Borc = Amount(l.Debit), Alacak = Amount(l.Credit) })
        };
    }

    /// <summary>
    /// Invariant text keeps the decimal point whatever the server culture is, so 12500m becomes
    /// "12500".
    /// </summary>
    static string Amount(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

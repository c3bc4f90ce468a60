namespace Allevik.Platform.Application;

/// <summary>
/// One bank voucher type (BankaFisleri.Turu) as the voucher list offers it; card-view types are
/// opened through their own screens and are not writable here.
/// </summary>
public sealed record BankVoucherMode(int Type, string Name, bool Writable);

/// <summary>
/// Bank voucher types, numbers and the amount arithmetic of their lines.
/// </summary>
public static class BankVoucherRules
{
    public static readonly IReadOnlyList<BankVoucherMode> Modes =
    [
        new(1, "Gelen Havale", true), new(2, "Gelen EFT", true), new(3, "Gönderilen Havale", true), new(4, "Gönderilen EFT", true),
        new(5, "Hesaplar Arası Havale (Virman)", true), new(6, "Hesaplar Arası EFT", true), new(7, "Üye İşyeri (POS) Hesaba Geçiş", true),
        new(10, "Kredi Ödemesi", true), new(11, "Banka İşlem Fişi", true), new(13, "Kredi Kartı Ödemesi", true),
        new(51, "DBS Hesaba Geçme (Fatura Tahsilatı)", true), new(52, "DBS Ödeme Çıkış (Fatura Ödemesi)", true),
        new(54, "Banka Masraf Faturası", false), new(59, "Banka Gelir Faturası", false)
    ];

    /// <summary>The type must be one the voucher editor writes.</summary>
    public static void Demand(int type)
    {
        if (!Modes.Any(m => m.Type == type && m.Writable)) throw new ArgumentException("Banka fişi türü geçersiz.");
    }

    /// <summary>Incoming money (types 1 and 2) is valued at the buying rate, all else at the selling rate.</summary>
    public static bool BuyingRate(int type) => type is 1 or 2;

    /// <summary>The bank transaction voucher (11) may be saved without a number.</summary>
    public static bool BlankNumberAllowed(int type) => type == 11;

    /// <summary>The number, trimmed; blank only where the type allows it.</summary>
    public static string Number(int type, string? number)
    {
        var value = (number ?? "").Trim();
        if (value.Length == 0 && !BlankNumberAllowed(type)) throw new ArgumentException("Fiş numarası boş olamaz.");
        if (value.Length > 50) throw new ArgumentException("Fiş numarası en fazla 50 karakter olabilir.");
        return value;
    }

    /// <summary>
    /// A line's bank movement: incoming types (1, 2, 51) debit the account, the others credit it.
    /// Example: type 3 with amount 100 gives (0, 100, 100).
    /// </summary>
    public static (decimal Debit, decimal Credit, decimal Amount) Amounts(int type, decimal amount, decimal debit, decimal credit)
    {
        if (amount <= 0) throw new ArgumentException("Tutar sıfırdan büyük olmalıdır.");
        return type is 1 or 2 or 51 ? (amount, 0, amount) : (0, amount, amount);
    }

    /// <summary>
    /// A transaction line carries either a debit or a credit, in local currency; the foreign amount
    /// is that amount at the line's rate, to kuruş. Example: credit 3250 at 32.5 gives 100.
    /// </summary>
    public static (decimal Debit, decimal Credit, decimal Amount, decimal ForeignAmount) TransactionAmounts(decimal debit, decimal credit, decimal rate)
    {
        if (debit < 0 || credit < 0 || (debit > 0) == (credit > 0)) throw new ArgumentException("İşlem satırında yalnız borç veya yalnız alacak girilmelidir.");
        if (rate <= 0) throw new ArgumentException("Kur sıfırdan büyük olmalıdır.");
        var amount = debit + credit;
        return (debit, credit, amount, decimal.Round(amount / rate, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// A transfer between accounts of different currencies: the local amount (from the foreign
    /// amount at rate when fromForeign), the amount in the counter account's currency at its rate,
    /// and the rate the two amounts imply. Example: foreign 100 at 32.5, counter rate 35 gives
    /// (3250, 92.86, 32.5).
    /// </summary>
    public static (decimal Amount, decimal Converted, decimal Rate) ConvertAmounts(decimal amount, decimal foreignAmount, decimal rate, decimal counterRate, bool fromForeign)
    {
        if (amount < 0 || foreignAmount < 0 || rate <= 0 || counterRate <= 0) throw new ArgumentException("Tutar ve kurlar geçersiz.");
        var local = fromForeign ? decimal.Round(foreignAmount * rate, 2, MidpointRounding.AwayFromZero) : amount;
        var foreign = fromForeign ? foreignAmount : decimal.Round(local / rate, 2, MidpointRounding.AwayFromZero);
        return (local, decimal.Round(local / counterRate, 2, MidpointRounding.AwayFromZero), foreign > 0 ? decimal.Round(local / foreign, 6, MidpointRounding.AwayFromZero) : rate);
    }
}

namespace Allevik.Platform.Application;

/// <summary>
/// The dated bank balance report: balances up to and including To, valued at that day's buying or
/// selling rate.
/// </summary>
public sealed record BankBalanceQuery(DateOnly To, string Rate = "buying", bool ActiveOnly = true, bool HideZero = false);
public sealed record BankBalanceMovement(int AccountId, decimal Debit, decimal Credit, decimal Commission, int Type, int Currency, decimal ForeignAmount, decimal Rate);
public sealed record BankBalanceTotals(decimal Local, decimal Foreign, decimal Debit, decimal Credit, decimal ForeignDebit, decimal ForeignCredit);
public static class BankBalanceReports
{
    public static void Validate(BankBalanceQuery query)
    {
        // MaxValue is refused because the report reads movements before the next day.
        if (query is null || query.To.Year < 1753 || query.To == DateOnly.MaxValue) throw new ArgumentException("Geçerli bir rapor tarihi seçin.");
        if (query.Rate is not ("buying" or "selling")) throw new ArgumentException("Kur türü alış veya satış olmalıdır.");
    }
    /// <summary>
    /// Sums an account's movements with the bank balance rules: debit minus credit, commission off
    /// the havale/EFT types. No movements give all zeros.
    /// </summary>
    public static BankBalanceTotals Total(IEnumerable<BankBalanceMovement> movements)
    {
        decimal local = 0, foreign = 0, debit = 0, credit = 0, foreignDebit = 0, foreignCredit = 0;
        foreach (var m in movements)
        {
            var amounts = BankRules.ForeignAmounts(m.Debit, m.Credit, m.Currency, m.ForeignAmount);
            BankRules.ApplyBalance(m.Debit, m.Credit, m.Commission, m.Type, amounts.ForeignDebit, amounts.ForeignCredit, m.Rate, ref local, ref foreign);
            debit += m.Debit; credit += m.Credit; foreignDebit += amounts.ForeignDebit; foreignCredit += amounts.ForeignCredit;
        }
        return new(local, foreign, debit, credit, foreignDebit, foreignCredit);
    }
    public static decimal Rate(DateOnly to, int currency, bool fixedRate, bool selling, IEnumerable<BankRateQuote> quotes)
        => BankRules.CurrentRate(to.ToDateTime(TimeOnly.MinValue), currency, fixedRate, quotes, selling);
    /// <summary>
    /// Local accounts (currency 1 or below) are valued at their local balance; foreign accounts at
    /// the foreign balance times the rate, the difference being the possible exchange gain or loss.
    /// </summary>
    public static Dictionary<string, object?> DatedRow(int id, string code, string name, string number, int currency, string currencyName, BankBalanceTotals totals, decimal rate)
    {
        var foreignAccount = currency > 1;
        var current = foreignAccount ? totals.Foreign * rate : totals.Local;
        return new()
        {
            ["ID"] = id, ["HesapKodu"] = code, ["HesapAdi"] = name, ["HesapNo"] = number, ["DovizTuru"] = currency, ["DovizturuSozel"] = currencyName,
            ["DovizliHesap"] = foreignAccount, ["Bakiye"] = totals.Local, ["DovizliBakiye"] = foreignAccount ? totals.Foreign : 0m, ["Kur"] = rate,
            ["TryBakiye"] = totals.Local, ["GuncelTryBakiye"] = current, ["OlasiKurFarki"] = current - totals.Local,
        };
    }
    public static bool IsZero(Dictionary<string, object?> row)
        => Convert.ToDecimal(row["TryBakiye"]) == 0 && Convert.ToDecimal(row["DovizliBakiye"]) == 0 && Convert.ToDecimal(row["GuncelTryBakiye"]) == 0;
}

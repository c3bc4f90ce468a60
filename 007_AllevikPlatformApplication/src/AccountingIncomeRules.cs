/*
 * Computes income-statement rows for a date range in two passes over rows sorted by Sira then Id.
 * First, rows flagged for calculation total the in-range movements of their account code and its
 * sub-codes. Then the rest evaluate their code text as a formula over group sums A to K, so a
 * formula row can read balances written earlier in the same run.
 */
namespace Allevik.Platform.Application;

public static class AccountingIncomeRules
{
    /// <summary>
    /// True when code equals parent or continues it after one of the separators, so parent 600
    /// matches 600.01 but not 6001; a null parent matches nothing.
    /// </summary>
    public static bool Contains(string? parent, string code) => parent is not null && (parent == code || new[] { '.', ',', '-', ' ', '(', ')', '*', '_' }.Any(c => code.StartsWith(parent + c, StringComparison.Ordinal)));

    public static AccountingIncomeRow[] Calculate(IEnumerable<AccountingIncomeRow> input,
        IEnumerable<AccountingIncomeMovement> source, DateOnly from, DateOnly to, DateTime now,
        Func<AccountingIncomeRow, AccountingIncomeRow>? storagePrecision = null)
    {
        // A to of MaxValue is refused because the end bound below adds one day to it.
        if (from.Year < 1753 || from > to || to == DateOnly.MaxValue)
        {
            throw new ArgumentException("Geçerli bir başlangıç ve bitiş tarihi seçin.");
        }

        var rows = input.OrderBy(r => r.Sira).ThenBy(r => r.Id).ToArray();
        var start = from.ToDateTime(TimeOnly.MinValue);
        // Last millisecond of the to day, so a movement at any time on that day falls inside.
        var end = to.ToDateTime(TimeOnly.MinValue).AddDays(1).AddMilliseconds(-1);
        // Movements with a null Type fail the less-than-90 test and are dropped; null amounts
        // count as zero.
        var totals = source.Where(m => m.Date >= start && m.Date <= end && m.Type < 90)
            .GroupBy(m => m.Code)
            .Select(g => (Code: g.Key, Debit: g.Sum(m => m.Debit ?? 0), Credit: g.Sum(m => m.Credit ?? 0)))
            .ToArray();
        for (var i = 0; i < rows.Length; i++)
        {
            if (rows[i].Hesapla == true)
            {
                var r = rows[i];
                var matches = totals.Where(m => Contains(r.HesapKodu, m.Code));
                var debit = matches.Sum(m => m.Debit);
                var credit = matches.Sum(m => m.Credit);
                // Bakiye is credit minus debit when BA is 0, otherwise debit minus credit: debit
                // 150 and credit 400 give 250 or -250.
                var calculated = r with
                {
                    Borc = debit,
                    Alacak = credit,
                    Bakiye = r.BA == 0 ? credit - debit : debit - credit,
                    HesaplanmaZamani = now
                };
                rows[i] = storagePrecision?.Invoke(calculated) ?? calculated;
            }
        }

        for (var i = 0; i < rows.Length; i++)
        {
            if (!(rows[i].Hesapla ?? false) && !string.IsNullOrEmpty(rows[i].HesapKodu))
            {
                // Rebuilt for each formula row: letter c sums Bakiye of rows in group c whose
                // GrupHesabi is not true, including values stored earlier in this pass.
                var variables = Enumerable.Range(65, 11).Select(c => ((char)c).ToString()).ToDictionary(
                    c => c,
                    c => (double)rows.Where(r => r.Grup == c && !(r.GrupHesabi ?? false)).Sum(r => r.Bakiye ?? 0));
                try
                {
                    var calculated = rows[i] with
                    {
                        Bakiye = Convert.ToDecimal(FinancialExpression.Evaluate(rows[i].HesapKodu!, variables)),
                        HesaplanmaZamani = now
                    };
                    rows[i] = storagePrecision?.Invoke(calculated) ?? calculated;
                }
                catch (Exception e) when (e is ArgumentException or OverflowException or DivideByZeroException)
                {
                    // One failing formula aborts the run, so no partly computed array reaches the
                    // caller.
                    throw new ArgumentException($"{rows[i].Adi} (ID {rows[i].Id}) formülü hesaplanamadı: {e.Message} Hiçbir sonuç kaydedilmedi.");
                }
            }
        }

        return rows;
    }
}

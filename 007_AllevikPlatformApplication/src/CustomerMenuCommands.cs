/*
 * Checks and computes values for customer movement commands: state changes, conversions between
 * transaction, local and reporting amounts, installment plans and the exchange-difference
 * description. Demand methods reject by throwing, and the rest return values.
 */
namespace Allevik.Platform.Application;

public sealed record CustomerMovementInstallment(
    DateTime Due,
    decimal Amount,
    decimal ForeignAmount,
    int Number,
    string Fraction);

public static class CustomerMovementCommands
{
    /// <summary>
    /// Every action but control needs admin, and a request that would not change the flag, such as
    /// approve when already approved, is rejected.
    /// </summary>
    public static void DemandState(string action, bool admin, bool controlled, bool approved)
    {
        if (action is not ("control" or "control-undo" or "approve" or "approve-undo"))
            throw new ArgumentException("Geçersiz cari hareket durum işlemi.");
        if (action != "control" && !admin)
            throw new UnauthorizedAccessException("Bu işlem için yönetici yetkisi gerekir.");
        if ((action == "control" && controlled) || (action == "control-undo" && !controlled)
            || (action == "approve" && approved) || (action == "approve-undo" && !approved))
            throw new ArgumentException("Hareket zaten istenen durumda. Listeyi yenileyin.");
    }

    /// <summary>
    /// A zero rate returns the amount unchanged, while 100 at rate 32.5 gives 3250.
    /// </summary>
    public static decimal TransactionLocal(decimal amount, decimal rate) => rate == decimal.Zero ? amount : amount * rate;

    /// <summary>
    /// 3250 / 32.5 gives 100.00000, a zero rate yields zero, and a negative rate or non-positive
    /// local keeps the current value.
    /// </summary>
    public static decimal ReportAmount(decimal local, decimal rate, decimal current)
        => rate > decimal.Zero && local > decimal.Zero
            ? Math.Round(local / rate, 5, MidpointRounding.AwayFromZero)
            : rate == decimal.Zero ? decimal.Zero : current;

    /// <summary>
    /// Same rule at four decimals, but a zero amount gives rate 1.
    /// </summary>
    public static decimal ReportRate(decimal local, decimal amount, decimal current)
        => amount > decimal.Zero && local > decimal.Zero
            ? Math.Round(local / amount, 4, MidpointRounding.AwayFromZero)
            : amount == decimal.Zero ? decimal.One : current;

    public static void DemandReport(int currency, decimal rate, decimal amount, decimal local)
    {
        // Rate 32.5 times amount 100 must match local 3250.00 once both are rounded to cents.
        if (currency is <= 0 or > short.MaxValue || rate <= decimal.Zero || amount <= decimal.Zero)
            throw new ArgumentException("Geçerli raporlama döviz türü, pozitif kur ve tutar girin.");
        if (Math.Round(rate * amount, 2, MidpointRounding.AwayFromZero)
            != Math.Round(local, 2, MidpointRounding.AwayFromZero))
            throw new ArgumentException("Raporlama dövizinin TRY karşılığı işlem dövizinin TRY karşılığına eşit olmalıdır.");
    }

    public static IReadOnlyList<CustomerMovementInstallment> Installments(
        DateTime date, decimal amount, decimal foreign, int count, int mode, int day)
    {
        if (count is < 1 or > 600 || mode is < 1 or > 4)
            throw new ArgumentException("Ödeme planının taksit sayısı veya aralık türü geçersiz.");
        // Modes 1 and 2 use the given day of the date's month, so a day that month lacks throws.
        var first = mode is 1 or 2 ? new DateTime(date.Year, date.Month, day) : date;
        // Modes 2 and 4 number rows from 1, so count 3 falls due one to three months after the
        // first date, while other modes number from 0.
        var offset = mode is 2 or 4 ? 1 : 0;
        var rows = new List<CustomerMovementInstallment>();
        for (var index = 0; index < count; index++)
        {
            var number = index + offset;
            rows.Add(new(first.AddMonths(number), amount / count, foreign / count, number, $"{number} / {count}"));
        }
        return rows;
    }

    /// <summary>
    /// Adds the marker phrase once: text already holding it in any case is kept, and null or blank
    /// text becomes the phrase alone.
    /// </summary>
    public static string? ConversionDescription(string? value)
        => (value ?? "").Contains("Cari hareket kur farkına dönüştürülmüş", StringComparison.OrdinalIgnoreCase)
            ? value
            : string.IsNullOrWhiteSpace(value) ? "Cari hareket kur farkına dönüştürülmüş" : value.TrimEnd() + " Cari hareket kur farkına dönüştürülmüş";
}

/*
 * Derives monthly VAT dashboard figures: a month's quick net and payable amounts, a validated
 * one-month period, and a balance carried in from earlier movements. Carry reduces that balance by
 * the Payable of each month after the last counted movement, and Net then subtracts the carry from
 * a month's figure.
 */
namespace Allevik.Platform.Application;

public sealed record DashboardVatMonth(
    DateTime Month,
    decimal IncomingNet = 0,
    decimal IncomingVat = 0,
    decimal SalesNet = 0,
    decimal SalesVat = 0,
    decimal PurchaseNet = 0,
    decimal PurchaseVat = 0,
    decimal ImportVat = 0,
    decimal VoucherVat = 0,
    decimal ArchiveNet = 0,
    decimal ArchiveVat = 0)
{
    /// <summary>
    /// Sales VAT minus the larger of incoming plus archive VAT and purchase VAT, for example 100 -
    /// max(30 + 10, 50) = 50.
    /// </summary>
    public decimal QuickNet => SalesVat - Math.Max(IncomingVat + ArchiveVat, PurchaseVat);
    /// <summary>
    /// Floored at zero, unlike Net. With QuickNet 50, import 20 and voucher 40, the result is 0,
    /// not -10.
    /// </summary>
    public decimal Payable => Math.Max(0m, QuickNet - ImportVat - VoucherVat);
}

public sealed record DashboardVatCarry(DateTime? Date, decimal Net);

public static class DashboardVatRules
{
    public static DashboardPeriod Period(int year, int month)
    {
        var today = DashboardRules.Today;
        // Accepts years from five before to one after the current year of DashboardRules.Today.
        if (year < today.Year - 5 ||
            year > today.Year + 1 ||
            month is < 1 or > 12)
        {
            throw new ArgumentException("KDV dönemi geçersiz.");
        }

        var start = new DateTime(year, month, 1);
        return new DashboardPeriod(
            start,
            start.AddMonths(1),
            start.AddMonths(-1),
            start);
    }

    public static decimal Carry(
        DateTime start,
        IEnumerable<DashboardVatCarry> movements,
        IEnumerable<DashboardVatMonth> months)
    {
        var balance = 0m;
        var interest = 0m;
        DateTime? countedMonth = null;
        foreach (var movement in movements)
        {
            // A null date fails this lifted comparison, so undated movements are added to balance
            // but never set countedMonth.
            if (movement.Date >= start)
            {
                interest += movement.Net;
                continue;
            }

            balance += movement.Net;
            if (movement.Date is { } date &&
                (countedMonth is null || date > countedMonth))
            {
                countedMonth = date;
            }
        }

        if (countedMonth is { } counted)
        {
            var first = new DateTime(counted.Year, counted.Month, 1).AddMonths(1);
            foreach (var month in months
                .Where(m => m.Month >= first && m.Month < start)
                .OrderBy(m => m.Month))
            {
                // A balance that is zero or negative is never reduced, and reduction stops once
                // the balance reaches zero.
                if (balance <= 0) break;
                balance = Math.Max(0m, balance - month.Payable);
            }
        }
        // Negative balances are clamped to zero only when the latest counted month falls before
        // the month preceding start. A movement in that preceding month leaves a negative balance
        // in place.
        if (countedMonth is { } expired &&
            new DateTime(expired.Year, expired.Month, 1) < start.AddMonths(-1))
        {
            balance = Math.Max(0m, balance);
        }

        return balance + interest;
    }

    public static decimal Net(DashboardVatMonth month, decimal carry)
    {
        return month.QuickNet - month.ImportVat - month.VoucherVat - carry;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

/// <summary>
/// One statement line with the balances after it in local, movement and report currency; the
/// opening line (Id 0) carries the balance brought forward.
/// </summary>
public sealed record CustomerStatementLine(int Id, bool Opening, DateTime Date, string Number, string Type, string Description, decimal Debit, decimal Credit, decimal Balance,
    string Currency, decimal CurrencyDebit, decimal CurrencyCredit, decimal CurrencyBalance, decimal ReportDebit, decimal ReportCredit, decimal ReportBalance);

public sealed record CustomerStatementResult(decimal Opening, decimal Closing, IReadOnlyList<CustomerStatementLine> Items);

public static class CustomerStatementRules
{
    public static void Validate(CustomerStatementFilter f)
    {
        if (f is null || f.CustomerId <= 0) throw new ArgumentException("Ekstre için bir cari seçin.");
        if (f.From > f.To || f.From.Year < 1753 || f.To.Year > 9998) throw new ArgumentException("Geçerli tarih aralığı seçin.");
        if (f.Visibility is not ("all" or "normal" or "hidden") || (f.Departments?.Length ?? 0) > 500) throw new ArgumentException("Ekstre filtreleri geçersiz.");
    }
    /// <summary>
    /// Movements before From make the opening line (a debit when positive, else a credit); the
    /// movements from From on follow by date, then id, each with the running balances. A debit of
    /// 100 brought forward and a credit of 30 close at 70.
    /// </summary>
    public static CustomerStatementResult Calculate(CustomerStatementFilter f, IEnumerable<CustomerStatementMovement> movements)
    {
        var start = f.From.ToDateTime(TimeOnly.MinValue); var list = movements.ToList();
        var before = list.Where(m => m.Date < start).ToList();
        decimal balance = before.Sum(m => m.Debit - m.Credit), currency = before.Sum(m => m.CurrencyDebit - m.CurrencyCredit), report = before.Sum(m => m.ReportDebit - m.ReportCredit);
        var opening = balance;
        var items = new List<CustomerStatementLine> { new(0, true, start, "", "Devir", "Devir", Math.Max(balance, 0), Math.Max(-balance, 0), balance, "",
            Math.Max(currency, 0), Math.Max(-currency, 0), currency, Math.Max(report, 0), Math.Max(-report, 0), report) };
        foreach (var m in list.Where(m => m.Date >= start).OrderBy(m => m.Date).ThenBy(m => m.Id))
        {
            balance += m.Debit - m.Credit; currency += m.CurrencyDebit - m.CurrencyCredit; report += m.ReportDebit - m.ReportCredit;
            items.Add(new(m.Id, false, m.Date, m.Number, m.Type, m.Description, m.Debit, m.Credit, balance, m.Currency, m.CurrencyDebit, m.CurrencyCredit, currency, m.ReportDebit, m.ReportCredit, report));
        }
        return new(opening, balance, items);
    }
}

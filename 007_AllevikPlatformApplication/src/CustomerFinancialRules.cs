namespace Allevik.Platform.Application;

/// <summary>
/// One customer account movement (CariHareketleri) as the financial rules read it.
/// </summary>
public sealed record CustomerFinancialMovement(int Id, DateTime? Date, DateTime? Due, decimal Debit, decimal Credit,
    decimal ForeignDebit = 0, decimal ForeignCredit = 0, decimal Rate = 0, decimal Balance = 0, int Currency = 0,
    string Number = "", string Description = "", string Kind = "", int Type = 0, string Project = "");

public static class CustomerFinancialRules
{
    /// <summary>
    /// The average due date of the open debt: credits close the oldest debits first (by due, then
    /// date and id); what stays open is averaged by amount over its due date (the date when it has
    /// none), counted in days from today. Null when nothing stays open.
    /// </summary>
    public static DateTime? AverageDue(CustomerFinancialMovement[] movements, DateTime today)
    {
        decimal credit = movements.Sum(m => m.Credit);
        decimal amount = 0, days = 0;
        foreach (var m in movements.Where(m => m.Debit > 0).OrderBy(m => m.Due ?? m.Date ?? today).ThenBy(m => m.Date).ThenBy(m => m.Id))
        {
            decimal closed = Math.Min(credit, m.Debit);
            credit -= closed;
            decimal open = m.Debit - closed;
            if (open <= 0) continue;
            amount += open;
            days += open * (decimal)((m.Due ?? m.Date ?? today).Date - today.Date).TotalDays;
        }
        return amount == 0 ? null : today.Date.AddDays((double)Math.Round(days / amount, MidpointRounding.AwayFromZero));
    }
}

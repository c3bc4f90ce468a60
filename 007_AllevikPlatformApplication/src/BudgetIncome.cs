using Allevik.Platform.Application.IncomeStatement;

namespace Allevik.Platform.Application;

/// <summary>
/// The income budget report (34-2-004) of one year: the material categories and warehouses of the
/// sales (empty for all), whether the cost of sales is taken off, and the projects whose
/// accounting lines count (AllProjects: every project in scope).
/// </summary>
public sealed record BudgetIncomeFilter(int Year, string[] Categories, string[] Warehouses, bool Cost, int[] Projects, bool AllProjects = false)
{
    /// <summary>
    /// A year SQL Server can hold, at most 500 non-blank categories and warehouses, and distinct
    /// positive project ids.
    /// </summary>
    public void Validate()
    {
        if (Year < 1753 || Year > 9998) throw new ArgumentException("Bütçe raporu yılı geçersiz.");
        if (Categories is null || Warehouses is null || Projects is null || Categories.Length > 500 || Warehouses.Length > 500 || Projects.Length > 500
            || Categories.Concat(Warehouses).Any(string.IsNullOrWhiteSpace) || Projects.Any(id => id <= 0) || Projects.Distinct().Count() != Projects.Length)
            throw new ArgumentException("Bütçe raporu filtreleri geçersiz.");
    }
}

/// <summary>
/// One posted accounting line: account code, date, debit, credit, amount and project.
/// </summary>
public sealed record BudgetIncomeJournal(string? Kod, DateTime Tarih, decimal? Borc, decimal? Alacak, decimal Tutar, int? ProjeKoduId);

/// <summary>
/// One month column of the income budget report.
/// </summary>
public sealed record BudgetIncomeColumn(int Month, string Name, decimal Sales, decimal Returns, decimal Cost, decimal GrossProfit,
    decimal OtherIncome, decimal Expenses, decimal TotalIncome);

/// <summary>
/// Builds the twelve month columns: sales less returns and (when asked) cost give the gross
/// profit; accounting lines of the chosen projects add other income (64x, 67x: credit less debit)
/// and take off expenses (63x, 65x, 66x, 68x and 7xx cost accounts: debit less credit).
/// </summary>
public sealed class BudgetIncomeCalculation(BudgetIncomeFilter filter, IReadOnlyList<BudgetIncomeJournal> journals, IncomeSnapshot snapshot, CancellationToken ct)
{
    private static readonly string[] Income = ["64", "67"];
    private static readonly string[] Expense = ["63", "65", "66", "68", "7"];

    /// <summary>
    /// A line's credit less debit; a line with neither carries its amount unsigned.
    /// </summary>
    private static decimal Credit(BudgetIncomeJournal j) => j.Borc is null && j.Alacak is null ? j.Tutar : (j.Alacak ?? 0) - (j.Borc ?? 0);

    public BudgetIncomeColumn[] Calculate()
    {
        var projects = filter.Projects.ToHashSet();
        // Lines without a project count only when every project is asked.
        var chosen = journals.Where(j => j.Tarih.Year == filter.Year && (filter.AllProjects || j.ProjeKoduId is int p && projects.Contains(p))).ToArray();
        var columns = new BudgetIncomeColumn[12];
        for (var month = 1; month <= 12; month++)
        {
            ct.ThrowIfCancellationRequested();
            var sales = snapshot.Months.Where(m => m.Month == month).ToArray();
            decimal net = sales.Sum(m => m.Sales), returns = sales.Sum(m => m.Returns), cost = filter.Cost ? sales.Sum(m => m.Cost) : 0;
            var lines = chosen.Where(j => j.Tarih.Month == month && j.Kod is not null).ToArray();
            var other = lines.Where(j => Income.Any(c => j.Kod!.StartsWith(c, StringComparison.Ordinal))).Sum(Credit);
            var expenses = -lines.Where(j => Expense.Any(c => j.Kod!.StartsWith(c, StringComparison.Ordinal))).Sum(Credit);
            var gross = net - returns - cost;
            columns[month - 1] = new(month, BudgetRules.Months[month - 1], net, returns, cost, gross, other, expenses, gross + other - expenses);
        }
        return columns;
    }
}

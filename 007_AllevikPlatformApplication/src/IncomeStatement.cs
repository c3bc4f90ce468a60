namespace Allevik.Platform.Application.IncomeStatement;

/// <summary>
/// What the product income statement reads: the year, the material categories and warehouses it
/// is narrowed to (empty for all), whether the cost of sales is taken off, the first month, one
/// project (0 for all), whether hidden documents count, and a manual adjustment per month.
/// </summary>
public sealed record IncomeStatementFilter(int Year, string[] Categories, string[] Warehouses, bool Cost, int FromMonth, int ProjectId,
    bool Hidden, decimal[] Adjustments);

/// <summary>
/// A project code the user may report on.
/// </summary>
public sealed record IncomeProject(int Id, string Kodu, string Adi);

/// <summary>
/// One month of the year's sales documents: net sales, sales returns and the cost of what was sold.
/// </summary>
public sealed record IncomeMonth(int Month, decimal Sales, decimal Returns, decimal Cost);

/// <summary>
/// The projects in the user's scope and the twelve months of the filtered sales.
/// </summary>
public sealed record IncomeSnapshot(IncomeProject[] ProjeKodlari, IncomeMonth[] Months);

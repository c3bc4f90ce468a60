using System;

namespace Allevik.Platform.Application;

/// <summary>
/// One customer's guide report (statement, reconciliation, Ba/Bs, listings, payments, label): the
/// mode, the customer, the period, the document visibility and departments, the Ba/Bs month and
/// its minimum amount, and whether cards without movements are listed.
/// </summary>
public sealed record CustomerGuideReportFilter(string Mode, int CustomerId, DateOnly From, DateOnly To, string Visibility = "all",
    string[]? Departments = null, int Year = 0, int Month = 0, decimal Minimum = 0m, bool IncludeUnmoved = false);

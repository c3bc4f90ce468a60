/*
 * Holds the criteria for a customer menu report as one immutable positional record; only Mode,
 * From and To are required, and every other parameter falls back to its default, so a caller or
 * JSON payload may omit it.
 */
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

/// <summary>
/// The attribute on Minimum lets System.Text.Json read it from a JSON number or a numeric string
/// such as "150.5"; list filters default to null, and record equality compares array members by
/// reference, not contents.
/// </summary>
public sealed record CustomerMenuReportFilter(
    string Mode,
    DateOnly From,
    DateOnly To,
    string CodeFrom = "",
    string CodeTo = "",
    string Status = "all",
    string Visibility = "all",
    string[]? Departments = null,
    string[]? Groups = null,
    string[]? Subgroups = null,
    string[]? Special1 = null,
    string[]? Special2 = null,
    string[]? Special3 = null,
    string[]? Special4 = null,
    string[]? Special5 = null,
    int[]? Salespeople = null,
    int[]? Usages = null,
    int[]? Sectors = null,
    int[]? RouteDays = null,
    int CustomerId = 0,
    int ProjectId = 0,
    int Year = 0,
    int Month = 0,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal Minimum = 0m,
    bool IncludeUnmoved = false,
    bool Automatic = true,
    bool DebtorsOnly = true,
    string Sort = "date",
    string TaxId = "",
    string SalespersonSource = "card",
    bool HideUnmoved = false,
    string AccountState = "all",
    int[]? Currencies = null,
    int[]? MovementProjects = null,
    bool Cumulative = false,
    int[]? CustomerIds = null,
    string Selection = "customers",
    bool Combine = false,
    int OutputCustomerId = 0,
    int GroupCustomerId = 0);

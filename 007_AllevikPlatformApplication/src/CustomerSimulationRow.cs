/*
 * One simulation row. Amounts are strings, and the last four fields take defaults when omitted,
 * with ClosingAmount as "0".
 */
namespace Allevik.Platform.Application;

public sealed record CustomerSimulationRow(
    int Id,
    DateTime? Date,
    string? Number,
    string Description,
    DateTime? DueDate,
    string OpenAmount,
    string CustomerCode,
    bool Included = false,
    string ClosingAmount = "0",
    double? SpecialDays = null,
    int Days = 0);

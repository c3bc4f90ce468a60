/*
 * Output of a customer simulation: rows, selected and payment totals, and optional day, date and
 * message values.
 */
namespace Allevik.Platform.Application;

public sealed record CustomerSimulationResult(
    CustomerSimulationRow[] Rows,
    double SelectedTotal,
    double PaymentTotal,
    double? DebtDays,
    double? PaymentDays,
    DateTime? DebtDate,
    DateTime? PaymentDate,
    double? DifferenceDays,
    string? Message);

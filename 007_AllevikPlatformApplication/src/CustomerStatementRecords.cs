/*
 * Inputs of CustomerStatementRules: the statement filter it validates and the movements whose
 * local, currency and report amounts it accumulates.
 */
namespace Allevik.Platform.Application;

public sealed record CustomerStatementFilter(int CustomerId, DateOnly From, DateOnly To, string Visibility = "all", string[]? Departments = null);
public sealed record CustomerStatementMovement(int Id, DateTime Date, string Number, string Type, string Description, decimal Debit, decimal Credit, string Currency, decimal CurrencyDebit, decimal CurrencyCredit, decimal ReportDebit, decimal ReportCredit);

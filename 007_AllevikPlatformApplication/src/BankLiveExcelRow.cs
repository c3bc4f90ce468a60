/*
 * Carries one spreadsheet row's number, date, description and amount as an immutable record.
 */
namespace Allevik.Platform.Application;

public sealed record BankLiveExcelRow(string Number, DateTime Date, string Description, decimal Amount);

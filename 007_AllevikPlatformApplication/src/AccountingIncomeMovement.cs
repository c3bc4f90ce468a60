/*
 * One dated ledger movement with account code, type and optional debit and credit amounts.
 */
namespace Allevik.Platform.Application;

public sealed record AccountingIncomeMovement(string Code, DateTime Date, int? Type, decimal? Debit, decimal? Credit);

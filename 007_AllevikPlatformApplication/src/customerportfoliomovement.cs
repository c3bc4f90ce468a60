/*
 * Immutable record of one customer account movement used by the portfolio report rules; trailing
 * fields default to zero, empty text or null so callers may omit them.
 */
namespace Allevik.Platform.Application;

public sealed record CustomerPortfolioMovement(
    int Id, int CustomerId, DateTime Date, DateTime? Due, decimal Debit, decimal Credit,
    int Currency, decimal Foreign, string Number, string Description, int Type,
    string SalespersonCode, string SalespersonName, decimal Total = 0, decimal Rate = 0,
    int SalespersonId = 0, string Department = "", string ProjectCode = "", string ProjectName = "",
    DateTime? BookedOn = null, decimal Remaining = 0, string CurrencyName = "", string TypeName = "");

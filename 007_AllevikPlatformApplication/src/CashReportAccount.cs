namespace Allevik.Platform.Application;

/// <summary>
/// A cash account printed in the cash book reports: id, code, name, currency type and the
/// currency's central bank code.
/// </summary>
public sealed record CashReportAccount(int Id, string Code, string Name, int Currency, string CurrencyName);

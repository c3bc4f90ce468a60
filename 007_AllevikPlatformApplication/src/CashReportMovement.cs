namespace Allevik.Platform.Application;

/// <summary>
/// A cash movement of the cash book reports: amounts, rate and currency, the movement type, whether
/// it was turned into an exchange difference, its project, and the printed fields carried as they are.
/// </summary>
public sealed record CashReportMovement(int Id, int CashId, DateTime Date, decimal Debit, decimal Credit, decimal Total,
    decimal Rate, int Currency, int Type, bool Converted, int? ProjectId, IReadOnlyDictionary<string, object?> Fields);

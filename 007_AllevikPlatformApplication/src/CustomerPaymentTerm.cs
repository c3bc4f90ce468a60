namespace Allevik.Platform.Application;

/// <summary>
/// A payment term (OdemeTipleri row) as edited: days or a fixed date, and the instalment plan
/// (interval type 0–4, interval value, count). Version is the stored row's version for an edit.
/// </summary>
public sealed record CustomerPaymentTerm(int Id, string Version, string Code, string Name, int? Days, DateTime? FixedDate, bool Installments,
    byte IntervalType, int IntervalValue, int Count);

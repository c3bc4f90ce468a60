using System;

namespace Allevik.Platform.Application;

/// <summary>
/// One payment term row of the customer payment-term list (dbo.OdemeTipleri), as the client sends
/// it; Version is the row version read with the list (0 Id for a new row).
/// </summary>
public sealed record CustomerPaymentTerm(
    int Id, string? Code, string? Name, int? Days, DateTime? FixedDate, bool Installments,
    byte IntervalType, int IntervalValue, int Count, string? Version);

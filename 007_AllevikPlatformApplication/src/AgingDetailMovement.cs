using System;

namespace Allevik.Platform.Application;

/// <summary>
/// One open debit movement of a customer for the aging detail: amounts in local currency and in
/// the movement's currency, the open parts of both, and the valor (interest) on the open part.
/// </summary>
public sealed record AgingDetailMovement(int Id, DateTime? Date, DateTime? Due, string TypeName, string Number, string Description, string Currency,
    decimal Amount, decimal OpenAmount, decimal ForeignAmount, decimal OpenForeignAmount, decimal Valor);

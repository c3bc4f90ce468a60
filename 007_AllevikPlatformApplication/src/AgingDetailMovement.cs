namespace Allevik.Platform.Application;

/// <summary>
/// A customer movement as aging reads it: dates (either may be missing), type name, amounts and
/// their open parts in local and foreign currency, and the valor amount.
/// </summary>
public sealed record AgingDetailMovement(int Id, DateTime? Date, DateTime? Due, string TypeName, string Number, string Description, string Currency,
    decimal Amount, decimal OpenAmount, decimal ForeignAmount, decimal OpenForeignAmount, decimal Valor);

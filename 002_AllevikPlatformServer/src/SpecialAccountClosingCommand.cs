namespace Allevik.Platform.Server;

/// <summary>
/// Links one debit movement of a customer to one of its credit movements (related, "special"
/// account closing). A null Amount closes as much as both sides still have open; Version is the
/// token Open returned.
/// </summary>
internal sealed record SpecialAccountClosingCommand(int CustomerId, int DebitId, int CreditId, decimal? Amount, string? Version);

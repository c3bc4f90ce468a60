using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// What the user may do with customer cards.
/// </summary>
internal sealed record CardPermissions(bool Create, bool Edit, bool Copy, bool Delete);
/// <summary>
/// A customer card as the card form opens it: Version is the fingerprint a save must send back,
/// Salespeople the authorized salesperson ids with their own SalespeopleVersion.
/// </summary>
internal sealed record CustomerCard(int Id, string Mode, string Version, IReadOnlyDictionary<string, string?> Values, IReadOnlyList<CardField> Fields,
    IReadOnlyList<string> Required, CardPermissions Permissions, bool Demo, CustomerCardRisk? Risk, int Period, IReadOnlyList<int>? Salespeople, string? SalespeopleVersion);
/// <summary>
/// A card save: Values holds only the changed fields; Acknowledgements the warnings the user accepted.
/// </summary>
internal sealed record SaveCustomerCard(string Mode, int Id, string? Version, Dictionary<string, string> Values, IReadOnlyList<string>? Acknowledgements = null,
    IReadOnlyList<int>? AuthorizedSalespeople = null, string? SalespeopleVersion = null, string? NumberMode = null, int NumberTemplateId = 0);
internal sealed record DeleteCustomerCard(int Id, string Version);
internal sealed record CardSaveResult(int Id, string Code);
/// <summary>
/// The card's risk limit and balance (local and in the card's currency).
/// </summary>
internal sealed record CustomerCardRisk(decimal Limit, decimal Balance, decimal CurrencyBalance);

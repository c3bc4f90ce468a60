namespace Allevik.Platform.Server;

/// <summary>
/// The session a product tree store works for: company, user, scope, customer access and the
/// user/company flags read when the store is built. Policy holds the company row.
/// </summary>
internal sealed record ProductionRecipeContext(
    string Company, int UserId, string Login, string Name, string Scope, CustomerAccess Access, bool Admin,
    bool OwnOnly, bool CanPrices, bool MainUnitWeights, Dictionary<string, object?>? Policy, bool Demo);

/// <summary>
/// The session a production document store works for.
/// </summary>
internal sealed record ProductionDocumentContext(
    string Company, int Department, int UserId, string Login, string Name, string Scope, CustomerAccess Access, bool Admin,
    bool CanPrices, bool Demo, Dictionary<string, object?>? Policy);

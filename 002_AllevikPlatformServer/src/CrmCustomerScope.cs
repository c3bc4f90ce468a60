namespace Allevik.Platform.Server;

/// <summary>
/// Whether a customer row (YetkiKodu, BolumKodu, Turu) lies inside a user's CustomerAccess: the
/// same rule as order import's customer check.
/// </summary>
internal static class CrmCustomerScope
{
    internal static bool Allows(IReadOnlyDictionary<string, object?> row, CustomerAccess access) => OrderImportService.Allowed(row, access, customer: true);
}

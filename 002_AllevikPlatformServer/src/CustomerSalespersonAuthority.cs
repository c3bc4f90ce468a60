using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The company's rule that a customer's sales documents name one of the salespeople authorized on
/// the customer card (dbo.CariPlasiyerYetkisi). A card with no authorized salesperson is open to
/// every salesperson; with a list, the document's salesperson must be on it.
/// </summary>
internal static class CustomerSalespersonAuthority
{
    internal static bool Enabled(IReadOnlyDictionary<string, object?> company) =>
        company.GetValueOrDefault("CariPlasiyerYetkisiKontrolu") is true;

    /// <summary>The sales invoice types (and sales returns are not) that the rule covers.</summary>
    internal static bool Invoice(int type) => InvoiceDocumentTypes.Sales(type);

    /// <summary>The sales dispatch types the rule covers: wholesale, retail, consignment out and transfer.</summary>
    internal static bool Dispatch(int type) => type is 16 or 17 or 18 or 19;

    internal static async Task Demand(SqlConnection connection, SqlTransaction? transaction, string? company, bool enabled,
        int customer, int salesperson, int timeout, CancellationToken ct)
    {
        if (!enabled || customer <= 0) return;
        var people = await CustomerSalespersonList.Read(connection, transaction, company, customer, timeout, ct);
        if (people.Count > 0 && !people.Contains(salesperson))
            throw new CardRuleException("Seçilen satış temsilcisi bu cari için yetkili değil.");
    }
}

/*
 * Builds a response that tallies CRM payment sync outcomes, and reads one company's customer and
 * salesperson rows. It also builds SQL predicate fragments that filter by customer ids, customer
 * codes or mobile-record company. Customer rows are filtered by SQL on company first, then again
 * in memory by the given access. The predicates expect @company, @codes and, by default,
 * @customers to be bound by the caller.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class CrmPaymentSyncResult
{
    private readonly Dictionary<string, int> errors = new(StringComparer.Ordinal);
    private int added;
    private int updated;
    private int failed;
    internal void Applied(bool inserted) { if (inserted) added++; else updated++; }
    /// <summary>
    /// Repeated reasons share one entry under ordinal comparison, so failed always equals the sum
    /// of the error counts.
    /// </summary>
    internal void Reject(string reason) { failed++; errors[reason] = errors.GetValueOrDefault(reason) + 1; }
    internal object Response() => new {
        added, updated, failed,
        message = failed > 0 ? "Senkronizasyon tamamlandı; ERP doğrulamasından geçmeyen kayıtların nedenleri aşağıdadır." : "Senkronizasyon tamamlandı.",
        errors = errors.OrderByDescending(error => error.Value).ThenBy(error => error.Key, StringComparer.Ordinal).Select(error => new { reason = error.Key, count = error.Value }).ToArray()
    };
}
internal sealed class CrmReportDataReader(Microsoft.Data.SqlClient.SqlConnection connection, Microsoft.Data.SqlClient.SqlTransaction? tx, string company, int timeout, CustomerAccess access)
{
    internal Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    /// <summary>
    /// The returned list can be shorter than the query result, because CrmCustomerScope.Allows
    /// drops rows after the read.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Customers(CancellationToken ct) => (await Rows("SELECT CariId,Kodu,Adi,SirketKodu,PlasiyerId,Aktif,Adres,Ilce,Il,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company", ct, ("@company", company))).Where(r => CrmCustomerScope.Allows(r, access)).ToList();
    internal Task<List<Dictionary<string, object?>>> People(CancellationToken ct) => Rows("SELECT PlasiyerId,Kodu,Adi,SirketKodu FROM dbo.Plasiyer WHERE SirketKodu=@company", ct, ("@company", company));

    /// <summary>
    /// Uses a JSON round trip, so T's properties bind to the column keys as the serializer matches
    /// them.
    /// </summary>
    internal static T Map<T>(Dictionary<string, object?> row) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(row))!;
    internal static string CustomerPredicate(string expression, string parameter = "@customers") =>
        $"EXISTS(SELECT 1 FROM {SqlXmlList.Rows(parameter)} WHERE CAST(value AS int)={expression})";
    internal static string CustomerCodePredicate(string expression) =>
        $"EXISTS(SELECT 1 FROM {SqlXmlList.Rows("@codes")} WHERE value={expression})";
    internal static string MobilePredicate(bool collection = false) => (collection ? MobileCollectionCompany.Predicate("a", "@company", "dbo.") : "(NULLIF(JSON_VALUE((SELECT a.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),'$.SirketKodu'),N'') IS NULL OR JSON_VALUE((SELECT a.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),'$.SirketKodu')=@company)") + $" AND ({CustomerCodePredicate("a.CARIKOD")} OR (NOT EXISTS(SELECT 1 FROM dbo.Cariler mc WHERE mc.SirketKodu=@company AND mc.Kodu=a.CARIKOD) AND EXISTS(SELECT 1 FROM dbo.Plasiyer mp WHERE mp.SirketKodu=@company AND (mp.Kodu=a.STKOD OR mp.EslemeKodu=a.STKOD))))";
}
internal sealed record CrmTicket(int Id, DateTime? Date, string? Subject, string? Text, string? Actor, int StatusCode, string? Status, bool Closed, string Version);
internal sealed record CrmTicketMessage(int Id, DateTime? Date, string? Actor, string? Text, List<CrmTicketFile> Files);

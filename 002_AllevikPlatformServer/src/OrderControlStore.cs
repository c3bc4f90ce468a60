using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The order control run before approval or shipment: re-reads an order of the given type under
/// lock, keeps its open warnings (SiparisUyarilari rows not yet approved) as CurrentWarnings and,
/// before shipment, writes their summary as the order's shipment block (SonSiparisSevkEngeli).
/// customerScope narrows the order's customer to the user's scope; by default the customer access.
/// </summary>
internal sealed class OrderControlStore(SqlConnection connection, string company, int timeout, CustomerAccess access, int module = 3, int order = 2, Func<string, string>? subeFilter = null)
{
    internal List<Dictionary<string, object?>> CurrentWarnings { get; private set; } = [];

    /// <summary>
    /// An open warning blocks shipment until it is approved.
    /// </summary>
    internal static bool BlocksShipment(Dictionary<string, object?> warning) => warning.GetValueOrDefault("UyariOnaylandi") is not true;

    /// <summary>
    /// Distinct non-empty details joined one per line.
    /// </summary>
    internal static string WarningSummary(IEnumerable<string?> details) =>
        string.Join("\n", details.Select(d => d?.Trim()).Where(d => !string.IsNullOrEmpty(d)).Distinct());

    /// <summary>
    /// Runs in one serializable transaction: header locks and checks the order, reauthorize runs
    /// before any write and again before commit. Returns the number of open warnings.
    /// </summary>
    internal async Task<int> ControlOrder(int id, Dictionary<string, object?> options, int user, string name, CancellationToken ct,
        Func<SqlTransaction, Task<Dictionary<string, object?>>> header, Func<Task>? reauthorize = null, bool preShipment = false)
    {
        if (options.GetValueOrDefault("SirketKodu") is string own && own != company) throw new ErpAccessDeniedException();
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = await header(t);
        if (ProductionRecipeStore.I(row, "SiparisId") != id || ProductionRecipeStore.I(row, "Turu") != order) throw new ErpAccessDeniedException();
        using (var q = new SqlCommand("", connection, t) { CommandTimeout = timeout })
        {
            q.Parameters.AddWithValue("@customer", ProductionRecipeStore.I(row, "CariId")); q.Parameters.AddWithValue("@c", company);
            q.CommandText = "SELECT c.CariId FROM dbo.Cariler c WHERE c.CariId=@customer AND c.SirketKodu=@c AND " + (subeFilter?.Invoke("c") ?? SqlAccessScope.Customer(q, access, "c"));
            if (ProductionRecipeStore.I(row, "CariId") > 0 && (await SqlRowReader.Read(q, ct)).Count != 1) throw new ErpAccessDeniedException();
        }
        if (reauthorize is not null) await reauthorize();
        CurrentWarnings = (await SqlRowReader.Read(connection, t, "SELECT * FROM dbo.SiparisUyarilari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id ORDER BY Id", timeout, ct, ("@id", id)))
            .Where(BlocksShipment).ToList();
        if (preShipment)
        {
            var summary = WarningSummary(CurrentWarnings.Select(w => Convert.ToString(w.GetValueOrDefault("UyariDetay"))));
            using var u = new SqlCommand("UPDATE dbo.Siparisler SET SonSiparisSevkEngeli=@message WHERE SiparisId=@id AND SirketKodu=@c", connection, t) { CommandTimeout = timeout };
            u.Parameters.AddWithValue("@message", summary == "" ? DBNull.Value : summary); u.Parameters.AddWithValue("@id", id); u.Parameters.AddWithValue("@c", company);
            await u.ExecuteNonQueryAsync(ct);
        }
        await ErpBusinessLog.Write(connection, t, timeout, company, user, name, module, order, id, "Sipariş Kontrolü", false, ct,
            details: ErpBusinessLog.Fields(("Açık Uyarı", CurrentWarnings.Count)));
        if (reauthorize is not null) await reauthorize();
        await t.CommitAsync(ct);
        return CurrentWarnings.Count;
    }
}

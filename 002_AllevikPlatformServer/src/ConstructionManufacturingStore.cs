/*
 * Lists, opens and runs commands on a company's construction manufacturing records, on a
 * connection the caller supplies. The customer scope is applied by the same query condition in
 * List and Read, and records without a customer bypass it. Each row's version is taken over its
 * stored columns, so Detail, List and Command agree on it. Command holds one serializable
 * transaction for the recheck, the reread, the version check, the write and the business log, and
 * commits only when all of them succeed.
 */
using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// A command on one construction manufacturing record, checked against the version the screen
/// opened. Delete needs Confirmed.
/// </summary>
internal sealed record ConstructionManufacturingCommand(string Scope, int Id, string Version, bool Confirmed = false);

/// <summary>
/// Construction manufacturing records (InsaatImalatlari, program 14-5-8) of the company, with
/// their manufacturing type (InsaatImalatTurleri) and customer. A record whose customer is out of
/// the user's customer scope is hidden.
/// </summary>
internal sealed class ConstructionManufacturingStore(SqlConnection connection, ConstructionManufacturingContext context, int timeout)
{
    /// <summary>
    /// Left joins keep a record listed when its type or customer row is missing. The customer join
    /// is also limited to the record's company.
    /// </summary>
    const string Select = "SELECT i.*,t.Kodu ImalatTuruKodu,t.Adi ImalatTuruAdi,c.Kodu CariKodu,c.Adi CariAdi FROM dbo.InsaatImalatlari i"
        + " LEFT JOIN dbo.InsaatImalatTurleri t ON t.Id=i.ImalatTuruId LEFT JOIN dbo.Cariler c ON c.CariId=i.CariId AND c.SirketKodu=i.SirketKodu";

    /// <summary>
    /// Up to 10000 records, newest first; more is a 409.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        // The command is built before its text, so the scope condition can be composed on the same
        // command.
        using var q = new SqlCommand("", connection) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@c", context.Company);
        // TOP(10001) fetches one row more than the limit, which shows whether the list would be
        // cut. A CariId of null or 0 skips the customer scope.
        q.CommandText = "SELECT TOP(10001) * FROM (" + Select + " WHERE i.SirketKodu=@c AND (ISNULL(i.CariId,0)=0 OR " + SqlAccessScope.Customer(q, context.Customers, "c") + ")) r ORDER BY r.Tarih DESC,r.Id DESC";
        var rows = await SqlRowReader.Read(q, ct);
        // Exactly 10000 rows pass; 10001 means more exist, and the list is refused rather than cut
        // short.
        if (rows.Count > 10000) throw new CardRuleException("İmalat listesi 10.000 kaydı aşıyor.", 409);
        // The version is computed on the row without its own version key, so it matches what
        // Detail and Command compute.
        foreach (var r in rows) r["version"] = SectoralDefinitionStore.Version(Stored(r));
        return rows;
    }

    internal async Task<object?> Detail(int id, CancellationToken ct)
    {
        // Read throws access denied both for a missing record and for one outside the customer
        // scope, so the two cases cannot be told apart.
        var row = await Read(id, null, ct);
        return new { row, version = SectoralDefinitionStore.Version(Stored(row)), scope = context.Scope };
    }

    /// <summary>
    /// approve/unapprove/settle/unsettle write the rule's stamps; delete removes the record. The
    /// access recheck runs inside the transaction, before the version check.
    /// </summary>
    internal async Task<object> Command(string action, ConstructionManufacturingCommand input, Func<CancellationToken, Task> recheck, CancellationToken ct)
    {
        // A delete without Confirmed is refused before any transaction opens.
        if (action == "delete" && !input.Confirmed) throw new ArgumentException("Silme onayı gerekiyor.");
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The access recheck runs inside the transaction, so rights lost since the screen opened
        // stop the command before anything is written.
        await recheck(ct);
        var row = await Read(input.Id, t, ct);
        // The reread runs in the serializable transaction, so the version compared here is the one
        // the write acts on.
        if (SectoralDefinitionStore.Version(Stored(row)) != input.Version) throw new CardRuleException("İmalat kaydı değişti. Yeniden açın.", 409);
        if (action == "delete")
        {
            // The log entry is written before the delete, while the row's number, type name and
            // description are still at hand.
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 14, 5, input.Id, "İnşaat İmalat Sil", false, ct, true,
                details: ErpBusinessLog.Card(row.GetValueOrDefault("No"), row.GetValueOrDefault("ImalatTuruAdi"), row.GetValueOrDefault("Aciklama")));
            using var d = new SqlCommand("DELETE dbo.InsaatImalatlari WHERE Id=@id AND SirketKodu=@c", connection, t) { CommandTimeout = timeout };
            d.Parameters.AddWithValue("@id", input.Id); d.Parameters.AddWithValue("@c", context.Company);
            await d.ExecuteNonQueryAsync(ct);
        }
        else
        {
            // Id is the record's key. The rules supply the stamp columns for the action, using the
            // user's name and the current time.
            await SqlRecordWriter.Write(connection, t, "InsaatImalatlari", "Id", input.Id, ConstructionManufacturingRules.Changes(action, context.UserName, DateTime.Now), timeout, ct);
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 14, 5, input.Id, "İnşaat İmalat " + action, false, ct);
        }
        // Disposing the transaction without this commit undoes the log and the write together.
        await t.CommitAsync(ct);
        return new { id = input.Id, action, ok = true };
    }

    /// <summary>
    /// A transaction is passed only from Command, so its read takes part in the serializable
    /// transaction.
    /// </summary>
    async Task<Dictionary<string, object?>> Read(int id, SqlTransaction? t, CancellationToken ct)
    {
        using var q = new SqlCommand("", connection, t) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@c", context.Company); q.Parameters.AddWithValue("@id", id);
        q.CommandText = Select + " WHERE i.Id=@id AND i.SirketKodu=@c AND (ISNULL(i.CariId,0)=0 OR " + SqlAccessScope.Customer(q, context.Customers, "c") + ")";
        return (await SqlRowReader.Read(q, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Strips the computed version key, so a version is never taken over itself.
    /// </summary>
    static Dictionary<string, object?> Stored(Dictionary<string, object?> r) => r.Where(p => p.Key != "version").ToDictionary(p => p.Key, p => p.Value);
}

/*
 * Maintains the currency type table over one connection. Read returns the rows ordered by Sira and
 * then Id, and Version derives a token from those rows together with the scope, which the client
 * sends back. Mutate rereads the rows under update and range locks in a serializable transaction,
 * compares the versions, and then applies exactly one kind of change, demanding the needed right
 * through the caller's callback inside the same transaction. Each write goes through Write, which
 * checks the values against the live table schema, and each change is logged before the commit.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The currency type list (dbo.DOVIZ): read with a version over user, company and rows, and one
/// change at a time (save, delete or defaults) in a serializable transaction that demands the
/// right it needs through demand.
/// </summary>
internal sealed class CurrencyTypeStore(SqlConnection connection, string company, int timeout, string scope)
{
    /// <summary>
    /// Without a transaction this is a plain read. Inside Mutate the UPDLOCK,HOLDLOCK hints keep
    /// the rows and their range locked until commit, so the data the version came from cannot
    /// change underneath.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlTransaction? tx, CancellationToken ct)
        => SqlRowReader.Read(connection, tx, "SELECT * FROM dbo.DOVIZ" + (tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " ORDER BY Sira,Id", timeout, ct);

    /// <summary>
    /// The scope is part of the version, so a version read under another user or company never
    /// matches.
    /// </summary>
    internal string Version(List<Dictionary<string, object?>> rows) => CashCardStore.Version(new { scope, rows });

    /// <summary>
    /// Rows saves (Id 0 adds and needs Ekle, others change and need Duzenle), id deletes (Cikar),
    /// reset gives every row its default order, Sira 1..n by code (Duzenle). A stale version
    /// writes nothing.
    /// </summary>
    internal async Task Mutate(string version, CurrencyTypeChange[]? rows, int? id, bool reset, int userId, string userName, Func<SqlTransaction, string, Task> demand, CancellationToken ct)
    {
        // Exactly one of rows, id or reset must be given, and a rows array must hold between 1 and
        // 1000 entries.
        if ((rows is not null ? 1 : 0) + (id is not null ? 1 : 0) + (reset ? 1 : 0) != 1 || rows is { Length: 0 or > 1000 })
            throw new ArgumentException("Döviz türü işlemi geçersiz.");
        // Codes are compared trimmed and upper-cased, so " usd" and "USD" in one request are
        // duplicates. Only duplicates within the request are checked here, not duplicates against
        // stored rows.
        if (rows is not null && (rows.Any(r => r is null || r.Id < 0 || string.IsNullOrWhiteSpace(r.Kodu)) || rows.GroupBy(r => r.Kodu!.Trim().ToUpperInvariant()).Any(g => g.Count() > 1)))
            throw new ArgumentException("Her döviz türünün kodu dolu ve tek olmalıdır.");
        // Any exception before CommitAsync leaves the transaction uncommitted, and disposing it
        // rolls back every write made so far.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Module 4, program 8: the currency types screen (4-1-8).
        Task Log(SqlTransaction t, int record, string header, bool insert, bool delete, CancellationToken token)
            => ErpBusinessLog.Write(connection, t, timeout, company, userId, userName, 4, 8, record, header, insert, token, delete);
        var stored = await Read(tx, ct);
        // A mismatch means the list changed after the client read it, and it is reported as a 409.
        if (version != Version(stored)) throw new CardRuleException("Döviz türleri değişti. Listeyi yenileyin.", 409);
        var ids = stored.Select(r => Convert.ToInt32(r["Id"])).ToHashSet();
        if (id is { } removed)
        {
            // The right is demanded before the existence check, so a user without Cikar gets a
            // denial even for an unknown id.
            await demand(tx, "Cikar");
            if (!ids.Contains(removed)) throw new ArgumentException("Döviz türü bulunamadı.");
            await SqlRowReader.Read(connection, tx, "DELETE dbo.DOVIZ WHERE Id=@id", timeout, ct, ("@id", removed));
            await Log(tx, removed, "Döviz türü silindi", false, true, ct);
        }
        else if (reset)
        {
            await demand(tx, "Duzenle");
            int order = 0;
            // Rows are ordered ordinally by Kodu with Id as the tie-break, so codes EUR, TRY and
            // USD get Sira 1, 2 and 3. One log entry with record 0 covers the whole reset.
            foreach (var row in stored.OrderBy(r => Convert.ToString(r.GetValueOrDefault("Kodu")), StringComparer.Ordinal).ThenBy(r => Convert.ToInt32(r["Id"])))
                await Write(tx, Convert.ToInt32(row["Id"]), new() { ["Sira"] = ++order }, ct);
            await Log(tx, 0, "Döviz türleri öndeğer sırasına alındı", false, false, ct);
        }
        else
        {
            // Each right is demanded once before any write, so a batch that both adds and changes
            // rows needs Ekle and Duzenle.
            if (rows!.Any(r => r.Id == 0)) await demand(tx, "Ekle");
            if (rows!.Any(r => r.Id > 0)) await demand(tx, "Duzenle");
            foreach (var row in rows!)
            {
                // An unknown Id throws partway through the batch, and the rows already written
                // roll back with the transaction.
                if (row.Id > 0 && !ids.Contains(row.Id)) throw new ArgumentException("Döviz türü bulunamadı.");
                var values = new Dictionary<string, object?>
                {
                    ["Kodu"] = row.Kodu!.Trim(), ["Aciklama"] = row.Aciklama, ["AnaParaBirimi"] = row.AnaParaBirimi?.Value, ["Durum"] = row.Durum, ["Sira"] = row.Sira?.Value,
                    ["Oran1"] = row.Oran1?.Value, ["Oran2"] = row.Oran2?.Value, ["Oran3"] = row.Oran3?.Value, ["Oran4"] = row.Oran4?.Value,
                    ["BelgeNo"] = row.DocumentNo, ["BelgeTarihi"] = row.DocumentDate?.Value
                };
                // Write returns the record id, so an added row is logged under its new id.
                var saved = await Write(tx, row.Id, values, ct);
                await Log(tx, saved, "Döviz türü " + (row.Id == 0 ? "eklendi" : "değiştirildi") + " · " + values["Kodu"], row.Id == 0, false, ct);
            }
        }
        await tx.CommitAsync(ct);
    }

    async Task<int> Write(SqlTransaction tx, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        // The schema is reread for each row. Decimal values are passed through ComputedDecimal for
        // their column before Validate, which gets id == 0 for an insert.
        var schema = await SqlRecordSchema.Read(connection, tx, "DOVIZ", timeout, ct);
        foreach (var f in values.Keys.ToArray()) if (values[f] is decimal d) values[f] = SqlRecordSchema.ComputedDecimal(schema, f, d);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, "DOVIZ", "Id", id, values, timeout, ct);
    }

}

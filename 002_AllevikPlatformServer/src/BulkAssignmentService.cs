/*
 * Runs a two-phase bulk assignment of a usage type or sector code to selected customer records. A
 * call without execute locks and reads each requested row in a serializable transaction, checks
 * access, and returns a SHA-256 version token with sample rows. A call with execute locks and
 * reads the rows again and recomputes that token. It writes only if the caller confirmed and sent
 * back an identical token. Each written row also gets a business-log entry, all in one
 * transaction.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed record CustomerBulkAssignment(string Field, string Value, int[] Ids, string? Version = null, bool Confirmed = false);

internal sealed class CustomerBulkAssignmentStore(SqlConnection connection, string company, int userId, string userName, int timeout)
{
    internal async Task<object> Run(CustomerBulkAssignment input, bool execute, Func<Dictionary<string, object?>, bool> allowed, CancellationToken ct)
    {
        if (input.Field is not ("KullanimTuru" or "SektorKodu")) throw new CardRuleException("Toplu atanacak alan geçersiz.");
        var label = CustomerCardRules.OptionLabel(input.Field, input.Value) ?? throw new CardRuleException("Bir değer seçin.");
        // Ids must be 1 to 1000 positive, distinct values; for example [5, 5] fails the
        // distinct-count check.
        if (input.Ids is null || input.Ids.Length is < 1 or > 1000 || input.Ids.Any(id => id <= 0) || input.Ids.Distinct().Count() != input.Ids.Length)
            throw new CardRuleException("1–1000 farklı cari seçin.");

        var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var rows = new List<Dictionary<string, object?>>();
            // Rows are read in ascending id order under UPDLOCK/HOLDLOCK, so concurrent calls take
            // these row locks in the same sequence and hold them until commit.
            foreach (var id in input.Ids.Order())
            {
                var data = await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", timeout, ct, ("@id", id), ("@company", company));
                var row = data.SingleOrDefault();
                // A missing row and a row rejected by the allowed predicate raise the same error,
                // so the whole batch fails and the transaction is disposed uncommitted.
                if (row is null || !allowed(row)) throw new ErpAccessDeniedException();
                rows.Add(row);
            }

            // The token covers field, value, company, user and each row's version in sorted id
            // order, so a changed row or selection yields a different hex string.
            var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { input.Field, input.Value, company, userId, ids = rows.Select(r => CardRecordValues.Version(r)) }))));
            if (!execute)
            {
                // The preview writes nothing; committing only releases the locks.
                await transaction.CommitAsync(ct);
                return new { version, count = rows.Count, label, samples = rows.Select(r => new { id = r["CariId"], code = r.GetValueOrDefault("Kodu"), name = r.GetValueOrDefault("Adi") }) };
            }
            // A mismatch returns status 409 so the caller must preview again.
            if (!input.Confirmed || !string.Equals(version, input.Version, StringComparison.Ordinal))
                throw new CardRuleException("Cari seçimi veya kayıtlar değişti. Toplu atamayı yeniden kontrol edin.", 409);

            var nameField = input.Field == "KullanimTuru" ? "KullanimAdi" : "SektorAdi";
            var changes = new Dictionary<string, object?> { [input.Field] = int.Parse(input.Value), [nameField] = label, ["DuzeltenKullaniciId"] = userId, ["DuzeltenKullaniciAdiSoyadi"] = userName + " · Web App", ["DuzeltmeZamani"] = DateTime.Now };
            var columns = await SqlRecordSchema.Read(connection, transaction, "Cariler", timeout, ct);
            SqlRecordSchema.Validate(columns, changes);
            // Rejects the batch if any changed column is generated or an identity column in the
            // table schema.
            if (columns.Any(column => changes.ContainsKey(Convert.ToString(column["name"])!) && (column["generated"] is true || column["identityColumn"] is true))) throw new CardRuleException("ERP toplu atama alanı yazılabilir değil.", 409);
            foreach (var row in rows)
            {
                var id = Convert.ToInt32(row["CariId"]);
                await SqlRecordWriter.Write(connection, transaction, "Cariler", "CariId", id, changes, timeout, ct);
                await ErpBusinessLog.Write(connection, transaction, timeout, company, userId, userName, 2, 0, id, input.Field == "KullanimTuru" ? "Cari Toplu Kullanım Türü" : "Cari Toplu Sektör", false, ct);
            }
            await transaction.CommitAsync(ct);
            return new { count = rows.Count, label };
        }
        finally { await transaction.DisposeAsync(); }
    }
}

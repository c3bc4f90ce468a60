/*
 * Reads and changes the postal code list. Mutate runs one of three operations inside a
 * serializable transaction, chosen by which argument is set: upsert the given rows, delete one id,
 * or seed a code for each city. It first reads the rows with update locks and compares their
 * version with the one the client read. The demand callback is then asked for the right each write
 * needs. Every inserted, updated or deleted row is written to the business log in the same
 * transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Id 0 inserts a row; a positive Id updates a row that must be in the list read under lock.
/// </summary>
internal sealed record PostalCodeChange(int Id, string? Code, int? CityId, int? DistrictId, string? Description);
internal sealed record PostalCodeSave(string Version, PostalCodeChange[]? Rows);
/// <summary>
/// Id names the row to delete; without it Mutate falls through to the other operations.
/// </summary>
internal sealed record PostalCodeCommand(string Version, int? Id);

/// <summary>
/// The postal code list (dbo.PostaKodlari). Writes run in one serializable transaction after the
/// version the client read is matched against the rows read under lock.
/// </summary>
internal sealed class PostalCodeStore(SqlConnection connection, string company, int timeout, string scope)
{
    private const string Table = "PostaKodlari";
    /// <summary>
    /// Lock hints are added only inside a transaction, so plain reads stay unlocked. The ordering
    /// by code and then Id keeps the version the same for unchanged data.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Read(SqlTransaction? tx, CancellationToken ct) => await SqlRowReader.Read(connection, tx,
        $"SELECT Id id,PostaKodu code,SehirId cityId,IlceId districtId,Aciklama description FROM dbo.{Table} {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} ORDER BY PostaKodu,Id", timeout, ct);
    // The scope is part of the version, so a version read under another user or company never matches.
    internal string Version(List<Dictionary<string, object?>> rows) => AccountingVoucherStore.Version((scope, rows));
    /// <summary>
    /// Rows take priority over id, and id over defaults; with none of them set the call fails with
    /// ArgumentException.
    /// </summary>
    internal async Task Mutate(string version, PostalCodeChange[]? rows, int? id, bool defaults, int userId, string userName,
        Func<SqlTransaction, string, Task> demand, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var previous = await Read(tx, ct);
        // A stale version stops the call before any right is checked or any row is written.
        if (Version(previous) != version) throw new CardRuleException("Posta kodları değişti. Listeyi yenileyin; işlem kaydedilmedi.", 409, null);
        var known = previous.Select(r => Convert.ToInt32(r["id"])).ToHashSet();
        if (rows is not null)
        {
            // An empty array, a null entry, a negative Id, a blank Code, or the same positive Id
            // twice rejects the whole list. Several new rows with Id 0 are allowed.
            if (rows.Length == 0 || rows.Any(r => r is null || r.Id < 0 || string.IsNullOrWhiteSpace(r.Code)) || rows.Where(r => r.Id > 0).GroupBy(r => r.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Posta kodu listesi geçersiz.");
            foreach (var r in rows)
            {
                // An id the locked read did not return is treated as an access failure, not as a
                // new row.
                if (r.Id > 0 && !known.Contains(r.Id)) throw new ErpAccessDeniedException();
                // The right is demanded per row, so a list that mixes new and changed rows needs
                // both Ekle and Duzenle.
                await demand(tx, r.Id == 0 ? "Ekle" : "Duzenle");
                await Write(tx, r.Id, new() { ["PostaKodu"] = r.Code!.Trim(), ["SehirId"] = r.CityId, ["IlceId"] = r.DistrictId, ["Aciklama"] = r.Description }, userId, userName, ct);
            }
        }
        else if (id is int deleted)
        {
            if (!known.Contains(deleted)) throw new ErpAccessDeniedException();
            await demand(tx, "Cikar");
            using var command = new SqlCommand($"DELETE dbo.{Table} WHERE Id=@id", connection, tx) { CommandTimeout = timeout };
            command.Parameters.AddWithValue("@id", deleted);
            // Any count other than exactly one deleted row is refused, and the transaction is not
            // committed.
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new ErpAccessDeniedException();
            await ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 99, 11, deleted, "Posta Kodu Sil", false, ct, true);
        }
        else if (defaults)
        {
            await demand(tx, "Ekle");
            // One code per city that has none yet: the plate number followed by 000.
            var cities = await SqlRowReader.Read(connection, tx, $"SELECT s.PlakaNo id FROM dbo.Sehirler s WHERE NOT EXISTS(SELECT 1 FROM dbo.{Table} p WITH(UPDLOCK,HOLDLOCK) WHERE p.SehirId=s.PlakaNo) ORDER BY s.PlakaNo", timeout, ct);
            foreach (var city in cities)
            {
                // Example: plate 6 gives "06000" and plate 34 gives "34000"; the "00" format only
                // pads, so 100 gives "100000".
                var plate = Convert.ToInt32(city["id"]);
                await Write(tx, 0, new() { ["PostaKodu"] = plate.ToString("00") + "000", ["SehirId"] = plate, ["IlceId"] = null, ["Aciklama"] = null }, userId, userName, ct);
            }
        }
        else throw new ArgumentException("Posta kodu işlemi geçersiz.");
        // If anything above throws, the transaction is disposed without a commit and all rows and
        // log entries written so far are rolled back.
        await tx.CommitAsync(ct);
    }
    private async Task Write(SqlTransaction tx, int id, Dictionary<string, object?> values, int userId, string userName, CancellationToken ct)
    {
        // The table schema is read and the values are checked for each row, with id 0 marking an
        // insert.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, Table, timeout, ct), values, id == 0);
        var saved = await SqlRecordWriter.Write(connection, tx, Table, "Id", id, values, timeout, ct);
        // The log gets the id the writer returned, so an inserted row is logged under its new id.
        await ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 99, 11, saved, id == 0 ? "Posta Kodu Ekle" : "Posta Kodu Düzelt", id == 0, ct);
    }
}

/*
 * Keeps the live bank screen's movement mappings and their description labels. List returns every
 * mapping with its labels attached. Open returns one mapping with a version. Save and Delete run
 * in a serializable transaction: they re-read the row under lock, require that version to be
 * unchanged, write, log the change and commit. The version covers the user, company and company id
 * as well as the row and labels, so a changed session also fails the check.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A live bank movement mapping: the direction (BA 1 incoming, 0 outgoing), the voucher type the
/// bulk screen suggests and the description labels that select it. Id 0 adds one.
/// </summary>
internal sealed record BankMappingSave(int Id, string Scope, string Version, int Direction, int Type, string[] Labels);

/// <summary>Deletes one mapping opened with that version.</summary>
internal sealed record BankMappingCommand(int Id, string Scope, string Version);

/// <summary>
/// The mappings (dbo.BankaHareketEslemeBaglantisi) and their labels
/// (dbo.BankaHareketEslemeBaglantisiEtiketleri) the live bulk screen suggests voucher types with.
/// </summary>
internal sealed class BankMappingStore(SqlConnection connection, BankContext bank, int timeout)
{
    /// <summary>
    /// A Save or Delete that carries a different scope fails with 409 before any transaction opens.
    /// </summary>
    string Scope => $"{bank.UserId}:{bank.Company}:{bank.CompanyId}";

    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string, object?)[] values) => SqlRowReader.Read(connection, tx, sql, timeout, ct, values);

    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        var rows = await Rows(null, "SELECT Id,BA,IslemTuru FROM dbo.BankaHareketEslemeBaglantisi ORDER BY Id", ct);
        var labels = await Rows(null, "SELECT HareketEslemeBaglantiId,Etiket FROM dbo.BankaHareketEslemeBaglantisiEtiketleri ORDER BY Id", ct);
        // Labels are joined to their mapping in memory by the mapping id. A mapping with no labels
        // gets an empty array. Labels keep the Id order of the query.
        foreach (var row in rows) row["Etiketler"] = labels.Where(l => Equals(Convert.ToInt32(l["HareketEslemeBaglantiId"]), Convert.ToInt32(row["Id"]))).Select(l => Convert.ToString(l["Etiket"])).ToArray();
        return rows;
    }

    /// <summary>Id 0 opens an empty mapping.</summary>
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        // Id 0 gives an empty row and empty labels. Save expects exactly that version for a new
        // mapping.
        if (id < 0) throw new ArgumentException("Eşleştirme tanımı geçersiz.");
        var (row, labels) = id == 0 ? (new Dictionary<string, object?>(), new List<string?>()) : await Read(null, id, ct);
        return new { id, Scope, version = Version(row, labels), row, labels, types = BankVoucherRules.Modes.Where(m => m.Writable) };
    }

    /// <summary>The type must be a writable bank voucher type, labels non-empty and unique.</summary>
    internal async Task<int> Save(BankMappingSave input, CancellationToken ct)
    {
        // A null array becomes empty and null labels become "". Labels are trimmed before any
        // check, so " Kira" and "kira" count as duplicates under the case-insensitive Distinct.
        var labels = (input.Labels ?? []).Select(l => (l ?? "").Trim()).ToArray();
        // There must be 1 to 100 labels, each 1 to 100 characters long. Direction must be 0 or 1.
        if (input.Id < 0 || input.Direction is not (0 or 1) || labels.Length is 0 or > 100 || labels.Any(l => l.Length is 0 or > 100) || labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != labels.Length)
            throw new ArgumentException("Eşleştirme yönü, türü veya etiketleri geçersiz.");
        BankVoucherRules.Demand(input.Type);
        if (input.Scope != Scope) throw new CardRuleException("Şirket veya kullanıcı oturumu değişti. Tanımı yeniden açın.", 409);
        // Serializable isolation plus the UPDLOCK,HOLDLOCK hints in Read keep the row and its
        // labels locked from the version check until commit.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var (row, old) = input.Id == 0 ? (new Dictionary<string, object?>(), new List<string?>()) : await Read(tx, input.Id, ct);
        // For a new mapping the empty row and labels give the same version Open(0) returned. A
        // stale version from another edit raises 409.
        if (input.Version != Version(row, old)) throw new CardRuleException("Eşleştirme tanımı değişti. Yeniden açın.", 409);
        // OUTPUT INSERTED.Id returns the new key in one round trip.
        var id = input.Id == 0
            ? Convert.ToInt32((await Rows(tx, "INSERT dbo.BankaHareketEslemeBaglantisi(BA,IslemTuru) OUTPUT INSERTED.Id id VALUES(@ba,@type)", ct, ("@ba", input.Direction), ("@type", input.Type))).Single()["id"])
            : input.Id;
        // All old labels are deleted and the input labels are reinserted below, so the stored
        // label order follows the input order.
        if (input.Id > 0) await Rows(tx, "UPDATE dbo.BankaHareketEslemeBaglantisi SET BA=@ba,IslemTuru=@type WHERE Id=@id;DELETE dbo.BankaHareketEslemeBaglantisiEtiketleri WHERE HareketEslemeBaglantiId=@id", ct, ("@ba", input.Direction), ("@type", input.Type), ("@id", id));
        foreach (var label in labels) await Rows(tx, "INSERT dbo.BankaHareketEslemeBaglantisiEtiketleri(HareketEslemeBaglantiId,Etiket) VALUES(@id,@label)", ct, ("@id", id), ("@label", label));
        // The log is written inside the same transaction, so a failure rolls it back together with
        // the mapping.
        await ErpBusinessLog.Write(connection, tx, timeout, bank.Company, bank.UserId, bank.UserName, 7, 16, id, "Banka hareket eşleştirme tanımı", input.Id == 0, ct, details: string.Join(", ", labels));
        await tx.CommitAsync(ct);
        return id;
    }

    internal async Task Delete(BankMappingCommand input, CancellationToken ct)
    {
        if (input.Scope != Scope) throw new CardRuleException("Şirket veya kullanıcı oturumu değişti. Listeyi yenileyin.", 409);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var (row, labels) = await Read(tx, input.Id, ct);
        if (input.Version != Version(row, labels)) throw new CardRuleException("Eşleştirme tanımı değişti. Listeyi yenileyin.", 409);
        // Labels are deleted before their mapping row in a single batch.
        await Rows(tx, "DELETE dbo.BankaHareketEslemeBaglantisiEtiketleri WHERE HareketEslemeBaglantiId=@id;DELETE dbo.BankaHareketEslemeBaglantisi WHERE Id=@id", ct, ("@id", input.Id));
        await ErpBusinessLog.Write(connection, tx, timeout, bank.Company, bank.UserId, bank.UserName, 7, 16, input.Id, "Banka hareket eşleştirme tanımı silindi", false, ct, true);
        await tx.CommitAsync(ct);
    }

    async Task<(Dictionary<string, object?> Row, List<string?> Labels)> Read(SqlTransaction? tx, int id, CancellationToken ct)
    {
        // Lock hints apply only inside a transaction, so Open and List read without locks.
        var hint = tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        // A missing id throws ArgumentException instead of returning an empty row.
        var row = (await Rows(tx, "SELECT Id,BA,IslemTuru FROM dbo.BankaHareketEslemeBaglantisi" + hint + " WHERE Id=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new ArgumentException("Eşleştirme tanımı bulunamadı.");
        var labels = (await Rows(tx, "SELECT Etiket FROM dbo.BankaHareketEslemeBaglantisiEtiketleri" + hint + " WHERE HareketEslemeBaglantiId=@id ORDER BY Id", ct, ("@id", id))).Select(l => Convert.ToString(l["Etiket"])).ToList();
        return (row, labels);
    }

    /// <summary>
    /// The version hashes the scope together with the row and labels, so any change to BA,
    /// IslemTuru or a label changes it.
    /// </summary>
    string Version(Dictionary<string, object?> row, List<string?> labels) => CashCardStore.Version(new { Scope, row, labels });
}

/*
 * Serves the carrier firm and driver lists, cards and deletions of the dispatch screens, always
 * filtered by the active company. Each public method maps the kind to a fixed table and reference
 * column, then opens a connection through the permission check. Saves and deletes run inside one
 * transaction, so their checks and writes commit together. A delete is refused with 409 while any
 * dispatch or loading order still names the record; DeletePreview shows that count first.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record TransportSave(int Id, string Name, string Surname, string TaxNumber, string Phone, string Plate, bool ForeignPlate);

internal sealed record TransportDelete(int Id);

/// <summary>
/// The carrier directory of dispatches: carrier firms ("carriers", dbo.TasiyiciFirma) and their
/// drivers ("drivers", dbo.TasiyiciPersoneller). Rights follow the sales dispatch program.
/// </summary>
internal sealed class TransportDirectoryService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Rights are checked against this program code whichever kind is asked for.
    /// </summary>
    const string Program = "2-2-2";

    /// <summary>
    /// Table and column names are put into the SQL text rather than passed as parameters, so only
    /// these two fixed pairs can reach a query; any other kind fails here before a connection
    /// opens.
    /// </summary>
    static (string Table, string Reference) Kind(string kind) => kind switch
    {
        "carriers" => ("TasiyiciFirma", "TasiyiciFirmaId"),
        "drivers" => ("TasiyiciPersoneller", "TasiciPersonelId"),
        _ => throw new ArgumentException("Taşıyıcı türü geçersiz.")
    };

    /// <summary>
    /// The menu must be loaded before the active user and company are read, and the caller owns and
    /// disposes the returned open connection.
    /// </summary>
    async Task<SqlConnection> Open(string operation, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        if (!await identities.CustomerPermission(menu.AktifKullanici, operation, ct, Program)) throw new ErpAccessDeniedException();
        var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return connection;
    }

    internal async Task<object> List(string kind, CancellationToken ct)
    {
        var (table, _) = Kind(kind);
        using var c = await Open("Oku", ct);
        return await SqlRowReader.Read(c, null, $"SELECT * FROM dbo.{table} WHERE SirketKodu=@company ORDER BY Id", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
    }

    internal async Task<object> Open(string kind, int id, CancellationToken ct)
    {
        var (table, _) = Kind(kind);
        using var c = await Open("Oku", ct);
        // SingleOrDefault yields null when the id is missing or belongs to another company, and
        // both cases become 404.
        return (await SqlRowReader.Read(c, null, $"SELECT * FROM dbo.{table} WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault()
            ?? throw new CardRuleException("Taşıyıcı kaydı bulunamadı.", 404);
    }

    internal async Task<object> Save(string kind, TransportSave input, CancellationToken ct)
    {
        var (table, _) = Kind(kind);
        if (string.IsNullOrWhiteSpace(input.Name)) throw new ArgumentException("Adı gereklidir.");
        // Id 0 means a new record and needs the add right; any other id needs the edit right.
        using var c = await Open(input.Id == 0 ? "Ekle" : "Duzenle", ct);
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        // UPDLOCK,HOLDLOCK keep the existing row locked until commit, so it cannot be deleted or
        // moved between this check and the write.
        if (input.Id != 0 && (await SqlRowReader.Read(c, tx, $"SELECT Id FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@company", menu.SirketNo))).Count != 1)
            throw new CardRuleException("Taşıyıcı kaydı bulunamadı.", 404);
        // A null plate is stored as an empty string, while a blank name was already refused above.
        var values = new Dictionary<string, object?> { ["SirketKodu"] = menu.SirketNo, ["Adi"] = input.Name.Trim(), ["Plaka"] = input.Plate?.Trim() ?? "", ["YabanciPlaka"] = input.ForeignPlate };
        // Carriers take only the tax number, and drivers only the surname and phone; fields of the
        // other kind are dropped.
        if (table == "TasiyiciFirma") values["Vkno"] = input.TaxNumber?.Trim() ?? "";
        else { values["Soyadi"] = input.Surname?.Trim() ?? ""; values["Tel"] = input.Phone?.Trim() ?? ""; }
        var id = await SqlRecordWriter.Write(c, tx, table, "Id", input.Id, values, settings.CommandTimeoutSeconds, ct);
        await tx.CommitAsync(ct);
        return new { id };
    }

    /// <summary>
    /// Counts the dispatches and loading orders that name the record.
    /// </summary>
    internal async Task<object> DeletePreview(string kind, int id, CancellationToken ct)
    {
        var (table, reference) = Kind(kind);
        using var c = await Open("Cikar", ct);
        return new { id, references = await References(c, null, table, reference, id, ct) };
    }

    internal async Task<object> Delete(string kind, TransportDelete input, CancellationToken ct)
    {
        var (table, reference) = Kind(kind);
        using var c = await Open("Cikar", ct);
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        // References also throws 404 for a missing record, and it runs inside the transaction, so
        // the check and the delete commit together.
        if (await References(c, tx, table, reference, input.Id, ct) > 0) throw new CardRuleException("Taşıyıcı belgelerde kullanıldığı için silinemez.", 409);
        using var delete = new SqlCommand($"DELETE FROM dbo.{table} WHERE Id=@id AND SirketKodu=@company", c, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
        delete.Parameters.AddWithValue("@id", input.Id); delete.Parameters.AddWithValue("@company", menu.SirketNo);
        // When the affected count is not 1, the exception skips the commit and the transaction is
        // rolled back when it is disposed.
        if (await delete.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Taşıyıcı kaydı bulunamadı.", 404);
        await tx.CommitAsync(ct);
        return new { deleted = input.Id };
    }

    async Task<int> References(SqlConnection c, SqlTransaction? tx, string table, string reference, int id, CancellationToken ct)
    {
        if ((await SqlRowReader.Read(c, tx, $"SELECT Id FROM dbo.{table} WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo))).Count != 1)
            throw new CardRuleException("Taşıyıcı kaydı bulunamadı.", 404);
        // Dispatches name the driver column TasiciPersonelId, while loading orders use
        // TasiyiciPersonelId, so the second count needs its own column name.
        var loading = reference == "TasiyiciFirmaId" ? "TasiyiciFirmaId" : "TasiyiciPersonelId";
        // Both counts are added into one Total; for example, 2 dispatches and 1 loading order give
        // 3, which blocks a delete.
        var rows = await SqlRowReader.Read(c, tx, $"SELECT (SELECT COUNT(*) FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND {reference}=@id)+(SELECT COUNT(*) FROM dbo.YuklemeEmirleri WHERE SirketKodu=@company AND {loading}=@id) Total", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo));
        return Convert.ToInt32(rows[0]["Total"]);
    }
}

/*
 * Serves the branch and bank account tabs of a customer card with list, open, save and delete
 * routes for each tab. Run turns known exceptions into HTTP problems. Every call goes through Use,
 * which demands the operation right on the card, refuses the demo environment, and runs the work
 * in one serializable transaction on the company connection. That transaction is committed only
 * when the action returns. Schema finds the table's key and Rows reads the card's rows. A save or
 * delete first rereads its target row under lock and compares its version with the one the client
 * sent.
 */
using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>A branch or bank account of a customer card to write: Id 0 adds one; an existing row gives back its version.</summary>
internal sealed record CustomerChildSave(int CustomerId, int Id, string? Version, Dictionary<string, string>? Changes);

/// <summary>
/// The customer card's branch (dbo.CariSube) and bank account (dbo.CariBankaHesaplari) tabs: the
/// card's operation right and visibility through CustomerChildAccess, then the rows of that card
/// on the company connection in one transaction. Bank accounts are keyed by the table's identity
/// column.
/// </summary>
internal sealed class CustomerChildService(CustomerChildAccess access, FormMenu menu, ErpDatabaseSettings settings)
{
    internal static void Map(WebApplication app)
    {
        // The same routes are registered for both tabs. The flag in each pair is true for branches
        // and picks the table, key and rules in every call below.
        foreach (var (name, branches) in new[] { ("branches", true), ("bank-accounts", false) })
        {
            app.MapGet($"/api/customer-cards/{name}/{{customer:int}}", (int customer, CustomerChildService s, CancellationToken ct) => Run(() => s.List(branches, customer, 0, ct)));
            // With a nonzero id, List returns exactly one row of that card.
            app.MapGet($"/api/customer-cards/{name}/{{customer:int}}/{{id:int}}", (int customer, int id, CustomerChildService s, CancellationToken ct) => Run(() => s.List(branches, customer, id, ct)));
            app.MapPost($"/api/customer-cards/{name}/save", (CustomerChildSave input, CustomerChildService s, CancellationToken ct) => Run(() => s.Save(branches, input, ct)));
            app.MapPost($"/api/customer-cards/{name}/delete", (CustomerChildSave input, CustomerChildService s, CancellationToken ct) => Run(() => s.Delete(branches, input, ct)));
        }
    }

    /// <summary>
    /// Access is demanded before the demo check, so a caller without the right gets the access
    /// error even in the demo environment. If the action or the commit throws, the transaction is
    /// disposed uncommitted and so rolled back.
    /// </summary>
    async Task<object> Use(int customer, string operation, Func<SqlConnection, SqlTransaction, Task<object>> action, CancellationToken ct)
    {
        await access.Demand(customer, operation, ct);
        if (access.Demo) throw new CardRuleException("Örnek ortamda cari şube ve banka hesapları kullanılamıyor.", 409);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var result = await action(connection, transaction);
        await transaction.CommitAsync(ct);
        return result;
    }

    static string Table(bool branches) => branches ? "CariSube" : "CariBankaHesaplari";

    async Task<(List<Dictionary<string, object?>> Schema, string Key)> Schema(SqlConnection c, SqlTransaction t, bool branches, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(c, t, Table(branches), settings.CommandTimeoutSeconds, ct);
        if (branches) return (schema, "CariSubeId");
        // Bank accounts are keyed by the table's identity column, whatever its name. A schema
        // without one, as when the table is absent in this database, is refused with 409.
        var key = schema.SingleOrDefault(f => f["identityColumn"] is true) ?? throw new CardRuleException("Banka hesapları tablosu bu veritabanında yok.", 409);
        return (schema, Convert.ToString(key["name"])!);
    }

    /// <summary>
    /// Id 0 reads all rows of the card. A nonzero id reads one row with UPDLOCK and HOLDLOCK, held
    /// until the transaction ends, so the version that Save or Delete checks cannot change before
    /// their write. Branch rows are also limited to the selected company.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction t, bool branches, string key, int customer, int id, CancellationToken ct) =>
        SqlRowReader.Read(c, t, $"SELECT * FROM dbo.{Table(branches)}{(id == 0 ? "" : " WITH(UPDLOCK,HOLDLOCK)")} WHERE CariId=@customer AND (@id=0 OR [{key}]=@id)"
            + (branches ? " AND SirketKodu=@company" : "") + $" ORDER BY [{key}]", settings.CommandTimeoutSeconds, ct, ("@customer", customer), ("@id", id), ("@company", menu.SirketNo));

    /// <summary>The card's rows, or with an id the one row to open.</summary>
    internal Task<object> List(bool branches, int customer, int id, CancellationToken ct) => Use(customer, "Oku", async (c, t) =>
    {
        var (_, key) = await Schema(c, t, branches, ct);
        var rows = await Rows(c, t, branches, key, customer, id, ct);
        // A row that is missing or belongs to another card answers as access denied, not as not
        // found.
        if (id != 0 && rows.Count != 1) throw new ErpAccessDeniedException();
        return new
        {
            fields = branches ? CustomerBranchRules.Fields : CustomerBankRules.Fields, columns = branches ? CustomerBranchRules.ListFields : CustomerBankRules.Fields, key,
            defaults = branches ? CustomerBranchRules.Defaults() : CustomerBankRules.Defaults(),
            rows = rows.Select(r => new { values = CardRecordValues.Text(r), version = CardRecordValues.Version(r) })
        };
    }, ct);

    internal Task<object> Save(bool branches, CustomerChildSave input, CancellationToken ct)
    {
        // The changes are validated and converted before Use, so bad input fails without a
        // connection or an access check.
        var changes = input.Changes ?? throw new CardRuleException(branches ? "Şube alanları geçersiz." : "Banka hesap alanları geçersiz.");
        if (branches) CustomerBranchRules.ValidateChanges(changes); else CustomerBankRules.Validate(changes);
        var values = branches ? CustomerBranchRules.WriteValues(changes) : CustomerBankRules.Write(changes);
        return Use(input.CustomerId, input.Id == 0 ? "Ekle" : "Duzenle", async (c, t) =>
        {
            var (schema, key) = await Schema(c, t, branches, ct);
            var row = new Dictionary<string, object?>();
            if (input.Id != 0)
            {
                row = (await Rows(c, t, branches, key, input.CustomerId, input.Id, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // The version is computed from the row as read now. A mismatch means another save
                // changed the row after the client opened it.
                if (CardRecordValues.Version(row) != input.Version) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden açın.", 409);
            }
            else
            {
                // A new row takes its card, and for branches its company, from the request and
                // session rather than from the client's field values.
                values["CariId"] = input.CustomerId;
                if (branches) values["SirketKodu"] = menu.SirketNo;
            }
            // For bank accounts the changes are laid over the current row (empty for a new one),
            // so Required checks the whole record as it will be after the save.
            if (!branches) { foreach (var (field, value) in values) row[field] = value; CustomerBankRules.Required(row); }
            SqlRecordSchema.Validate(schema, values, input.Id == 0);
            return new { id = await SqlRecordWriter.Write(c, t, Table(branches), key, input.Id, values, settings.CommandTimeoutSeconds, ct) };
        }, ct);
    }

    /// <summary>Deletes a row of the card read at the version it was opened with; Changes are not used.</summary>
    internal Task<object> Delete(bool branches, CustomerChildSave input, CancellationToken ct) => Use(input.CustomerId, "Cikar", async (c, t) =>
    {
        var (_, key) = await Schema(c, t, branches, ct);
        // Id 0 is refused without a query, since there is no row to delete.
        var row = (input.Id == 0 ? null : (await Rows(c, t, branches, key, input.CustomerId, input.Id, ct)).SingleOrDefault()) ?? throw new ErpAccessDeniedException();
        if (CardRecordValues.Version(row) != input.Version) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden açın.", 409);
        // CariId is repeated in the DELETE, so only a row of this card can be removed, even if the
        // id matches a row elsewhere.
        await using var command = new SqlCommand($"DELETE FROM dbo.{Table(branches)} WHERE [{key}]=@id AND CariId=@customer", c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", input.Id); command.Parameters.AddWithValue("@customer", input.CustomerId);
        await command.ExecuteNonQueryAsync(ct);
        return new { deleted = input.Id };
    }, ct);

    /// <summary>
    /// Rule errors return their own status, argument errors 400, denied access 403, a missing
    /// company choice 409 and SQL errors 503. Any other exception is not caught here.
    /// </summary>
    static async Task<IResult> Run(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Cari veya seçili işlem için yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Cari işlemi uygulanamadı. Değişiklikler geri alındı."); }
    }
}

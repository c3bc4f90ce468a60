/*
 * Serves the list and save endpoints of the sectoral definition screens over tables chosen by
 * mode. Both go through Use, which refuses demo mode, checks the user, company and rights, and
 * runs the action in one serializable transaction committed only on success. Schema finds the
 * table's identity column as the row key, and Rows reads all rows or one locked row. List returns
 * every row with its version. Save checks the locked row's version before writing through
 * SqlRecordWriter. Result turns the known exceptions into HTTP problem responses.
 */
using System.Data;
using System.Text.Json;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>A definition row to write: Id 0 adds one; an existing row gives back the version it was read with.</summary>
internal sealed record SectoralDefinitionSave(int Id, string? Version, Dictionary<string, JsonElement>? Values);

/// <summary>
/// The sectoral definition screens (SectoralDefinitions.Mode: slaughter species and parameters,
/// dental treatments, construction types) on their tables: the user reads the mode's program in the
/// session's company and holds the operation's right for a change; each call runs on the company
/// connection in one transaction. Company-scoped tables keep the company's rows only; rows are keyed
/// by the table's identity column.
/// </summary>
internal sealed class SectoralDefinitionService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// In demo mode Use denies every call before touching the menu or the database.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/sectoral/definitions/{kind}", (string kind, SectoralDefinitionService s, CancellationToken ct) => Result(() => s.List(kind, ct)));
        app.MapPost("/api/sectoral/definitions/{kind}/save", (string kind, SectoralDefinitionSave input, SectoralDefinitionService s, CancellationToken ct) => Result(() => s.Save(kind, input, ct)));
    }

    /// <summary>
    /// The read right is always required; a change also needs the operation's right, and the
    /// short-circuit avoids asking for "Oku" twice.
    /// </summary>
    async Task<object> Use(SectoralDefinitionMode mode, string operation, Func<SqlConnection, SqlTransaction, Task<object>> action, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        // The user is looked up again by id; an unknown id is denied.
        var actor = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct) || !await identities.CustomerPermission(actor, "Oku", ct, mode.Program)
            || operation != "Oku" && !await identities.CustomerPermission(actor, operation, ct, mode.Program)) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // An exception from the action leaves the transaction uncommitted, and disposing it rolls
        // the work back.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var result = await action(connection, transaction);
        await transaction.CommitAsync(ct);
        return result;
    }

    async Task<(List<Dictionary<string, object?>> Schema, string Key)> Schema(SqlConnection c, SqlTransaction t, SectoralDefinitionMode mode, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(c, t, mode.Table, settings.CommandTimeoutSeconds, ct);
        // Exactly one identity column is expected; a table without one is reported as absent from
        // this database, with a 409.
        var key = schema.SingleOrDefault(f => f["identityColumn"] is true) ?? throw new CardRuleException(mode.Title + " tablosu bu veritabanında yok.", 409);
        return (schema, Convert.ToString(key["name"])!);
    }

    /// <summary>
    /// Id 0 lists every row without locks; a nonzero id reads that row under UPDLOCK,HOLDLOCK until
    /// commit, so the version check and the write cannot interleave with another save.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction t, SectoralDefinitionMode mode, string key, int id, CancellationToken ct) =>
        SqlRowReader.Read(c, t, $"SELECT * FROM dbo.[{mode.Table}]{(id == 0 ? "" : " WITH(UPDLOCK,HOLDLOCK)")} WHERE (@id=0 OR [{key}]=@id)" + (mode.CompanyScoped ? " AND SirketKodu=@company" : "") + $" ORDER BY [{key}]",
            settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo));

    internal Task<object> List(string kind, CancellationToken ct)
    {
        var mode = SectoralDefinitions.Mode(kind);
        return Use(mode, "Oku", async (c, t) =>
        {
            var (_, key) = await Schema(c, t, mode, ct);
            var rows = await Rows(c, t, mode, key, 0, ct);
            // Each row carries the version the client must send back on Save.
            return new { mode.Title, mode.Fields, Key = key, Rows = rows.Select(r => new { row = r, version = SectoralDefinitionStore.Version(r) }) };
        }, ct);
    }

    internal Task<object> Save(string kind, SectoralDefinitionSave input, CancellationToken ct)
    {
        var mode = SectoralDefinitions.Mode(kind);
        // Values are parsed before the access checks; missing Values is an ArgumentException,
        // which Result answers with 400.
        var values = SectoralDefinitions.Parse(mode, input.Values ?? throw new ArgumentException("Sektörel tanım değerleri eksik."));
        // Id 0 needs the "Ekle" right, any other id the "Duzenle" right.
        return Use(mode, input.Id == 0 ? "Ekle" : "Duzenle", async (c, t) =>
        {
            var (schema, key) = await Schema(c, t, mode, ct);
            // A row missing from this company's table is denied; a changed version is a 409.
            if (input.Id != 0 && SectoralDefinitionStore.Version((await Rows(c, t, mode, key, input.Id, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException()) != input.Version)
                throw new CardRuleException(mode.Title + " kaydı değişti. Yeniden açın.", 409);
            // The company code is set only on insert; an update does not add it.
            if (input.Id == 0 && mode.CompanyScoped) values["SirketKodu"] = menu.SirketNo;
            SqlRecordSchema.Validate(schema, values, input.Id == 0);
            return new { id = await SqlRecordWriter.Write(c, t, mode.Table, key, input.Id, values, settings.CommandTimeoutSeconds, ct) };
        }, ct);
    }

    static async Task<IResult> Result(Func<Task<object>> action)
    {
        // SQL errors 1205 (deadlock victim) and 1222 (lock timeout) become 409 and other SQL
        // errors 503; exceptions not listed here propagate.
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ArgumentException ex) { return Results.Problem(title: ex.Message, statusCode: 400); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Sektörel tanım veya seçili işlem için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Web App · Sektörel tanım işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı; listeyi yenileyin.", statusCode: ex.Number is 1205 or 1222 ? 409 : 503); }
    }
}

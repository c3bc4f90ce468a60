/*
 * Serves the customer payment term screen over HTTP. The endpoints send list, save and delete
 * requests through a service that checks permissions for program "4-1-11", opens a connection for
 * the selected company and hands the work to a store. Demo mode applies when the database is not
 * configured or Platform:ForceDemo is set: only "Oku" is granted and the list returns no rows. The
 * store runs each write in one serializable transaction. Inside it, the store compares row
 * versions, rejects duplicate codes, writes a business log entry and calls the evidence check
 * before and after the changes.
 */
namespace Allevik.Platform.Server;

internal sealed class CustomerPaymentTermService(
    FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration config,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
{
    private const string Program = "4-1-11";
    /// <summary>
    /// Demo is read from settings and configuration each time it is used, so a change to the
    /// configuration affects later requests without a new service.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    private async Task<bool> Permission(string operation, CancellationToken ct)
    {
        // Demo mode skips loading the menu and checking identity, so in demo mode every permission
        // other than "Oku" is denied.
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct);
        // A failed company access check throws instead of returning false, so callers get an
        // access-denied error rather than a missing permission.
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(menu.AktifKullanici, operation, ct, Program);
    }
    /// <summary>
    /// Every demand needs "Oku" as well as the requested operation. A user with "Cikar" but without
    /// "Oku" is therefore refused a delete.
    /// </summary>
    private async Task Demand(string operation, CancellationToken ct) { if (!await Permission("Oku", ct) || !await Permission(operation, ct)) throw new ErpAccessDeniedException(); }
    private void Verify() => ErpSourceEvidence.Verify(Path.Combine(environment.ContentRootPath, "Configuration", "customer-payment-terms.json"),
        ["FormFinansOdemeKodlari.cs", "FormFinansOdemeKodlari.Designer.cs", "FormFinansOdemeKodlari.resx", "OdemeTipleri.cs"]);
    /// <summary>
    /// A new store is built for each opened connection. It carries the company number and the
    /// active user's id and name, so every query and log entry is scoped to them.
    /// </summary>
    private CustomerPaymentTermStore Store(Microsoft.Data.SqlClient.SqlConnection c) => new(c, menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, settings.CommandTimeoutSeconds, Verify);
    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("Oku", ct);
        // edit can only be true when add is true. A user with "Duzenle" but without "Ekle" is
        // reported with edit false, matching Save, which demands "Ekle" for every save.
        bool add = await Permission("Ekle", ct), edit = add && await Permission("Duzenle", ct), delete = await Permission("Cikar", ct);
        var rows = new List<Dictionary<string, object?>>();
        // In demo mode no connection is opened and rows stays empty, but the permissions and
        // interval names are still returned.
        if (!Demo) { using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); rows = await Store(c).List(ct); }
        return new { data = rows, permissions = new { add, edit, delete }, intervalTypes = Allevik.Platform.Application.CustomerPaymentTermRules.IntervalNames, demo = Demo };
    }
    internal async Task<object> Save(Allevik.Platform.Application.CustomerPaymentTerm[]? items, CancellationToken ct)
    {
        if (items == null || items.Any(i => i == null)) throw new Allevik.Platform.Application.CardRuleException("Ödeme vade türü listesi geçersiz.");
        // Every save needs "Ekle". If any item has a positive Id, which means it updates an
        // existing row, the whole batch also needs "Duzenle".
        await Demand("Ekle", ct); if (items.Any(i => i.Id > 0)) await Demand("Duzenle", ct);
        if (Demo) throw new Allevik.Platform.Application.CardRuleException("Örnek ortamda kayıt kapalıdır.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var ids = await Store(c).Save(items, ct); return new { ids };
    }
    internal async Task<object> Delete(CustomerPaymentTermDelete input, CancellationToken ct)
    {
        await Demand("Cikar", ct); if (Demo) throw new Allevik.Platform.Application.CardRuleException("Örnek ortamda kayıt kapalıdır.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await Store(c).Delete(input.Id, input.Version, ct); return new { id = input.Id };
    }
}
/// <summary>
/// Version is the value the client received in the "version" field from List, and the store
/// compares it before deleting.
/// </summary>
internal sealed record CustomerPaymentTermDelete(int Id, string Version);
internal static class CustomerPaymentTermEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-payment-terms", async (CustomerPaymentTermService s, CancellationToken ct) => await Run(() => s.List(ct)));
        app.MapPost("/api/customer-payment-terms/save", async (Allevik.Platform.Application.CustomerPaymentTerm[] input, CustomerPaymentTermService s, CancellationToken ct) => await Run(() => s.Save(input, ct)));
        app.MapPost("/api/customer-payment-terms/delete", async (CustomerPaymentTermDelete input, CustomerPaymentTermService s, CancellationToken ct) => await Run(() => s.Delete(input, ct)));
    }
    /// <summary>
    /// Maps known exceptions to problem responses; any other exception is not caught here.
    /// CardRuleException keeps its own status, for example 409. An SqlException becomes 503, and
    /// because nothing was committed, disposing the transaction leaves the records unchanged.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (Allevik.Platform.Application.CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Ödeme vade türü işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException) { return Results.Problem(title: "Ödeme vade türü işlemi tamamlanamadı. Kayıt değişiklikleri uygulanmadı.", statusCode: 503); }
    }
}
internal sealed class CustomerPaymentTermStore(Microsoft.Data.SqlClient.SqlConnection connection, string company, int userId, string userName, int timeout, Action verify)
{
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(connection, null, "SELECT * FROM dbo.OdemeTipleri WHERE SirketKodu=@company ORDER BY OdemeKodu,ID", timeout, ct, ("@company", company));
        // Each row gets "version", a lowercase "id" copy and an interval name. TaksitAraligiTuru 2
        // reads IntervalNames[2]; a value outside 0 to 4, such as 7, gives "". A missing column
        // counts as 0.
        foreach (var row in rows) { row["version"] = Allevik.Platform.Application.CardRecordValues.Version(row); row["id"] = row["ID"]; var n = Convert.ToInt32(row.GetValueOrDefault("TaksitAraligiTuru") ?? 0); row["TaksitAraligiTuruY"] = n >= 0 && n <= 4 ? Allevik.Platform.Application.CustomerPaymentTermRules.IntervalNames[n] : ""; }
        return rows;
    }
    private async Task<Dictionary<string, object?>> Row(Microsoft.Data.SqlClient.SqlTransaction tx, int id, CancellationToken ct)
    {
        // UPDLOCK with HOLDLOCK keeps the row locked until the transaction ends, so no other
        // writer can slip in between the version check and the write. A row in another company is
        // reported as access denied.
        var rows = await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo.OdemeTipleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", timeout, ct, ("@id", id), ("@company", company));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    internal async Task<int[]> Save(Allevik.Platform.Application.CustomerPaymentTerm[]? inputs, CancellationToken ct)
    {
        // A batch must hold 1 to 1000 items and no two items may share a positive Id. Several new
        // items with Id 0 are allowed.
        if (inputs is null || inputs.Length is < 1 or > 1000 || inputs.Any(x => x is null) || inputs.Where(x => x.Id > 0).GroupBy(x => x.Id).Any(g => g.Count() > 1)) throw new Allevik.Platform.Application.CardRuleException("Ödeme vade türü listesi geçersiz.");
        // The check runs before the transaction and again before the commit. If it throws at the
        // end, nothing is committed.
        verify();
        using var tx = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var schema = await SqlRecordSchema.Read(connection, tx, "OdemeTipleri", timeout, ct); var ids = new List<int>();
        foreach (var input in inputs)
        {
            var values = Allevik.Platform.Application.CustomerPaymentTermRules.Values(input);
            // A version mismatch on any item aborts the whole batch, because the commit happens
            // only after the loop. Items written earlier in the loop are then rolled back.
            if (input.Id > 0) { var old = await Row(tx, input.Id, ct); if (Allevik.Platform.Application.CardRecordValues.Version(old) != input.Version) throw new Allevik.Platform.Application.CardRuleException("Ödeme vade türü değişti. Yenileyin.", 409); }
            // The query excludes the item's own row. Because it runs in the same transaction, a
            // code inserted earlier in the same batch is found: two new items with code "A" fail
            // on the second one.
            var same = await SqlRowReader.Read(connection, tx, "SELECT ID FROM dbo.OdemeTipleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND OdemeKodu=@code AND ID<>@id", timeout, ct, ("@company", company), ("@code", input.Code), ("@id", input.Id));
            if (same.Count > 0) throw new Allevik.Platform.Application.CardRuleException("Bu ödeme kodu zaten kayıtlı.", 409);
            // The company is set only on insert, so an update never moves a row to another
            // company.
            if (input.Id == 0) values["SirketKodu"] = company;
            // The ids are returned in input order, so the caller can match each id to the item it
            // sent.
            SqlRecordSchema.Validate(schema, values, input.Id == 0); var id = await SqlRecordWriter.Write(connection, tx, "OdemeTipleri", "ID", input.Id, values, timeout, ct); ids.Add(id);
            await ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 2, 3, id, input.Id == 0 ? "Finans Ödeme Plan Tipi Ekledi" : "Finans Ödeme Plan Tipi Düzeltti", input.Id == 0, ct);
        }
        verify(); await tx.CommitAsync(ct); return ids.ToArray();
    }
    internal async Task Delete(int id, string version, CancellationToken ct)
    {
        // Bad input is rejected before the evidence check or any transaction starts.
        if (id <= 0 || string.IsNullOrEmpty(version)) throw new Allevik.Platform.Application.CardRuleException("Ödeme vade türünü seçin.");
        verify();
        using var tx = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var old = await Row(tx, id, ct); if (Allevik.Platform.Application.CardRecordValues.Version(old) != version) throw new Allevik.Platform.Application.CardRuleException("Ödeme vade türü değişti. Yenileyin.", 409);
        // Looks for any foreign key on other tables that points at this table with a delete action
        // other than NO ACTION (0), such as CASCADE. This is a schema check, so it refuses the
        // delete even when this row has no child rows.
        var children = await SqlRowReader.Read(connection, tx, "SELECT name FROM sys.foreign_keys WHERE referenced_object_id=OBJECT_ID(N'dbo.OdemeTipleri') AND delete_referential_action<>0", timeout, ct);
        if (children.Count > 0) throw new Allevik.Platform.Application.CardRuleException("Bağlı kayıtları değiştiren otomatik silme ilişkisi var.", 409);
        using var command = new Microsoft.Data.SqlClient.SqlCommand("DELETE dbo.OdemeTipleri WHERE ID=@id AND SirketKodu=@company", connection, tx) { CommandTimeout = timeout }; command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", company);
        // Zero affected rows are treated as access denied. SQL Server error 547, a constraint
        // conflict, means other records still reference the row and becomes a 409.
        try { int rows = await command.ExecuteNonQueryAsync(ct); if (rows != 1) throw new ErpAccessDeniedException(); } catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 547) { throw new Allevik.Platform.Application.CardRuleException("Ödeme vade türü bağlı kayıtlarda kullanılıyor.", 409); }
        await ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 2, 3, id, "Finans Ödeme Plan Tipi Sildi", false, ct, true);
        verify(); await tx.CommitAsync(ct);
    }
}

/*
 * Serves HTTP endpoints that read, change and print accounting income rows through
 * AccountingIncomeStore. Each public path first calls Access, which gets the voucher context for
 * the requested operation and then checks the user's row in dbo.Kullanicilar over the system
 * connection, before a company connection is opened. Open and Print call DemandStoredAmounts and
 * then Read inside one serializable transaction. Mutate leaves transaction handling to the store.
 * Result turns known exceptions into problem responses with fixed status codes.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
/// <summary>
/// The whole command goes to the store's Mutate. Here only Items is read, for the batch edit check.
/// </summary>
internal sealed record AccountingIncomeCommand(
    string Scope,
    string Version,
    AccountingIncomeRow[]? Items = null,
    int Id = 0,
    DateOnly? From = null,
    DateOnly? To = null,
    bool ShowErrors = false);
internal sealed class AccountingIncomeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, AccountingVoucherService accounting)
{
    internal async Task<AccountingVoucherContext> Access(string operation, CancellationToken ct)
    {
        var context = await accounting.IncomeContext(operation, ct);
        using var admin = menu.SistemBaglantisiOlustur();
        await admin.OpenAsync(ct);
        var rows = await SqlRowReader.Read(admin, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user", settings.CommandTimeoutSeconds, ct, ("@user", context.UserId));
        // && binds tighter than ||, so access is refused when the user does not have exactly one
        // row, or when a non-admin has the flag set. The test is `is true`, so false and DBNull
        // both let the user through.
        if (rows.Count != 1 || !context.Admin && rows[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        return context;
    }
    internal async Task<object> Open(CancellationToken ct)
    {
        var context = await Access("Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new AccountingIncomeStore(connection, context, settings.CommandTimeoutSeconds);
        // Serializable isolation keeps the stored-amount check and the read consistent with each
        // other until the commit.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await store.DemandStoredAmounts(tx, ct);
        var rows = await store.Read(tx, ct);
        await tx.CommitAsync(ct);
        // The three permission flags are checked separately against the same "13-1-5" key. Open
        // returns the rows through Exact, together with a version that is computed from them.
        return new { context.Scope, Version = AccountingIncomeStore.Version(rows), Rows = AccountingIncomeStore.Exact(rows), Permission = new { Add = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "13-1-5"), Edit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "13-1-5"), Remove = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "13-1-5") } };
    }
    internal async Task<object> Mutate(AccountingIncomeCommand input, string action, CancellationToken ct)
    {
        // delete needs Cikar and calculate needs Duzenle. batch and standards both fall through to
        // Ekle.
        var context = await Access(action == "delete" ? "Cikar" : action == "calculate" ? "Duzenle" : "Ekle", ct);
        // A batch that updates existing rows also needs Duzenle. For example, Items with Ids 0 and
        // 7 need both Ekle and Duzenle, while Ids 0 and 0 need only Ekle.
        if (action == "batch" && input.Items is not null && input.Items.Any(r => r.Id > 0) && !await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "13-1-5")) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new AccountingIncomeStore(connection, context, settings.CommandTimeoutSeconds).Mutate(input, action, ct);
    }
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        // Print accepts only module 99, type 102, zero ids, empty filter arrays and visibility
        // "all". Any other value throws ArgumentException before the access check runs.
        if (input.Module != 99 || input.Type != 102 || input.DocumentId != 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Visibility != "all") throw new ArgumentException("Gelir tablosu çıktısı şirketin kayıtlı gelir tablosunu kullanır; ek filtre uygulanamaz.");
        var context = await Access("Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new AccountingIncomeStore(connection, context, settings.CommandTimeoutSeconds);
        await store.DemandStoredAmounts(tx, ct);
        var rows = await store.Read(tx, ct);
        await tx.CommitAsync(ct);
        // Unlike Open, the rows are passed on as read, without Exact, under the store's fixed
        // column list.
        return new("GelirTablosu", "Table1", "XtraReportAccountingIncomeWeb", [new("Table1", AccountingIncomeStore.Columns, rows)]);
    }
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/accounting-income", (AccountingIncomeService s, CancellationToken ct) => Result(() => s.Open(ct)));
        foreach (var action in new[] { "batch", "standards", "delete", "calculate" })
        {
            // Each endpoint lambda captures its own copy of the action name.
            var name = action;
            app.MapPost("/api/accounting-income/" + name, (AccountingIncomeCommand input, AccountingIncomeService s, CancellationToken ct) => Result(() => s.Mutate(input, name, ct)));
        }
    }
    /// <summary>
    /// Exceptions that are not listed here propagate to the host. An InvalidOperationException is
    /// reported as a changed table, with status 409.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action)
    {
        try { return Microsoft.AspNetCore.Http.Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 403, detail: "Gelir Tablosu işlem, şirket, tutarsal alan veya kaynak muhasebe hareketleri için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (CardRuleException ex) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ArgumentException ex) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (InvalidOperationException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Gelir tablosu değişti. Listeyi yenileyin."); }
        catch (SqlException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 503, detail: "Gelir tablosu okunamadı veya kaydedilemedi. İşlem geri alındı."); }
    }
}

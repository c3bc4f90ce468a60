/*
 * Applies named commands to a single customer record and serves a customer currency totals report
 * over HTTP. Run locks the customer row, works out the column changes, and returns either a
 * preview carrying a hash token or, when executing with that same token, writes the changes and a
 * business log entry in one transaction. The report service checks the user's customer scope and a
 * per-user amount-field flag before it hands the filter to the store. The endpoints turn known
 * exceptions into HTTP problem responses.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;
/// <summary>
/// Version and Confirmed are only checked on the execute path, where Version must equal the
/// onayKodu returned by an earlier preview.
/// </summary>
internal sealed record CustomerContextCommand(int Id, string Command, string? Version = null, bool Confirmed = false);
internal sealed class CustomerContextCommandStore(SqlConnection connection, string company, int userId, string userName, int timeout)
{
    private readonly SqlConnection connection = connection; private readonly string company = company; private readonly int userId = userId; private readonly string userName = userName; private readonly int timeout = timeout;
    /// <summary>
    /// The allowed callback receives the locked row and decides access. When execute is false,
    /// nothing is written.
    /// </summary>
    internal async Task<object> Run(CustomerContextCommand input, bool execute, Func<Dictionary<string, object?>, bool> allowed, CancellationToken ct)
    {
        if (input.Id <= 0) throw new Allevik.Platform.Application.CardRuleException("Bir cari seçin.", 400);
        // Serializable isolation, together with UPDLOCK and HOLDLOCK on the read, keeps the row
        // locked from the read until the commit. The row that was hashed is therefore the row that
        // gets written.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var row = (await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", timeout, ct, ("@id", input.Id), ("@company", company))).SingleOrDefault();
        // A missing row and a refused row throw the same exception, so callers cannot tell the two
        // cases apart.
        if (row is null || !allowed(row)) throw new ErpAccessDeniedException();
        var change = Allevik.Platform.Application.CustomerContextRules.Change(input.Command, Convert.ToInt16(row["Turu"]), row.GetValueOrDefault("ArsivOncekiTuru") is null ? null : Convert.ToInt16(row.GetValueOrDefault("ArsivOncekiTuru")), Flag("Aktif"), Flag("MobilSatisRiskInsiyatifli"), Flag("MobilSatisdaGunuGecInsiyatifi"));
        var changes = new Dictionary<string, object?>(change.Values);
        // Audit columns are added only when the command changes something. A no-op therefore
        // writes nothing and logs nothing.
        if (changes.Count > 0) { changes["DuzeltenKullaniciId"] = userId; changes["DuzeltenKullaniciAdiSoyadi"] = userName + " · Web App"; changes["DuzeltmeZamani"] = DateTime.Now; }
        var columns = await SqlRecordSchema.Read(connection, transaction, "Cariler", timeout, ct);
        SqlRecordSchema.Validate(columns, changes, false);
        // Writing to a computed or identity column is refused with 409, even when the schema
        // validation above passed.
        if (columns.Any(c => changes.ContainsKey(Convert.ToString(c["name"])!) && ((c["generated"] is bool generated && generated) || (c["identityColumn"] is bool identity && identity)))) throw new Allevik.Platform.Application.CardRuleException("ERP komut alanı yazılabilir değil.", 409);
        var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { company, userId, cariId = input.Id, command = input.Command, row }))));
        // The preview commits only to release the locks. degisecek tells the caller whether
        // executing would change anything.
        if (!execute) { await transaction.CommitAsync(ct); return new { cariId = input.Id, kodu = row.GetValueOrDefault("Kodu"), adi = row.GetValueOrDefault("Adi"), neden = change.Description, degisecek = changes.Count > 0, onayKodu = version }; }
        if (!input.Confirmed || !string.Equals(input.Version, version, StringComparison.Ordinal)) throw new Allevik.Platform.Application.CardRuleException("Cari veya işlem kapsamı değişti. Yeniden kontrol edin.", 409);
        // The record update and the log entry share the transaction, so they commit together or
        // not at all.
        if (changes.Count > 0) { await SqlRecordWriter.Write(connection, transaction, "Cariler", "CariId", input.Id, changes, timeout, ct); await ErpBusinessLog.Write(connection, transaction, timeout, company, userId, userName, 2, 0, input.Id, change.Description, false, ct); }
        await transaction.CommitAsync(ct); return new { cariId = input.Id, degisti = changes.Count > 0 };

        // Returns null when the column is missing or holds null; any other value is converted to
        // bool.
        bool? Flag(string key) => row.GetValueOrDefault(key) switch { null => null, var value => Convert.ToBoolean(value) };
    }
}
internal sealed class CustomerCurrencyTotalsService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, CustomerCurrencyTotalsStore store)
{
    private readonly FormMenu menu = menu; private readonly ErpIdentityService identities = identities; private readonly ErpDatabaseSettings settings = settings; private readonly Microsoft.Extensions.Configuration.IConfiguration configuration = configuration; private readonly CustomerCurrencyTotalsStore store = store;
    /// <summary>
    /// Demo mode applies when no database is configured or when Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct); var user = menu.AktifKullanici; var access = await identities.CustomersAsync(user, menu.SirketNo, ct, "4-2-24");
        using var connection = menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct);
        var hidden = await SqlRowReader.Read(connection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@user", settings.CommandTimeoutSeconds, ct, ("@user", user.Id));
        // Exactly one user row is required. Admins pass whatever the flag says; any other user
        // with the flag set to true is denied.
        if (hidden.Count != 1 || (!user.Admin && hidden[0].GetValueOrDefault("hidden") is true)) throw new ErpAccessDeniedException();
        // The scope is capped: 501 codes or 501 departments fail with 403.
        if (access.Codes.Count > 500 || access.Departments.Count > 500) throw new Allevik.Platform.Application.CardRuleException("Yetki kapsamı sınırı aşıldı.", 403);
        return access;
    }
    internal async Task<object> Options(CancellationToken ct)
    {
        // In demo mode the access check is skipped. The default range runs from January 1 five
        // years back to December 31 of the current year.
        if (!Demo) await Access(ct); var today = DateTime.Today;
        // In demo mode every capability is false, and the && skips the permission queries.
        return new { demo = Demo, defaultStart = new DateTime(today.Year - 5, 1, 1), defaultEnd = new DateTime(today.Year, 12, 31), canIncludeSalesInvoices = !Demo && await menu.FiiliGercekBelgeYapisiAsync(ct), canReportCustomerBalance = !Demo && await identities.CanReadCustomerMovementsAsync(menu.AktifKullanici, ct), canOpenCustomerCard = !Demo && await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "13-2-2") };
    }
    internal async Task<object> Report(Allevik.Platform.Application.CustomerCurrencyTotalsFilter f, CancellationToken ct)
    {
        Allevik.Platform.Application.CustomerCurrencyTotalsRules.Validate(f); if (Demo) throw new Allevik.Platform.Application.CardRuleException("Örnek ortamda gerçek cari döviz toplamları üretilmez.", 409);
        // If the actual-document structure is not available, Hidden is forced to "all" whatever
        // the caller sent.
        var access = await Access(ct); var actual = await menu.FiiliGercekBelgeYapisiAsync(ct); if (!actual) f = f with { Hidden = "all" };
        return await store.Report(f, access, ct);
    }
}
internal static class CustomerCurrencyTotalsEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-currency-totals/options", (CustomerCurrencyTotalsService s, CancellationToken ct) => Result(() => s.Options(ct)));
        app.MapPost("/api/customer-currency-totals/report", (Allevik.Platform.Application.CustomerCurrencyTotalsFilter input, CustomerCurrencyTotalsService s, CancellationToken ct) => Result(() => s.Report(input, ct)));
    }
    /// <summary>
    /// ArgumentException maps to 400 and CardRuleException to its own status. Access denial maps to
    /// 403, a missing company to 409 and SQL errors to 503. Any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ArgumentException x) { return Results.BadRequest(new { message = x.Message }); } catch (Allevik.Platform.Application.CardRuleException x) { return Results.Problem(statusCode: x.Status, detail: x.Message); } catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Cari döviz toplamları veya tutarsal alanlar için yetkiniz bulunmuyor."); } catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); } catch (SqlException x) { return Results.Problem(statusCode: 503, detail: $"Cari döviz toplamları okunamadı (SQL {x.Number}). Kısmi rapor üretilmedi."); } }
}

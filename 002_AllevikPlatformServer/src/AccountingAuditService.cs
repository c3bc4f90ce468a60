using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The read check, session scope, wire form and error mapping shared by the audit-style screens
/// (free reports, e-mail engine, service contracts, consignment differences, merch).
/// </summary>
internal sealed class AccountingAuditService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>Demo mode applies when the database is not configured or Platform:ForceDemo is true.</summary>
    internal bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The user must use the company and read the program. With requireAmounts, a non-admin whose
    /// price and amount fields are closed is denied. Hidden is true for admins and users with the
    /// hidden-document right.
    /// </summary>
    internal async Task<(BankContext Context, bool Hidden)> Access(string program, CancellationToken ct, bool requireAmounts = false)
    {
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (requireAmounts && !user.Admin && flags.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        return (new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access), user.Admin || flags.GetValueOrDefault("GizliBelgeKullanimi") is true);
    }

    /// <summary>The user and company a screen was opened under, sent back on writes.</summary>
    internal static string Scope(BankContext context) => $"{context.UserId}:{context.Company}:{context.CompanyId}";

    /// <summary>Decimals travel as invariant strings, so 1234.5m becomes "1234.5".</summary>
    internal static Dictionary<string, object?> Wire(Dictionary<string, object?> row) => row.ToDictionary(p => p.Key, p => Wire(p.Value));

    internal static List<Dictionary<string, object?>> Wire(IEnumerable<Dictionary<string, object?>> rows) => rows.Select(Wire).ToList();

    internal static List<object?[]> Wire(IEnumerable<object?[]> rows) => rows.Select(r => r.Select(Wire).ToArray()).ToList();

    private static object? Wire(object? value) => value is decimal n ? n.ToString(CultureInfo.InvariantCulture) : value;

    /// <summary>
    /// IResult values pass through, others are wrapped in 200. Argument errors give 400, rule
    /// errors their own status, denied rights 403, a missing company 409 and SQL errors 503 with
    /// only the error number. Any other exception propagates.
    /// </summary>
    internal static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try { var value = await action(); return value as IResult ?? Results.Ok(value); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Bu işlem için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(title: $"İşlem tamamlanamadı (SQL {e.Number}).", statusCode: 503); }
    }
}

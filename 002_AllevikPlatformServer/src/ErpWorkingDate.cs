/*
 * Keeps a working date for each active user and company pair in the HTTP session, stored as a
 * round-trip "O" string, and falls back to the current Turkey time when no valid value is stored.
 * Read and Save first await the menu's load and then build the session key from the active user
 * and company ids. Save checks the scope the client sent and the year range, then writes or
 * removes the value and reads it back. The two endpoints wrap these calls so that the known
 * exceptions become 403, 409 or 400 responses. Resolve does the same lookup for callers that
 * already hold a session and both ids.
 */
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

/// <summary>
/// Çalışma Tarihi değerini etkin kullanıcı-firma kapsamında oturum içinde taşır.
/// Değer yoksa ya da kaldırılmışsa Türkiye saatine göre o anki zamana döner.
/// </summary>
internal sealed class ErpWorkingDate(FormMenu menu, IHttpContextAccessor accessor)
{
    private readonly FormMenu _menu = menu;
    private readonly IHttpContextAccessor _accessor = accessor;

    // Sunucunun UTC/yerel saati yerine Türkiye takvim gününü üretir.
    internal static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));

    /// <summary>
    /// Returns Now unless both ids are present and the session holds a value in the "O" format; the
    /// key must match the Key property, e.g. user 5 and company 2 give "ErpWorkingDate:5:2".
    /// </summary>
    internal static DateTime Resolve(ISession session, int? user, int? company)
        => user is int u && company is int c && DateTime.TryParseExact(
            session.GetString($"ErpWorkingDate:{u}:{c}"), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value : Now;

    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}";
    private string Key => $"ErpWorkingDate:{Scope}";
    /// <summary>
    /// With no current request there is no session, so this counts as denied, which Result turns
    /// into 403.
    /// </summary>
    private HttpContext Context => _accessor.HttpContext ?? throw new ErpAccessDeniedException();

    internal async Task<ErpWorkingDateSnapshot> Read(CancellationToken ct)
    {
        await _menu.YukleAsync(ct);
        var value = Context.Session.GetString(Key);
        return DateTime.TryParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? new(Scope, true, date)
            : new(Scope, false, Now);
    }

    internal async Task<ErpWorkingDateSnapshot> Save(ErpWorkingDateSave input, CancellationToken ct)
    {
        await _menu.YukleAsync(ct);
        // A scope sent by the client that differs from the active user and company, as after a
        // company switch, is refused.
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        // SQL datetime aralığı dışındaki değer sistem genelinde parametre
        // casting hatasına dönüşürdü, ayar daha girişte reddedilir.
        if (input.Enabled && (input.Date.Year < 1753 || input.Date.Year >= 9999))
            throw new ArgumentException("Çalışma tarihi geçersiz.");
        // Disabling removes the key, so Read and Resolve go back to Now.
        if (input.Enabled) Context.Session.SetString(Key, input.Date.ToString("O", CultureInfo.InvariantCulture));
        else Context.Session.Remove(Key);
        // Reading back returns the saved state in the same snapshot shape as the GET endpoint.
        return await Read(ct);
    }

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/working-date", async (ErpWorkingDate s, CancellationToken ct) =>
            await Result(() => s.Read(ct)));
        app.MapPost("/api/working-date", async (ErpWorkingDateSave input, ErpWorkingDate s, CancellationToken ct) =>
            await Result(() => s.Save(input, ct)));
    }

    /// <summary>
    /// Only the three listed exception types become responses; any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<ErpWorkingDateSnapshot>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Çalışma tarihi oturumuna erişiminiz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
    }

}

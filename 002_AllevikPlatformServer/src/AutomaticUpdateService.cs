/*
 * Serves the HTTP endpoints that manage automatic and manual updates: reading and saving the
 * update policy, run history and detail, admin login notices, retries, and the manual start,
 * cancel and logout flow. Admin calls first run Demand, which loads the menu and requires an admin
 * user. Calls that change state also compare the client's Scope string with the current one, so a
 * request made from a different user or company session is refused. Company readiness comes from
 * Choices, which opens each company database and checks its work calendars for today in Istanbul
 * time; Open, Save and RequestManual all build on it. Map registers the routes and wraps each call
 * in Result, which turns known exceptions into problem responses.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Per-request service: it depends on the menu's loaded user and company, so each method reads the
/// session afresh through Demand or YukleAsync.
/// </summary>
internal sealed class AutomaticUpdateService(FormMenu menu, ErpDatabaseSettings settings, SqlCompanyCatalog companies, AutomaticUpdateStore store)
{
    internal const string Code = "99-022";

    /// <summary>
    /// Loads the menu before checking it; the null-safe comparison with true treats both a missing
    /// user and a non-admin user as denied, and Result maps that to 403.
    /// </summary>
    async Task Demand(CancellationToken ct)
    { await menu.YukleAsync(ct); if (menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Identifies the session as user id and company id, so user 7 in company 3 gives "7:3"; it is
    /// only read after Demand has loaded the menu.
    /// </summary>
    string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";
    /// <summary>
    /// Returns the names of admins whose stored address ReportMailTransport.Parse rejects with
    /// ArgumentException; a null address is parsed as an empty string and a null name is reported
    /// as "Admin".
    /// </summary>
    async Task<string[]> MailWarnings(CancellationToken ct)
    { var warnings = new List<string>(); foreach (var row in await store.Read("SELECT AdiSoyadi,Email FROM dbo.Kullanicilar WHERE AdminYetki=1", ct)) { try { ReportMailTransport.Parse(Convert.ToString(row["Email"]) ?? ""); } catch (ArgumentException) { warnings.Add(Convert.ToString(row["AdiSoyadi"]) ?? "Admin"); } } return warnings.ToArray(); }

    /// <summary>
    /// Static so it can run without a user session; it returns the ids of companies that have an
    /// active calendar valid today with some hours. Each SQL step goes through the diagnostics
    /// wrapper tagged with scope, operation and company id. Nothing is caught here, so an error for
    /// any one company propagates and ends the scan.
    /// </summary>
    internal static async Task<int[]> Scheduled(ErpDatabaseSettings settings, SqlCompanyCatalog companies, CancellationToken ct)
    {
        var ids = new List<int>();
        // The date is taken in Istanbul time, so "today" changes at Istanbul midnight; 22:30 UTC
        // already falls on the next Istanbul day.
        var today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").Date;
        foreach (var company in await AutomaticUpdateSqlDiagnostics.Run(UpdateSqlScope.SystemDb, UpdateSqlOperation.CompanyList, null, () => companies.ListAsync(ct)))
        {
            var resolved = await AutomaticUpdateSqlDiagnostics.Run(UpdateSqlScope.SystemDb, UpdateSqlOperation.CompanyResolve, company.Id, () => companies.ResolveAsync(company.Id, ct));
            using var c = new Microsoft.Data.SqlClient.SqlConnection(resolved.ConnectionString);
            await AutomaticUpdateSqlDiagnostics.Open(c, UpdateSqlScope.CompanyDb, company.Id, ct);
            // A calendar counts when it is active, today lies in its validity range (inclusive,
            // open-ended when the end is null), and it has weekly hours or an exception that is
            // not closed and has hours.
            var rows = await AutomaticUpdateSqlDiagnostics.Run(UpdateSqlScope.CompanyDb, UpdateSqlOperation.CalendarRead, company.Id, () => SqlRowReader.Read(c, null,
                "SELECT TOP(1) t.Id FROM dbo.IsletmeCalismaTakvimi t WHERE t.SirketKodu=@company AND t.Aktif=1 AND t.GecerlilikBaslangici<=@today AND (t.GecerlilikBitisi IS NULL OR t.GecerlilikBitisi>=@today) AND (EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiSaat s WHERE s.TakvimId=t.Id) OR EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiIstisna e JOIN dbo.IsletmeCalismaTakvimiIstisnaSaat s ON s.IstisnaId=e.Id WHERE e.TakvimId=t.Id AND e.Kapali=0))",
                settings.CommandTimeoutSeconds, ct, ("@company", resolved.Code), ("@today", today)));
            // TOP(1) means rows holds zero or one row, so any row marks the company as scheduled.
            if (rows.Count > 0) ids.Add(company.Id);
        }
        return [.. ids];
    }
    /// <summary>
    /// Lists every company with all its calendars, active or not, and catches errors per company,
    /// so one unreachable database yields an entry marked unavailable instead of failing the whole
    /// list.
    /// </summary>
    internal async Task<UpdateCompanyCalendarChoice[]> Choices(CancellationToken ct)
    {
        var list = new List<UpdateCompanyCalendarChoice>();
        foreach (var company in await companies.ListAsync(ct))
        {
            try
            {
                var resolved = await companies.ResolveAsync(company.Id, ct);
                using var c = new SqlConnection(resolved.ConnectionString);
                await c.OpenAsync(ct);
                // hasHours applies the same validity and hours rules as Scheduled but ignores
                // Aktif; callers combine it with the separate active column.
                var rows = await SqlRowReader.Read(c, null,
                "SELECT t.Id id,t.Kod code,t.Ad name,t.Aktif active,CAST(CASE WHEN t.GecerlilikBaslangici<=@today AND (t.GecerlilikBitisi IS NULL OR t.GecerlilikBitisi>=@today) AND (EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiSaat s WHERE s.TakvimId=t.Id) OR EXISTS(SELECT 1 FROM dbo.IsletmeCalismaTakvimiIstisna e JOIN dbo.IsletmeCalismaTakvimiIstisnaSaat es ON es.IstisnaId=e.Id WHERE e.TakvimId=t.Id AND e.Kapali=0)) THEN 1 ELSE 0 END AS bit) hasHours FROM dbo.IsletmeCalismaTakvimi t WHERE t.SirketKodu=@company ORDER BY t.Kod",
                settings.CommandTimeoutSeconds, ct, ("@company", resolved.Code),
                ("@today", TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").Date));
                list.Add(new(company.Id, company.Code, company.Name, company.Year, rows.ToArray(), true, null, true));
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) { list.Add(new(company.Id, company.Code, company.Name, company.Year, [], false, ex.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Şirket veritabanına erişilemiyor. SQL hata kodu: " + ex.Number, ex.Number is 207 or 208)); }
            catch (InvalidOperationException) { list.Add(new(company.Id, company.Code, company.Name, company.Year, [], false, "Şirketin veritabanı bağlantı tanımını kontrol ediniz.", false)); }
        }
        return [.. list];
    }
    /// <summary>
    /// Builds the admin page model in one response: scope, policy and state, company choices,
    /// preselected ids, mail warnings, agent health, recent runs and mail log.
    /// </summary>
    internal async Task<object> Open(CancellationToken ct)
    {
        await Demand(ct);
        var state = await store.Policy(ct);
        var choices = await Choices(ct);
        // defaultIds uses the same rule as Save's active list: reachable companies with at least
        // one calendar that is both active and has hours. The response holds the last 30 runs and
        // the last 100 mail rows, newest first.
        return new { scope = Scope, policy = state.Policy, state = state.State, companies = choices, defaultIds = choices.Where(c => c.Available && c.Calendars.Any(t => Convert.ToBoolean(t["active"]) && Convert.ToBoolean(t["hasHours"]))).Select(c => c.Id).ToArray(), mailWarnings = await MailWarnings(ct), health = await store.Read("SELECT LastAgentAt,LastCheckedAt,NextCheckAt,LastAgentError FROM dbo.WebUpdatePolicy WHERE Id=1", ct), runs = await store.Read("SELECT TOP(30) Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message,BackupInfo FROM dbo.WebUpdateRun ORDER BY StartedAt DESC", ct), mail = await store.Read("SELECT TOP(100) RunId,Recipient,Status,Attempts,SentAt,LastError FROM dbo.WebUpdateMail ORDER BY Id DESC", ct) };
    }
    internal async Task<object> History(string from, string to, string status, CancellationToken ct)
    {
        await Demand(ct);
        // Both dates must be exact yyyy-MM-dd and in order. The maximum date is refused because
        // the end is moved one day forward below, which would overflow.
        if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", out var start) || !DateOnly.TryParseExact(to, "yyyy-MM-dd", out var end) || end < start || end == DateOnly.MaxValue) throw new CardRuleException("Geçerli tarih aralığı seçiniz.", 400);
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        // Turns inclusive Istanbul days into a half-open UTC range; picking the same day for both
        // covers 21:00 UTC of the previous day up to 21:00 UTC of that day. An empty status
        // matches every status.
        var rows = await store.Read("SELECT Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message FROM dbo.WebUpdateRun WHERE StartedAt>=@from AND StartedAt<@to AND (@status='' OR Status=@status) ORDER BY StartedAt DESC", ct, ("@from", TimeZoneInfo.ConvertTimeToUtc(start.ToDateTime(TimeOnly.MinValue), zone)), ("@to", TimeZoneInfo.ConvertTimeToUtc(end.AddDays(1).ToDateTime(TimeOnly.MinValue), zone)), ("@status", status ?? ""));
        return new { records = rows };
    }
    internal async Task<object> Detail(Guid id, CancellationToken ct)
    {
        await Demand(ct);
        var rows = await store.Read("SELECT Id,Version,Status,StartedAt,UpdatedAt,FinishedAt,Message,BackupInfo,StepLog,AuthorizedBy FROM dbo.WebUpdateRun WHERE Id=@id", ct, ("@id", id));
        // Anything other than exactly one row is reported as not found with 404.
        if (rows.Count != 1) throw new CardRuleException("Güncelleme kaydı bulunamadı.", 404);
        var mail = await store.Read("SELECT Recipient,Status,Attempts,SentAt,LastError FROM dbo.WebUpdateMail WHERE RunId=@id ORDER BY Id", ct, ("@id", id));
        return new { record = rows[0], mail };
    }
    internal async Task<object> LoginNotice(CancellationToken ct)
    {
        await Demand(ct);
        // Only the single latest succeeded run is considered; if the current user's id already
        // appears in its AdminAcknowledgements JSON array, nothing is returned, even when older
        // runs were never acknowledged. Entries that are not integers are skipped by TRY_CONVERT.
        var rows = await store.Read("SELECT Id,Version,FinishedAt,Message FROM (SELECT TOP(1) Id,Version,FinishedAt,Message,AdminAcknowledgements FROM dbo.WebUpdateRun WHERE Status='Succeeded' AND FinishedAt IS NOT NULL ORDER BY FinishedAt DESC,StartedAt DESC,Id DESC) r WHERE NOT EXISTS(SELECT 1 FROM OPENJSON(r.AdminAcknowledgements) a WHERE TRY_CONVERT(int,a.value)=@user)", ct, ("@user", menu.AktifKullanici!.Id));
        return new { scope = Scope, notice = rows.SingleOrDefault() };
    }
    internal async Task<object> AcknowledgeNotice(AutomaticUpdateRetry input, CancellationToken ct)
    {
        await Demand(ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
        // The NOT EXISTS guard makes a repeated acknowledgement a no-op. An id that is unknown or
        // not a finished succeeded run updates nothing, and the call still returns ok.
        await store.Execute("UPDATE dbo.WebUpdateRun SET AdminAcknowledgements=JSON_MODIFY(AdminAcknowledgements,'append $',@user) WHERE Id=@id AND Status='Succeeded' AND FinishedAt IS NOT NULL AND NOT EXISTS(SELECT 1 FROM OPENJSON(AdminAcknowledgements) a WHERE TRY_CONVERT(int,a.value)=@user)", ct, ("@id", input.RunId), ("@user", menu.AktifKullanici!.Id));
        return new { ok = true };
    }
    internal async Task<object> Save(AutomaticUpdatePolicySave input, CancellationToken ct)
    {
        await Demand(ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
        if (input.Policy is null) throw new ArgumentException("Güncelleme ayarları geçersiz.");
        var all = await companies.ListAsync(ct);
        var choices = await Choices(ct);
        var unavailable = choices.Where(c => !c.Available).ToArray();
        // Enabling is refused while any company could not be checked, and the message lists the
        // codes of those companies.
        if (input.Policy.Enabled && unavailable.Length > 0) throw new CardRuleException("Çalışma saatleri doğrulanamayan şirketler var: " + string.Join(", ", unavailable.Select(c => c.Code)) + ". Bağlantıları düzeltmeden otomatik güncelleme etkinleştirilemez.", 409);
        var active = choices.Where(c => c.Available && c.Calendars.Any(t => Convert.ToBoolean(t["active"]) && Convert.ToBoolean(t["hasHours"]))).Select(c => c.Id).ToArray();
        // Validation receives all company ids and the ids of companies with an active calendar
        // that has hours.
        AutomaticUpdatePolicyRules.Validate(input.Policy, all.Select(c => c.Id), active);
        var old = (await store.Policy(ct)).Policy;
        foreach (var binding in input.Policy.Calendars)
        {
            // Single expects exactly one choice for the bound company id.
            var company = choices.Single(c => c.Id == binding.CompanyId);
            if (!company.Available)
            {
                // For an unreachable company a binding is only kept when the policy is being
                // disabled and an equal binding was already stored; new or changed bindings cannot
                // be verified.
                if (input.Policy.Enabled || !old.Calendars.Contains(binding)) throw new CardRuleException("Erişilemeyen şirket için yeni takvim seçimi doğrulanamaz: " + company.Code, 409);
                continue;
            }
            var resolved = await companies.ResolveAsync(binding.CompanyId, ct);
            using var c = new SqlConnection(resolved.ConnectionString);
            await c.OpenAsync(ct);
            // Opens the bound calendar through the company's own database; Item1 is what HasHours
            // checks.
            var calendar = await new BusinessHoursStore(c, settings.CommandTimeoutSeconds, resolved.Code).Open(binding.CalendarId, null, ct);
            // When enabling, every bound calendar must have hours on the current Istanbul date.
            if (input.Policy.Enabled && !AutomaticUpdateSchedule.HasHours(calendar.Item1, DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").Date))) throw new CardRuleException("Güncelleme için bütün şirketlerin etkin takvimleri seçilmelidir.", 400);
        }
        // The saving admin's id and display name go to the store with the input.
        await store.Save(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct); return new { ok = true };
    }
    /// <summary>
    /// Each handler gets the service from dependency injection per request; a missing status query
    /// value becomes an empty string, which History treats as no filter.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        MapManual(app);
        app.MapGet("/api/automatic-updates/login-notice", async (AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.LoginNotice(ct)));
        app.MapPost("/api/automatic-updates/acknowledge-notice", async (AutomaticUpdateRetry input, AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.AcknowledgeNotice(input, ct)));
        app.MapGet("/api/automatic-updates/history", async (string from, string to, string? status, AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.History(from, to, status ?? "", ct)));
        app.MapGet("/api/automatic-updates/runs/{id:guid}", async (Guid id, AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.Detail(id, ct)));
        app.MapGet("/api/automatic-updates", async (AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.Open(ct)));
        app.MapPost("/api/automatic-updates/save", async (AutomaticUpdatePolicySave input, AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.Save(input, ct)));
        app.MapPost("/api/automatic-updates/retry", async (AutomaticUpdateRetry input, AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.Retry(input, false, ct)));
        app.MapPost("/api/automatic-updates/retry-mail", async (AutomaticUpdateRetry input, AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.Retry(input, true, ct)));
    }
    /// <summary>
    /// The mail flag selects which retry the store performs for the run: false for the route ending
    /// in retry, true for retry-mail.
    /// </summary>
    internal async Task<object> Retry(AutomaticUpdateRetry input, bool mail, CancellationToken ct)
    { await Demand(ct); if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409); await store.Retry(input.RunId, mail, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct); return new { ok = true }; }
    /// <summary>
    /// Catch order matters: session and rule exceptions come first, then argument, cryptography and
    /// format errors become 400 (only ArgumentException shows its own message), and SQL errors
    /// become 409. Error 4060, a database that cannot be opened, gets a connection hint. Other
    /// exceptions are not caught here.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Otomatik güncelleme yönetimi yalnız admin kullanıcılar içindir."); } catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); } catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); } catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException) { return Results.Problem(statusCode: 400, detail: ex is ArgumentException ? ex.Message : "Açık imza anahtarı veya veri biçimi geçersiz."); } catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(statusCode: 409, detail: ex.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : ex.Number == 4060 ? "İstenen veritabanı açılamadı. Şirket bağlantı tanımını ve SQL erişimini kontrol ediniz. SQL hata kodu: 4060" : "Güncelleme verilerine erişilemedi. SQL hata kodu: " + ex.Number); } }
    internal async Task<object> RequestManual(AutomaticUpdateManualStart input, CancellationToken ct)
    {
        await Demand(ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
        // A copy of the stored policy with Enabled forced off is validated, so the calendar checks
        // that apply to an enabled policy are not required for a manual start.
        var policy = (await store.Policy(ct)).Policy with { Enabled = false };
        var companyList = await companies.ListAsync(ct);
        AutomaticUpdatePolicyRules.Validate(policy, companyList.Select(c => c.Id));
        // A manual run needs a manifest URL, a public signing key and a company whose SMTP
        // settings send notifications.
        if (policy.ManifestUrl.Length == 0 || policy.PublicKeyPem.Length == 0 || policy.NotificationCompanyId is null) throw new CardRuleException("Güncelleme adresi, açık imza anahtarı ve SMTP şirketini tanımlayınız.", 400);
        var choices = await Choices(ct);
        // ConnectionAvailable is checked rather than Available, because the manual run backs up
        // every company database and only needs to reach it.
        var unavailable = choices.Where(c => !c.ConnectionAvailable).ToArray();
        if (unavailable.Length > 0) throw new CardRuleException("Kurulumda yedeklenecek şirket veritabanlarına erişilemiyor: " + string.Join(", ", unavailable.Select(c => c.Code)) + ". Önce şirket bağlantılarını düzeltiniz.", 409);
        // The store records the request with the version and the requesting admin, and returns the
        // new run id.
        var id = await store.RequestManual(input.Version, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
        return new { ok = true, runId = id };
    }
    internal async Task<object> CancelManual(AutomaticUpdateRetry input, CancellationToken ct)
    { await Demand(ct); if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409); await store.CancelManual(input.RunId, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct); return new { ok = true }; }
    internal async Task<object> ManualState(CancellationToken ct)
    { await Demand(ct); var pending = await store.PendingManual(ct); return new { pending, activeSessions = await store.ActiveSessions(ct) }; }
    /// <summary>
    /// Open to any logged-in user, not only admins, so every session can show the logout warning.
    /// </summary>
    internal async Task<object> MaintenanceNotice(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici is null) throw new ErpAccessDeniedException();
        var pending = await store.PendingManual(ct);
        // A notice is only produced while the pending manual run is waiting for users to log out.
        if (pending is null || !Equals(pending["Status"], "WaitingForLogout")) return new { notice = (object?)null };
        using var snapshot = JsonDocument.Parse((string)pending["PolicySnapshot"]!);
        // The deadline comes from the run's policy snapshot; when it is missing or not a valid
        // timestamp it stays null and the message asks for a check of the standalone updater
        // version.
        DateTimeOffset? deadline = snapshot.RootElement.TryGetProperty("logoutDeadlineUtc", out var value) && value.TryGetDateTimeOffset(out var dt) ? dt : null;
        // serverTimeUtc is returned with the deadline so the client can measure the time left
        // against the server clock.
        return new { notice = new { runId = pending["Id"], version = pending["Version"], serverTimeUtc = DateTimeOffset.UtcNow, logoutDeadlineUtc = deadline, message = deadline is null ? "Güncelleme için kullanıcı çıkışı bekleniyor; bağımsız güncelleyici sürümünü kontrol ediniz." : "Güncelleme yapılacak. Uyarıdan 5 dakika sonra admin ve kilitli kullanıcılar dahil tüm oturumlar otomatik kapatılacak. Kaydedilmemiş değişiklikler kaybolabilir; çalışmalarınızı kaydediniz." } };
    }
    /// <summary>
    /// Any logged-in user may call this; ok is false when no manual run is pending, otherwise it is
    /// whatever the store reports for expiring sessions of that run.
    /// </summary>
    internal async Task<object> ExpireSessions(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici is null) throw new ErpAccessDeniedException();
        var pending = await store.PendingManual(ct);
        return new { ok = pending is not null && await store.ExpireManualSessions((Guid)pending["Id"]!, ct) };
    }
    static void MapManual(WebApplication app)
    {
        // The health status route skips Result and Demand and reads the public status straight
        // from the store.
        app.MapGet("/health/update-status", async (AutomaticUpdateStore store, CancellationToken ct) => Results.Ok(await AutomaticUpdatePublicStatus.Read(store, ct)));
        app.MapPost("/api/automatic-updates/start", async (AutomaticUpdateManualStart input, AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.RequestManual(input, ct)));
        app.MapPost("/api/automatic-updates/cancel", async (AutomaticUpdateRetry input, AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.CancelManual(input, ct)));
        app.MapGet("/api/automatic-updates/manual-state", async (AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.ManualState(ct)));
        app.MapPost("/api/auth/update-expire", async (AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.ExpireSessions(ct)));
        app.MapGet("/api/auth/update-notice", async (AutomaticUpdateService s, CancellationToken ct) => await Result(() => s.MaintenanceNotice(ct)));
    }
}

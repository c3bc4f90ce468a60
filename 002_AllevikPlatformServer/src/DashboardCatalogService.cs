using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>A dashboard design to save: Id 0 adds one under FolderId; an existing one gives back the version it was read with.</summary>
internal sealed record DashboardLayoutSave(int Id, int? FolderId, string? Name, string? Version, string? Xml);

/// <summary>A design session's draft to save over its dashboard, read with the given version.</summary>
internal sealed record DashboardSessionSave(Guid SessionId, string? Version);

/// <summary>
/// The dashboard catalog (tree, links, home widget, commands, design saves) and its runtime
/// sessions (kind "dashboard-{id}"). Each call checks the active user and company as RuntimeScope
/// does and runs the store on the system connection, where RuntimeScope reads it; the store keeps
/// its own transaction for changes.
/// </summary>
internal sealed class DashboardCatalogService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/dashboards", (DashboardCatalogService s, CancellationToken ct) => Result(() => s.Use((store, scope) => store.List(scope, ct), ct)));
        app.MapGet("/api/dashboards/{id:int}", (int id, DashboardCatalogService s, CancellationToken ct) => Result(() => s.Use((store, scope) => store.Detail(id, scope, ct), ct)));
        app.MapGet("/api/dashboards/options", (DashboardCatalogService s, CancellationToken ct) => Result(() => s.Use((store, _) => store.Options(ct), ct)));
        app.MapGet("/api/dashboards/links", (bool? tv, DashboardCatalogService s, CancellationToken ct) => Result(() => s.Use((store, _) => store.Links(tv ?? false, ct), ct)));
        app.MapGet("/api/dashboards/widget", (DashboardCatalogService s, CancellationToken ct) => Result(() => s.Use((store, _) => store.Widget(ct), ct)));
        app.MapGet("/api/dashboards/widget/revision", (DashboardCatalogService s, CancellationToken ct) => Result(() => s.Use(async (store, _) => (object)new { revision = await store.WidgetRevision(ct) }, ct)));
        app.MapPost("/api/dashboards/change", (DashboardCatalogChange input, DashboardCatalogService s, CancellationToken ct) => Result(() => s.Use((store, _) => store.Change(input, ct), ct)));
        app.MapPost("/api/dashboards/layout", (DashboardLayoutSave input, DashboardCatalogService s, CancellationToken ct) => Result(() =>
        {
            var xml = DashboardCatalogEditing.Xml(input.Xml);
            return s.Use((store, _) => store.SaveLayout(input.Id, input.FolderId, input.Name ?? "", input.Version ?? "", xml, ct), ct);
        }));
        app.MapPost("/api/dashboards/{id:int}/open", (int id, bool? design, DashboardCatalogService s, WebReportDesignerHost host, CancellationToken ct) =>
            Result(() => s.Open(id, design ?? false, host, ct)));
        app.MapPost("/api/dashboards/{id:int}/save", (int id, DashboardSessionSave input, DashboardCatalogService s, WebReportDesignerHost host, CancellationToken ct) =>
            Result(() => s.Save(id, input, host, ct)));
    }

    /// <summary>
    /// Opens a dashboard the user may see in the designer site's Dashboard.aspx as a "dashboard-{id}"
    /// session: its design as layout.repx, its name in dashboard-scope.json and the company
    /// connection for its data sources. It is read-only unless opened for design, which the store
    /// allows on every dashboard it lets the user see.
    /// </summary>
    internal Task<object> Open(int id, bool design, WebReportDesignerHost host, CancellationToken ct) =>
        Use(async (store, _) => { await using var company = menu.SirketBaglantisiOlustur(); return await Session(host, menu.AktifKullanici!.Id, menu.AktifSirket!.Id, menu.SirketNo!, id, await store.Record(id, false, ct), ct, design, company.ConnectionString); }, ct);

    /// <summary>
    /// The session over a dashboard row (Adi, version, Report) read for the user. The connection
    /// string goes to dashboard-connection.bin DPAPI-protected with the session id, in the machine
    /// scope the site reads beside the IIS gateway.bin; off Windows there is no DPAPI and no file.
    /// </summary>
    internal static async Task<object> Session(WebReportDesignerHost host, int userId, int companyId, string company, int id, Dictionary<string, object?> row, CancellationToken ct, bool editable = false, string? connection = null)
    {
        var xml = row["Report"] as byte[] is { Length: > 0 } bytes ? bytes : throw new CardRuleException("Dashboard içeriği bulunamadı.");
        var session = await host.Create(userId, companyId, company, "dashboard-" + id, Convert.ToString(row["version"])!, xml, null, ct, id);
        await File.WriteAllTextAsync(Path.Combine(session.Directory, "dashboard-scope.json"), JsonSerializer.Serialize(new { name = row["Adi"], editable }), ct);
        if (connection is not null && OperatingSystem.IsWindows())
            await File.WriteAllBytesAsync(Path.Combine(session.Directory, "dashboard-connection.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(connection), Encoding.UTF8.GetBytes(session.Id.ToString("N")), DataProtectionScope.LocalMachine), ct);
        return new { sessionId = session.Id, url = $"/api/report-designer/{session.Id}/Dashboard.aspx", expiresAt = session.ExpiresAt };
    }

    /// <summary>
    /// Saves a design session's draft over its dashboard through the store's SaveLayout (which reads
    /// the row for change with the user's grant and the version given).
    /// </summary>
    internal Task<object> Save(int id, DashboardSessionSave input, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock(input.SessionId, async () =>
    {
        var session = await RuntimeScope(input.SessionId, host, ct);
        if (session.Kind != "dashboard-" + id) throw new ErpAccessDeniedException();
        var xml = await Draft(session, ct);
        return await Use((store, _) => store.SaveLayout(id, null, "", input.Version ?? "", xml, ct), ct);
    }, ct);

    /// <summary>The draft the site's ScopedDashboardStorage saved (dashboard-draft.xml), as a dashboard definition.</summary>
    internal static async Task<byte[]> Draft(WebReportDesignSession session, CancellationToken ct)
    {
        var path = Path.Combine(session.Directory, "dashboard-draft.xml");
        if (!File.Exists(path)) throw new CardRuleException("Tasarımı önce dashboard ekranında kaydedin.", 409);
        return DashboardCatalogEditing.Xml(await File.ReadAllTextAsync(path, ct));
    }

    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>The scope is the session's "userId:companyId", as the dashboard usage records it.</summary>
    async Task<object> Use(Func<DashboardCatalogStore, string, Task<object>> action, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await action(new DashboardCatalogStore(c, user, settings.CommandTimeoutSeconds), $"{user.Id}:{menu.AktifSirket.Id}");
    }

    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ArgumentException ex) { return Results.Problem(title: ex.Message, statusCode: 400); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Dashboard veya seçili işlem için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Dashboard işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı; kataloğu yenileyin.", statusCode: ex.Number is 1205 or 1222 ? 409 : 503); }
    }

    /// <summary>
    /// The session is served only to the user and company that opened it, and only while the
    /// dashboard it shows is still live and visible to that user.
    /// </summary>
    internal async Task<WebReportDesignSession> RuntimeScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!session.Kind.StartsWith("dashboard-", StringComparison.Ordinal) ||
            !int.TryParse(session.Kind["dashboard-".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var dashboard) ||
            session.UserId != user.Id || session.CompanyId != menu.AktifSirket?.Id || session.Company != menu.SirketNo ||
            !await identities.CanUseCompanyAsync(user, menu.SirketNo, ct))
            throw new ErpAccessDeniedException();
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // A missing, deleted or forbidden dashboard throws the access error.
        await new DashboardCatalogStore(c, user, settings.CommandTimeoutSeconds).Record(dashboard, false, ct);
        return session;
    }
}

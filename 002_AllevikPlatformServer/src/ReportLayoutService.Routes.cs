using System.Text;
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>A designer session to save, by its id.</summary>
internal sealed record ReportLayoutDesignerSave(Guid SessionId);

/// <summary>
/// The layout-designer routes: the report's web layouts, their changes, ERP layout deletes,
/// exports and the designer sessions of kind "layout". Every step needs the user's right on
/// "Dizayn Yönetimi" (program 99-013) in the selected company.
/// </summary>
internal sealed partial class ReportLayoutService(FormMenu menu, ErpIdentityService identities, ReportLayoutStore store, IReportRenderer renderer, ReportSnapshotReader snapshots)
{
    private const string DesignProgram = "99-013";

    internal async Task Demand(string operation, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, operation, ct, DesignProgram))
            throw new ErpAccessDeniedException();
    }

    /// <summary>A report mode is a positive module and type; it need not have catalog data yet.</summary>
    internal static void ValidateMode(int module, int type)
    {
        if (module is <= 0 or > 999 || type is <= 0 or > 9999) throw new ArgumentException("Rapor modu geçersiz.");
    }

    internal async Task<object> List(int module, int type, CancellationToken ct)
    {
        ValidateMode(module, type);
        await Demand("Oku", ct);
        return new { items = await store.List(module, type, ct) };
    }

    /// <summary>
    /// A new web layout: a copy of an ERP layout (converted by the report runtime), the XML sent, or
    /// the report's standard template.
    /// </summary>
    internal async Task<object> Create(ReportLayoutCreate input, CancellationToken ct)
    {
        ValidateMode(input.Module, input.Type);
        await Demand("Ekle", ct);
        ValidateMetadata(input.Name, input.Copies);
        var bytes = input.ErpId > 0 ? await NormalizeErpLayout(await store.ErpLayout(input.Module, input.Type, input.ErpId, ct), renderer, ct)
            : !string.IsNullOrWhiteSpace(input.Xml) ? ValidateLayout(Encoding.UTF8.GetBytes(input.Xml))
            : ValidateLayout(await renderer.Template(ReportDataCatalog.Mode(input.Module, input.Type).ReportClass, ct));
        var id = await store.Create(input, bytes, ct);
        return new { id, key = "web:" + id };
    }

    internal async Task<object> Change(int id, string operation, ReportLayoutChange input, CancellationToken ct)
    {
        if (operation is not ("metadata" or "delete")) throw new ArgumentException("Tasarım işlemi geçersiz.");
        await Demand(operation == "delete" ? "Cikar" : "Duzenle", ct);
        if (operation == "metadata") ValidateMetadata(input.Name, input.Copies);
        await store.Change(id, operation, input, ct);
        return new { ok = true };
    }

    internal async Task<object> DeleteErp(int id, int module, int type, ReportLayoutChange input, CancellationToken ct)
    {
        ValidateMode(module, type);
        await Demand("Cikar", ct);
        await store.DeleteErp(module, type, id, input.Version, ct);
        return new { ok = true };
    }

    internal async Task<byte[]> Export(int id, bool erp, int module, int type, CancellationToken ct)
    {
        ValidateMode(module, type);
        await Demand("Oku", ct);
        if (erp) return await store.ErpLayout(module, type, id, ct);
        var layout = await store.Read(id, ct);
        if (Convert.ToInt32(layout["module"]) != module || Convert.ToInt32(layout["type"]) != type) throw new ErpAccessDeniedException();
        return (byte[])layout["layout"]!;
    }

    /// <summary>Opens a web layout in the designer, at the revision read.</summary>
    internal async Task<object> Open(int id, WebReportDesignerHost host, CancellationToken ct)
    {
        await Demand("Duzenle", ct);
        var layout = await store.Read(id, ct);
        var bytes = ValidateLayout((byte[])layout["layout"]!);
        var session = await host.Create(menu.AktifKullanici!.Id, menu.AktifSirket!.Id, menu.SirketNo!, "layout", Convert.ToHexString((byte[])layout["revision"]!), bytes, null, ct, id);
        return new { sessionId = session.Id, url = $"/api/report-designer/{session.Id}/Default.aspx", expiresAt = session.ExpiresAt };
    }

    /// <summary>
    /// A "layout" session belongs to the user and company that opened it, and still needs the edit
    /// right. A session opened from a print (it carries its report scope) also needs the report's
    /// data scope to be unchanged.
    /// </summary>
    internal async Task<WebReportDesignSession> Scope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        if (session.Kind != "layout") throw new ErpAccessDeniedException();
        await Demand("Duzenle", ct);
        if (session.UserId != menu.AktifKullanici!.Id || session.CompanyId != menu.AktifSirket!.Id || session.Company != menu.SirketNo) throw new ErpAccessDeniedException();
        if (session.ReportScope is not null)
        {
            var filter = await Filter(session, ct) ?? throw new ErpAccessDeniedException();
            var scope = filter.Module == 34 ? snapshots.BudgetDesignerScope(filter, await snapshots.Read(filter, ct)) : await snapshots.ScopeKey(filter, ct);
            if (scope != session.ReportScope) throw new ErpAccessDeniedException();
        }
        return session;
    }

    private static async Task<ReportPrintFilter?> Filter(WebReportDesignSession session, CancellationToken ct)
    {
        var path = Path.Combine(session.Directory, "filter.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<ReportPrintFilter>(await File.ReadAllBytesAsync(path, ct)) : null;
    }

    /// <summary>
    /// Saves the session's draft (draft.repx, else the layout it opened with): an unsaved design
    /// becomes a new web layout, an ERP layout is written back while its bytes are unchanged, a web
    /// layout while its revision is the session's.
    /// </summary>
    internal Task<object> Save(ReportLayoutDesignerSave input, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock(input.SessionId, async () =>
    {
        var session = await Scope(input.SessionId, host, ct);
        var path = Path.Combine(session.Directory, "draft.repx");
        if (!File.Exists(path)) path = Path.Combine(session.Directory, "layout.repx");
        if (new FileInfo(path).Length is 0 or > 25_000_000) throw new ArgumentException("Tasarım boyutu geçersiz.");
        var bytes = ValidateLayout(await File.ReadAllBytesAsync(path, ct));
        var pending = Path.Combine(session.Directory, "pending.json");
        if (File.Exists(pending))
        {
            await Demand("Ekle", ct);
            var create = JsonSerializer.Deserialize<ReportLayoutCreate>(await File.ReadAllBytesAsync(pending, ct))!;
            var created = await store.Create(create, bytes, ct);
            File.Delete(pending);
            return new { success = true, key = "web:" + created };
        }
        using var scope = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "scope.json"), ct));
        if (scope.RootElement.TryGetProperty("erp", out var erp) && erp.GetBoolean())
        {
            var filter = await Filter(session, ct) ?? throw new ErpAccessDeniedException();
            await store.WriteErp(filter.Module, filter.Type, session.LayoutId, session.Version, bytes, ct);
            host.UpdateVersion(session.Id, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
            return new { success = true, key = "erp:" + session.LayoutId };
        }
        host.UpdateVersion(session.Id, await store.Write(session.LayoutId, session.Version, bytes, ct));
        return new { success = true, key = "web:" + session.LayoutId };
    }, ct);
}

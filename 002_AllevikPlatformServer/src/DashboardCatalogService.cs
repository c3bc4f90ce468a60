using System.Globalization;

namespace Allevik.Platform.Server;

/// <summary>
/// The dashboard catalog's runtime sessions (kind "dashboard-{id}").
/// </summary>
internal sealed class DashboardCatalogService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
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

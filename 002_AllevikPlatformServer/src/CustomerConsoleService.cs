namespace Allevik.Platform.Server;

/// <summary>
/// The customer console's dashboard designer sessions (report scope "customer-console").
/// </summary>
internal sealed class CustomerConsoleService(FormMenu menu, ErpIdentityService identities)
{
    internal const string Program = "4-1-1";

    /// <summary>
    /// The session is served only to the user and company that opened it, while that user may still
    /// read customer cards.
    /// </summary>
    internal async Task<WebReportDesignSession> Scope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (session.ReportScope != "customer-console" || session.UserId != user.Id || session.CompanyId != menu.AktifSirket?.Id || session.Company != menu.SirketNo ||
            !await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, Program))
            throw new ErpAccessDeniedException();
        return session;
    }
}

namespace Allevik.Platform.Server;

/// <summary>
/// The outgoing invoice designer sessions: every designer session no other service owns.
/// </summary>
internal sealed class OutgoingInvoiceService(FormMenu menu, ErpIdentityService identities)
{
    internal const string Program = "2-2-1";

    /// <summary>
    /// The session is served only to the user and company that opened it, while that user may still
    /// read sales invoices.
    /// </summary>
    internal async Task<WebReportDesignSession> DesignerScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (session.UserId != user.Id || session.CompanyId != menu.AktifSirket?.Id || session.Company != menu.SirketNo ||
            !await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, Program))
            throw new ErpAccessDeniedException();
        return session;
    }
}

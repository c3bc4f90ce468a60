using Allevik.Platform.Application;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// Cash vouchers (program 4-2-2). Builds the context a cash voucher is read or written under for
/// the signed-in user and company.
/// </summary>
internal sealed class CashService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    const string Program = "4-2-2";
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The permission field is Ekle, Duzenle, Cikar or Oku. Bank-live postings pass limits false,
    /// as their amount comes from a bank movement; it travels on the context as CheckLimits.
    /// </summary>
    internal async Task<CashWriteContext> WriteContext(string permission, CancellationToken ct, bool limits = true)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda mali kayıt kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, Program);
        if (!await identities.CustomerPermission(user, permission, ct, Program)) throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var row = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var hidden = user.Admin || row["GizliBelgeKullanimi"] is true;
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access.Unrestricted, user.Admin, user.Admin,
            access.Codes, access.Departments, hidden, false, false, access.HiddenTypes, false, false, false, false, false, null,
            false, 0, limits);
    }
}

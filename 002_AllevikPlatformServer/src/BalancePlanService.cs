using Allevik.Platform.Application;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// Opens the stored balance plan (Bilanço Raporu, 13-1-3) for the active session: company, read
/// and asked right, the amount-field block, and the customers the program may see.
/// </summary>
internal sealed class BalancePlanService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, SqlCompanyCatalog companies)
{
    internal const string Program = "13-1-3";
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    internal async Task<BankContext> Access(string operation, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Bilanço için ERP bağlantısı ve şirket seçimi gereklidir.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, Program)
            || !await identities.CustomerPermission(user, operation, ct, Program)) throw new ErpAccessDeniedException();
        // The plan is read from the company's own business database; a company the catalog does not
        // resolve to the session's code is refused.
        if ((await companies.ResolveAsync(menu.AktifSirket.Id, ct)).Code != menu.SirketNo) throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        // A missing or duplicated user row, or closed amount fields of a non-admin, deny the plan.
        if (rows.Count != 1 || !user.Admin && rows[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, await identities.CustomersAsync(user, menu.SirketNo, ct, Program));
    }
}

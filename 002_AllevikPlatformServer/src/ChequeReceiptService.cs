using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The company, access and rights a cheque/note receipt (bordro) operation runs under; Detailed is
/// the company's CekVeSenetlerCariHareketlereDetayliAktarilsin (a customer posting per card).
/// </summary>
internal sealed record ChequeReceiptContext(BankContext Bank, bool Admin, bool CanHidden, bool Detailed = false)
{
    internal bool Visible(IReadOnlyDictionary<string, object?> row) => (CanHidden || row.GetValueOrDefault("GizliBelge") is not true)
        && (Bank.Access.Unrestricted || Bank.Access.Departments.Contains(Convert.ToString(row.GetValueOrDefault("BolumKodu"))!));
}

/// <summary>
/// Cheque and note receipts (çek/senet bordroları) of the signed-in company.
/// </summary>
internal sealed partial class ChequeReceiptService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>The cheque/note receipt screen's program.</summary>
    internal const string Program = "4-2-4";

    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The user must use the company and hold the permission (Oku, Ekle, Duzenle, Cikar) on the
    /// receipt program. Hidden receipts are open to admins and users with the hidden-document right.
    /// </summary>
    internal async Task<ChequeReceiptContext> Access(string permission, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda çek/senet bordroları kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, permission, ct, Program)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, Program);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var row = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var company = (await SqlRowReader.Read(system, null, "SELECT CekVeSenetlerCariHareketlereDetayliAktarilsin FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).SingleOrDefault();
        return new(new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access), user.Admin, user.Admin || row["GizliBelgeKullanimi"] is true,
            company?.GetValueOrDefault("CekVeSenetlerCariHareketlereDetayliAktarilsin") is true);
    }
}

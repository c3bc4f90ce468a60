using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// Rights of the CRM, merch, service contract and consignment screens for the active user and
/// company. Demo holds when the database is not configured or Platform:ForceDemo is true; Scope
/// names user and company and is sent back on writes.
/// </summary>
internal sealed class CrmAccess(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    internal bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    internal string Scope => Demo ? "demo" : $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";

    /// <summary>
    /// Demo users pass; callers refuse them where real data would be read.
    /// </summary>
    internal async Task Demand(string program, string operation, CancellationToken ct)
    {
        if (Demo) return;
        if (!await Allowed(program, operation, ct)) throw new ErpAccessDeniedException();
    }

    /// <summary>In demo mode only reading is allowed.</summary>
    internal async Task<bool> Allowed(string program, string operation, CancellationToken ct)
    {
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct);
        return await identities.CustomerPermission(menu.AktifKullanici!, operation, ct, program);
    }

    /// <summary>
    /// Writes need the right and a scope read under the same user and company; demo never writes.
    /// </summary>
    internal async Task Write(string program, string operation, string scope, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await Demand(program, operation, ct);
        if (scope != Scope) throw new Allevik.Platform.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
    }

    /// <summary>The customer records the user sees in the active company.</summary>
    internal async Task<CustomerAccess> Customers(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        return await identities.CustomerScopeAsync(menu.AktifKullanici!, menu.SirketNo, ct);
    }
}

using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// Rights of the foreign trade screens for the active user and company. Demo holds when the
/// database is not configured or Platform:ForceDemo is true; Scope names user, company and period.
/// </summary>
internal sealed class ForeignTradeAccess(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    internal bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    internal string Scope => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{menu.AktifKullanici.Id}|{menu.AktifSirket.Id}|{menu.SirketNo}|{menu.AktifDonem}")))[..16];

    /// <summary>
    /// Demo users pass; callers refuse them where real data would be read.
    /// </summary>
    internal async Task Demand(string program, string operation, CancellationToken ct)
    {
        if (Demo) return;
        if (!await Allowed(program, operation, ct)) throw new ErpAccessDeniedException();
    }

    internal async Task<bool> Allowed(string program, string operation, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        return await identities.CustomerPermission(menu.AktifKullanici, operation, ct, program);
    }

    /// <summary>
    /// Writes need the right and a scope read under the same user, company and period.
    /// </summary>
    internal async Task Write(string program, string scope, string operation, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await Demand(program, operation, ct);
        if (scope != Scope) throw new Allevik.Platform.Application.CardRuleException("Kullanıcı, şirket veya dönem değişti. Ekranı yeniden açın.", 409);
    }
}

internal static class ForeignTradeCatalog
{
    /// <summary>
    /// The screen's mode from Configuration/foreign-trade.json ("modes": {screen: mode}); "standard"
    /// when the file or the screen is absent.
    /// </summary>
    internal static async Task<string> Mode(IWebHostEnvironment environment, string screen, CancellationToken ct)
    {
        var path = Path.Combine(environment.ContentRootPath, "Configuration", "foreign-trade.json");
        if (!File.Exists(path)) return "standard";
        using var document = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(path, ct));
        return document.RootElement.TryGetProperty("modes", out var modes) && modes.TryGetProperty(screen, out var mode) ? mode.GetString() ?? "standard" : "standard";
    }
}

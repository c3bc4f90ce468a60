/*
 * Decides whether the current user may act on a customer card. Demo mode, meaning unconfigured
 * database settings or Platform:ForceDemo set to true, skips permission and scope checks. Demand
 * rejects unsaved customers, loads customer permissions, requires both read and the requested
 * operation, then confirms the customer can be fetched by id. Access applies row-level code and
 * type limits.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

internal sealed class CustomerChildAccess
{
    private readonly FormMenu menu; private readonly ErpIdentityService identities; private readonly ErpDatabaseSettings settings; private readonly IConfiguration config;
    private readonly SqlCustomerReader customers;
    public CustomerChildAccess(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, SqlCustomerReader customers) { this.menu = menu; this.identities = identities; this.settings = settings; this.config = config; this.customers = customers; }
    internal bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    internal string Scope(string feature) => Demo ? $"demo:{feature}" : $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{feature}";
    internal async Task<bool> Permission(string operation, CancellationToken ct) => Demo || await identities.CustomerPermission(menu.AktifKullanici, operation, ct, "4-1-1");
    /// <summary>
    /// Customer 42 serializes to [{"field":"id","operator":"eq","value":"42"}]; the @ only escapes
    /// the C# keyword.
    /// </summary>
    internal static string IdFilter(int customer) => JsonSerializer.Serialize(new[] { new { field = "id", @operator = "eq", value = customer.ToString() } });
    internal async Task Demand(int customer, string operation, CancellationToken ct)
    {
        if (customer <= 0) throw new CardRuleException("Bu işlem için önce cari hesabı kaydedin.", 409, null);
        if (Demo) { DemoCustomerCards.Read(customer); return; }
        await menu.CariYetkileriniYukleAsync(ct);
        if (!await Permission("Oku", ct) || !await Permission(operation, ct)) throw new ErpAccessDeniedException();
        var filters = IdFilter(customer);
        var page = await customers.ReadAsync(new CustomerListRequest(null, 1, 1, "all", "all", null, null, "code", false, null, null, null, filters, null, null, "usage", null, null), ct);
        // Zero rows or several both count as denied, so a missing customer and one the reader does
        // not return look the same to the caller.
        if (page.Items.Count != 1) throw new ErpAccessDeniedException();
    }
    internal bool Access(Dictionary<string, object?> row) {
        string S(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? ""; if (menu.AktifKullanici.Admin) return true;
        // An empty YetkiKodu or BolumKodu sets no limit; a non-empty one must appear in the user's
        // list.
        if (S("YetkiKodu") != "" && !menu.KullaniciYetkiKodlari.Contains(S("YetkiKodu"))) return false; if (S("BolumKodu") != "" && !menu.KullaniciYetkiliSirketBolumleri.Contains(S("BolumKodu"))) return false;
        // A missing Turu is read as 0, then checked against the closed customer types.
        return !menu.KapaliCariTurleri.Contains(Convert.ToInt16(row.GetValueOrDefault("Turu") ?? 0));
    }
}

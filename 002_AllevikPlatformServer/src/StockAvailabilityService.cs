/*
 * Serves the stock availability console: Options returns demo state, furnisher choices, today's
 * date in Turkey time and a basis note, and Report validates a filter and reads availability rows.
 * Outside demo mode both go through Access, which gathers material, sales and purchase rights and
 * then reads the active company's order visibility flags. In demo mode Report refuses and no stock
 * is read.
 */
using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

internal sealed class StockAvailabilityService
{
    private FormMenu _menu;
    private ErpIdentityService _identities;
    private ErpDatabaseSettings _settings;
    private IConfiguration _config;
    private StockConsoleService _stock;
    private StockConsoleStore _store;

    public StockAvailabilityService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, StockConsoleService stock, StockConsoleStore store)
    {
        _menu = menu; _identities = identities; _settings = settings; _config = config; _stock = stock; _store = store;
    }

    /// <summary>
    /// Demo applies when the ERP database is not configured or Platform:ForceDemo is set; a missing
    /// setting reads as false.
    /// </summary>
    private bool Demo
    {
        get { return _settings.Configured == false || _config.GetValue<bool>("Platform:ForceDemo"); }
    }

    /// <summary>
    /// The three rights lookups run before the company row is read; a missing or duplicated row
    /// throws ErpAccessDeniedException, which the endpoint turns into 403.
    /// </summary>
    private async Task<(CustomerAccess Materials, StockAvailabilityAccess Stock)> Access(CancellationToken ct)
    {
        CustomerAccess materials = await _stock.Access(ct);
        CustomerAccess sales = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, "2-2-3");
        CustomerAccess purchases = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, "3-2-3");
        using SqlConnection connection = _menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        List<Dictionary<string, object?>> rows = await SqlRowReader.Read(connection, null, "SELECT SiparisHerKullaniciKendiKaydiniGorsun,MobilBekleyenSiparislerOnaylamadanGorunmesin FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifSirket.Id));
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // A flag counts only when its column holds boolean true; null or any other value yields
        // false.
        return (materials, new StockAvailabilityAccess(sales, purchases, rows[0].GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true, rows[0].GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true, _menu.AktifKullanici.Id));
    }

    internal async Task<object> Options(CancellationToken ct)
    {
        // The access result is discarded; the call only makes rights failures surface before
        // options are read.
        if (Demo == false) await Access(ct);
        return new { Demo = Demo, Furnisher = Demo ? (object)Array.Empty<object>() : await _store.Options(ct), Version = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Turkey Standard Time").ToString("yyyy-MM-dd"), Basis = Demo ? "Örnek ortamda gerçek stok hesaplanmaz." : "Yetkili stok ve açık siparişler · Salt okunur planlama görünümü" };
    }

    internal async Task<object> Report(StockConsoleFilter filter, CancellationToken ct)
    {
        StockConsoleRules.Validate(filter);
        // Validation runs before the demo check, so a bad filter gives 400 even in demo mode.
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek stok hesaplanmaz.", 409);
        (CustomerAccess materials, StockAvailabilityAccess stock) = await Access(ct);
        StockConsoleResult result = await _store.Read(filter, materials, ct, stock);
        // LastRefreshedAt is the response time, taken after the read finishes.
        return new { Availability = result.Availability, LastRefreshedAt = DateTimeOffset.UtcNow, Source = "Olası stok = Reel stok − bekleyen satış + bekleyen satınalma. Sipariş gerçekleşmeleri güncel durumdur; geçmiş tarihteki açık sipariş durumunun arşivi değildir." };
    }
}
